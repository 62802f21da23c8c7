/*
 * Reads RALNEVAN binary data on top of BinaryReader. It adds a length-prefixed string format,
 * datastack reading, and helpers for channel IDs, float arrays and 16-bit characters. Each
 * Datastack is built from this reader together with the file version and save-stack type.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileReaderNET.RALNEVAN;

namespace BrabeLio.RALNEVAN
{
    [Serializable]
    public class RALNEVANEndTagException : Exception
    {
        public RALNEVANEndTagException() { }
        public RALNEVANEndTagException(string message) : base(message) { }
        public RALNEVANEndTagException(string message, Exception inner) : base(message, inner) { }
    }
    public class RALNEVANReader : BinaryReader
    {
        Stream _InputStream;
        /// <summary>
        /// Each reader owns a fresh collection, exposed through ProtocolMessages, which has no
        /// setter.
        /// </summary>
        BrabeLio.Protocol.ProtocolMessageCollection _ProtocolMessages = new BrabeLio.Protocol.ProtocolMessageCollection();
        public BrabeLio.Protocol.ProtocolMessageCollection ProtocolMessages { get { return _ProtocolMessages; } }
        public RALNEVANReader(string input_file) : this(File.OpenRead(input_file))
        {
        }

        public RALNEVANReader(Stream input_stream) : base(input_stream)
        {
            _InputStream = input_stream;
        }

        /// <summary>
        /// The uint prefix counts characters, not bytes, decoded with the reader's encoding. Text
        /// is read in chunks of at most 4096 chars, so a prefix of 10000 takes 4096, 4096 and 1808.
        /// A zero prefix returns "", and an early end of stream throws EndOfStreamException.
        /// </summary>
        public override string ReadString()
        {
            uint remaining = ReadUInt32();
            char[] buffer = new char[(int)Math.Min(remaining, 4096u)];
            var sb = new StringBuilder();
            while (remaining > 0)
            {
                int read = Read(buffer, 0, (int)Math.Min(remaining, (uint)buffer.Length));
                if (read == 0)
                    throw new EndOfStreamException();
                sb.Append(buffer, 0, read);
                remaining -= (uint)read;
            }
            return sb.ToString();
        }
        public Datastack ReadDatastack(int major_file_version, int minor_file_version, uint save_stack_type)
        {
            return new Datastack(this, major_file_version, minor_file_version, save_stack_type);
        }
        /// <summary>
        /// Nothing is cached here: any exception while building a Datastack ends the sequence
        /// silently, and enumerating again continues from the current stream position.
        /// </summary>
        public IEnumerable<Datastack> ReadDatastacks(int major_file_version, int minor_file_version, uint save_stack_type)
        {
            while(true)
            {
                Datastack? d = null;
                try
                {
                    d = new Datastack(this, major_file_version, minor_file_version, save_stack_type);
                } catch
                {
                    yield break;
                }
                if (d != null)
                    yield return d;
            }
        }
        public Datastack.ChannelID ReadChannelID()
        {
            // Any nonzero byte is B and zero is A.
            return ReadBoolean() ? Datastack.ChannelID.B : Datastack.ChannelID.A;
        }
        /// <summary>
        /// On a short read, only the bytes received are copied, so the trailing floats stay 0; the
        /// bytes are taken in the machine's byte order.
        /// </summary>
        public float[] ReadSingles(int count)
        {
            var data = ReadBytes(count * sizeof(float));
            var f = new float[count];
            Buffer.BlockCopy(data, 0, f, 0, data.Length);
            return f;
        }

        public char Read16BitChar()
        {

            // Reads one little-endian 16-bit code unit, bypassing the reader's encoding.
            return (char)ReadUInt16();
        }
    }
}
