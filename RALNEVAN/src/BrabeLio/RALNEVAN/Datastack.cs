/*
 * Reads and writes one record of a RALNEVAN data file: a Datastack holds the channel, transmitter
 * telemetry, several GPS fixes and gate data, and its layout depends on the file version and on
 * the save-stack type. The constructor consumes fields from a RALNEVANReader in the same order
 * that Write emits them to a RALNEVANWriter, so a field added to one must be added at the same
 * position in the other. GPS fixes are read and written inline by both, with their byte layout
 * switched by version. Merge copies transmitter-side values from a TX record onto an RX record,
 * and the private helpers compare versions and test which stack types are present.
 */
using FileReaderNET.RALNEVAN;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeLio.RALNEVAN
{
    /// <summary>
    /// One GPS fix as stored inside a datastack; how many bytes it consumes depends on the file
    /// version and on whether it is a start fix.
    /// </summary>
    public class GPS
    {
        public DateTime Time;
        public float Speed;
        public float COG;
        public bool Lock;
        public byte Mode;

        public double Latitude;
        public double Longitude;

        public float Altitude;

        public byte Satelites;
        public byte Quality;

        /// <summary>
        /// Hemisphere letters, filled only for files before version 4 and never written back out,
        /// since Write only emits version 4 and later layouts.
        /// </summary>
        char? NS;
        char? EW;

        /// <summary>
        /// is_start only matters before 4.3, when satellite count and quality are present only on
        /// the stop fix; passing the wrong flag shifts every later field by two bytes.
        /// </summary>
        public GPS(RALNEVANReader reader, int major_file_version, int minor_file_version, bool is_start = true)
        {
            if (major_file_version < 4)
            {
                // Before version 4 the time is a double counting days from the epoch given here,
                // with the fraction as time of day, so 1.5 adds one day and twelve hours.
                this.Time = new System.DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc).AddDays(reader.ReadDouble());
            }
            else
            {
                // From version 4 the time is an unsigned count of microseconds since the Unix
                // epoch.
                this.Time = System.DateTime.UnixEpoch.AddMicroseconds(reader.ReadUInt64());
            }
            this.Speed = reader.ReadSingle();
            this.COG = reader.ReadSingle();
            this.Lock = reader.ReadBoolean();
            this.Mode = reader.ReadByte();
            if (major_file_version < 4) // We no longer need to include hemisphere since they lat and long now have sign.
            {
                NS = reader.Read16BitChar();
                EW = reader.Read16BitChar();
            }
            // Coordinates are floats before 4.1 and doubles from 4.1, so a 4.0 file reads 8 bytes
            // here and a 4.1 file reads 16.
            if (major_file_version < 4 || major_file_version == 4 && minor_file_version < 1)
            {
                this.Latitude = reader.ReadSingle();
                this.Longitude = reader.ReadSingle();
            }
            else
            {
                this.Latitude = reader.ReadDouble();
                this.Longitude = reader.ReadDouble();
            }
            this.Altitude = reader.ReadSingle();
            // Before 4.3 only the stop fix carries satellites and quality, so start fixes leave
            // both at zero.
            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 3))
            {
                if (is_start == false)
                {
                    this.Satelites = reader.ReadByte();
                    this.Quality = reader.ReadByte();
                }
            }
            else
            {
                this.Satelites = reader.ReadByte();
                this.Quality = reader.ReadByte();
            }
        }

        /// <summary>
        ///  Write GPS object to a RALNEVANWriter.
        /// </summary>
        /// <param name="is_start">
        /// This shouldn't matter for when writing to file format version 4.3 or newer because after that
        /// satelites and quality were added to both trailing GPS strings.
        /// </param>
        /// <exception cref="UnsupportedVersionException"></exception>
        public void Write(RALNEVANWriter writer, int major_file_version, int minor_file_version, bool is_start = true)
        {
            // Only version 4 layouts can be produced, and the time is always written in the
            // microsecond form, so older files can be read but not written back in their own
            // version.
            if(major_file_version < 4)
            {
                throw new UnsupportedVersionException($"Unsupported version: {major_file_version}, requires atleast 4.0 or higher");
            }
            TimeSpan unixtimeoffset = this.Time - DateTime.UnixEpoch;
            // The cast truncates any sub-microsecond part of Time.
            writer.Write((ulong)unixtimeoffset.TotalMicroseconds);
            writer.Write(this.Speed);
            writer.Write(this.COG);
            writer.Write(this.Lock);
            writer.Write(this.Mode);
            // Mirrors the reader: for 4.0 the coordinates are narrowed to floats, keeping only the
            // precision a float can hold.
            if (major_file_version == 4 && minor_file_version < 1)
            {
                writer.Write((float)this.Latitude);
                writer.Write((float)this.Longitude);
            }
            else
            {
                writer.Write(this.Latitude);
                writer.Write(this.Longitude);
            }
            writer.Write(this.Altitude);
            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 3))
            {
                // Satelites and Quality were only ever recorded on GPS.Stop prior to version 4.3
                if (is_start == false)
                {
                    writer.Write(this.Satelites);
                    writer.Write(this.Quality);
                }
            } 
            else
            {
                writer.Write(this.Satelites);
                writer.Write(this.Quality);
            }
        }
    }

    /// <summary>
    /// One stacked measurement record; which count and data fields are filled depends on the
    /// save-stack type digits and on the file version used when reading.
    /// </summary>
    public class Datastack
    {
        /// <summary>
        /// Save-stack types are decimal digits inside the save-stack value and are tested with
        /// UIntContains, so a value such as 23 means that both moving-average and tapered data are
        /// present.
        /// </summary>
        private const int SAVESTACK_RAW = 1;
        private const int SAVESTACK_MOVINGAVERAGE = 2;
        private const int SAVESTACK_TAPERED = 3;

        public bool HighMoment;
        public ChannelID Channel;
        public uint NGates;
        public uint NTaperedGates;
        public uint NTransients;
        public bool TxOn;
        public float RxBatteryVoltage;
        public GPS GPSStart;
        public GPS GPSStop;

        // added in 4.3
        public GPS GPSDevice1;
        public GPS GPSDevice2;
        public double AuxDevice1_Value1;
        public double AuxDevice1_Value2;
        public double AuxDevice2_Value1;
        public double AuxDevice2_Value2;

        // added in 4.5
        public Dictionary<string, double> AuxDevice1Values = new Dictionary<string, double>(); // replaces Value1, Value2
        public Dictionary<string, double> AuxDevice2Values = new Dictionary<string, double>(); // replaces Value1, Value2

        public uint SampleCounter;
        public byte[] TxTemp;
        public float TxRegOutVolt;
        public float TxHPInVolt;
        public float TxLPInVolt;
        public float TxCurrent;
        public uint TransientCount;

        public float[] TaperedData;
        public float[] TaperedSTD;
        public float[] Non_TaperedData;
        public float[] Non_TaperedSTD;

        public enum ChannelID : byte
        {
            A, B
        }

        /// <summary>
        /// Reads fields strictly in file order: save_stack_type decides which gate counts and data
        /// arrays are present, and the version decides which GPS and auxiliary blocks exist. Fields
        /// for blocks that an older version lacks keep their defaults; for example, GPSDevice1
        /// stays null below 4.3.
        /// </summary>
        public Datastack(RALNEVANReader reader, int major_file_version, int minor_file_version, uint save_stack_type)
        {
            HighMoment = reader.ReadBoolean();
            Channel = reader.ReadChannelID();

            // NGates serves both raw and moving-average data, so it is read once if either digit
            // is present.
            if (UIntContains(save_stack_type, SAVESTACK_RAW)
                || UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE))
            {
                this.NGates = reader.ReadUInt32();
            }
            if (UIntContains(save_stack_type, SAVESTACK_TAPERED))
            {
                this.NTaperedGates = reader.ReadUInt32();
            }
            this.NTransients = reader.ReadUInt32();

            // Files before version 4 repeat a count when raw data is combined with another type;
            // the value is consumed and discarded so the following fields stay aligned.
            if (!CheckVersion(major_file_version, 4))
            {
                if (UIntContains(save_stack_type, SAVESTACK_RAW) && (UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE) || UIntContains(save_stack_type, SAVESTACK_TAPERED)))
                {
                    reader.ReadUInt32(); // ngates again
                }
            }


            this.TxOn = reader.ReadBoolean();
            this.RxBatteryVoltage = reader.ReadSingle(); // battery voltage
            if (!CheckVersion(major_file_version, 4))
            {
                reader.ReadBytes(4); // erm, this is probably system status or something in TS4?
            }
            // The stop fix is read with is_start false so that pre-4.3 files consume its satellite
            // and quality bytes.
            this.GPSStart = new GPS(reader, major_file_version, minor_file_version);
            this.GPSStop = new GPS(reader, major_file_version, minor_file_version, false);

            if (CheckVersion(major_file_version, minor_file_version, 4, 3))
            {
                this.GPSDevice1 = new GPS(reader, major_file_version, minor_file_version);
                this.GPSDevice2 = new GPS(reader, major_file_version, minor_file_version);
                if (CheckVersion(major_file_version, minor_file_version, 4, 5))
                {
                    // From 4.5 each auxiliary device is stored as a count, then an 8-byte reserved
                    // value that is discarded, then that many pairs of string key and double; if a
                    // key repeats, the last value wins.
                    ulong num_aux_values = reader.ReadUInt64();
                    UInt64 reserved1 = reader.ReadUInt64();
                    for (ulong i = 0; i < num_aux_values; i++)
                    {
                        string key = reader.ReadString();
                        Double value = reader.ReadDouble();
                        this.AuxDevice1Values[key] = value;
                    }
                    num_aux_values = reader.ReadUInt64();
                    reserved1 = reader.ReadUInt64();
                    for (ulong i = 0; i < num_aux_values; i++)
                    {
                        string key = reader.ReadString();
                        Double value = reader.ReadDouble();
                        this.AuxDevice2Values ??= new Dictionary<string, double>();
                        this.AuxDevice2Values[key] = value;
                    }
                }
                else
                {
                    this.AuxDevice1_Value1 = reader.ReadDouble();
                    this.AuxDevice1_Value2 = reader.ReadDouble();
                    this.AuxDevice2_Value1 = reader.ReadDouble();
                    this.AuxDevice2_Value2 = reader.ReadDouble();
                }
            }
            this.SampleCounter = reader.ReadUInt32();
            this.TxTemp = reader.ReadBytes(4);
            this.TxRegOutVolt = reader.ReadSingle(); // don't think these I included in a previous file version...
            this.TxHPInVolt = reader.ReadSingle();
            this.TxLPInVolt = reader.ReadSingle();
            this.TxCurrent = reader.ReadSingle();
            this.TransientCount = reader.ReadUInt32();

            // Raw stacks cannot be parsed: any type containing digit 1 fails here, after all the
            // preceding fields have been consumed.
            if (UIntContains(save_stack_type, SAVESTACK_RAW))
            {
                //gate timings (this is where I have to make a decision for skipping the metadata.)
                throw new NotImplementedException();
            }

            if (UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE))
            {
                // non-tapered (whatever that means)
                this.Non_TaperedData = reader.ReadSingles((int)this.NGates);
                this.Non_TaperedSTD = reader.ReadSingles((int)this.NGates);
            }

            if (UIntContains(save_stack_type, SAVESTACK_TAPERED))
            {
                // Tapered data uses its own gate count, again as means followed by standard
                // deviations.
                this.TaperedData = reader.ReadSingles((int)this.NTaperedGates);
                this.TaperedSTD = reader.ReadSingles((int)this.NTaperedGates);
            }

            // Each record ends with eight '$' characters; a mismatch raises
            // RALNEVANEndTagException, which stops parsing at this record instead of reading on
            // from a misaligned position.
            char[] endtag = reader.ReadChars(8);
            if (new string(endtag) != "$$$$$$$$")
            {
                throw new RALNEVANEndTagException($"Expected end tag: '$$$$$$$$' but got '{new string(endtag)}'");
            }
        }

        /// <summary>
        /// Writes fields in the order the constructor reads them. The version-dependent GPS layouts
        /// come from GPS.Write, which only supports version 4 and later, and for 4.3 and later
        /// GPSDevice1 and GPSDevice2 must be set. Only tapered data arrays can be written; raw or
        /// moving-average types throw after the preceding fields have already been written.
        /// </summary>
        public void Write(RALNEVANWriter writer, uint save_stack_type, int major_file_version, int minor_file_version)
        {
            writer.Write(HighMoment);
            writer.WriteChannelID(Channel);
            if (UIntContains(save_stack_type, SAVESTACK_RAW)
                || UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE))
            {
                writer.Write(NGates);
            }
            if (UIntContains(save_stack_type, SAVESTACK_TAPERED))
            {
                writer.Write(NTaperedGates);
            }
            writer.Write(NTransients);

            if (!CheckVersion(major_file_version, 4))
            {
                if (UIntContains(save_stack_type, SAVESTACK_RAW) && (UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE) || UIntContains(save_stack_type, SAVESTACK_TAPERED)))
                {
                    writer.Write(NTransients);
                }
            }


            writer.Write(TxOn);
            writer.Write(RxBatteryVoltage);
            if (!CheckVersion(major_file_version, 4))
            {
                writer.WriteInt(0); // erm, this is probably system status or something in TS4?
            }
            GPSStart.Write(writer, major_file_version, minor_file_version);
            GPSStop.Write(writer, major_file_version, minor_file_version, false);
            if (CheckVersion(major_file_version, minor_file_version, 4, 3))
            {
                GPSDevice1.Write(writer, major_file_version, minor_file_version);
                GPSDevice2.Write(writer, major_file_version, minor_file_version);
                if (CheckVersion(major_file_version, minor_file_version, 4, 5))
                {
                    // The count is followed by a zero reserved value, matching the two 8-byte
                    // fields the reader consumes before the pairs.
                    writer.Write((ulong)this.AuxDevice1Values.Count);
                    writer.Write(0ul); // probably reserved for how many values come after (like a header)
                    foreach (var kvp in AuxDevice1Values)
                    {
                        writer.WriteString(kvp.Key);
                        writer.Write(kvp.Value);
                    }
                    writer.Write((ulong)this.AuxDevice2Values.Count);
                    writer.Write(0ul); // again probably reserved for how many values come after
                    foreach (var kvp in AuxDevice2Values)
                    {
                        writer.WriteString(kvp.Key);
                        writer.Write(kvp.Value);
                    }
                }
                else
                {
                    writer.Write(AuxDevice1_Value1);
                    writer.Write(AuxDevice1_Value2);
                    writer.Write(AuxDevice2_Value1);
                    writer.Write(AuxDevice2_Value2);
                }
            }
            writer.Write(this.SampleCounter);
            writer.Write(this.TxTemp);
            writer.Write(this.TxRegOutVolt); // don't think these I included in a previous file version...
            writer.Write(this.TxHPInVolt);
            writer.Write(this.TxLPInVolt);
            writer.Write(this.TxCurrent);
            writer.Write(this.TransientCount);

            if (UIntContains(save_stack_type, SAVESTACK_RAW))
            {
                throw new NotImplementedException();
            }

            if (UIntContains(save_stack_type, SAVESTACK_MOVINGAVERAGE))
            {
                throw new NotImplementedException();
            }

            if (UIntContains(save_stack_type, SAVESTACK_TAPERED))
            {
                writer.WriteFloats(this.TaperedData);
                writer.WriteFloats(this.TaperedSTD);
            }

            // WriteEndTag supplies the end tag that the constructor checks, and the writer is
            // flushed after every record.
            writer.WriteEndTag();
            writer.Flush();
        }

        /// <summary>
        /// Merges waveform sets: Assigns the TX values onto the RX datastack.
        /// </summary>
        public void MergeWithTx(Datastack tx, bool merge_gps = true)
        {
            // Mutates this instance in place; the record that Merge returns is this same object.
            Merge(this, tx, merge_gps);
        }

        /// <summary>
        /// Merge the TX values onto the RX datastack.
        /// </summary>
        public static Datastack Merge(Datastack rx, Datastack tx, bool merge_gps)
        {
            // rx is modified and returned, not copied. The aux dictionaries and the TxTemp array
            // are assigned by reference, so rx and tx share them afterwards and a change made
            // through one shows in the other. When tx is rx, as the file-level merges pass for
            // unmatched records, the only effect is that GPSDevice1 becomes the record's own start
            // fix if merge_gps is true.
            rx.TxCurrent = tx.TxCurrent;
            rx.TxHPInVolt = tx.TxHPInVolt;
            rx.TxLPInVolt = tx.TxLPInVolt;
            rx.TxRegOutVolt = tx.TxRegOutVolt;
            rx.TxTemp = tx.TxTemp;
            rx.TxOn = tx.TxOn;
            rx.AuxDevice1Values = tx.AuxDevice1Values;
            rx.AuxDevice2Values = tx.AuxDevice2Values;
            if (merge_gps)
                rx.GPSDevice1 = tx.GPSStart;
            return rx;
        }

        /// <summary>
        /// Compares major versions only: both minor numbers are taken as zero, so the result is
        /// true when major_file_version &gt;= major_check.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int major_check)
        {
            return CheckVersion(major_file_version, 0, major_check, 0);
        }

        /// <summary>
        /// True when the file version is at least major_check.minor_check; for example, 4.2 checked
        /// against 4.3 is false and 5.0 checked against 4.3 is true.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int minor_file_version, int major_check, int minor_check = 0)
        {
            if (major_file_version < major_check) return false;
            if (major_file_version == major_check && minor_file_version < minor_check) return false;
            return true;
        }

        /// <summary>
        /// Tests whether a decimal digit appears in input, scanning from the least significant
        /// digit. For input 13 and digit 1, 13 % 10 is 3, then 1 % 10 is 1, so the result is true.
        /// An input of 0 returns false for any digit, including 0, and digits above 9 throw.
        /// </summary>
        private static bool UIntContains(uint input, int contains)
        {
            if (contains > 9)
                throw new ArgumentOutOfRangeException();
            while (input > 0)
            {
                if (input % 10 == contains) return true;
                input /= 10;
            }
            return false;
        }
    }
}
