/*
 * Builds three text files for Aarhus Workbench from a data header and a list of stations: an .xyz
 * table of per-station readings, a .gex system description and a .ttp column map. SoftChPresent
 * derives the ascending list of channel numbers 1 to 4 that the other methods iterate. WriteXyz
 * must run before the other two writers, because its out lists supply WriteGex's median currents
 * and WriteTtp's gate counts. Those lists are positionally aligned with the channel list, so the
 * same list must be passed to all three writers. Each writer builds its text with "\n", converts
 * it to CRLF and writes UTF-8 without a byte-order mark.
 */
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Writers;

/// <summary>
/// Assemble per-channel lists from the provided stations, then write .xyz/.gex/.ttp files.
/// </summary>
public static class WorkbenchStationDataWriter
{
    /// <summary>
    /// Determines which channels are present using TxOnSequence and MomentSequence from Aux.
    /// </summary>
    /// <param name="header">Data header.</param>
    /// <returns>Selected channel numbers.</returns>
    public static List<int> SoftChPresent(Header header)
    {
        var aux = header.Aux;
        var result = new List<int>();
        var seen = new HashSet<int>();

        // Only pairs present in both sequences are examined; surplus entries in the longer array
        // are ignored.
        int len = System.Math.Min(aux.TxOnSequence.Length, aux.MomentSequence.Length);
        for (int index = 0; index < len; index++)
        {
            int txOn = aux.TxOnSequence[index];
            int moment = aux.MomentSequence[index];

            // TxOn 1 maps moment 0 to channel 1 and moment 1 to channel 2; TxOn 0 maps them to 3
            // and 4. Any other value yields 0, which is discarded. For example, TxOn [1,1,0] with
            // Moment [0,1,0] gives channels [1,2,3].
            int chNum = txOn switch
            {
                1 => moment switch { 0 => 1, 1 => 2, _ => 0 },
                0 => moment switch { 0 => 3, 1 => 4, _ => 0 },
                _ => 0,
            };

            // HashSet.Add returns false for a repeat, so each channel is kept once no matter how
            // often its pair occurs.
            if (chNum != 0 && seen.Add(chNum))
            {
                result.Add(chNum);
            }
        }

        // Filter by ActiveMoment
        string activeMoment = aux.ActiveMoment ?? "LMHM";
        // A null ActiveMoment falls back to a string holding both markers, so nothing is removed.
        // For example, "HM" applied to [1,2,3,4] removes 1 and 3 and leaves [2,4].
        if (!activeMoment.Contains("LM"))
        {
            result.RemoveAll(x => x is 1 or 3);
        }

        if (!activeMoment.Contains("HM"))
        {
            result.RemoveAll(x => x is 2 or 4);
        }

        // Ascending order fixes the column order in all three files, whatever order the sequences
        // listed the channels in.
        result.Sort();
        return result;
    }

    /// <summary>
    /// Format and write the .xyz station data file.
    /// <para>
    /// Returns the assembled per-channel <c>NGates</c> and <c>Current</c> (median) lists
    /// which are required by <see cref="WriteGex"/> and <see cref="WriteTtp"/>.
    /// </para>
    /// </summary>
    /// <param name="outDir">Output directory.</param>
    /// <param name="baseName">Base filename (without extension).</param>
    /// <param name="exeVer">Program version string.</param>
    /// <param name="activeCh">Active channel numbers.</param>
    /// <param name="stations">Station collection.</param>
    /// <param name="sortIndex">Station sort order.</param>
    /// <param name="activeChNgates">OUT: gate counts per active channel.</param>
    /// <param name="activeChCurrent">OUT: median current per active channel.</param>
    /// <returns>Path of the written .xyz file.</returns>
    public static string WriteXyz(
        string outDir,
        string baseName,
        string exeVer,
        List<int> activeCh,
        List<WorkbenchStation> stations,
        int[] sortIndex,
        out List<int> activeChNgates,
        out List<double> activeChCurrent)
    {
        // Both out lists get exactly one entry per activeCh item, in the same order, so index i
        // here matches activeCh[i].
        activeChNgates = [];
        activeChCurrent = [];

        var sb = new System.Text.StringBuilder();
        sb.Append("/Created by TEM Data Manager version " + exeVer + "\n");
        sb.Append("/Unit dB/dt: [V/(A*m4)]\n");

        // Indexed by chNum - 1, so only channel numbers 1 to 4 are valid here.
        var chSuffix = new[] { "_Ch1", "_Ch2", "_Ch3", "_Ch4" };
        var strHead = "/Project              Line Station            RalnevanFileName      Latitude    Longitude Elevation ";
        var strCurrents = new System.Text.StringBuilder();
        var strHead2 = new System.Text.StringBuilder();

        foreach (int chNum in activeCh)
        {
            // The header's gate count comes from the first station alone, so an empty stations
            // list throws here whenever activeCh is non-empty. Data rows later write whatever each
            // station's Dbdt and Std arrays hold.
            int nGates = stations[0].NGates[chNum];
            strCurrents.Append("  TxCur" + chSuffix[chNum - 1]);

            var strHead0 = new System.Text.StringBuilder();
            var strHead1 = new System.Text.StringBuilder();
            // All dbdt column names for a channel are built before its stdF names, matching the
            // data loop that writes a channel's Dbdt values and then its Std values.
            for (int gate = 0; gate < nGates; gate++)
            {
                strHead0.Append(" dbdt" + PrintfFormatter.Zfill(gate + 1, 3) + chSuffix[chNum - 1] + ' ');
                strHead1.Append(" stdF" + PrintfFormatter.Zfill(gate + 1, 3) + chSuffix[chNum - 1] + ' ');
            }

            strHead2.Append(strHead0);
            strHead2.Append(strHead1);

            activeChNgates.Add(nGates);

            // The median is taken over every station in the list, including any that sortIndex
            // leaves out of the rows.
            var chCurrents = stations.Select(s => s.Current[chNum]).ToList();
            activeChCurrent.Add(ConvertersCS.Math.NumPyCompat.Median(chCurrents));
        }

        // The header runs fixed columns, then one current per channel, then each channel's dbdt
        // and stdF blocks, then UserNotes. This is the same order the row loop writes.
        sb.Append(strHead + strCurrents + strHead2 + "   UserNotes\n");

        // Rows follow sortIndex, which holds indices into stations. Stations not listed are
        // omitted, and a repeated index repeats the row.
        foreach (int fileIdx in sortIndex)
        {
            var station = stations[fileIdx];
            string ralnevanInQuotes = "'" + station.RalnevanName + "'";

            // LeftJust only pads, so a quoted project longer than 20 characters is written whole
            // and pushes the later fields right.
            sb.Append(WorkbenchStationDataWriter.LeftJust("'" + station.Project + "'", 20) + ' ');
            sb.Append(PrintfFormatter.D(station.LineNo, 5) + ' ');
            sb.Append(PrintfFormatter.D(station.StationNo, 5) + "    ");
            sb.Append(WorkbenchStationDataWriter.LeftJust(ralnevanInQuotes, 22) + ' ');
            sb.Append(PrintfFormatter.F(station.Lat, 7, 12) + ' ');
            sb.Append(PrintfFormatter.F(station.Long, 7, 12) + ' ');
            sb.Append(PrintfFormatter.F(station.Topo, 2, 8) + ' ');

            // Every channel's current is written before any gate data, mirroring the TxCur columns
            // in the header.
            foreach (int chNum in activeCh)
            {
                sb.Append("  " + PrintfFormatter.F(station.Current[chNum], 3, 8) + ' ');
            }

            foreach (int chNum in activeCh)
            {
                foreach (double d in station.Dbdt[chNum])
                {
                    sb.Append(' ' + PrintfFormatter.E(d, 5, 12));
                }

                foreach (double s in station.Std[chNum])
                {
                    sb.Append(' ' + PrintfFormatter.E(s, 5, 12));
                }
            }

            // Notes are wrapped in single quotes as the last field of each row.
            sb.Append("    '" + station.Notes + "'\n");
        }

        string filePath = Path.Combine(outDir, baseName + ".xyz");
        // The "\n" separators become CRLF, and UTF8Encoding(false) suppresses the byte-order mark.
        File.WriteAllText(filePath, sb.ToString().Replace("\n", "\r\n"), new System.Text.UTF8Encoding(false));
        return filePath;
    }

    /// <summary>
    /// Returns <paramref name="s"/> right-padded to <paramref name="width"/> if it is shorter; unchanged otherwise.
    /// </summary>
    private static string LeftJust(string s, int width) => s.Length < width ? s.PadRight(width) : s;

    /// <summary>
    /// Writes the Aarhus Workbench .gex text file.
    /// </summary>
    /// <param name="header">Data header.</param>
    /// <param name="activeCh">Active channel numbers.</param>
    /// <param name="outDir">Output directory.</param>
    /// <param name="baseName">Base filename (without extension).</param>
    /// <param name="ralnevanName">Listed as a comment in the GEX file.</param>
    /// <param name="activeChCurrent">Median current per active channel (from WriteXyz).</param>
    /// <param name="exeVer">Program version string.</param>
    /// <returns>Path of the written .gex file.</returns>
    public static string WriteGex(
        Header header,
        List<int> activeCh,
        string outDir,
        string baseName,
        string ralnevanName,
        List<double> activeChCurrent,
        string exeVer)
    {
        var rxTxSpecs = header.RxTxSpecs;
        var instrInfo = header.InstrumentInfo;
        var procGate = header.ProcessedGateTimes;

        var sb = new System.Text.StringBuilder();

        sb.Append("Created by TEM Data Manager version " + exeVer + "\n");
        sb.Append("GEX-file for sTEM import to Aarhus Workbench, based on: " + ralnevanName + "\n\n");
        sb.Append("[General]\n");
        sb.Append("Datatype=    " + instrInfo.InstrumentType + "\n\n");

        // GPS position
        sb.Append("GPSPosition1=    ");
        // The GPS X and Y are written as zero; only the GPS Z is taken from the header, with its
        // sign flipped.
        sb.Append(
            PrintfFormatter.F(0d, 2, 6) + " " +
            PrintfFormatter.F(0d, 2, 6) + " " +
            PrintfFormatter.F(header.Aux.GPS0_XYZPos.Z * -1f, 2, 6) + "\n");

        // Rx / Tx positions
        sb.Append("RxCoilPosition1= ");
        // Rx and Tx Z values are negated like the GPS Z, while X and Y keep their sign.
        sb.Append(
            PrintfFormatter.F(rxTxSpecs.RxCoil_XYZPos.X, 2, 6) + " " +
            PrintfFormatter.F(rxTxSpecs.RxCoil_XYZPos.Y, 2, 6) + " " +
            PrintfFormatter.F(-rxTxSpecs.RxCoil_XYZPos.Z, 2, 6) + "\n");

        sb.Append("TxCoilPosition1= ");
        sb.Append(
            PrintfFormatter.F(rxTxSpecs.TxLoop_XYZPos.X, 2, 6) + " " +
            PrintfFormatter.F(rxTxSpecs.TxLoop_XYZPos.Y, 2, 6) + " " +
            PrintfFormatter.F(-rxTxSpecs.TxLoop_XYZPos.Z, 2, 6) + "\n");

        sb.Append("\n");
        sb.Append("LoopType= 73\n");
        // The same turn count is written for both LM and HM, formatted with the invariant culture
        // so the decimal separator does not depend on locale.
        sb.Append("NumberOfTurnsLM= " + rxTxSpecs.TxLoop_NTurns.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
        sb.Append("NumberOfTurnsHM= " + rxTxSpecs.TxLoop_NTurns.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n\n");

        // Loop area, rounded to 3 decimals.
        double txLoopArea = System.Math.Round(
            (double)rxTxSpecs.TxLoop_XYLength.X * rxTxSpecs.TxLoop_XYLength.Y,
            3,
            MidpointRounding.ToEven);
        // The X length is cast to double before multiplying. For example, a 40 x 40 loop gives
        // area 1600.000.
        sb.Append("TxLoopArea= " + PrintfFormatter.F(txLoopArea, 3, 6) + "\n");

        // Loop corner points, half the loop side lengths, rounded to 3 decimals.
        int[] pointXc = [1, -1, -1, 1];
        // The sign pairs place the corners at (+,+), (-,+), (-,-), (+,-) of half the side lengths.
        // For example, a 40 x 20 loop gives (20,10), (-20,10), (-20,-10), (20,-10).
        int[] pointYc = [1, 1, -1, -1];
        for (int pt = 0; pt < 4; pt++)
        {
            double px = System.Math.Round(rxTxSpecs.TxLoop_XYLength.X / 2d * pointXc[pt], 3, MidpointRounding.ToEven);
            double py = System.Math.Round(rxTxSpecs.TxLoop_XYLength.Y / 2d * pointYc[pt], 3, MidpointRounding.ToEven);
            sb.Append("TxLoopPoint" + (pt + 1) + "= ");
            sb.Append(PrintfFormatter.F(px, 3, 7) + "   " + PrintfFormatter.F(py, 3, 7) + "\n");
        }

        sb.Append("\n");

        // One line per LM waveform time, scaled by 1e-6. The amplitude array is read at the same
        // index, so it must be at least as long as the time array.
        for (int point = 0; point < rxTxSpecs.LM_Waveform_Time.Length; point++)
        {
            sb.Append("WaveformLMPoint" + PrintfFormatter.Zfill(point + 1, 2) + "= ");
            sb.Append(
                PrintfFormatter.E(rxTxSpecs.LM_Waveform_Time[point] * 1e-6, 5, 12) + "  " +
                PrintfFormatter.F(rxTxSpecs.LM_Waveform_Amplitude[point], 3, 7) + "\n");
        }

        sb.Append("\n");

        for (int point = 0; point < rxTxSpecs.HM_Waveform_Time.Length; point++)
        {
            sb.Append("WaveformHMPoint" + PrintfFormatter.Zfill(point + 1, 2) + "= ");
            sb.Append(
                PrintfFormatter.E(rxTxSpecs.HM_Waveform_Time[point] * 1e-6, 5, 12) + "  " +
                PrintfFormatter.F(rxTxSpecs.HM_Waveform_Amplitude[point], 3, 7) + "\n");
        }

        sb.Append("\n");

        // Open and close times are adjusted only when both header conditions hold; otherwise the
        // processed times are written as they are.
        bool tapered = header.Aux.SaveStackType == 3 && header.Tapering.ChA_WinFunc == 1;

        sb.Append("/LM-GateTimes    Center(s)        Open(s)      Close(s)\n");
        WorkbenchStationDataWriter.WriteGexGateTimes(sb, "GateTimeLM", procGate.LM_ChA_CenterTime, procGate.LM_ChA_OpenTime, procGate.LM_ChA_CloseTime, tapered, header);
        sb.Append("\n");

        sb.Append("/HM-GateTimes    Center(s)        Open(s)      Close(s)\n");
        WorkbenchStationDataWriter.WriteGexGateTimes(sb, "GateTimeHM", procGate.HM_ChA_CenterTime, procGate.HM_ChA_OpenTime, procGate.HM_ChA_CloseTime, tapered, header);
        sb.Append("\n");

        // Element 0 of LPFilter_1order is used for the coil filter here, and element 1 for each
        // channel's TiBLowPassFilter.
        sb.Append("RxCoilLPFilter1= " + PrintfFormatter.F(1d, 2, 2) + "  " + PrintfFormatter.E(rxTxSpecs.LPFilter_1order[0], 3, 11) + "\n");

        // iCh indexes activeChCurrent, so that list must come from WriteXyz called with this same
        // activeCh.
        for (int iCh = 0; iCh < activeCh.Count; iCh++)
        {
            int chNum = activeCh[iCh];
            sb.Append("\n[Channel" + chNum + "]\n");

            string moment;
            double gateTimeShift;
            double dataFactor;
            int nGates;
            int removeInitialGates;
            double repFreq;
            double txCurrent;

            // Channels 1 and 3 use LM timing, and channels 2 and 4 use HM timing. Channels 3 and 4
            // are labelled Noise and get current 0.
            if (chNum is 1 or 3)
            {
                moment = chNum == 1 ? "LM" : "Noise";
                txCurrent = chNum == 1 ? activeChCurrent[iCh] : 0d;
                gateTimeShift = instrInfo.LM_GateTimeShift * 1e-6;
                dataFactor = instrInfo.LM_DataFactor;
                nGates = procGate.LM_ChA_CenterTime.Length;
                // Counts the gates that open before a cutoff time. The cutoff is the largest of:
                // the front-gate time after on-time plus 0.5 µs, the last waveform time, and the
                // taper start. For example, cutoffs 3e-6, 2.5e-6 and 1e-6 with open times [1,2,4]
                // µs remove 2 gates. LM_FG_ChA_Time needs at least three entries.
                removeInitialGates = WorkbenchStationDataWriter.CountGreater(
                    WorkbenchStationDataWriter.Max3(
                        (header.Timing.LM_FG_ChA_Time[2] - header.Timing.LM_OnTime) * 1e-6 + 5e-7,
                        WorkbenchStationDataWriter.MaxScaled(rxTxSpecs.LM_Waveform_Time, 1e-6),
                        header.Tapering.LM_ChA_TapStartTime * 1e-6),
                    procGate.LM_ChA_OpenTime, 1e-6);
                // The period is scaled by 1e-6 before inverting, so a period of 1000 gives
                // 1000.00. A zero period gives infinity rather than an exception.
                repFreq = 1d / (header.Timing.LM_PeriodTime * 1e-6);
            }
            else
            {
                moment = chNum == 2 ? "HM" : "Noise";
                txCurrent = chNum == 2 ? activeChCurrent[iCh] : 0d;
                gateTimeShift = instrInfo.HM_GateTimeShift * 1e-6;
                dataFactor = instrInfo.HM_DataFactor;
                nGates = procGate.HM_ChA_CenterTime.Length;
                // Same cutoff rule as for LM, but with a 2 µs margin after the HM front gate.
                removeInitialGates = WorkbenchStationDataWriter.CountGreater(
                    WorkbenchStationDataWriter.Max3(
                        (header.Timing.HM_FG_ChA_Time[2] - header.Timing.HM_OnTime) * 1e-6 + 2e-6,
                        WorkbenchStationDataWriter.MaxScaled(rxTxSpecs.HM_Waveform_Time, 1e-6),
                        header.Tapering.HM_ChA_TapStartTime * 1e-6),
                    procGate.HM_ChA_OpenTime, 1e-6);
                repFreq = 1d / (header.Timing.HM_PeriodTime * 1e-6);
            }

            sb.Append("TransmitterMoment=           ").Append(moment).Append('\n');
            sb.Append("RxCoilNumber=                1\n");
            sb.Append("GateTimeShift=               " + PrintfFormatter.E(gateTimeShift, 3, 0) + "\n");
            sb.Append("GateFactor=                  " + PrintfFormatter.F(dataFactor, 2, 0) + "\n");
            sb.Append("RemoveInitialGates=          " + PrintfFormatter.D(removeInitialGates, 0) + "\n");
            sb.Append("PrimaryFieldDampingFactor=   1\n");
            sb.Append("UniformDataSTD=              " + PrintfFormatter.F(0d, 2, 0) + "\n");
            // The gate count here comes from the header's processed gate times, not from the
            // per-station NGates used in the .xyz and .ttp files.
            sb.Append("NoGates=                     " + nGates.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
            sb.Append("RepFreq=                     " + PrintfFormatter.F(repFreq, 2, 0) + "\n");
            sb.Append("FrontGateTime=               0\n");
            sb.Append("TiBLowPassFilter=            " + PrintfFormatter.F(1d, 2, 2) + " " + PrintfFormatter.E(rxTxSpecs.LPFilter_1order[1], 3, 11) + "\n");
            sb.Append("TxApproximateCurrent=        " + PrintfFormatter.F(txCurrent, 1, 0) + "\n");
            sb.Append("SystemResponseConvolution=   0\n");
            sb.Append("ReceiverPolarizationXYZ=     Z\n");
        }

        string filePath = Path.Combine(outDir, baseName + ".gex");
        // Written with the same CRLF and no-BOM conventions as the .xyz file.
        File.WriteAllText(filePath, sb.ToString().Replace("\n", "\r\n"), new System.Text.UTF8Encoding(false));
        return filePath;
    }

    /// <summary>
    /// Writes gate-time lines with optional tapered open/close overrides.
    /// </summary>
    private static void WriteGexGateTimes(
        System.Text.StringBuilder sb,
        string label,
        double[] center,
        double[] open,
        double[] close,
        bool tapered,
        Header header)
    {
        // One line per center time; the open and close arrays are read at the same index and must
        // be at least as long.
        for (int i = 0; i < center.Length; i++)
        {
            double actualOpen;
            double actualClose;

            // The adjustment is called once per gate with one-element arrays of times already
            // scaled to seconds. Only open and close are replaced; the center is written
            // unadjusted.
            if (tapered)
            {
                var (adjOpenArr, adjCloseArr) = Waveform.WaveformBuilder.AdjustTimeOpenClose(
                    [open[i] * 1e-6],
                    [close[i] * 1e-6],
                    [center[i] * 1e-6],
                    header.Tapering.ChA_GateSymLog,
                    header.Tapering.ChA_WinFuncPar1);
                actualOpen = adjOpenArr[0];
                actualClose = adjCloseArr[0];
            }
            else
            {
                actualOpen = open[i] * 1e-6;
                actualClose = close[i] * 1e-6;
            }

            sb.Append(label + PrintfFormatter.Zfill(i + 1, 2) + "= ");
            sb.Append(
                PrintfFormatter.E(center[i] * 1e-6, 6, 10) + "   " +
                PrintfFormatter.E(actualOpen, 6, 10) + "  " +
                PrintfFormatter.E(actualClose, 6, 10) + "\n");
        }
    }

    /// <summary>
    /// Returns the largest of the three values, used to pick the gate-removal cutoff.
    /// </summary>
    private static double Max3(double a, double b, double c) => System.Math.Max(a, System.Math.Max(b, c));

    /// <summary>
    /// An empty array returns negative infinity, so it can never be the cutoff chosen by Max3.
    /// </summary>
    private static double MaxScaled(double[] v, double f)
    {
        double mx = double.NegativeInfinity;
        foreach (double x in v)
        {
            if (x * f > mx)
            {
                mx = x * f;
            }
        }

        return mx;
    }

    /// <summary>
    /// The comparison is strict, so a gate whose scaled time equals the cutoff is not counted.
    /// </summary>
    private static int CountGreater(double gst, double[] times, double f)
    {
        int count = 0;
        foreach (double t in times)
        {
            if (gst > t * f)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Writes the .ttp column mapping file.
    /// </summary>
    /// <param name="outDir">Output directory.</param>
    /// <param name="baseName">Base filename (without extension).</param>
    /// <param name="activeCh">Active channel numbers.</param>
    /// <param name="activeChNgates">Gate counts per active channel (from WriteXyz).</param>
    /// <param name="exeVer">Program version string.</param>
    /// <param name="insType">Instrument type string.</param>
    /// <returns>Path of the written .ttp file.</returns>
    public static string WriteTtp(
        string outDir,
        string baseName,
        List<int> activeCh,
        List<int> activeChNgates,
        string exeVer,
        string insType)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(";Created by TEM Data Manager version " + exeVer + "\n\n");
        sb.Append("[General]\n");
        sb.Append("DataType=          sTEM\n");
        sb.Append("DataUnit=          V\n");
        sb.Append("Normalization=     Current, Tx effective area and Rx area\n");
        sb.Append("TimeImportMode=    From user\n");
        sb.Append("SoundingDist=      30\n");
        sb.Append("DateFormat=        yyyy/mm/dd\n");
        sb.Append("TimeFormat=        hh:nn:ss\n");
        sb.Append("CurrentImportMode= From file\n");
        sb.Append("DummyValue=        nan\n");
        sb.Append("Commentline=       /\n");
        sb.Append("DelimiterIndex=    2\n");
        sb.Append("Decimation=        1\n");
        sb.Append("FromEPSG=          4326\n\n");
        sb.Append("[ColumnMapping]\n");
        sb.Append("Date=             -1\n");
        sb.Append("Time=             -1\n");
        sb.Append("LineNumber=        2\n");
        sb.Append("StationNumber=     3\n");
        sb.Append("Y=                 5\n");
        sb.Append("X=                 6\n");
        sb.Append("Topography=        7\n\n");

        // Current columns start at 8, one per active channel, in the same order as the .xyz TxCur
        // columns.
        int preInc = 8;
        int currvauleinc = 0;
        for (int i = 0; i < activeCh.Count; i++)
        {
            sb.Append("Current_Ch0" + activeCh[i] + "=      " + (preInc + i) + "\n");
            currvauleinc = i;
        }

        sb.Append("\n");
        // preInc gains the last loop index, Count - 1, so the first gate column is 8 + Count. With
        // two channels the currents sit at 8 and 9 and gates start at 10. With no channels nothing
        // is added and no gate lines are written.
        preInc += currvauleinc;

        int incTotal = 0;
        // A running counter assigns each channel's gate columns and then its STD columns, matching
        // the .xyz rows. For example, channels [1,2] with 2 gates each map channel 1 gates to 10
        // and 11 and STDs to 12 and 13, then channel 2 to 14 through 17.
        for (int i = 0; i < activeCh.Count; i++)
        {
            for (int j = 0; j < activeChNgates[i]; j++)
            {
                incTotal++;
                sb.Append("Gate_Ch0" + activeCh[i] + "_" + PrintfFormatter.Zfill(j + 1, 2) + "=      " + PrintfFormatter.Zfill(incTotal + preInc, 2) + "\n");
            }

            for (int j = 0; j < activeChNgates[i]; j++)
            {
                incTotal++;
                sb.Append("STD_Ch0" + activeCh[i] + "_" + PrintfFormatter.Zfill(j + 1, 2) + "=       " + PrintfFormatter.Zfill(incTotal + preInc, 2) + "\n");
            }

            sb.Append("\n");
        }

        string filePath = Path.Combine(outDir, baseName + ".ttp");
        // Written with the same CRLF and no-BOM conventions as the other two files.
        File.WriteAllText(filePath, sb.ToString().Replace("\n", "\r\n"), new System.Text.UTF8Encoding(false));
        return filePath;
    }
}
