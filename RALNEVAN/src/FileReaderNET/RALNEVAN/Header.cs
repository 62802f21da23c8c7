/*
 * Reads and writes the header that precedes the datastacks: version bytes, a version text, the
 * protocol text, the save stack type and instrument identifiers. The protocol text is parsed once
 * by a ProtocolReader in the reading constructor, and all protocol section properties read from
 * that parsed result. ComputeHashAsync derives a SHA-256 fingerprint from the rxtxspecs and
 * processedgatetimes sections of the protocol text.
 */
using BrabeLio.Protocol;
using BrabeLio.RALNEVAN;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FileReaderNET.RALNEVAN
{
    public class Header
    {
        public string ProtocolString;
        public byte FileVersionMajor;
        public byte FileVersionMinor;
        /// <summary>
        /// Decimal-digit flags passed to every datastack; digits 1, 2 and 3 select its data blocks.
        /// </summary>
        public uint SaveStackType;
        public byte BoxId;
        public char TxRx;
        public byte[] SerialNumber;
        public float FirmwareVersion;
        public byte[] PickupAmpSN;

        /// <summary>
        /// Set only by the reading constructor, so the section properties reflect the protocol text
        /// as read; assigning ProtocolString later does not reparse it.
        /// </summary>
        private ProtocolReader _ProtocolReader;
        public ProtocolMeta Meta { get { return _ProtocolReader.Meta; } }
        public ProtocolTiming Timing { get { return _ProtocolReader.Timing; } }
        public ProtocolAux Aux { get { return _ProtocolReader.Aux; } }
        public ProtocolGate Gate { get { return _ProtocolReader.Gate; } }
        public ProtocolProcessing Processing { get { return _ProtocolReader.Processing; } }

        public ProtocolTapering Tapering { get { return _ProtocolReader.Tapering; } }
        public ProtocolRxTxSpecs RxTxSpecs { get { return _ProtocolReader.RxTxSpecs; } }
        public ProtocolProcessedGateTimes ProcessedGateTimes { get { return _ProtocolReader.ProcessedGateTimes; } }
        public ProtocolInstrumentInfo InstrumentInfo { get { return _ProtocolReader.InstrumentInfo; } }

        public Header(RALNEVANReader reader)
        {
            this.FileVersionMajor = reader.ReadByte();
            this.FileVersionMinor = reader.ReadByte();
            // The version text is discarded on read; Write regenerates it from the version bytes,
            // for example 'VERSION 4.5'.
            _ = reader.ReadString();
            this.ProtocolString = reader.ReadString();
            _ProtocolReader = new ProtocolReader(this.FileVersionMajor, this.FileVersionMinor, reader.ProtocolMessages);
            _ProtocolReader.Loads(this.ProtocolString);
            this.SaveStackType = reader.ReadUInt32();
            this.BoxId = reader.ReadByte();

            // Before major version 4 the Tx/Rx flag is a 16-bit character.
            if (this.FileVersionMajor < 4)
            {
                this.TxRx = reader.Read16BitChar();
            }
            else
            {
                this.TxRx = reader.ReadChar();
            }
            
            this.SerialNumber = reader.ReadBytes(8);
            this.FirmwareVersion = reader.ReadSingle();
            this.PickupAmpSN = reader.ReadBytes(4);
        }

        public void Write(RALNEVANWriter writer)
        {
            writer.Write(this.FileVersionMajor);
            writer.Write(this.FileVersionMinor);
            writer.WriteString($"VERSION {this.FileVersionMajor}.{this.FileVersionMinor}");
            writer.WriteString(this.ProtocolString);
            writer.Write(this.SaveStackType);
            writer.Write(this.BoxId);

            if (this.FileVersionMajor < 4)
            {
                writer.Write16BitChar(this.TxRx);
            }
            else
            {
                writer.Write(this.TxRx);
            }

            writer.Write(this.SerialNumber);
            writer.Write(this.FirmwareVersion);
            writer.Write(this.PickupAmpSN);

            writer.Flush();
        }

        /// <summary>
        /// Hashes only lines inside the rxtxspecs and processedgatetimes sections, matched
        /// case-insensitively. Comment lines, lines before the first header and the position lines
        /// in rxtxspecs are dropped. Kept lines are not trimmed, so whitespace changes the hash,
        /// while LF and CRLF input hash the same because lines are rejoined with CRLF. The result
        /// is 64 uppercase hex characters.
        /// </summary>
        public async Task<string> ComputeHashAsync()
        {
            string[] lines = this.ProtocolString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string currentSection = string.Empty;
            List<string> filteredLines = new List<string>();

            foreach (string line in lines)
            {
                string trimmedLine = line.TrimStart();
                if (trimmedLine.StartsWith(';'))
                    continue;

                // The header pattern runs on the untrimmed line, so an indented header or one with
                // trailing spaces counts as content of the previous section.
                Match sectionMatch = Regex.Match(line, @"^\[(?<section>\w+)\]$");
                if (sectionMatch.Success)
                {
                    currentSection = sectionMatch.Groups["section"].Value;
                    continue;
                }

                if (currentSection == string.Empty)
                    continue;

                switch (currentSection.ToLower())
                {
                    case "rxtxspecs":
                        if (line.Contains("RxCoil_XYZPos") || line.Contains("TxLoop_XYZPos"))
                            continue;
                        else
                            filteredLines.Add(line);
                        break;
                    case "processedgatetimes":
                        filteredLines.Add(line);
                        break;
                    default:
                        continue;
                }
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\r\n", filteredLines))))
                {
                    return BitConverter.ToString(await sha256.ComputeHashAsync(ms)).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// Blocks on the async version; failures surface wrapped in an AggregateException from
        /// Wait.
        /// </summary>
        public string ComputeHash()
        {
            Task<string> task = ComputeHashAsync();
            task.Wait();
            return task.Result;
        }
    }
}
