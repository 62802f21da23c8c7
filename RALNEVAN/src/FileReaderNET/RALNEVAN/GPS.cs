/*
 * Reads and writes a GPS fix inside a datastack, with the layout switching on the file version:
 * the time encoding changes at 4.0, coordinate precision at 4.1 and the satellite fields at 4.3.
 * The parameterless constructor gives an all-zero fix at the Unix epoch, used where a file has no
 * device positions. Write supports only major version 4 and later.
 */
using BrabeLio.RALNEVAN;
using System;

namespace FileReaderNET.RALNEVAN
{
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

        public GPS()
        {
            this.Time = DateTime.UnixEpoch;
            this.Speed = 0;
            this.COG = 0;
            this.Lock = false;
            this.Mode = 0;
            this.Latitude = 0;
            this.Longitude = 0;
            this.Altitude = 0;
            this.Satelites = 0;
            this.Quality = 0;
        }
        public GPS(RALNEVANReader reader, int major_file_version, int minor_file_version, bool is_start = true)
        {
            // Before version 4, time is a double count of days from the base below, the OLE
            // Automation origin, so 1.5 means one day and twelve hours after it. From version 4
            // on, time is whole microseconds since the Unix epoch.
            if (major_file_version < 4)
            {
                this.Time = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc).AddDays(reader.ReadDouble());
            }
            else
            {
                this.Time = DateTime.UnixEpoch.AddMicroseconds((double)reader.ReadUInt64());
            }

            this.Speed = reader.ReadSingle();
            this.COG = reader.ReadSingle();
            this.Lock = reader.ReadBoolean();
            this.Mode = reader.ReadByte();

            // Pre-4 records carry two 16-bit characters here, which are consumed and dropped.
            if (major_file_version < 4)
            {
                reader.Read16BitChar();
                reader.Read16BitChar();
            }

            // Coordinates are 32-bit floats before 4.1 and 64-bit doubles from 4.1 on.
            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 1))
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
            // Before 4.3 only stop records carry satellite count and quality; start records leave
            // both at 0.
            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 3))
            {
                if (!is_start)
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
        /// Mirrors the reading constructor for 4.x and later. Time is written as microseconds since
        /// the Unix epoch, and the cast drops any fractional part.
        /// </summary>
        public void Write(RALNEVANWriter writer, int major_file_version, int minor_file_version, bool is_start = true)
        {
            if (major_file_version < 4)
            {
                throw new UnsupportedVersionException($"Unsupported version: {major_file_version}, requires atleast 4.0 or higher");
            }
            TimeSpan totalTime = Time - DateTime.UnixEpoch;
            writer.Write((ulong)totalTime.TotalMicroseconds);

            writer.Write(this.Speed);
            writer.Write(this.COG);
            writer.Write(this.Lock);
            writer.Write(this.Mode);
            // Only 4.0 still uses float coordinates, so any precision beyond a float is lost
            // there.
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
                if (!is_start)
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
}
