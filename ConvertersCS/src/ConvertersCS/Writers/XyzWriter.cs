/*
 * Writes one channel of a survey as a whitespace-column text file. The constructor fixes the
 * channel, save type and GPS source, and derives gate counts from the header. WriteHeader emits
 * the metadata sections, then WriteRecord is called once per Datastack. WriteRecord's running
 * count in _count triggers the column-name line on the first call and fills the DatRec column, so
 * each output file needs its own instance with WriteHeader called first. Save types 2 and 3 give
 * one line per record with data and std columns; save type 1 gives one line per raw transient with
 * data only.
 */
using System.Globalization;
using System.Text;
using ConvertersCS.Ralnevan;
using ConvertersCS.Waveform;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Writers;

using Math = System.Math;

/// <summary>
/// Writes .xyz files (SaveType 1/2/3) like STBreader writeXYZfile.
/// </summary>
public sealed class XyzWriter
{
    private readonly Header _header;
    private readonly char _channel;
    private readonly int _gpsDevice;
    private readonly string _version;
    private readonly string _instrumentTypeRaw;
    /// <summary>
    /// True for tem2go and for types starting with xtem or dtem after trimming and lowercasing; it
    /// switches both header and records to separate Tx and Rx GPS columns.
    /// </summary>
    private readonly bool _isDualGps;
    /// <summary>
    /// _nLm and _nHm count the processed gates of the chosen channel, and their maximum sizes the
    /// columns for save types 2 and 3. _maxGates_ST1 comes from the header's gate numbers instead
    /// and sizes save type 1 columns.
    /// </summary>
    private readonly int _nLm, _nHm, _maxGates, _maxGates_ST1;
    private readonly int _saveType_file;
    /// <summary>
    /// Records written so far; it is incremented before use, so the first record is numbered 1.
    /// </summary>
    private int _count;

    public XyzWriter(Header header, char channel, int saveType_file, int gpsDevice, string version)
    {
        _header = header;
        _channel = channel;
        _saveType_file = saveType_file;
        _gpsDevice = gpsDevice;
        _version = version;
        _instrumentTypeRaw = header.InstrumentInfo.InstrumentType;
        // InstrumentType is trimmed directly, so it must not be null.
        string cleanType = _instrumentTypeRaw.Trim().ToLowerInvariant();
        _isDualGps = cleanType is "tem2go"
            || cleanType.StartsWith("xtem", StringComparison.Ordinal)
            || cleanType.StartsWith("dtem", StringComparison.Ordinal);

        var g = header.ProcessedGateTimes;
        // Any channel other than 'B' is treated as channel A.
        if (channel == 'B')
        {
            _nLm = g.LM_ChB_CenterTime.Length;
            _nHm = g.HM_ChB_CenterTime.Length;
        }
        else
        {
            _nLm = g.LM_ChA_CenterTime.Length;
            _nHm = g.HM_ChA_CenterTime.Length;
        }

        _maxGates = Math.Max(_nLm, _nHm);
        _maxGates_ST1 = channel == 'B'
            ? Math.Max(header.Gate.LM_ChB_GateNum, header.Gate.HM_ChB_GateNum)
            : Math.Max(header.Gate.LM_ChA_GateNum, header.Gate.HM_ChA_GateNum);
    }

    private static double[] ToDouble(float[] values)
    {
        var d = new double[values.Length];
        for (int i = 0; i < values.Length; i++) d[i] = values[i];
        return d;
    }

    /// <summary>
    /// Returns a new array; used with 1e-6 to turn microseconds into seconds, e.g. 250 becomes
    /// 2.5e-4.
    /// </summary>
    private static double[] Scale(double[] values, double factor)
    {
        var d = new double[values.Length];
        for (int i = 0; i < values.Length; i++) d[i] = values[i] * factor;
        return d;
    }

    private (double[] Time, double[] Amp) MaybeReduce(double[] time, double[] amplitude, int onTimeUs)
    {
        // Same version rule as ApplyAlternatingWaveform, but the result is only printed and the
        // header arrays are not written back.
        if (_header.Meta.Version_Major <= 1)
            return WaveformBuilder.Reduce2Single(time, amplitude, onTimeUs);
        return (time, amplitude);
    }

    private static double AuxValue(Datastack rec, string key)
    {
        // A missing dictionary or key gives NaN, which prints the same way as the DummyValue
        // declared at the end of the header.
        return rec.AuxDevice1Values != null && rec.AuxDevice1Values.TryGetValue(key, out double v)
            ? v
            : double.NaN;
    }

    public void WriteHeader(TextWriter w, string ralnevanDisplayPath)
    {
        var rxtx = _header.RxTxSpecs;
        var instr = _header.InstrumentInfo;

        w.Write($"Created by TEM Data Manager version {_version}\n");
        w.Write("Data from ralnevan-file: " + ralnevanDisplayPath + "\n\n");
        w.Write("[Aux] \n");
        w.Write($"ActiveChannel=   {_channel}\n");
        w.Write("SaveStackType=   " + PrintfFormatter.D(_saveType_file, 0) + "\n\n");

        w.Write("[InstrumentInfo]\n");
        w.Write("InstrumentType=  " + instr.InstrumentType + "\n");
        w.Write("InstrumentID=    " + instr.InstrumentID + "\n");
        w.Write("LM_DataFactor=    " + PrintfFormatter.F(instr.LM_DataFactor, 3, 7) + "\n");
        // Gate time shifts are stored in microseconds and written in seconds.
        w.Write("LM_GateTimeShift= " + PrintfFormatter.E(instr.LM_GateTimeShift * 1e-6, 3, 10) + "\n");
        w.Write("HM_DataFactor=    " + PrintfFormatter.F(instr.HM_DataFactor, 3, 7) + "\n");
        w.Write("HM_GateTimeShift= " + PrintfFormatter.E(instr.HM_GateTimeShift * 1e-6, 3, 10) + "\n");
        w.Write("\n");

        w.Write("[RxTxSpecs] \n");
        // Devices 1 and 2 pick those positions; any other number falls back to GPS0.
        var gps = _gpsDevice switch
        {
            1 => _header.Aux.GPS1_XYZPos,
            2 => _header.Aux.GPS2_XYZPos,
            _ => _header.Aux.GPS0_XYZPos
        };
        // Dual-GPS instruments always print GPS1 as Tx and GPS0 as Rx, whatever _gpsDevice is.
        if (_isDualGps)
        {
            w.Write("GPS_Tx_XYZPos=    " + PrintfFormatter.F(_header.Aux.GPS1_XYZPos.X, 2, 7) + " " +
                    PrintfFormatter.F(_header.Aux.GPS1_XYZPos.Y, 2, 7) + " " + PrintfFormatter.F(_header.Aux.GPS1_XYZPos.Z, 2, 7) + "\n");
            w.Write("GPS_Rx_XYZPos=    " + PrintfFormatter.F(_header.Aux.GPS0_XYZPos.X, 2, 7) + " " +
                    PrintfFormatter.F(_header.Aux.GPS0_XYZPos.Y, 2, 7) + " " + PrintfFormatter.F(_header.Aux.GPS0_XYZPos.Z, 2, 7) + "\n");
        }
        else
        {
            w.Write("GPS_XYZPos=       " + PrintfFormatter.F(gps.X, 2, 7) + " " +
                    PrintfFormatter.F(gps.Y, 2, 7) + " " + PrintfFormatter.F(gps.Z, 2, 7) + "\n");
        }

        w.Write("RxCoil_XYZPos=    " + PrintfFormatter.F(rxtx.RxCoil_XYZPos.X, 2, 7) + " " +
                PrintfFormatter.F(rxtx.RxCoil_XYZPos.Y, 2, 7) + " " + PrintfFormatter.F(rxtx.RxCoil_XYZPos.Z, 2, 7) + "\n");
        w.Write("TxLoop_XYZPos=    " + PrintfFormatter.F(rxtx.TxLoop_XYZPos.X, 2, 7) + " " +
                PrintfFormatter.F(rxtx.TxLoop_XYZPos.Y, 2, 7) + " " + PrintfFormatter.F(rxtx.TxLoop_XYZPos.Z, 2, 7) + "\n");
        w.Write("TxLoop_XYLength=  " + PrintfFormatter.F(rxtx.TxLoop_XYLength.X, 3, 7) + " " +
                PrintfFormatter.F(rxtx.TxLoop_XYLength.Y, 3, 7) + "\n");
        w.Write("TxLoop_NTurns=    " + PrintfFormatter.D(rxtx.TxLoop_NTurns, 7) + "\n");
        // LPFilter_1order must hold at least two values, one per filter line.
        w.Write("LPFilter_RxCoil=   " + PrintfFormatter.F(rxtx.LPFilter_1order[0], 1, 7) + "\n");
        w.Write("LPFilter_RxInst=   " + PrintfFormatter.F(rxtx.LPFilter_1order[1], 1, 7) + "\n");

        var (lmTime, lmAmp) = MaybeReduce(rxtx.LM_Waveform_Time, rxtx.LM_Waveform_Amplitude, _header.Timing.LM_OnTime);
        var (hmTime, hmAmp) = MaybeReduce(rxtx.HM_Waveform_Time, rxtx.HM_Waveform_Amplitude, _header.Timing.HM_OnTime);

        // Waveform times are converted to seconds; amplitudes are written as stored.
        w.Write("LM_Waveform_Time=     ");
        w.Write(PrintfFormatter.SaveTxtE(Scale(lmTime, 1e-6), 5, 12));
        w.Write("\n");
        w.Write("LM_Waveform_Amplitude=");
        w.Write(PrintfFormatter.SaveTxtF(lmAmp, 3, 12));
        w.Write("\n");
        w.Write("HM_Waveform_Time=     ");
        w.Write(PrintfFormatter.SaveTxtE(Scale(hmTime, 1e-6), 5, 12));
        w.Write("\n");
        w.Write("HM_Waveform_Amplitude=");
        w.Write(PrintfFormatter.SaveTxtF(hmAmp, 3, 12));
        w.Write("\n\n");

        var gt = _header.ProcessedGateTimes;
        bool chB = _channel == 'B';
        double[] lmOpen = Scale(chB ? gt.LM_ChB_OpenTime : gt.LM_ChA_OpenTime, 1e-6);
        double[] lmCenter = Scale(chB ? gt.LM_ChB_CenterTime : gt.LM_ChA_CenterTime, 1e-6);
        double[] lmClose = Scale(chB ? gt.LM_ChB_CloseTime : gt.LM_ChA_CloseTime, 1e-6);
        double[] hmOpen = Scale(chB ? gt.HM_ChB_OpenTime : gt.HM_ChA_OpenTime, 1e-6);
        double[] hmCenter = Scale(chB ? gt.HM_ChB_CenterTime : gt.HM_ChA_CenterTime, 1e-6);
        double[] hmClose = Scale(chB ? gt.HM_ChB_CloseTime : gt.HM_ChA_CloseTime, 1e-6);

        // Save type 1 replaces the processed gate times with times rebuilt from the gate index
        // pairs and the damper on-time in seconds, and names the section [GateTimes] instead.
        if (_saveType_file == 1)
        {
            int[] lm0, lm1, hm0, hm1;
            if (_channel == 'B')
            {
                lm0 = _header.Gate.LM_ChB_GateIndex0;
                lm1 = _header.Gate.LM_ChB_GateIndex1;
                hm0 = _header.Gate.HM_ChB_GateIndex0;
                hm1 = _header.Gate.HM_ChB_GateIndex1;
            }
            else
            {
                lm0 = _header.Gate.LM_ChA_GateIndex0;
                lm1 = _header.Gate.LM_ChA_GateIndex1;
                hm0 = _header.Gate.HM_ChA_GateIndex0;
                hm1 = _header.Gate.HM_ChA_GateIndex1;
            }

            double lmDamp = _header.Timing.LM_Damper_TimeOn * 1e-6;
            double hmDamp = _header.Timing.HM_Damper_TimeOn * 1e-6;
            var lmTup = GateIndex.GateIdx2GateTime(lm0, lm1, lmDamp);
            var hmTup = GateIndex.GateIdx2GateTime(hm0, hm1, hmDamp);
            lmOpen = lmTup.timeStart;
            lmClose = lmTup.timeEnd;
            lmCenter = lmTup.time;
            hmOpen = hmTup.timeStart;
            hmClose = hmTup.timeEnd;
            hmCenter = hmTup.time;
            w.Write("[GateTimes] \n");
        }
        else
        {
            w.Write("[ProcessedGateTimes] \n");
        }

        w.Write("LM_OpenTime=  ");
        w.Write(PrintfFormatter.SaveTxtE(lmOpen, 5, 12));
        w.Write("\n");
        w.Write("LM_CenterTime=");
        w.Write(PrintfFormatter.SaveTxtE(lmCenter, 5, 12));
        w.Write("\n");
        w.Write("LM_CloseTime= ");
        w.Write(PrintfFormatter.SaveTxtE(lmClose, 5, 12));
        w.Write("\n");
        w.Write("HM_OpenTime=  ");
        w.Write(PrintfFormatter.SaveTxtE(hmOpen, 5, 12));
        w.Write("\n");
        w.Write("HM_CenterTime=");
        w.Write(PrintfFormatter.SaveTxtE(hmCenter, 5, 12));
        w.Write("\n");
        w.Write("HM_CloseTime= ");
        w.Write(PrintfFormatter.SaveTxtE(hmClose, 5, 12));
        w.Write("\n\n");

        w.Write("[Units] \n");
        w.Write("Time=            [s], for all times in above sections\n");
        w.Write("Pos_Length=      [m], for all 'Pos' and 'Length' in above sections\n\n");
        w.Write("Date=            [yyyymmdd]\n");
        w.Write("Time=            [hh:mm:ss.ssssss]\n");
        w.Write("CoordinateUnit=  [decimal degrees], Latitude, Longitude (GPS-device location!)\n");
        w.Write("CoorSysEPGS=     4326 (lat/long, WGS84)\n");
        w.Write("Elevation=       [m], Elevation of GPS device\n");
        w.Write("Speed=           [m/s]\n");
        w.Write("COG=             [degree to North], Course Over Ground\n");
        w.Write("WaterDepth=      [m], Water depth from Depth Sounder device\n");
        w.Write("CoilDist_UWB=    [m], Distance between Rx- and Tx-coil from Ultra-WideBand device\n");
        w.Write("CoilDist_PF=     [m], Distance between Rx- and Tx-coil estimated from Primary Field\n");
        w.Write("TXCurrent=       [A]\n");
        w.Write("Moment=          0->Low moment, 1->High moment\n");
        w.Write("dbdtDatUnit=     [V/m^2], Data normalized with Rx-coil area\n");
        w.Write("dbdtStdFUnit=    [Fraction of dbdtDat], Data uncertainty\n");
        // NaN goes through the same formatter as data values, so readers can match missing values
        // against this text.
        w.Write("DummyValue=  " + PrintfFormatter.F(double.NaN, 2, 7) + "\n\n");
    }

    public void WriteRecord(TextWriter w, Datastack rec)
    {
        // Because the count is incremented first, the column header appears exactly once, before
        // the first data line.
        _count++;
        if (_count == 1)
        {
            if (_saveType_file == 1)
                WriteColumnHeader(w, _maxGates_ST1);
            else
                WriteColumnHeader(w, _maxGates);
        }

        // Save type 3 uses the tapered gate count; every other type uses NGates.
        int nGates = (int)(_saveType_file == 3 ? rec.NTaperedGates : rec.NGates);

        float[] dataSrc = Array.Empty<float>();
        float[] stdSrc = Array.Empty<float>();
        // StackData and StackStd throw for unsupported types, so they are only called for 2 and 3;
        // type 1 reads raw transients instead.
        if (_saveType_file == 2 || _saveType_file == 3)
        {
            dataSrc = RalnevanHelpers.StackData(rec, _saveType_file);
            stdSrc = RalnevanHelpers.StackStd(rec, _saveType_file);
        }

        // Date and time come from the selected device even in the dual-GPS layout, which prints
        // GPSStart and GPSDevice1.
        var gps = SelectGps(rec);
        string dt = FormatDateTime(gps.Time);
        int momentFlag = rec.HighMoment ? 1 : 0;
        double coilDist = AuxValue(rec, "CoilDistance");
        double coilDistB = AuxValue(rec, "CoilDistanceBField");
        double depth = AuxValue(rec, "DepthSounder");

        var sb = new StringBuilder();
        // Together with the leading space in each branch, this puts two spaces between the time
        // and the latitude.
        sb.Append(dt).Append(' ');
        if (_isDualGps)
        {
            var gps0 = rec.GPSStart;
            var gps1 = rec.GPSDevice1;
            sb.Append(' ')
                .Append(PrintfFormatter.F(gps0.Latitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps0.Longitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps0.Altitude, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps0.Speed, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps0.COG, 1, 8))
                .Append("  ")
                .Append(PrintfFormatter.F(gps1.Latitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps1.Longitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps1.Altitude, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps1.Speed, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps1.COG, 1, 8))
                .Append(' ')
                .Append(PrintfFormatter.F(depth, 2, 8))
                .Append("  ")
                .Append(PrintfFormatter.F(coilDist, 2, 12)).Append(' ')
                .Append(PrintfFormatter.F(coilDistB, 2, 12)).Append(' ')
                .Append(PrintfFormatter.F(rec.TxCurrent, 3, 12)).Append(' ')
                .Append(PrintfFormatter.D(_count, 8)).Append(' ')
                .Append(PrintfFormatter.D(momentFlag, 6)).Append(' ')
                .Append(PrintfFormatter.D(rec.TxOn ? 1 : 0, 6)).Append(' ')
                .Append(PrintfFormatter.D(nGates, 6))
                .Append(' ');
        }
        else
        {
            sb.Append(' ')
                .Append(PrintfFormatter.F(gps.Latitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps.Longitude, 7, 12)).Append(' ')
                .Append(PrintfFormatter.F(gps.Altitude, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps.Speed, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(gps.COG, 1, 8)).Append(' ')
                .Append(PrintfFormatter.F(depth, 2, 8)).Append(' ')
                .Append(PrintfFormatter.F(coilDist, 2, 12)).Append(' ')
                .Append(PrintfFormatter.F(coilDistB, 2, 12)).Append(' ')
                .Append(PrintfFormatter.F(rec.TxCurrent, 3, 12)).Append(' ')
                .Append(PrintfFormatter.D(_count, 8)).Append(' ')
                .Append(PrintfFormatter.D(momentFlag, 6)).Append(' ')
                .Append(PrintfFormatter.D(rec.TxOn ? 1 : 0, 6)).Append(' ')
                .Append(PrintfFormatter.D(nGates, 6))
                .Append(' ');
        }

        // For any save type other than 1, 2 or 3, the built line is never written, though _count
        // has still advanced.
        if (_saveType_file == 2 || _saveType_file == 3)
        {
            // Rows are padded with NaN to _maxGates so every row matches the column header. For
            // example, _maxGates 30 and nGates 25 leave the last 5 data and 5 std values NaN;
            // copying is also bounded by the source length.
            var dVals = new double[_maxGates];
            var sVals = new double[_maxGates];
            for (int i = 0; i < _maxGates; i++)
            {
                dVals[i] = double.NaN;
                sVals[i] = double.NaN;
            }
            for (int i = 0; i < nGates && i < dataSrc.Length; i++)
                dVals[i] = dataSrc[i];
            for (int i = 0; i < nGates && i < stdSrc.Length; i++)
                sVals[i] = stdSrc[i];

            sb.Append(PrintfFormatter.SaveTxtE(dVals, 5, 12));
            sb.Append(PrintfFormatter.SaveTxtE(sVals, 5, 12));
            sb.Append('\n');
            w.Write(sb.ToString());
        }
        else if (_saveType_file == 1)
        {
            // A null RawTransientData writes no line for the record. Each transient repeats the
            // same prefix, including the same DatRec number.
            var stacked = rec.RawTransientData ?? Array.Empty<float[]>();
            foreach (var trans in stacked)
            {
                var line = new StringBuilder();
                line.Append(sb);
                var dVals = new double[_maxGates_ST1];
                for (int i = 0; i < _maxGates_ST1; i++) dVals[i] = double.NaN;
                for (int i = 0; i < nGates && i < trans.Length && i < dVals.Length; i++)
                    dVals[i] = trans[i];
                line.Append(PrintfFormatter.SaveTxtE(dVals, 5, 12));
                line.Append('\n');
                w.Write(line.ToString());
            }
        }
    }

    /// <summary>
    /// Devices 1 and 2 pick those receivers; anything else uses GPSStart.
    /// </summary>
    private GPS SelectGps(Datastack rec) => _gpsDevice switch
    {
        1 => rec.GPSDevice1,
        2 => rec.GPSDevice2,
        _ => rec.GPSStart
    };

    private void WriteColumnHeader(TextWriter w, int maxGates)
    {
        var dataPart = new StringBuilder();
        var stdPart = new StringBuilder();
        for (int i = 1; i <= maxGates; i++)
        {
            dataPart.Append("dbdtDat").Append(PrintfFormatter.Zfill(i, 3)).Append("   ");
            // Std columns are named only when rows carry them, which excludes save type 1.
            if (_saveType_file != 1)
                stdPart.Append("dbdtStd").Append(PrintfFormatter.Zfill(i, 3)).Append("   ");
        }

        // These column names must follow the field order written in WriteRecord for the same GPS
        // layout.
        if (_isDualGps)
        {
            w.Write("Date      Time               Latitude_Rx  Longitude_Rx  Elev_Rx  Speed_Rx  COG_Rx  Latitude_Tx  Longitude_Tx Elev_Tx  Speed_Tx  COG_Tx  WaterDepth CoilDist_UWB  CoilDist_PF  TxCurrent  DatRec   Moment  TxON  Ngates " +
                    dataPart + stdPart + "\n");
        }
        else
        {
            w.Write("Date      Time               Latitude     Longitude  Elevation   Speed      COG  WaterDepth CoilDist_UWB CoilDist_PF   TxCurrent  DatRec   Moment  TxON  Ngates " +
                    dataPart + stdPart + "\n");
        }
    }

    private string FormatDateTime(DateTime time)
    {
        var t = time;
        if (RalnevanHelpers.FileVersion(_header) <= 4.3)
        {
            // For file versions up to 4.3, the time is truncated to whole milliseconds (10,000
            // ticks), so 12:00:00.1234567 prints as 12:00:00.123000. The version is built from the
            // text "major.minor", so minor 10 reads as 4.1 and is also truncated.
            long ticks = t.Ticks - (t.Ticks % 10_000L);
            t = new DateTime(ticks, t.Kind);
        }

        return t.ToString("yyyyMMdd  HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
    }
}
