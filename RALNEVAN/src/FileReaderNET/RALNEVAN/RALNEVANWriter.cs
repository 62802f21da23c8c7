/*
 * Extends BinaryWriter with the encodings used by RALNEVAN streams, plus entry points that write a
 * header followed by its datastacks. ToFile and ToStream both take the save stack type and version
 * from the header, so every datastack is written in the header's layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FileReaderNET.RALNEVAN
{
    /// <summary>
    /// Thrown by GPS.Write when asked for a major version below 4.
    /// </summary>
    [Serializable]
    public class UnsupportedVersionException : Exception
    {
        public UnsupportedVersionException() { }
        public UnsupportedVersionException(string message) : base(message) { }
        public UnsupportedVersionException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// BinaryWriter with support for .ralnevan files.
    /// </summary>
    public class RALNEVANWriter : BinaryWriter
    {
        public RALNEVANWriter(Stream output) : base(output)
        {

        }

        /// <summary>
        /// The length prefix is a 32-bit count of UTF-8 bytes, not BinaryWriter's 7-bit encoded
        /// length; for example, 'abc' becomes the int 3 followed by three bytes.
        /// </summary>
        public void WriteString(string value)
        {
            byte[] encoded = Encoding.UTF8.GetBytes(value);
            this.Write(encoded.Length);
            this.Write(encoded);
        }

        /// <summary>
        /// Writes a UTF-16 character (Counter to Unicode characters). Used in .sit files.
        /// </summary>
        /// <param name="value"></param>
        public void Write16BitChar(char value)
        {
            this.Write(Convert.ToUInt16(value));
        }

        /// <summary>
        /// Writes a 32-bit integer. Used in .ralnevan files.
        /// </summary>
        /// <param name="value"></param>
        public void WriteInt(int value)
        {
            this.Write(value);
        }

        /// <summary>
        /// Writes a 32-bit floating-point number. Used in .ralnevan files.
        /// </summary>
        /// <param name="value"></param>
        public void WriteFloat(float value)
        {
            this.Write(value);
        }

        /// <summary>
        /// Null entries are skipped without writing anything.
        /// </summary>
        public void WriteDatastacks(IEnumerable<Datastack> datastacks, uint save_stack_type, int major_file_version, int minor_file_version)
        {
            foreach (Datastack datastack in datastacks)
            {
                datastack?.Write(this, save_stack_type, major_file_version, minor_file_version);
            }
        }

        /// <summary>
        /// Writes one byte: true for channel B, false for A.
        /// </summary>
        public void WriteChannelID(Datastack.ChannelID channelID)
        {
            this.Write(channelID == Datastack.ChannelID.B);
        }

        public void WriteFloats(float[] values)
        {
            foreach (float value in values)
            {
                this.Write(value);
            }
        }

        /// <summary>
        /// Each '$' goes through BinaryWriter's char encoding, which with the default UTF-8 is one
        /// byte apiece.
        /// </summary>
        public void WriteEndTag()
        {
            this.Write('$');
            this.Write('$');
            this.Write('$');
            this.Write('$');
            this.Write('$');
            this.Write('$');
            this.Write('$');
            this.Write('$');
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, and disposing the writer also closes the
        /// file.
        /// </summary>
        public static void ToFile(string path, Header header, IEnumerable<Datastack> datastacks)
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                using (RALNEVANWriter writer = new RALNEVANWriter(file))
                {
                    header.Write(writer);
                    writer.WriteDatastacks(datastacks, header.SaveStackType, header.FileVersionMajor, header.FileVersionMinor);
                }

            }
        }

        /// <summary>
        /// The writer is not disposed, so output stays open for the caller; the header and
        /// datastack writes flush their own data.
        /// </summary>
        public static void ToStream(Stream output, Header header, IEnumerable<Datastack> datastacks)
        {
            RALNEVANWriter writer = new RALNEVANWriter(output);
            header.Write(writer);
            writer.WriteDatastacks(datastacks, header.SaveStackType, header.FileVersionMajor, header.FileVersionMinor);
        }
    }
}
