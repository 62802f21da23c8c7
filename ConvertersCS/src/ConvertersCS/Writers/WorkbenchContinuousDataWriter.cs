/*
 * Builds the text of an Aarhus Workbench .xyz data file and its companion .gex instrument file
 * into StringBuilders that the caller supplies. WriteHeader must run first, because it writes the
 * column header and returns the start and end offsets of each selected channel's dbdt-and-std
 * block plus the total block width. WriteData and WriteTtp then use those offsets to place values
 * and to number columns. WriteData emits one row per in-use record in time order. WriteGex writes
 * geometry, waveforms, gate times and one settings section per selected channel from the same
 * Header.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using ConvertersCS.Math;
using ConvertersCS.Waveform;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Writers;

/// <summary>
/// Emits the Aarhus Workbench .xyz matrix plus the companion .gex instrument file.
/// </summary>
public static partial class WorkbenchContinuousDataWriter
{
    /// <summary>Writes the XYZ header line and returns (start, end, numcols).</summary>
    public static (int[] Start, int[] End, int NumCols) WriteHeader(
        StringBuilder sb, Header header, List<int> sch, string exeVer)
    {
        var instr = header.InstrumentInfo;
        string instrType = instr.InstrumentType.Trim().ToLowerInvariant();

        sb.Append($"/Created by TEM Data Manager version {exeVer},  DataType: {instr.InstrumentType}\n");
        // ttem and floatem get one version note; every other type gets a different version note
        // plus the remark about the Elevation column.
        sb.Append(instrType is "ttem" or "floatem"
            ? "/For data import to Aarhus Workbench version 2025.1 or newer\n"
            : "/For data import to Aarhus Workbench version 2025.2 or newer\n" +
              "/Note: The Elevation column is the elevation of the Rx-coil. On WB-import the RxCoilHeight (from GEX-file) is subtracted to obtain the surface elevation\n");

        int nLMg = header.ProcessedGateTimes.LM_ChA_CenterTime.Length;
        int nHMg = header.ProcessedGateTimes.HM_ChA_CenterTime.Length;
        // The gate counts are indexed by channel number: channels 0 and 2 use the LM gate count,
        // and channels 1 and 3 use the HM gate count.
        int[] numGates = [nLMg, nHMg, nLMg, nHMg];
        string[] names = ["_Ch1", "_Ch2", "_Ch3", "_Ch4"];
        int n = 0;
        int[] sa = new int[sch.Count];
        int[] se = new int[sch.Count];
        var sbD = new StringBuilder();
        var sbK = new StringBuilder();
        for (int k = 0; k < sch.Count; k++)
        {
            int chn = sch[k];
            var tempD = new StringBuilder();
            var tempK = new StringBuilder();
            for (int i = 0; i < numGates[chn]; i++)
            {
                // Each gate takes two slots, one dbdt and one std, so n counts the combined block
                // width.
                n += 2;
                tempD.Append($" dbdt{PrintfFormatter.Zfill(i + 1, 3)}{names[chn]} ");
                tempK.Append($" stdF{PrintfFormatter.Zfill(i + 1, 3)}{names[chn]} ");
            }
            sbK.Append($" TxCur{names[chn]}");
            se[k] = n;
            // A channel's dbdt names come before its std names, which is the same order WriteData
            // uses to fill the block.
            sbD.Append(tempD).Append(tempK);
        }
        // sa[0] stays 0 and each later start equals the previous end. With sch = [0, 1], 20 LM
        // gates and 25 HM gates, se = [40, 90], sa = [0, 40] and n = 90.
        for (int k = 1; k < sch.Count; k++) sa[k] = se[k - 1];

        const string coreVars = "/Date       Time            Latitude     Longitude  Elevation   Speed     COG  WaterDepth RxTxDist  RxHeight  TxHeight TxTemp TxVoltOn TxVoltBat DatRec  Moment TxON Ngates ";
        // The column order is the 18 fixed columns, then one TxCur per channel, then each
        // channel's dbdt and std block; sbK carries only the current labels.
        sb.Append(coreVars + sbK + sbD + "\n");

        return (sa, se, n);
    }

    /// <summary>Writes the xyz data rows.</summary>
    public static void WriteData(StringBuilder sb, WorkbenchContinuousRecords xyz,
        List<int> sch, int[] start, int[] end, int ncol)
    {
        // ArgSort gives record indices ordered by time tick, so rows come out in chronological
        // order while global still indexes the unsorted arrays.
        var globalIndex = NumPyCompat.ArgSort(xyz.DTimeDatCen.Select(d => (double)d.Ticks).ToArray());

        foreach (int global in globalIndex)
        {
            if (!xyz.Inuse[global]) continue;
            DateTime dtDat = xyz.DTimeDatCen[global];
            string dt0 = dtDat.ToString("yyyy/MM/dd  HH:mm:ss.fff", CultureInfo.InvariantCulture);
            sb.Append(dt0).Append(' ');

            // Course over ground is written as NaN when the speed is below 0.35.
            double cog = xyz.Speed[global] < 0.35 ? double.NaN : xyz.COG[global];

            sb.Append(' ').Append(PrintfFormatter.F(xyz.Lat[global], 7, 12));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.Long[global], 7, 12));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.TopoRxTxCen[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.Speed[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.F(cog, 1, 8));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.WaterDepthRxTxCen[global], 2, 8));
            sb.Append("  ").Append(PrintfFormatter.F(xyz.RxTxDistProc[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.RxHeight[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.TxHeight[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.D(xyz.TxTemp[global], 6));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.TxVoltOn[global], 2, 8));
            sb.Append(' ').Append(PrintfFormatter.F(xyz.TxVoltBat[global], 2, 8));
            // DatRec is the one-based index of the record in the unsorted arrays, not its position
            // in the sorted output.
            sb.Append(' ').Append(PrintfFormatter.D(global + 1, 8));
            sb.Append(' ').Append(PrintfFormatter.D(xyz.Moment[global], 6));
            sb.Append(' ').Append(PrintfFormatter.D(xyz.TxOn[global], 6));
            sb.Append(' ').Append(PrintfFormatter.D(xyz.Dbdt[global].Length, 6));
            sb.Append(' ');

            double[] db = new double[ncol];
            // Every block slot starts as NaN, so the gates of channels this record does not belong
            // to stay empty.
            for (int i = 0; i < ncol; i++) db[i] = double.NaN;
            double[] ct = new double[sch.Count];
            for (int i = 0; i < ct.Length; i++) ct[i] = double.NaN;
            int moment = xyz.Moment[global];
            int txOn = xyz.TxOn[global];
            // The (moment, txOn) pair (0,1) maps to channel 0, (1,1) to channel 1, (0,0) to
            // channel 2 and (1,0) to channel 3; any other pair falls back to channel 0.
            int chn = (moment, txOn) switch { (0, 1) => 0, (1, 1) => 1, (0, 0) => 2, (1, 0) => 3, _ => 0 };

            // j is the record's position in the selected-channel list and indexes both ct and
            // start.
            int j = sch.IndexOf(chn);
            ct[j] = xyz.Current[global];
            // For records from channels 2 and 3, every current column is overwritten with 0,
            // including the one just set.
            if (chn is 2 or 3) for (int k = 0; k < ct.Length; k++) ct[k] = 0;

            int c = 0;
            // The dbdt values and then the std values fill consecutive slots from start[j]. For an
            // HM record with sa = [0, 40] and 25 gates, they fill slots 40 to 64 and 65 to 89.
            for (int i = 0; i < xyz.Dbdt[global].Length; i++) db[start[j] + c++] = xyz.Dbdt[global][i];
            for (int i = 0; i < xyz.Std[global].Length; i++) db[start[j] + c++] = xyz.Std[global][i];

            foreach (double x in ct) sb.Append("  ").Append(PrintfFormatter.F(x, 3, 8)).Append(' ');
            foreach (double x in db) sb.Append(' ').Append(PrintfFormatter.E(x, 5, 12));
            sb.Append('\n');
        }
    }

    /// <summary>Writes the companion .gex instrument file.</summary>
    public static void WriteGex(StringBuilder sb, Header header, List<int> sch,
        double curAproxLm, double curAproxHm, int gpsDevice, string exeVer, string gexRalnevanName)
    {
        var rxTx = header.RxTxSpecs;
        var instr = header.InstrumentInfo;
        var gates = header.ProcessedGateTimes;
        string instrType = instr.InstrumentType.Trim().ToLowerInvariant();

        sb.Append($"/Created by TEM Data Manager version {exeVer}\n");
        sb.Append($"/GEX-file based on: {gexRalnevanName}\n");
        sb.Append(instrType is "ttem" or "floatem"
            ? "/For data import to Aarhus Workbench, version 2025.1 or newer\n\n"
            : "/For data import to Aarhus Workbench version 2025.2 or newer\n\n");

        sb.Append("[General]\n");
        sb.Append($"Datatype=    {instr.InstrumentType.Trim()}\n\n");

        Vector3 gpsPos = gpsDevice switch
        {
            1 => header.Aux.GPS1_XYZPos,
            2 => header.Aux.GPS2_XYZPos,
            _ => header.Aux.GPS0_XYZPos,
        };

        sb.Append(instrType == "tem2go"
            ? "/GPS lat,long are corrected to Rx-Tx midpoint. GPSPosition1 set so WB will not do additional corrections.\n"
            : "/GPS lat,long are corrected to Rx-Tx midpoint and GPS-elevation to surface level in the xzy-file. GPSPosition1 set to [0,0,0] so WB will not do additional corrections.\n");
        // GPSPosition1 is written as three zeros, as the comment line above it states.
        sb.Append("GPSPosition1=    " + PrintfFormatter.F(0, 2, 6) + " " + PrintfFormatter.F(0, 2, 6) + " " + PrintfFormatter.F(0, 2, 6) + "\n");

        // The Z components of the coil positions are negated on output, while X and Y keep their
        // sign.
        sb.Append("RxCoilPosition1= " + PrintfFormatter.F(rxTx.RxCoil_XYZPos.X, 2, 6) + " " + PrintfFormatter.F(rxTx.RxCoil_XYZPos.Y, 2, 6) + " " + PrintfFormatter.F(-rxTx.RxCoil_XYZPos.Z, 2, 6) + "\n");
        sb.Append("TxCoilPosition1= " + PrintfFormatter.F(rxTx.TxLoop_XYZPos.X, 2, 6) + " " + PrintfFormatter.F(rxTx.TxLoop_XYZPos.Y, 2, 6) + " " + PrintfFormatter.F(-rxTx.TxLoop_XYZPos.Z, 2, 6) + "\n");

        sb.Append("\n");
        sb.Append("LoopType= 73\n");
        sb.Append("NumberOfTurnsLM=" + rxTx.TxLoop_NTurns.ToString(CultureInfo.InvariantCulture) + "\n");
        sb.Append("NumberOfTurnsHM=" + rxTx.TxLoop_NTurns.ToString(CultureInfo.InvariantCulture) + "\n\n");

        // The area is the product of the two loop side lengths, rounded to three decimals with
        // round-half-to-even; sides of 2 and 4.5 give 9.
        double loopArea = System.Math.Round((double)rxTx.TxLoop_XYLength.X * rxTx.TxLoop_XYLength.Y, 3, MidpointRounding.ToEven);
        sb.Append("TxLoopArea= " + PrintfFormatter.F(loopArea, 3, 6) + "\n");

        // The sign pairs walk the rectangle corners counterclockwise, starting at (+,+). A loop
        // with sides 2 and 4 gives (1,2), (-1,2), (-1,-2), (1,-2).
        int[] sx = [1, -1, -1, 1];
        int[] sy = [1, 1, -1, -1];
        for (int i = 0; i < 4; i++)
        {
            double xl = System.Math.Round(rxTx.TxLoop_XYLength.X / 2.0 * sx[i], 3, MidpointRounding.ToEven);
            double yl = System.Math.Round(rxTx.TxLoop_XYLength.Y / 2.0 * sy[i], 3, MidpointRounding.ToEven);
            sb.Append($"TxLoopPoint{i + 1}= {PrintfFormatter.F(xl, 3, 7)}   {PrintfFormatter.F(yl, 3, 7)}\n");
        }
        sb.Append("\n");

        for (int i = 0; i < rxTx.LM_Waveform_Time.Length; i++)
        {
            // Waveform times are scaled by 1e-6, the same factor used for gate times, which the
            // .gex gate comment lines label in seconds.
            sb.Append("WaveformLMPoint" + PrintfFormatter.Zfill(i + 1, 2) + "= " + PrintfFormatter.E(rxTx.LM_Waveform_Time[i] * 1e-6, 5, 12) + "  " + PrintfFormatter.F(rxTx.LM_Waveform_Amplitude[i], 4, 8) + "\n");
        }
        sb.Append("\n");
        for (int i = 0; i < rxTx.HM_Waveform_Time.Length; i++)
        {
            sb.Append("WaveformHMPoint" + PrintfFormatter.Zfill(i + 1, 2) + "= " + PrintfFormatter.E(rxTx.HM_Waveform_Time[i] * 1e-6, 5, 12) + "  " + PrintfFormatter.F(rxTx.HM_Waveform_Amplitude[i], 4, 8) + "\n");
        }
        sb.Append("\n");

        // Gate open and close times are adjusted only when the stack type is 3 or 13 and the
        // window function is 1; center times are not adjusted in either case.
        bool tapered = (header.Aux.SaveStackType == 3 || header.Aux.SaveStackType == 13)
                       && header.Tapering.ChA_WinFunc == 1;

        sb.Append("/LM-GateTimes    Center(s)        Open(s)      Close(s)\n");
        WriteGexGates(sb, "GateTimeLM", gates.LM_ChA_CenterTime, gates.LM_ChA_OpenTime, gates.LM_ChA_CloseTime, tapered, header);
        sb.Append("\n");
        sb.Append("/HM-GateTimes    Center(s)        Open(s)      Close(s)\n");
        WriteGexGates(sb, "GateTimeHM", gates.HM_ChA_CenterTime, gates.HM_ChA_OpenTime, gates.HM_ChA_CloseTime, tapered, header);
        sb.Append("\n");

        sb.Append("RxCoilLPFilter1= " + PrintfFormatter.F(1, 2, 2) + "  " + PrintfFormatter.E(rxTx.LPFilter_1order[0], 3, 11) + "\n");

        foreach (int ch in sch)
        {
            sb.Append("\n[Channel" + (ch + 1) + "]\n");
            string momentName;
            double currentApprox;
            double gateTimeShiftSec;
            double gateFactor;
            int noGates;
            double rep;
            double tBeginEarliest;
            int nearZeroGates;

            // Channels 0 and 2 take LM timing and gates, while channels 1 and 3 take HM timing and
            // gates. Channels 2 and 3 are named Noise, and only channel 2 has its approximate
            // current set to 0.
            if (ch is 0 or 2)
            {
                momentName = ch == 0 ? "LM" : "Noise";
                currentApprox = ch == 0 ? curAproxLm : 0;
                gateTimeShiftSec = instr.LM_GateTimeShift * 1e-6;
                gateFactor = instr.LM_DataFactor;
                noGates = gates.LM_ChA_CenterTime.Length;

                double frontGateTime = (header.Timing.LM_FG_ChA_Time[2] - header.Timing.LM_OnTime) * 1e-6;
                // The earliest usable time is a 0.5e-6 margin (2.0e-6 for HM) added to the later
                // of the front-gate time and the largest waveform time.
                tBeginEarliest = 0.5e-6 + System.Math.Max(frontGateTime, MaxScaled(rxTx.LM_Waveform_Time, 1e-6));
                // Gates whose shifted open time falls before that point are counted for
                // RemoveInitialGates. For example, open times 2, 4 and 6 with no shift and a
                // tBeginEarliest of 4.5e-6 give 2.
                nearZeroGates = CountOpenBefore(gates.LM_ChA_OpenTime, gateTimeShiftSec, tBeginEarliest);
                // The repetition frequency is the reciprocal of the period scaled by 1e-6, so a
                // period of 1000 gives 1000.
                rep = 1.0 / (header.Timing.LM_PeriodTime * 1e-6);
            }
            else
            {
                momentName = ch == 1 ? "HM" : "Noise";
                currentApprox = curAproxHm;
                gateTimeShiftSec = instr.HM_GateTimeShift * 1e-6;
                gateFactor = instr.HM_DataFactor;
                noGates = gates.HM_ChA_CenterTime.Length;

                double frontGateTime = (header.Timing.HM_FG_ChA_Time[2] - header.Timing.HM_OnTime) * 1e-6;
                tBeginEarliest = 2.0e-6 + System.Math.Max(frontGateTime, MaxScaled(rxTx.HM_Waveform_Time, 1e-6));
                nearZeroGates = CountOpenBefore(gates.HM_ChA_OpenTime, gateTimeShiftSec, tBeginEarliest);
                rep = 1.0 / (header.Timing.HM_PeriodTime * 1e-6);
            }

            sb.Append("TransmitterMoment=           " + momentName + "\n");
            sb.Append("RxCoilNumber=                1\n");
            sb.Append("GateTimeShift=               " + PrintfFormatter.E(gateTimeShiftSec, 3, 0) + "\n");
            sb.Append("GateFactor=                  " + PrintfFormatter.F(gateFactor, 2, 0) + "\n");
            sb.Append("RemoveInitialGates=          " + PrintfFormatter.D(nearZeroGates, 0) + "\n");
            sb.Append("PrimaryFieldDampingFactor=   1\n");
            sb.Append("UniformDataSTD=              " + PrintfFormatter.F(header.Processing.UniStd, 2, 0) + "\n");
            sb.Append("NoGates=                     " + noGates.ToString(CultureInfo.InvariantCulture) + "\n");
            sb.Append("RepFreq=                     " + PrintfFormatter.F(rep, 2, 0) + "\n");
            sb.Append("FrontGateTime=               0\n");
            sb.Append("TiBLowPassFilter=            " + PrintfFormatter.F(1, 2, 2) + " " + PrintfFormatter.E(rxTx.LPFilter_1order[1], 3, 11) + "\n");
            sb.Append("TxApproximateCurrent=        " + PrintfFormatter.F(currentApprox, 1, 0) + "\n");
            sb.Append("SystemResponseConvolution=   0\n");
            sb.Append("ReceiverPolarizationXYZ=     Z\n");
        }
    }

    /// <summary>
    /// Writes one line per gate with the center, open and close times scaled by 1e-6. When tapered,
    /// each gate's open and close times go through AdjustTimeOpenClose as one-element arrays.
    /// </summary>
    private static void WriteGexGates(StringBuilder sb, string label, double[] center, double[] open, double[] close,
        bool tapered, Header header)
    {
        for (int i = 0; i < center.Length; i++)
        {
            double o, c;
            if (tapered)
            {
                (double[] op, double[] cl) = WaveformBuilder.AdjustTimeOpenClose(
                    [open[i] * 1e-6], [close[i] * 1e-6], [center[i] * 1e-6],
                    header.Tapering.ChA_GateSymLog, header.Tapering.ChA_WinFuncPar1);
                o = op[0]; c = cl[0];
            }
            else
            {
                o = open[i] * 1e-6;
                c = close[i] * 1e-6;
            }

            sb.Append(label + PrintfFormatter.Zfill(i + 1, 2) + "= " +
                      PrintfFormatter.E(center[i] * 1e-6, 6, 10) + "   " +
                      PrintfFormatter.E(o, 6, 10) + "  " +
                      PrintfFormatter.E(c, 6, 10) + "\n");
        }
    }

    /// <summary>
    /// Returns the largest element times the factor. An empty array yields negative infinity, so
    /// Math.Max in WriteGex then returns the front-gate time.
    /// </summary>
    private static double MaxScaled(double[] v, double factor)
    {
        double m = double.NegativeInfinity;
        foreach (double x in v) if (x * factor > m) m = x * factor;
        return m;
    }

    /// <summary>
    /// Counts only strictly earlier open times, so a gate that opens exactly at tEarliest is not
    /// counted.
    /// </summary>
    private static int CountOpenBefore(double[] openTimes, double timeShift, double tEarliest)
    {
        int c = 0;
        foreach (double o in openTimes) if (o * 1e-6 + timeShift < tEarliest) c++;
        return c;
    }
}
