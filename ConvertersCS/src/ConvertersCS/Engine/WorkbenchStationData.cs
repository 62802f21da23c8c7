/*
 * Builds one set of Workbench import files from every usable ralnevan-file found under a folder.
 * Run reads each file and filters it by header, instrument, version and save type. It sorts the
 * file's datastacks into the eight soft channels and takes a position from the median GPS fix or
 * from the matching .stn file. StackChannels then reduces each channel to per-gate means and
 * errors. The first accepted header is the reference that later files must match, and it is the
 * header the .ttp and .gex writers describe. After all files are read, clashing line numbers are
 * offset, stations are ordered by line, station and time, and the .xyz writer runs first because
 * its gate counts and currents feed the .ttp and .gex writers.
 */
using FileReaderNET.RALNEVAN;
using BrabeLio.Protocol;
using ConvertersCS.Geo;
using ConvertersCS.Math;
using ConvertersCS.Model;
using ConvertersCS.Ralnevan;
using ConvertersCS.Stn;
using ConvertersCS.Waveform;
using ConvertersCS.Writers;

namespace ConvertersCS.Engine;

/// <summary>
/// Workbench import files (.xyz/.ttp/.gex) from all ralnevan-files in a folder.
/// </summary>
internal static class WorkbenchStationData
{
    private static readonly string ExeVer = AppVersion.Current;
    /// <summary>
    /// Cut-off handed to ModifiedZScoreFilter; for each gate, the records it rejects are left out
    /// of the mean and the error.
    /// </summary>
    private const double SpikeThreshold = 3.5;
    /// <summary>
    /// Deepest folder level searched; the root and its direct subfolders both count as depth 1.
    /// </summary>
    private const int MaxFolderDepth = 4;
    /// <summary>
    /// Fixed distance by which an xtem position is moved along the station heading.
    /// </summary>
    private const double DistRxInsToRxCen = 4.9;

    public static EngineResult Run(string folder, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folder))
            return EngineResult.Fail("Input folder does not exist: " + folder);

        // Files are keyed by file name only, so a name that repeats deeper in the tree is read
        // once.
        List<string> ralnevanPaths = FindUniqueRalnevanFiles(folder, MaxFolderDepth);
        if (ralnevanPaths.Count < 1)
            return EngineResult.Fail("No ralnevan-files found under: " + folder);

        // Both stay null until a file yields a station; that first accepted file then fixes them
        // for the whole run.
        Header? firstHeader = null;
        List<int>? softChPresent = null;
        var stations = new List<WorkbenchStation>();

        foreach (string ralnevanPath in ralnevanPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RALNEVANFile ralnevanFile;
            try
            {
                // A file that cannot be read is skipped instead of failing the run.
                ralnevanFile = RALNEVANFile.Read(ralnevanPath);
            }
            catch
            {
                continue;
            }

            Header header = ralnevanFile.Header;
            // A file whose protocol text differs from the first accepted header before
            // [InstrumentInfo] is skipped, so all stations share one setup.
            if (firstHeader != null && !ConstanceHeader(firstHeader, header))
                continue;

            // Only stem-family instruments with file version 3.0 or later and a save type 2 or 3
            // data part get past these checks.
            string instrument = (header.InstrumentInfo.InstrumentType ?? string.Empty).Trim();
            if (!RalnevanHelpers.IsStemFamilyInstrument(instrument))
                continue;
            if (RalnevanHelpers.FileVersion(header) < 3.0)
                continue;

            int estype = header.Aux.SaveStackType;
            if (!RalnevanHelpers.HasSaveType2or3DataPart(estype))
                continue;

            ConversionWaveform.ApplyAlternatingWaveform(header);

            UsfChannels soft = UsfChannels.FromHeader(header);
            var gpsLat = new List<double>();
            var gpsLon = new List<double>();
            var gpsAlt = new List<double>();
            DateTime firstTime = default;
            int dsCount = 0;
            foreach (Datastack ds in ralnevanFile.Datastacks)
            {
                dsCount++;
                if (dsCount == 1)
                    firstTime = ds.GPSStart.Time;
                // Only stacks with a locked start fix contribute, and each adds both its start and
                // its stop position, so the lists grow by two per locked stack.
                if (ds.GPSStart.Lock)
                {
                    gpsLat.Add(ds.GPSStart.Latitude);
                    gpsLat.Add(ds.GPSStop.Latitude);
                    gpsLon.Add(ds.GPSStart.Longitude);
                    gpsLon.Add(ds.GPSStop.Longitude);
                    gpsAlt.Add(ds.GPSStart.Altitude);
                    gpsAlt.Add(ds.GPSStop.Altitude);
                }

                SoftChannel soId = SoftChannelRouter.Route(ds.Channel, ds.HighMoment, ds.TxOn);
                UsfSoftChannel sc = soft[(int)soId];
                sc.Nrec += 1;
                sc.Current.Add(ds.TxCurrent);
                sc.Dbdt.Add(RalnevanHelpers.StackData(ds, estype));
                sc.Std.Add(RalnevanHelpers.StackStd(ds, estype));
                // The gate count comes from the channel's first record; StackChannels reads that
                // many gates from every record of the channel.
                sc.NGates = sc.Dbdt[0].Length;
            }

            // Files with fewer than four datastacks in total are dropped.
            if (dsCount < 4)
                continue;

            string stnPath = Path.ChangeExtension(ralnevanPath, ".stn");
            StnRecord station;
            if (!File.Exists(stnPath))
            {
                // Without a .stn file the station gets line and station number 99999.
                station = new StnRecord { LineNo = 99999, StationNo = 99999 };
            }
            else
            {
                station = StnReader.ReadStem(stnPath);
            }

            double lat;
            double lon;
            double topo;
            if (gpsLat.Count > 0)
            {
                // Median of all locked fixes: latitudes 10, 11 and 30 give 11, so one outlier does
                // not move the position.
                double medLat = NumPyCompat.Median(gpsLat);
                double medLon = NumPyCompat.Median(gpsLon);
                double medTopo = NumPyCompat.Median(gpsAlt);
                lat = medLat;
                lon = medLon;
                topo = medTopo;

                ProtocolRxTxSpecs specs = header.RxTxSpecs;
                // The shift applies only when the instrument allows it and the .stn heading lies
                // in -180..360; otherwise the median is kept.
                if (RalnevanHelpers.ApplyGPScorrectionByHeading(instrument)
                    && station.Heading <= 360.0 && station.Heading >= -180.0)
                {
                    double diffX = System.Math.Abs(specs.TxLoop_XYZPos.X - specs.RxCoil_XYZPos.X);
                    double diffY = System.Math.Abs(specs.TxLoop_XYZPos.Y - specs.RxCoil_XYZPos.Y);
                    double dist;
                    // For stem with Tx and Rx offsets summing under 0.1, the shift is half the
                    // loop diagonal plus 2.5. A 40 by 40 loop gives sqrt(3200)/2 + 2.5 ≈ 30.78.
                    // Any other stem layout is not moved.
                    if (instrument.ToLowerInvariant() == "stem" && (diffX + diffY) < 0.1)
                    {
                        dist = System.Math.Sqrt(
                            specs.TxLoop_XYLength.X * specs.TxLoop_XYLength.X
                            + specs.TxLoop_XYLength.Y * specs.TxLoop_XYLength.Y) / 2.0 + 2.5;
                        (lat, lon) = Geodesic.MoveCoordinate(medLat, medLon, dist, station.Heading);
                    }
                    else if (instrument.ToLowerInvariant() == "xtem")
                    {
                        dist = DistRxInsToRxCen;
                        (lat, lon) = Geodesic.MoveCoordinate(medLat, medLon, dist, station.Heading);
                    }
                }
            }
            else
            {
                // Without a locked GPS fix the .stn position is used, and the file is skipped if
                // that position is out of the latitude or longitude range.
                bool validStnPos = station.Lat >= -90.0 && station.Lat <= 90.0
                    && station.Long >= -180.0 && station.Long <= 180.0;
                if (!validStnPos)
                    continue;
                lat = station.Lat;
                lon = station.Long;
                topo = station.Topo;
            }

            // Set only after a file has passed every check, so a rejected file never becomes the
            // reference header.
            if (firstHeader == null)
            {
                firstHeader = header;
                softChPresent = WorkbenchStationDataWriter.SoftChPresent(header);
            }

            // The project is lower-cased with its spaces removed, so names that differ only in
            // case or spacing group together in ResolveDuplicateLineNumbers.
            var ws = new WorkbenchStation
            {
                Project = (station.Project ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant(),
                LineNo = station.LineNo,
                StationNo = station.StationNo,
                Lat = lat,
                Long = lon,
                Topo = topo,
                DTime = firstTime,
                RalnevanName = Path.GetFileName(ralnevanPath),
                Notes = (station.Notes ?? string.Empty).Replace(" ", "_"),
            };

            // The Tx moment is turns times loop X length times loop Y length: 1 turn of a 40 by 40
            // loop gives 1600.
            double txMoment = header.RxTxSpecs.TxLoop_NTurns
                * header.RxTxSpecs.TxLoop_XYLength.X
                * header.RxTxSpecs.TxLoop_XYLength.Y;
            double uniStd = header.Processing.UniStd;
            StackChannels(soft, ws, txMoment, uniStd);
            stations.Add(ws);
        }

        if (stations.Count < 1 || firstHeader == null || softChPresent == null)
            return EngineResult.Fail("No data obtained from any ralnevan-file in the input folder.");

        // Runs before sorting so the offset line numbers decide the output order.
        ResolveDuplicateLineNumbers(stations);

        // order holds indices rather than reordering the list, so stations[0] below is still the
        // first file accepted.
        int[] order = Enumerable.Range(0, stations.Count)
            .OrderBy(i => stations[i].LineNo)
            .ThenBy(i => stations[i].StationNo)
            .ThenBy(i => stations[i].DTime)
            .ToArray();

        string outDir = Path.Combine(folder, "Workbench_import_files");
        Directory.CreateDirectory(outDir);

        string fName = "sTEM" ;
        // WriteXyz must run first because it returns the per-channel gate counts and currents that
        // WriteTtp and WriteGex take.
        string xyzPath = WorkbenchStationDataWriter.WriteXyz(
            outDir, fName, ExeVer, softChPresent, stations, order, out List<int> activeChNgates, out List<double> activeChCurrent);
        string ttpPath = WorkbenchStationDataWriter.WriteTtp(
            outDir, fName, softChPresent, activeChNgates, ExeVer, firstHeader.InstrumentInfo.InstrumentType);
        string gexPath = WorkbenchStationDataWriter.WriteGex(
            firstHeader, softChPresent, outDir, fName, stations[0].RalnevanName, activeChCurrent, ExeVer);

        return EngineResult.Ok(new[] { xyzPath, gexPath, ttpPath });
    }

    /// <summary>
    /// Reduces each filled soft channel to one value and one relative error per gate and stores
    /// them on the station under the channel number. The ascending loop matters: channels 3, 4, 7
    /// and 8 divide by the mean current of channels 1, 2, 5 and 6, which must already be set.
    /// </summary>
    private static void StackChannels(UsfChannels soft, WorkbenchStation station, double txMoment, double uniStd)
    {
        for (int ch = 1; ch <= 8; ch++)
        {
            UsfSoftChannel sc = soft[ch];
            if (sc.Nrec <= 0)
                continue;

            sc.CurMean = NumPyCompat.Mean(sc.Current);
            // A mean below 0.001 becomes 1.0 so the channels that divide by it stay finite; this
            // guarded value is not the current stored on the station.
            if (sc.CurMean < 0.001)
                sc.CurMean = 1.0;

            int nR = sc.Nrec;
            int nG = sc.NGates;
            var data = new double[nG];
            var std = new double[nG];

            for (int n = 0; n < nG; n++)
            {
                double[] dbdt = new double[nR];
                for (int i = 0; i < nR; i++)
                {
                    // Channels 1, 2, 5 and 6 divide each record by its own current, while 3, 4, 7
                    // and 8 divide by the mean current of their paired channel.
                    double div = sc.ChNum switch
                    {
                        1 or 2 or 5 or 6 => sc.Current[i],
                        3 => soft[1].CurMean,
                        4 => soft[2].CurMean,
                        7 => soft[5].CurMean,
                        8 => soft[6].CurMean,
                        _ => sc.Current[i],
                    };
                    // The cast rounds each normalised value to single precision before filtering.
                    dbdt[i] = (float)(sc.Dbdt[i][n] / div);
                }

                // A record rejected here is dropped for this gate only; another gate may keep it.
                bool[] keep = NumPyCompat.ModifiedZScoreFilter(dbdt, SpikeThreshold);
                var filtered = new List<double>();
                for (int i = 0; i < nR; i++)
                {
                    if (keep[i])
                        filtered.Add(dbdt[i]);
                }

                double mean = NumPyCompat.Mean(filtered);
                data[n] = mean;
                // The standard error of the mean relative to the mean is added in quadrature to
                // uniStd. With std 2, mean 10 and 4 kept records, 2/10/2 = 0.1; with uniStd 0.03
                // this gives sqrt(0.01 + 0.0009) ≈ 0.104.
                double err = NumPyCompat.Std(filtered) / mean / System.Math.Sqrt(filtered.Count);
                err = System.Math.Sqrt(err * err + uniStd * uniStd);
                std[n] = err;
            }

            // Division by the Tx moment comes after the error is computed, so the relative error
            // does not depend on the moment.
            for (int n = 0; n < nG; n++)
                data[n] = data[n] / txMoment;

            station.Dbdt[sc.ChNum] = data;
            station.Std[sc.ChNum] = std;
            // Stores the plain mean of the record currents, not the guarded CurMean.
            station.Current[sc.ChNum] = NumPyCompat.Mean(sc.Current);
            station.NGates[sc.ChNum] = nG;
        }
    }

    private static void ResolveDuplicateLineNumbers(List<WorkbenchStation> stations)
    {
        Dictionary<int, HashSet<string>> byLine = new();
        foreach (WorkbenchStation ws in stations)
        {
            if (!byLine.TryGetValue(ws.LineNo, out var projects))
            {
                projects = new HashSet<string>();
                byLine[ws.LineNo] = projects;
            }

            projects.Add(ws.Project);
        }

        var duplicated = new SortedSet<string>();
        foreach (var kv in byLine)
        {
            if (kv.Value.Count > 1)
            {
                foreach (string p in kv.Value)
                    duplicated.Add(p);
            }
        }

        // A shared line always adds at least two names, so this returns only when no line spans
        // projects.
        if (duplicated.Count <= 1)
            return;

        List<string> order = duplicated.ToList();
        for (int k = 0; k < order.Count; k++)
        {
            foreach (WorkbenchStation ws in stations)
            {
                if (ws.Project == order[k])
                    ws.LineNo += (k + 1) * 10000;
            }
        }
    }

    /// <summary>
    /// Compares both protocol strings up to where [InstrumentInfo] starts in the second. If the
    /// second has no marker, all of it must be a prefix of the first. For example, b =
    /// "X[InstrumentInfo]Y" requires a to start with "X".
    /// </summary>
    private static bool ConstanceHeader(Header first, Header other)
    {
        string a = first.ProtocolString ?? string.Empty;
        string b = other.ProtocolString ?? string.Empty;
        const string marker = "[InstrumentInfo]";
        int idxB = b.IndexOf(marker, StringComparison.Ordinal);
        if (idxB < 0)
            idxB = b.Length;
        // Returns false when the first string is shorter than the compared part, which also keeps
        // Substring in range.
        if (a.Length < idxB)
            return false;
        return a.Substring(0, idxB) == b.Substring(0, idxB);
    }

    private static List<string> FindUniqueRalnevanFiles(string folder, int maxDepth)
    {
        var byName = new Dictionary<string, string>();
        IEnumerable<string> roots = new[] { folder }.Concat(
            Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories));

        foreach (string dir in roots)
        {
            string relative = Path.GetRelativePath(folder, dir);
            // "a/b/c/d" has depth 4, the deepest kept at MaxFolderDepth 4; deeper folders are
            // still enumerated, but their files are ignored.
            int depth = relative == "." ? 1 : relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length;
            if (depth > maxDepth)
                continue;
            foreach (string file in Directory.EnumerateFiles(dir, "*.ralnevan"))
            {
                string name = Path.GetFileName(file);
                // The root is visited first, so a root file wins over same-named files in
                // subfolders.
                if (!byName.ContainsKey(name))
                    byName[name] = file;
            }
        }

        return byName.Values.ToList();
    }
}
