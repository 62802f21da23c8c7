/*
 * Parses and writes one data record of a RALNEVAN stream. Its layout depends on the file version
 * and on the decimal digits of the save stack type: digit 1 selects raw transients, digit 2
 * non-tapered gate data with standard deviations, and digit 3 tapered gate data with standard
 * deviations. The constructor reads fields strictly in stream order and ends by requiring an
 * eight-character '$' end tag. Write emits the same order and checks array lengths against the
 * gate and transient counts. Merge copies transmitter-side readings from a Tx record into an Rx
 * record.
 */
using BrabeLio.RALNEVAN;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace FileReaderNET.RALNEVAN
{
    public class Datastack
    {
        /// <summary>
        /// Stored as a single boolean; WriteChannelID writes true for B and false for A.
        /// </summary>
        public enum ChannelID : byte
        {
            A = 0,
            B = 1
        }
        public bool HighMoment;
        public ChannelID Channel;
        /// <summary>
        /// Gate count per raw transient and per non-tapered block. It is only present in the stream
        /// when the save type has digit 1 or 2, and stays 0 otherwise.
        /// </summary>
        public uint NGates;
        /// <summary>
        /// Gate count of the tapered blocks, only present in the stream when the save type has
        /// digit 3.
        /// </summary>
        public uint NTaperedGates;
        /// <summary>
        /// Number of raw transients read for digit 1; Write requires RawTransientData to hold
        /// exactly this many entries.
        /// </summary>
        public uint NTransients;
        public bool TxOn;
        public float RxBatteryVoltage;
        public GPS GPSStart;
        public GPS GPSStop;
        public GPS GPSDevice1;
        public GPS GPSDevice2;
        /// <summary>
        /// The four fixed aux readings exist only from 4.3 up to but not including 4.5; later files
        /// use the two dictionaries instead.
        /// </summary>
        public double AuxDevice1_Value1;
        public double AuxDevice1_Value2;
        public double AuxDevice2_Value1;
        public double AuxDevice2_Value2;
        /// <summary>
        /// Keyed aux readings for 4.5 and later. A repeated key in the stream keeps its last value,
        /// and Write emits entries in dictionary enumeration order.
        /// </summary>
        public Dictionary<string, double> AuxDevice1Values = new();
        public Dictionary<string, double> AuxDevice2Values = new();
        public uint SampleCounter;
        /// <summary>
        /// Four raw bytes that Write copies back unchanged, so a different length would shift every
        /// later field.
        /// </summary>
        public byte[] TxTemp;
        public float TxRegOutVolt;
        public float TxHPInVolt;
        public float TxLPInVolt;
        public float TxCurrent;
        /// <summary>
        /// Read and written separately from NTransients; the raw transient loop counts with
        /// NTransients, not this value.
        /// </summary>
        public uint TransientCount;
        public float[] TaperedData;
        public float[] TaperedSTD;
        public float[] Non_TaperedData;
        public float[] Non_TaperedSTD;
        /// <summary>
        /// One array of NGates samples per raw transient.
        /// </summary>
        public float[][] RawTransientData;

        /// <summary>
        /// Expects the reader at the start of a record. Each optional field is consumed only when
        /// its version or save-type condition holds, so these conditions must mirror Write.
        /// Example: save type 13 in a 3.x file reads NGates, NTaperedGates, the extra count word,
        /// the raw transients and then the tapered blocks.
        /// </summary>
        public Datastack(RALNEVANReader reader, int major_file_version, int minor_file_version, uint save_stack_type)
        {
            
            this.HighMoment = reader.ReadBoolean();
            this.Channel = reader.ReadChannelID();
            if (UIntContains(save_stack_type, 1) || UIntContains(save_stack_type, 2))
            {
                this.NGates = reader.ReadUInt32();
            }
            if (UIntContains(save_stack_type, 3))
            {
                this.NTaperedGates = reader.ReadUInt32();
            }
            this.NTransients = reader.ReadUInt32();
            // Older files with raw transients plus a gate block carry one extra 32-bit word here.
            // Its value is discarded on read, and Write fills it with NTransients.
            if (!CheckVersion(major_file_version, 4) && UIntContains(save_stack_type, 1))
            {
                if (UIntContains(save_stack_type, 2) || UIntContains(save_stack_type, 3))
                {
                    reader.ReadUInt32();
                }
            }
            this.TxOn = reader.ReadBoolean();
            this.RxBatteryVoltage = reader.ReadSingle();
            // Files before major version 4 have four padding bytes after the battery voltage.
            if (!CheckVersion(major_file_version, 4))
            {
                reader.ReadBytes(4);
            }

            this.GPSStart = new GPS(reader, major_file_version, minor_file_version, is_start: true);
            this.GPSStop = new GPS(reader, major_file_version, minor_file_version, is_start: false);
            // Device positions exist from 4.3 onward and use the start-record layout. For older
            // files they are default records at the Unix epoch.
            if (CheckVersion(major_file_version, minor_file_version, 4, 3))
            {
                this.GPSDevice1 = new GPS(reader, major_file_version, minor_file_version, is_start: true);
                this.GPSDevice2 = new GPS(reader, major_file_version, minor_file_version, is_start: true);

                if (CheckVersion(major_file_version, minor_file_version, 4, 5))
                {
                    // Each dictionary is prefixed by a 64-bit entry count and a second 64-bit
                    // value, which is skipped here and written as 0.
                    ulong count = reader.ReadUInt64();
                    reader.ReadUInt64();
                    for (ulong i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        double value = reader.ReadDouble();
                        AuxDevice1Values[key] = value;
                    }

                    count = reader.ReadUInt64();
                    reader.ReadUInt64();
                    for (ulong i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        double value = reader.ReadDouble();
                        AuxDevice2Values[key] = value;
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
            else
            {
                this.GPSDevice1 = new GPS();
                this.GPSDevice2 = new GPS();
            }
            this.SampleCounter = reader.ReadUInt32();
            this.TxTemp = reader.ReadBytes(4);
            this.TxRegOutVolt = reader.ReadSingle();
            this.TxHPInVolt = reader.ReadSingle();
            this.TxLPInVolt = reader.ReadSingle();
            this.TxCurrent = reader.ReadSingle();
            this.TransientCount = reader.ReadUInt32();
            // Blocks the save type does not select stay empty arrays instead of null, so callers
            // can take Length without a null check.
            this.TaperedData = Array.Empty<float>();
            this.TaperedSTD = Array.Empty<float>();
            this.Non_TaperedData = Array.Empty<float>();
            this.Non_TaperedSTD = Array.Empty<float>();
            this.RawTransientData = Array.Empty<float[]>();
            // Data blocks follow in fixed order: raw transients, then non-tapered values and
            // deviations, then tapered values and deviations.
            if (UIntContains(save_stack_type, 1))
            {
                List<float[]> transients = new List<float[]>();
                for (uint i = 0; i < this.NTransients; i++)
                {
                    transients.Add(ReadGateValues(reader, this.NGates));
                }
                this.RawTransientData = transients.ToArray();
            }
            if (UIntContains(save_stack_type, 2))
            {
                this.Non_TaperedData = ReadGateValues(reader, this.NGates);
                this.Non_TaperedSTD = ReadGateValues(reader, this.NGates);
            }
            if (UIntContains(save_stack_type, 3))
            {
                this.TaperedData = ReadGateValues(reader, this.NTaperedGates);
                this.TaperedSTD = ReadGateValues(reader, this.NTaperedGates);
            }
            // Eight '$' characters close every record. Anything else means the preceding fields
            // were not read at the lengths the writer used, and the record is rejected.
            char[] endTag = reader.ReadChars(8);
            if (new string(endTag) != "$$$$$$$$")
            {
                throw new RALNEVANEndTagException("Expected end tag: '$$$$$$$$' but got '" + new string(endTag) + "'");
            }
        }
        /// <summary>
        /// Writes the record in the same order the constructor reads it, so both must change
        /// together. The leading fields are written before the array length checks, so an
        /// InvalidDataException leaves a partial record in the stream.
        /// </summary>
        public void Write(RALNEVANWriter writer, uint save_stack_type, int major_file_version, int minor_file_version)
        {
            writer.Write(this.HighMoment);
            writer.WriteChannelID(this.Channel);
            if (UIntContains(save_stack_type, 1) || UIntContains(save_stack_type, 2))
            {
                writer.Write(this.NGates);
            }
            if (UIntContains(save_stack_type, 3))
            {
                writer.Write(this.NTaperedGates);
            }
            writer.Write(this.NTransients);
            // Mirrors the extra word the constructor skips for pre-4 files, with NTransients as
            // its value.
            if (!CheckVersion(major_file_version, 4) && UIntContains(save_stack_type, 1))
            {
                if (UIntContains(save_stack_type, 2) || UIntContains(save_stack_type, 3))
                {
                    writer.Write(this.NTransients);
                }
            }
            writer.Write(this.TxOn);
            writer.Write(this.RxBatteryVoltage);
            // Four zero bytes fill the pre-4 padding slot.
            if (!CheckVersion(major_file_version, 4))
            {
                writer.WriteInt(0);
            }

            // GPS.Write accepts only major version 4 and above and throws otherwise, after the
            // fields above have already been written.
            this.GPSStart.Write(writer, major_file_version, minor_file_version, is_start: true);
            this.GPSStop.Write(writer, major_file_version, minor_file_version, is_start: false);
            // Below 4.3 neither device positions nor aux values are written, matching the
            // constructor, which does not read them.
            if (CheckVersion(major_file_version, minor_file_version, 4, 3))
            {
                this.GPSDevice1.Write(writer, major_file_version, minor_file_version, is_start: true);
                this.GPSDevice2.Write(writer, major_file_version, minor_file_version, is_start: true);

                if (CheckVersion(major_file_version, minor_file_version, 4, 5))
                {
                    writer.Write((ulong)AuxDevice1Values.Count);
                    // Placeholder for the second 64-bit value that the constructor skips.
                    writer.Write(0UL);
                    foreach (KeyValuePair<string, double> kvp in AuxDevice1Values)
                    {
                        writer.WriteString(kvp.Key);
                        writer.Write(kvp.Value);
                    }

                    writer.Write((ulong)AuxDevice2Values.Count);
                    writer.Write(0UL);
                    foreach (KeyValuePair<string, double> kvp in AuxDevice2Values)
                    {
                        writer.WriteString(kvp.Key);
                        writer.Write(kvp.Value);
                    }
                }
                else
                {
                    writer.Write(this.AuxDevice1_Value1);
                    writer.Write(this.AuxDevice1_Value2);
                    writer.Write(this.AuxDevice2_Value1);
                    writer.Write(this.AuxDevice2_Value2);
                }
                
            }

            writer.Write(this.SampleCounter);
            writer.Write(this.TxTemp);
            writer.Write(this.TxRegOutVolt);
            writer.Write(this.TxHPInVolt);
            writer.Write(this.TxLPInVolt);
            writer.Write(this.TxCurrent);
            writer.Write(this.TransientCount);

            if (UIntContains(save_stack_type, 1))
            {
                // The transient count and each transient's length must match the declared counts,
                // or reading this record back would lose alignment.
                if (this.RawTransientData.Length != this.NTransients)
                {
                    throw new InvalidDataException($"Save type {save_stack_type} requires {this.NTransients} raw transients, but the datastack contains {this.RawTransientData.Length}.");
                }
                foreach (float[] transient in this.RawTransientData)
                {
                    if (transient.Length != this.NGates)
                    {
                        throw new InvalidDataException($"Save type {save_stack_type} requires {this.NGates} samples per raw transient, but one transient contains {transient.Length}.");
                    }
                    writer.WriteFloats(transient);
                }
            }
            if (UIntContains(save_stack_type, 2))
            {
                WriteGateBlock(writer, this.Non_TaperedData, this.Non_TaperedSTD, this.NGates, save_stack_type, "non-tapered part 2");
            }
            if (UIntContains(save_stack_type, 3))
            {
                WriteGateBlock(writer, this.TaperedData, this.TaperedSTD, this.NTaperedGates, save_stack_type, "tapered part 3");
            }

            // Flushes after each record so data reaches the underlying stream even when the writer
            // is never disposed, as in ToStream.
            writer.WriteEndTag();
            writer.Flush();
        }

        /// <summary>
        /// Returns count floats from the reader, reading counts up to 4096 in one call. Example:
        /// 10000 gates are read as 4096, 4096 and 1808.
        /// </summary>
        private static float[] ReadGateValues(RALNEVANReader reader, uint count)
        {
            const int chunkSize = 4096;
            if (count <= chunkSize)
            {
                return reader.ReadSingles((int)count);
            }
            // Read in chunks so the buffer only grows with data actually present in the file.
            List<float> values = new List<float>(chunkSize);
            uint remaining = count;
            while (remaining > 0)
            {
                int n = (int)Math.Min(remaining, (uint)chunkSize);
                values.AddRange(reader.ReadSingles(n));
                remaining -= (uint)n;
            }
            return values.ToArray();
        }

        /// <summary>
        /// Checks that the value and deviation arrays both match expectedCount before writing
        /// either, then writes the values followed by the deviations.
        /// </summary>
        private static void WriteGateBlock(RALNEVANWriter writer, float[] values, float[] standardDeviations, uint expectedCount, uint saveStackType, string blockName)
        {
            if (values.Length != expectedCount || standardDeviations.Length != expectedCount)
            {
                throw new InvalidDataException($"Save type {saveStackType} requires {expectedCount} {blockName} values and standard deviations, " +                    $"but the datastack contains {values.Length} values and {standardDeviations.Length} standard deviations.");
            }
            writer.WriteFloats(values);
            writer.WriteFloats(standardDeviations);
        }

        /// <summary>
        /// Runs Merge with this record as the Rx side; the return value is dropped because Merge
        /// modifies this instance.
        /// </summary>
        public void MergeWithTx(Datastack tx, bool merge_gps = true)
        {
            Merge(this, tx, merge_gps);
        }

        /// <summary>
        /// Mutates rx in place and returns it. The Tx readings, TxTemp and both aux dictionaries
        /// are assigned by reference, so later changes through tx show up in rx. With merge_gps,
        /// the Tx start position becomes rx's first device position. The fixed aux doubles are not
        /// copied.
        /// </summary>
        public static Datastack Merge(Datastack rx, Datastack tx, bool merge_gps)
        {
            rx.TxCurrent = tx.TxCurrent;
            rx.TxHPInVolt = tx.TxHPInVolt;
            rx.TxLPInVolt = tx.TxLPInVolt;
            rx.TxRegOutVolt = tx.TxRegOutVolt;
            rx.TxTemp = tx.TxTemp;
            rx.TxOn = tx.TxOn;
            rx.AuxDevice1Values = tx.AuxDevice1Values;
            rx.AuxDevice2Values = tx.AuxDevice2Values;
            if (merge_gps)
            {
                rx.GPSDevice1 = tx.GPSStart;
            }
            return rx;
        }

        /// <summary>
        /// Compares major versions only: with both minors zero, any file whose major is at least
        /// major_check passes.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int major_check)
        {
            return CheckVersion(major_file_version, 0, major_check, 0);
        }

        /// <summary>
        /// True when the file version is at least major_check.minor_check. Example: 4.2 against 4.3
        /// gives false, while 5.0 against 4.5 gives true because a higher major ignores the minors.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int minor_file_version, int major_check, int minor_check=0)
        {
            if (major_file_version < major_check)
            {
                return false;
            }
            if (major_file_version == major_check && minor_file_version < minor_check)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Treats input as decimal digits and reports whether any digit equals contains. Example:
        /// 123 has the digits 3, 2 and 1, so 2 is found. An input of 0 never matches, and values
        /// above 9 are rejected because they cannot be a single digit.
        /// </summary>
        private static bool UIntContains(uint input, int contains)
        {
            if (contains > 9)
            {
                throw new ArgumentOutOfRangeException();
            }

            while (input > 0)
            {
                if (input % 10 == contains)
                    return true;

                input /= 10;
            }

            return false;
        }

    }
}
