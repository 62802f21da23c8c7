/*
 * Loads and saves RALNEVAN data files as a Header plus a sequence of Datastack records, and merges
 * a transmitter and a receiver recording into one file. Reading from a path reads every datastack
 * into a list before its reader is disposed. Reading from a stream keeps the reader and pulls
 * datastacks lazily through DatastackLoader, caching each one so later enumerations replay the
 * cache. DatastackEnumerable wraps a given sequence with the same caching. The Header is always
 * read before any datastack, because its version numbers and save-stack type are passed to every
 * ReadDatastack call.
 */
using FileReaderNET.RALNEVAN;
using BrabeLio.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrabeLio.RALNEVAN
{
    public class RALNEVANFile
    {
        public const int LATEST_SUPPORTED_MAJOR_VERSION = 4;

        public const int LATEST_SUPPORTED_MINOR_VERSION = 4;

        public IEnumerable<Datastack> Datastacks { get { return _DatastackCollection.Datastacks; } }

        /// <summary>
        /// Each access enumerates Datastacks into a new list; on a lazily loaded file this reads
        /// all remaining datastacks from the reader.
        /// </summary>
        public List<Datastack> AllDatastacks { get { return _DatastackCollection.Datastacks.ToList(); } }

        public Header Header { get { return _Header; } }

        private Header _Header;

        private DatastackCollection _DatastackCollection;

        /// <summary>
        /// The header is built first because the loader needs its version numbers and save-stack
        /// type; datastacks are read only when Datastacks is enumerated.
        /// </summary>
        public RALNEVANFile(RALNEVANReader reader)
        {
            _Header = new Header(reader);
            _DatastackCollection = new DatastackLoader(reader, _Header.FileVersionMajor, _Header.FileVersionMinor, _Header.SaveStackType);
        }

        public RALNEVANFile(Header header, IEnumerable<Datastack> datastacks)
        {
            _Header = header;
            _DatastackCollection = new DatastackEnumerable(datastacks);
        }

        /// <summary>
        /// The reader is disposed when this method returns, so all datastacks are copied into a
        /// list inside the using scope instead of keeping the lazy loader.
        /// </summary>
        public static RALNEVANFile Read(string file_path, out ProtocolMessageCollection messages)
        {
            using var reader = new RALNEVANReader(file_path);
            messages = reader.ProtocolMessages;
            var header = new Header(reader);
            var loader = new DatastackLoader(reader, header.FileVersionMajor, header.FileVersionMinor, header.SaveStackType);
            List<Datastack> datastacks = new List<Datastack>();
            // Ends when the loader's sequence ends, that is when ReadDatastack throws.
            foreach(Datastack datastack in loader.Datastacks)
            {
                datastacks.Add(datastack);
            }
            return new RALNEVANFile(header, datastacks);
        }

        public static RALNEVANFile Read(string file_path)
        {
            return Read(file_path, out var _);
        }

        /// <summary>
        /// The reader is not disposed here; the returned file's loader keeps reading from it, so
        /// the stream must stay open until Datastacks has been fully enumerated.
        /// </summary>
        public static RALNEVANFile Read(Stream stream, out ProtocolMessageCollection messages)
        {
            var reader = new RALNEVANReader(stream);
            messages = reader.ProtocolMessages;

            return new RALNEVANFile(reader);
        }

        public static RALNEVANFile Read(Stream stream)
        {
            return Read(stream, out var _);
        }

        public static void Write(string file_path, Header header, IEnumerable<Datastack> datastacks)
        {
            RALNEVANWriter.ToFile(file_path, header, datastacks);
        }

        public void Save(string file_path)
        {
            // On a lazily loaded file this enumeration reads the remaining datastacks from the
            // reader while writing.
            RALNEVANWriter.ToFile(file_path, this.Header, this.Datastacks);
        }

        /// <summary>
        /// Gets the file as if it were a BiStatic
        /// </summary>
        public static RALNEVANFile Merge(string tx_file_path, string rx_file_path, bool throw_errors = true)
        {
            var rx = Read(rx_file_path);
            var tx = Read(tx_file_path);

            // Both headers are marked 'B'; the rx header becomes the header of the merged file.
            rx.Header.TxRx = 'B';
            tx.Header.TxRx = 'B';

            var txList = tx.Datastacks.ToList();
            // Latest tx start time, truncated to milliseconds; with no tx datastacks it is
            // DateTime.MinValue, so the filter below passes only rx stacks whose start time is
            // MinValue.
            DateTime maxTxTime = txList.Count > 0 ? txList.Max(tx => TruncateToMilliseconds(tx.GPSStart.Time)) : DateTime.MinValue;
            // Deferred query: the filtering and merging run when the returned file's Datastacks is
            // enumerated, not here.
            IEnumerable<Datastack> commonRxDatastacks = rx.Datastacks
            .Where(rx => TruncateToMilliseconds(rx.GPSStart.Time) <= maxTxTime)
            .Select(rx =>
            {
                var rxTime = TruncateToMilliseconds(rx.GPSStart.Time);
                // find the matching TX datastack
                var matchingTx = txList.FirstOrDefault(tx =>
                    tx.HighMoment == rx.HighMoment &&
                    Math.Abs((TruncateToMilliseconds(tx.GPSStart.Time) - rxTime).TotalMilliseconds) <= 1000);
                // An rx stack with no matching tx stack is merged with itself.
                return Datastack.Merge(rx, matchingTx ?? rx, true);
            });

            // Both coil positions come from the tx header and overwrite the matching lines in the
            // rx protocol text.
            var rx_coilvec = tx.Header.RxTxSpecs.RxCoil_XYZPos;
            var tx_coilvec = tx.Header.RxTxSpecs.TxLoop_XYZPos;
            string rx_protocol_string = rx.Header.ProtocolString;
            string tx_protocol_string = tx.Header.ProtocolString;

            // The line runs from the key to the next '\n'; if the key or a following newline is
            // missing, IndexOf returns -1 and IndexOf or Substring throws
            // ArgumentOutOfRangeException.
            int rx_start_index = rx_protocol_string.IndexOf("RxCoil_XYZPos");
            int rx_line_end = rx_protocol_string.IndexOf('\n', rx_start_index);

            // Replace swaps every occurrence of the found line text, writing two decimals, e.g.
            // "RxCoil_XYZPos = 1.20, -3.00, 0.50".
            rx_protocol_string = rx_protocol_string.Replace(rx_protocol_string.Substring(rx_start_index, rx_line_end - rx_start_index), $"RxCoil_XYZPos = {rx_coilvec.X:F2}, {rx_coilvec.Y:F2}, {rx_coilvec.Z:F2} ");
            rx_start_index = rx_protocol_string.IndexOf("TxLoop_XYZPos");
            rx_line_end = rx_protocol_string.IndexOf('\n', rx_start_index);
            rx_protocol_string = rx_protocol_string.Replace(rx_protocol_string.Substring(rx_start_index, rx_line_end - rx_start_index), $"TxLoop_XYZPos = {tx_coilvec.X:F2}, {tx_coilvec.Y:F2}, {tx_coilvec.Z:F2}");

            // Everything from "[InstrumentInfo]" to the end of the rx text is replaced by the tx
            // text from its own "[InstrumentInfo]" onward; a missing section gives -1 and
            // Substring throws.
            int rx_inst_info_start_index = rx_protocol_string.IndexOf("[InstrumentInfo]");
            int tx_inst_info_start_index = tx_protocol_string.IndexOf("[InstrumentInfo]");

            rx_protocol_string = rx_protocol_string.Replace(rx_protocol_string.Substring(rx_inst_info_start_index), tx_protocol_string.Substring(tx_inst_info_start_index));
            rx.Header.ProtocolString = rx_protocol_string;

            return new RALNEVANFile(rx.Header, commonRxDatastacks);
        }

        /// <summary>
        /// Integer division drops the sub-millisecond ticks and the Kind is kept; with 10,000 ticks
        /// per millisecond, 12,345 ticks become 10,000.
        /// </summary>
        private static DateTime TruncateToMilliseconds(DateTime dt)
        {
            long msInTicks = TimeSpan.TicksPerMillisecond;
            return new DateTime(dt.Ticks / msInTicks * msInTicks, dt.Kind);
        }

        /// <summary>
        /// Merges TX waveform sets into RX waveform sets.
        /// </summary>
        public static void Merge(string tx_file_path, string rx_file_path, string out_path, bool throw_errors = true)
        {
            // Datastacks are paired only by position; Zip stops at the shorter file, so any extra
            // datastacks in the longer file are not written. throw_errors only controls the
            // protocol-string check.
            var rx = Read(rx_file_path);
            var tx = Read(tx_file_path);

            if (throw_errors && rx.Header.ProtocolString != tx.Header.ProtocolString)
                throw new InvalidOperationException("Protocol strings do not match");

            RALNEVANWriter.ToFile(out_path, rx.Header, rx.Datastacks.Zip(tx.Datastacks)
                                                            .Select(pair => Datastack.Merge(pair.First, pair.Second, true)));
        }

        #region RALNEVANFile

        /// <summary>
        /// Caches items as they are enumerated; only after an enumeration runs to its end do later
        /// reads return the cache. Until then, each new enumeration starts the source again and
        /// appends to _LoadedDatastacks.
        /// </summary>
        public class DatastackEnumerable : DatastackCollection
        {
            private List<Datastack> _LoadedDatastacks;
            private IEnumerable<Datastack> _Datastacks;
            private bool _Loaded;

            public DatastackEnumerable(IEnumerable<Datastack> datastacks)
            {
                _LoadedDatastacks = new List<Datastack>();
                _Datastacks = datastacks;
            }

            public IEnumerable<Datastack> Datastacks
            {
                get
                {
                    if (_Loaded) return _LoadedDatastacks;
                    return ReadDatastacks();
                }
            }

            private IEnumerable<Datastack> ReadDatastacks()
            {
                foreach (Datastack datastack in _Datastacks)
                {
                    // A null element ends the sequence; because the loop then exits normally, the
                    // collection is still marked as loaded.
                    if (datastack == null) break;
                    _LoadedDatastacks.Add(datastack);
                    yield return datastack;
                }
                // Reached only when an enumerator runs to its end, not when it is abandoned early.
                _Loaded = true;
            }
        }

        /// <summary>
        /// All enumerators share _LoadedList, so one enumerator can replay datastacks that another
        /// has already read from the reader.
        /// </summary>
        public class DatastackLoader : DatastackCollection
        {
            private List<Datastack> _LoadedList;

            private RALNEVANReader _Reader;
            private bool _Loaded = false;
            private int _MajorVersion;
            private int _MinorVersion;
            private uint _SaveStackType;

            public IEnumerable<Datastack> Datastacks
            {
                get
                {
                    if (_Loaded) return _LoadedList;

                    return ReadDatastacks();
                }
            }

            private int _Position = -1;

            public DatastackLoader(RALNEVANReader reader, int major_file_version, int minor_file_version, uint save_stack_type)
            {
                _Reader = reader;
                _LoadedList = new List<Datastack>();
                _MajorVersion = major_file_version;
                _MinorVersion = minor_file_version;
                _SaveStackType = save_stack_type;
            }

            /// <summary>
            /// index walks the cache first; when it catches up, one more datastack is read and the
            /// loop yields it from the cache on the next pass.
            /// </summary>
            private IEnumerable<Datastack> ReadDatastacks()
            {
                int index = 0;
                while (true)
                {
                    if (index < _LoadedList.Count)
                    {
                        yield return _LoadedList[index++];
                        continue;
                    }
                    if (_Loaded) yield break;
                    Datastack datastack = null;
                    // Any exception from ReadDatastack ends the sequence for good, and the
                    // exception itself is discarded.
                    try
                    {
                        datastack = _Reader.ReadDatastack(_MajorVersion, _MinorVersion, _SaveStackType);
                    }
                    catch (Exception)
                    {
                        _Loaded = true;
                        // assume we've hit the end of the file
                        yield break;
                    }


                    // A null result is not cached, and the loop calls ReadDatastack again.
                    if (datastack != null)
                    {
                        _LoadedList.Add(datastack);
                    }
                }
            }
        }
        /// <summary>
        /// Common shape so RALNEVANFile can hold either a reader-backed loader or a given sequence.
        /// </summary>
        public interface DatastackCollection
        {
            public IEnumerable<Datastack> Datastacks { get; }
        }

        #endregion RALNEVANFile
    }
}
