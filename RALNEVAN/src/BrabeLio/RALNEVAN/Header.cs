/*
 * Holds the header of a RALNEVAN file: version bytes, the protocol text and fixed instrument
 * fields. The constructor reads them in file order and parses the protocol text once with
 * ProtocolReader, whose sections are exposed through the read-only properties. Write emits the
 * same fields in the same order, and ComputeHash fingerprints the protocol text while ignoring the
 * position lines.
 */
using FileReaderNET.RALNEVAN;
using BrabeLio.Protocol;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrabeLio.RALNEVAN
{
    public class Header
    {
        public string ProtocolString;

        /// <summary>
        /// These sections come from parsing at construction only; later edits to ProtocolString are
        /// not reflected in them.
        /// </summary>
        public ProtocolMeta Meta { get { return _ProtocolReader.Meta; } }

        public ProtocolTiming Timing { get { return _ProtocolReader.Timing; } }

        public ProtocolAux Aux { get { return _ProtocolReader.Aux; } }

        public ProtocolGate Gate { get { return _ProtocolReader.Gate; } }

        public ProtocolProcessing Processing { get { return _ProtocolReader.Processing; } }

        public ProtocolTapering Tapering { get { return _ProtocolReader.Tapering; } }

        public ProtocolRxTxSpecs RxTxSpecs { get { return _ProtocolReader.RxTxSpecs; } }

        public ProtocolProcessedGateTimes ProcessedGateTimes { get { return _ProtocolReader.ProcessedGateTimes; } }

        public ProtocolInstrumentInfo InstrumentInfo { get { return _ProtocolReader.InstrumentInfo; } }

        public byte FileVersionMajor;
        public byte FileVersionMinor;

        public uint SaveStackType;

        public byte BoxId;

        public char TxRx;

        public byte[] SerialNumber;
        public float FirmwareVersion;
        public byte[] PickupAmpSN;

        private ProtocolReader _ProtocolReader;

        public Header(RALNEVANReader reader)
        {
            FileVersionMajor = reader.ReadByte();
            FileVersionMinor = reader.ReadByte();
            // This is wrong, but because its not used, 
            // its not worth correcting the bytes to char conversion
            reader.ReadString();

            ProtocolString = reader.ReadString();
            // Parsing needs the file version, and parser messages go into the reader's
            // ProtocolMessages collection.
            _ProtocolReader = new ProtocolReader(FileVersionMajor, FileVersionMinor, reader.ProtocolMessages);
            _ProtocolReader.Loads(ProtocolString);

            this.SaveStackType = reader.ReadUInt32();
            this.BoxId = reader.ReadByte();
            // TxRx is a two-byte char before version 4 and is read with ReadChar from version 4
            // on; Write mirrors this choice based on FileVersionMajor.
            if (FileVersionMajor < 4)
            {
                this.TxRx = reader.Read16BitChar();
            } else
            {
                this.TxRx = reader.ReadChar();
            }
            // SerialNumber and PickupAmpSN are read as fixed 8-byte and 4-byte fields.
            this.SerialNumber = reader.ReadBytes(8);
            this.FirmwareVersion = reader.ReadSingle();
            this.PickupAmpSN = reader.ReadBytes(4);
        }

        public void Write(RALNEVANWriter writer)
        {
            writer.Write(FileVersionMajor);
            writer.Write(FileVersionMinor);
            // Annoying but this is broken and cannot be fixed because it's always been broken.
            // It doesn't ever need to be corrected because it's not used, but if it comes to it,
            // it will need to be done on all files ever made...
            writer.WriteString($"VERSION {FileVersionMajor}.{FileVersionMinor}");
            writer.WriteString(ProtocolString);
            writer.Write(SaveStackType);
            writer.Write(BoxId);
            if(FileVersionMajor < 4)
            {
                writer.Write16BitChar(TxRx);
            } else {
                writer.Write(TxRx);
            }
            writer.Write(SerialNumber);
            writer.Write(FirmwareVersion);
            writer.Write(PickupAmpSN);

            writer.Flush();
        }

        /// <summary>
        /// Lines starting with either position key are blanked rather than removed, so the line
        /// count is kept, and the lines are rejoined with CRLF. As a result, two headers that
        /// differ only in coil or loop positions, or in LF versus CRLF line endings, hash the same.
        /// The result is the SHA-256 of the UTF-8 bytes, given as 64 uppercase hex digits.
        /// </summary>
        public string ComputeHash()
        {
            string[] lines = ProtocolString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("RxCoil_XYZPos"))
                {
                    lines[i] = "";
                }
                else if (lines[i].StartsWith("TxLoop_XYZPos"))
                {
                    lines[i] = "";
                }
            }
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", lines));
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
