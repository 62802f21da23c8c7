/*
 * Loads, saves and merges whole RALNEVAN files, each a Header followed by a sequence of Datastack
 * records. Reading builds the Header from a RALNEVANReader, then hands the same reader, with the
 * header's version and save-stack type, to DatastackLoader for the records. Merging pairs each RX
 * record with a TX record by GPS start time, copies TX values onto it through Datastack.Merge, and
 * rewrites the RX header's protocol text with TX positions and instrument info. Writing goes
 * through RALNEVANWriter.ToFile.
 */
using BrabeLio.Protocol;
using BrabeLio.RALNEVAN;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using FileReaderNET.RALNEVAN.Collections;

namespace FileReaderNET.RALNEVAN
{
    public class RALNEVANFile
    {
        public const int LATEST_SUPPORTED_MAJOR_VERSION = 4;
        public const int LATEST_SUPPORTED_MINOR_VERSION = 4;

        private Header _Header;
        private readonly IDatastackCollection _datastackCollection;
        public IEnumerable<Datastack> Datastacks => _datastackCollection.Datastacks;
        /// <summary>
        /// Builds a new list on every access.
        /// </summary>
        public List<Datastack> AllDatastacks => _datastackCollection.Datastacks.ToList();
        public Header Header => _Header;

        /// <summary>
        /// The header must be read first because its version and save-stack type decide how each
        /// record is parsed.
        /// </summary>
        public RALNEVANFile(RALNEVANReader reader)
        {
            _Header = new Header(reader);
            _datastackCollection = new FileReaderNET.RALNEVAN.Collections.DatastackLoader(
                reader,
                _Header.FileVersionMajor,
                _Header.FileVersionMinor,
                _Header.SaveStackType);
        }
        public RALNEVANFile(Header header, IEnumerable<Datastack> datastacks)
        {
            _Header = header;
            _datastackCollection = new FileReaderNET.RALNEVAN.Collections.DatastackCollection(datastacks);
        }

        public static RALNEVANFile Read(string file_path, out ProtocolMessageCollection messages)
        {
            // All records are collected into a list before the reader is disposed at the end of
            // the using block, so the returned file does not depend on the open file.
            using (RALNEVANReader reader = new(file_path))
            {
                messages = reader.ProtocolMessages;
                Header header = new Header(reader);
                List<Datastack> datastacks = new List<Datastack>();
                foreach (var datastack in new FileReaderNET.RALNEVAN.Collections.DatastackLoader(
                    reader,
                    header.FileVersionMajor,
                    header.FileVersionMinor,
                    header.SaveStackType).Datastacks)
                {
                    datastacks.Add(datastack);
                }
                return new RALNEVANFile(header, datastacks);
            }
        }

        public static RALNEVANFile Read(string file_path)
        {
            return Read(file_path, out _);
        }

        public static RALNEVANFile Read(Stream stream, out ProtocolMessageCollection messages)
        {
            // Unlike the path overload, this reader is not disposed here and is passed on to the
            // loader.
            RALNEVANReader reader = new RALNEVANReader(stream);
            messages = reader.ProtocolMessages;
            return new RALNEVANFile(reader);
        }

        public static RALNEVANFile Read(Stream stream)
        {
            return Read(stream, out _);
        }

        public static void Write(string file_path, Header header, IEnumerable<Datastack> datastacks)
        {
            RALNEVANWriter.ToFile(file_path, header, datastacks);
        }

        public void Save(string file_path)
        {
            RALNEVANWriter.ToFile(file_path, this.Header, this.Datastacks);
        }

        /// <summary>
        /// Sets TxRx to 'B' on both headers. Each RX record is merged with the first TX record, in
        /// TX file order, that has the same HighMoment and a millisecond-truncated start time
        /// within 1000 ms; this is not necessarily the closest one. RX records later than the last
        /// TX time are dropped, and unmatched RX records are merged with themselves. The merge is a
        /// deferred LINQ query, so Datastack.Merge runs when the result's records are enumerated.
        /// </summary>
        public static RALNEVANFile Merge(string tx_file_path, string rx_file_path, bool throw_errors = true)
        {
            RALNEVANFile rx = RALNEVANFile.Read(rx_file_path);
            RALNEVANFile tx = RALNEVANFile.Read(tx_file_path);

            rx.Header.TxRx = 'B';
            tx.Header.TxRx = 'B';

            // Prepare TX list and maximum timestamp for early exit
            var txList = tx.Datastacks.ToList();
            // With no TX records the limit is DateTime.MinValue, so every RX record later than
            // that is filtered out.
            DateTime maxTxTime = txList.Count > 0
                ? txList.Max(tx => TruncateToMilliseconds(tx.GPSStart.Time))
                : DateTime.MinValue;

            // Process RX datastacks merging with the first TX within 1000 ms
            var merged = rx.Datastacks
                .Where(rx => TruncateToMilliseconds(rx.GPSStart.Time) <= maxTxTime)
                .Select(rx =>
                {
                    var rxTime = TruncateToMilliseconds(rx.GPSStart.Time);
                    var matchingTx = txList.FirstOrDefault(tx =>
                        tx.HighMoment == rx.HighMoment &&   // Only match TX with the same moment type
                        Math.Abs((TruncateToMilliseconds(tx.GPSStart.Time) - rxTime).TotalMilliseconds) <= 1000);

                    return Datastack.Merge(rx, matchingTx ?? rx, merge_gps: true);
                });

            ApplyTxHeaderToRx(rx.Header, tx.Header);

            return new RALNEVANFile(rx.Header, merged);
        }

        /// <summary>
        /// Drops sub-millisecond ticks while keeping Kind; for example, 12:00:00.0007 becomes
        /// 12:00:00.000.
        /// </summary>
        private static DateTime TruncateToMilliseconds(DateTime dt)
        {
            return new DateTime(dt.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, dt.Kind);
        }

        /// <summary>
        /// Pairs RX and TX records by position, not by time; Zip stops at the shorter file, so any
        /// extra records are not written. When throw_errors is true, the protocol strings must
        /// match exactly.
        /// </summary>
        public static void Merge(string tx_file_path, string rx_file_path, string out_path, bool throw_errors = true)
        {
            RALNEVANFile rx = RALNEVANFile.Read(rx_file_path);
            RALNEVANFile tx = RALNEVANFile.Read(tx_file_path);
            if (throw_errors && rx.Header.ProtocolString != tx.Header.ProtocolString)
            {
                throw new InvalidOperationException("Protocol strings do not match");
            }

            var newDatastacks = rx.Datastacks.Zip(tx.Datastacks).Select(pair => Datastack.Merge(pair.First, pair.Second, merge_gps: true));
            RALNEVANWriter.ToFile(out_path, rx.Header, newDatastacks);
        }

        /// <summary>
        /// Merges an RX .ralnevan file against a pooled pre-parsed TX datastack list.
        /// </summary>
        public static RALNEVANFile MergePooledTx(
            IReadOnlyList<Datastack> txPool,
            string rx_file_path,
            double toleranceMs)
        {
            // The TX pool is parsed by the caller so it can be reused across many RX files; only
            // the RX file is read here.
            var rx = Read(rx_file_path);
            rx.Header.TxRx = 'B';

            var merged = MergeRecordsPooledTx(rx.Datastacks, txPool, toleranceMs);
            return new RALNEVANFile(rx.Header, merged);
        }

        /// <summary>
        /// Runs the pooled-TX timestamp match loop for an arbitrary RX enumerable.
        /// </summary>
        public static List<Datastack> MergeRecordsPooledTx(
            IEnumerable<Datastack> rxRecords,
            IReadOnlyList<Datastack> txPool,
            double toleranceMs)
        {
            // The pool is split by HighMoment so records only match TX records of the same moment
            // type; each part is held as parallel arrays of sorted ticks and records.
            var lowPool = BuildSortedTxByMoment(txPool, highMoment: false);
            var highPool = BuildSortedTxByMoment(txPool, highMoment: true);
            var maxTxTime = txPool.Count > 0
                ? txPool.Max(tx => TruncateToMilliseconds(tx.GPSStart.Time))
                : DateTime.MinValue;

            var matched = new List<Datastack>();
            foreach (var rx in rxRecords)
            {
                var rxTime = TruncateToMilliseconds(rx.GPSStart.Time);
                // RX records later than the last TX time are left out of the result; the rest are
                // always kept, merged with themselves when no TX record is within tolerance.
                if (rxTime > maxTxTime) continue;

                var pool = rx.HighMoment ? highPool : lowPool;
                var matchingTx = FindClosestTx(pool, rxTime, toleranceMs);
                matched.Add(Datastack.Merge(rx, matchingTx ?? rx, merge_gps: true));
            }
            return matched;
        }

        private static (long[] Ticks, Datastack[] Items) BuildSortedTxByMoment(IReadOnlyList<Datastack> pool, bool highMoment)
        {
            var items = pool.Where(tx => tx.HighMoment == highMoment)
                            .OrderBy(tx => TruncateToMilliseconds(tx.GPSStart.Time).Ticks)
                            .ToArray();
            var ticks = new long[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                ticks[i] = TruncateToMilliseconds(items[i].GPSStart.Time).Ticks;
            }
            return (ticks, items);
        }

        private static Datastack FindClosestTx((long[] Ticks, Datastack[] Items) pool, DateTime rxTime, double toleranceMs)
        {
            if (pool.Items.Length == 0) return null;

            var target = rxTime.Ticks;
            // BinarySearch returns the match index or the complement of the insertion point, so
            // idx-1 and idx are the neighbours on either side of target. For ticks 10, 20, 30 and
            // target 24 it returns ~2, so idx is 2, the differences are 4 and 6, and 20 wins; on a
            // tie the earlier one is kept because the comparison is strict.
            var idx = Array.BinarySearch(pool.Ticks, target);
            if (idx < 0) idx = ~idx;

            Datastack best = null;
            long bestDiff = long.MaxValue;
            for (int i = idx - 1; i <= idx; i++)
            {
                if (i < 0 || i >= pool.Ticks.Length) continue;
                var diff = Math.Abs(pool.Ticks[i] - target);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = pool.Items[i];
                }
            }

            // The closest neighbour is still rejected if it is farther than toleranceMs.
            var diffMs = bestDiff / (double)TimeSpan.TicksPerMillisecond;
            return diffMs <= toleranceMs ? best : null;
        }

        /// <summary>
        /// Takes the coil and loop positions from the TX header's parsed RxTxSpecs, writes them
        /// into the RX protocol text with two decimals, and replaces everything from
        /// [InstrumentInfo] to the end with the TX text's section. Only ProtocolString changes; the
        /// RX header's parsed sections still hold the values parsed when it was read.
        /// </summary>
        private static void ApplyTxHeaderToRx(Header rxHeader, Header txHeader)
        {
            Vector3 rxCoilPos = txHeader.RxTxSpecs.RxCoil_XYZPos;
            Vector3 txLoopPos = txHeader.RxTxSpecs.TxLoop_XYZPos;

            string rxText = rxHeader.ProtocolString;
            string txText = txHeader.ProtocolString;

            // Replace RxCoil_XYZPos
            int rxIdx = rxText.IndexOf("RxCoil_XYZPos");
            int rxEnd = rxText.IndexOf('\n', rxIdx);
            // Replace swaps every occurrence of the old line text. The span runs up to but not
            // including the next '\n', so with CRLF text the '\r' is part of the replaced span.
            rxText = rxText.Replace(
                rxText.Substring(rxIdx, rxEnd - rxIdx),
                $"RxCoil_XYZPos = {rxCoilPos.X:F2}, {rxCoilPos.Y:F2}, {rxCoilPos.Z:F2} " // trailing space intentional
            );

            // Replace TxLoop_XYZPos
            int txIdx = rxText.IndexOf("TxLoop_XYZPos");
            int txEnd = rxText.IndexOf('\n', txIdx);
            rxText = rxText.Replace(
                rxText.Substring(txIdx, txEnd - txIdx),
                $"TxLoop_XYZPos = {txLoopPos.X:F2}, {txLoopPos.Y:F2}, {txLoopPos.Z:F2}"
            );

            // Replace section: start from “[InstrumentInfo]” to end of string
            int instrStart = rxText.IndexOf("[InstrumentInfo]");
            int instrStartTx = txText.IndexOf("[InstrumentInfo]");
            rxText = rxText.Replace(
                rxText.Substring(instrStart),
                txText.Substring(instrStartTx)
            );

            // Finally apply back to RX header
            rxHeader.ProtocolString = rxText;
        }
    }
}
