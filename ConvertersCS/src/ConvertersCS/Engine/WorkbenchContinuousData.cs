/*
 * Turns a continuous-survey ralnevan file into .xyz, .gex and .ttp text files beside the input.
 * Run rejects the file early for missing input, protocol errors, too few records, an old version,
 * an unsupported save type or no channel A, and writes each such message to a .err file. It then
 * walks the channel A datastacks that have GPS lock and appends their GPS, transmitter, aux and
 * gate data to one WorkbenchContinuousRecords, so entries at the same index belong to the same
 * record. Afterwards it derives topography, water depth and in-use flags, either through a lag
 * correction in UTM coordinates or directly, and passes everything to
 * WorkbenchContinuousDataWriter.
 */
using System.Numerics;
using System.Text;
using ConvertersCS.Math;
using ConvertersCS.Geo;
using ConvertersCS.Model;
using ConvertersCS.Ralnevan;
using ConvertersCS.Writers;
using ConvertersCS.Waveform;
using FileReaderNET.RALNEVAN;
using BrabeLio.Protocol;

namespace ConvertersCS.Engine;

internal static class WorkbenchContinuousData
{
    /// <summary>
    /// Read once when the type is initialised and passed to every writer.
    /// </summary>
    private static readonly string ExeVer = AppVersion.Current;

    public static EngineResult Run(
        string target,
        EngineInstrument instrument,
        string instrumentTypeName,
        CancellationToken cancellationToken)
    {
        // A stale .err from an earlier run is removed first, so one exists afterwards only if this
        // run fails.
        string errPath = Path.ChangeExtension(target, ".err");
        TryDelete(errPath);

        // Writes the input path and the message with CRLF line endings as UTF-8 without BOM; a
        // failed write is swallowed so the failure result is still returned.
        EngineResult Fail(string message)
        {
            try
            {
                File.WriteAllText(errPath, ("Input ralnevan-file: " + target + "\n" + message).Replace("\n", "\r\n"), new UTF8Encoding(false));
            }
            catch { }
            return EngineResult.Fail(message);
        }

        if (!File.Exists(target))
            return Fail("ralnevan-file does not exist: " + target);

        RALNEVANFile ralnevanData = RALNEVANFile.Read(target, out var protocolMessages);
        {
            // Each header section is read once and discarded, so an exception from any section
            // getter surfaces here, before protocol messages are checked.
            _ = ralnevanData.Header.Meta;
            _ = ralnevanData.Header.Timing;
            _ = ralnevanData.Header.Aux;
            _ = ralnevanData.Header.Gate;
            _ = ralnevanData.Header.Processing;
            _ = ralnevanData.Header.Tapering;
            _ = ralnevanData.Header.RxTxSpecs;
            _ = ralnevanData.Header.ProcessedGateTimes;
            _ = ralnevanData.Header.InstrumentInfo;
        }

        // Returns on the first message, so only one protocol error is ever reported.
        foreach (var protocolMessage in protocolMessages)
            return Fail($"Protocol part of ralnevan-file has unexpected error in section: {protocolMessage.Section}, keyword: {protocolMessage.Option}: {protocolMessage.Message}\n");

        if (ralnevanData.AllDatastacks.Count < 5)
            return Fail("Less than five valid data-records in ralnevan-file");

        var header = ralnevanData.Header;
        ProtocolInstrumentInfo instrumentInfo = header.InstrumentInfo;
        int saveStackType = header.Aux.SaveStackType;

        if (RalnevanHelpers.FileVersion(header) < 4.4)
            return Fail("Only ralnevan-file version 4.4 or newer are supported for WB-import.");
        // Later branches test only for 2 and 3: gate trimming runs only for 2, and every value
        // other than 3 takes the non-tapered arrays.
        if (!RalnevanHelpers.HasSaveType2or3DataPart(saveStackType))
            return Fail($"SaveStackType={saveStackType} - native converter supports only SaveStackType 2, 3, 12, 13.");

        // A null channel string counts as empty and fails the check.
        string activeChannel = header.Aux.ActiveChannel ?? "";
        if (!activeChannel.Contains('A'))
            return Fail("Only Channel A data is supported for WB-import.");

        ConversionWaveform.ApplyAlternatingWaveform(header);

        List<int> softCh = SoftChFromHeader(header);
        int gpsInUse = header.Aux.GPS_InUse;
        bool tem2go = instrumentInfo.InstrumentType.Trim().Equals("tem2go", StringComparison.OrdinalIgnoreCase);
        int nRemoveLm = 0;
        int nRemoveHm = 0;
        // For save type 2, gates whose open time is zero or negative are dropped from the header,
        // and the same counts cut leading values from each record's non-tapered data; e.g. LM open
        // times [0, -1e-6, 5e-6, …] give nRemoveLm = 2.
        if (saveStackType == 2)
        {
            nRemoveLm = CountLeqZero(header.ProcessedGateTimes.LM_ChA_OpenTime);
            RemoveHeadGates(header, nRemoveLm, lm: true);
            nRemoveHm = CountLeqZero(header.ProcessedGateTimes.HM_ChA_OpenTime);
            RemoveHeadGates(header, nRemoveHm, lm: false);
        }

        WorkbenchContinuousRecords P = new();
        // GPS fix time in Unix seconds per kept record; later the source time axis when UTM
        // positions are interpolated to stack centre times.
        List<double> dt = new();

        // tem2go always uses GPS0 offsets; its fixes come from GPSStart and GPSDevice1 below.
        if (tem2go)
            gpsInUse = 0;

        // Antenna offset of the chosen receiver; any value other than 1 or 2 falls back to GPS0.
        Vector3 gpsXyz = gpsInUse switch
        {
            1 => header.Aux.GPS1_XYZPos,
            2 => header.Aux.GPS2_XYZPos,
            _ => header.Aux.GPS0_XYZPos
        };

        foreach (Datastack datastack in ralnevanData.Datastacks)
        {
            // Checked once per record; the selector rethrows the resulting
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            if (datastack.Channel != Datastack.ChannelID.A)
                continue;

            GPS gpsMain;
            GPS? gpsTx = null;
            bool gpsAvailable;
            if (tem2go)
            {
                gpsMain = datastack.GPSStart;
                gpsTx = datastack.GPSDevice1;
                // tem2go needs lock on both receivers.
                gpsAvailable = gpsMain.Lock && gpsTx!.Lock;
            }
            else
            {
                gpsMain = gpsInUse switch
                {
                    1 => datastack.GPSDevice1,
                    2 => datastack.GPSDevice2,
                    _ => datastack.GPSStart
                };
                gpsAvailable = gpsMain.Lock;
            }

            // Unlocked records add nothing to any list, keeping all lists index-aligned.
            if (!gpsAvailable)
                continue;

            dt.Add((gpsMain.Time - DateTime.UnixEpoch).TotalSeconds);
            P.GpsAlt.Add(gpsMain.Altitude);
            P.Speed.Add(gpsMain.Speed);
            P.COG.Add(gpsMain.COG);
            if (tem2go)
            {
                // The position is the midpoint of the two receivers.
                P.Long.Add((gpsMain.Longitude + gpsTx!.Longitude) / 2.0);
                P.Lat.Add((gpsMain.Latitude + gpsTx.Latitude) / 2.0);
                P.GpsAlt_Tx.Add(gpsTx.Altitude);
            }
            else
            {
                P.Long.Add(gpsMain.Longitude);
                P.Lat.Add(gpsMain.Latitude);
            }

            // Half the stack duration, rounded half-to-even; AddTicks(aveTime * 10) treats it as
            // microseconds, e.g. period 1000 × stack 101 gives 50500 µs, a 50.5 ms shift.
            long aveTime = (long)System.Math.Round(
                (datastack.HighMoment
                    ? header.Timing.HM_PeriodTime * header.Timing.HM_StackSize
                    : header.Timing.LM_PeriodTime * header.Timing.LM_StackSize) / 2.0,
                MidpointRounding.ToEven);
            // The centre time is always based on GPSStart, whichever receiver gave the position.
            P.DTimeDatCen.Add(datastack.GPSStart.Time.AddTicks(aveTime * 10));

            // Third temperature reading, truncated to int.
            P.TxTemp.Add((int)datastack.TxTemp[2]);
            P.TxVoltOn.Add(datastack.TxRegOutVolt);
            P.TxVoltBat.Add(datastack.TxHPInVolt);
            P.Moment.Add(datastack.HighMoment ? 1 : 0);
            P.TxOn.Add(datastack.TxOn ? 1 : 0);
            P.Current.Add(datastack.TxCurrent);

            double wd;
            double zPos = header.Aux.AuxDevice1_XYZPos.Z;
            // From 4.5 on, depth comes from the DepthSounder aux key; a missing key gives NaN and
            // -1 is mapped to NaN before the sensor's Z offset is added, e.g. 3.2 + (-0.4) = 2.8.
            if (RalnevanHelpers.FileVersion(header) >= 4.5)
            {
                double depth = AuxVal(datastack, "DepthSounder");
                if (depth == -1.0) depth = double.NaN;
                wd = depth + zPos;
            }
            else
            {
                // Older files use the raw first aux value plus the offset, with no sentinel check.
                wd = datastack.AuxDevice1_Value1 + zPos;
            }
            P.WaterDepth.Add(wd);

            if (tem2go)
            {
                // Negative distances become NaN; a missing key is already NaN, since NaN < 0 is
                // false.
                double uwb = AuxVal(datastack, "CoilDistance");
                if (uwb < 0) uwb = double.NaN;
                P.RxTxDistUwb.Add(uwb);

                double bdist = AuxVal(datastack, "CoilDistanceBField");
                if (bdist < 0) bdist = double.NaN;
                P.RxTxDistCalc.Add(bdist);
                P.RxHeight.Add(header.RxTxSpecs.RxCoil_XYZPos.Z);
                P.TxHeight.Add(header.RxTxSpecs.TxLoop_XYZPos.Z);
            }
            else
            {
                // NaN fillers keep these lists the same length as the others.
                P.RxHeight.Add(double.NaN);
                P.TxHeight.Add(double.NaN);
                P.RxTxDistUwb.Add(double.NaN);
                P.RxTxDistCalc.Add(double.NaN);
            }

            float[] dat;
            float[] std;
            // Tapered data is used as stored; no gate trimming applies to it.
            if (saveStackType == 3)
            {
                dat = datastack.TaperedData;
                std = datastack.TaperedSTD;
            }
            else
            {
                // Slicing with a range copies the array, cutting the same leading gates that were
                // removed from the header times.
                int offset = datastack.HighMoment ? nRemoveHm : nRemoveLm;
                dat = offset > 0 ? datastack.Non_TaperedData[offset..] : datastack.Non_TaperedData;
                std = offset > 0 ? datastack.Non_TaperedSTD[offset..] : datastack.Non_TaperedSTD;
            }

            P.Dbdt.Add(dat);
            P.Std.Add(std);
        }

        // Counts only GPS-locked channel A records, unlike the earlier check on all datastacks.
        if (P.Long.Count < 5)
            return Fail($"Less than five data-records with GPS-lock in ralnevan-file (GPS-device main:{gpsInUse})");

        // Applies only when the serial number's first element is below 3: main altitudes when GPS0
        // is the source, transmitter altitudes for tem2go.
        if (gpsInUse == 0 && header.SerialNumber[0] < 3)
            P.GpsAlt = Lag.Alt13xToNegative(P.GpsAlt.ToArray(), header.SerialNumber[0]).ToList();
        if (tem2go && header.SerialNumber[0] < 3)
            P.GpsAlt_Tx = Lag.Alt13xToNegative(P.GpsAlt_Tx.ToArray(), header.SerialNumber[0]).ToList();

        var rxtx = header.RxTxSpecs;
        // Offset of the Rx-Tx midpoint from the GPS antenna along X; its sign sets the direction
        // given to the lag correction, e.g. Tx X = -10, Rx X = -2, GPS X = 1 gives -7.
        double rxtxDistance = (rxtx.TxLoop_XYZPos.X + rxtx.RxCoil_XYZPos.X) / 2.0 - gpsXyz.X;

        if (tem2go)
        {
            P.RxTxDistProc = Lag.ProcessRxTxDist(
                P.RxTxDistUwb.ToArray(), P.RxTxDistCalc.ToArray(),
                System.Math.Abs(rxtx.TxLoop_XYZPos.X - rxtx.RxCoil_XYZPos.X));
            // Mean of both GPS altitudes, each minus its own antenna Z, plus the Rx coil Z, e.g.
            // (50.0-1.2 + 49.8-1.0)/2 + 0.5 = 49.3; both lists grow together in tem2go, so Zip
            // pairs every record.
            P.TopoRxTxCen = P.GpsAlt.Zip(P.GpsAlt_Tx, (gpsAlt, gpsAltTx) =>
                (gpsAlt - header.Aux.GPS0_XYZPos.Z + gpsAltTx - header.Aux.GPS1_XYZPos.Z) / 2.0
                + rxtx.RxCoil_XYZPos.Z).ToArray();
            // tem2go skips the lag correction and keeps every record.
            P.Inuse = new bool[P.GpsAlt.Count];
            P.WaterDepthRxTxCen = P.WaterDepth.ToArray();
            Array.Fill(P.Inuse, true);
        }
        else
        {
            // In this branch the UWB list holds only NaN, so the processed distances are NaN too.
            P.RxTxDistProc = (double[])P.RxTxDistUwb.ToArray().Clone();
            // Every record gets the same absolute offset.
            double[] rxTxDistArr = Enumerable.Repeat(System.Math.Abs(rxtxDistance), P.RxTxDistProc.Length).ToArray();
            // Lag correction runs only when the offset exceeds 0.5 in the header's position units.
            if (System.Math.Abs(rxtxDistance) > 0.5)
            {
                // One projection, chosen from the median position, is used for every point so
                // forward and inverse stay consistent.
                double latMed = NumPyCompat.Median(P.Lat);
                double lonMed = NumPyCompat.Median(P.Long);
                Utm utm = Utm.FromLatLon(latMed, lonMed);

                double[] xUtm = new double[P.Long.Count];
                double[] yUtm = new double[P.Long.Count];
                for (int i = 0; i < P.Long.Count; i++)
                    (xUtm[i], yUtm[i]) = utm.Forward(P.Long[i], P.Lat[i]);

                // Positions sampled at fix times are interpolated to stack centre times so each
                // position matches its data.
                double[] datetimeArr = P.DTimeDatCen.Select(d => (d - DateTime.UnixEpoch).TotalSeconds).ToArray();
                (xUtm, yUtm) = Lag.InterpUtmByTime(dt.ToArray(), xUtm, yUtm, datetimeArr);

                var lag = Lag.LagCorrectionsGps(
                    rxtxDistance > 0, xUtm, yUtm,
                    P.GpsAlt.ToArray(), P.WaterDepth.ToArray(), P.Speed.ToArray(),
                    instrumentInfo.InstrumentType, rxTxDistArr);

                // Output length follows the lag result rather than the record count.
                double[] newLong = new double[lag.UtmX.Length];
                double[] newLat = new double[lag.UtmX.Length];
                for (int i = 0; i < lag.UtmX.Length; i++)
                    (newLong[i], newLat[i]) = utm.Inverse(lag.UtmX[i], lag.UtmY[i]);

                P.Lat = newLat.ToList();
                P.Long = newLong.ToList();
                // Topography is referenced to the GPS antenna height.
                P.TopoRxTxCen = lag.Topo.Select(t => t - gpsXyz.Z).ToArray();
                P.WaterDepthRxTxCen = lag.WaterDepth;
                P.Inuse = lag.Inuse;
            }
            else
            {
                P.TopoRxTxCen = P.GpsAlt.Select(a => a - gpsXyz.Z).ToArray();
                P.WaterDepthRxTxCen = P.WaterDepth.ToArray();
                P.Inuse = new bool[P.GpsAlt.Count];
                Array.Fill(P.Inuse, true);
            }
        }

        // Fails when the in-use array is empty or holds no true value.
        if (P.Inuse.Length == 0 || !P.Inuse.Any(b => b))
            return Fail("No valid GPS-records in file, no xyz-file output generated.");

        StringBuilder sb = new();
        // The start, end and ncol from the header step are reused by the data and ttp writers.
        var (start, end, ncol) = WorkbenchContinuousDataWriter.WriteHeader(
            sb, header, softCh, ExeVer);
        WorkbenchContinuousDataWriter.WriteData(sb, P, softCh, start, end, ncol);

        // Output files replace the input's extension; a write exception reaches the selector's
        // catch.
        string xyzPath = Path.ChangeExtension(target, ".xyz");
        WriteFile(xyzPath, sb);

        StringBuilder sbgex = new();
        string gexPath = Path.ChangeExtension(target, ".gex");
        // The final argument swaps every ".gex" in the file name for ".ralnevan".
        WorkbenchContinuousDataWriter.WriteGex(
            sbgex, header, softCh,
            rxtx.LM_Tx_TargetCurrent, rxtx.HM_Tx_TargetCurrent,
            gpsInUse, ExeVer, Path.GetFileName(gexPath).Replace(".gex", ".ralnevan"));
        WriteFile(gexPath, sbgex);

        StringBuilder sbTtp = new();
        WorkbenchContinuousDataWriter.WriteTtp(sbTtp, header, start, end, softCh, ExeVer);
        string ttpPath = Path.ChangeExtension(target, ".ttp");
        WriteFile(ttpPath, sbTtp);

        return EngineResult.Ok(xyzPath, gexPath, ttpPath);
    }

    /// <summary>
    /// Maps each (TxOn, Moment) pair, over the shorter sequence, to a channel: (1,0)→0, (1,1)→1,
    /// (0,0)→2, (0,1)→3, others ignored; the sorted set removes duplicates, so TxOn [1,1,0], Moment
    /// [0,1,0] give [0,1,2].
    /// </summary>
    private static List<int> SoftChFromHeader(Header header)
    {
        var aux = header.Aux;
        SortedSet<int> set = new();
        int n = System.Math.Min(aux.TxOnSequence.Length, aux.MomentSequence.Length);
        for (int i = 0; i < n; i++)
        {
            int val = (aux.TxOnSequence[i], aux.MomentSequence[i]) switch
            {
                (0, 0) => 2,
                (0, 1) => 3,
                (1, 0) => 0,
                (1, 1) => 1,
                _ => -1
            };
            if (val >= 0) set.Add(val);
        }
        return set.ToList();
    }

    /// <summary>
    /// Counts non-positive values anywhere in the array; NaN is not counted.
    /// </summary>
    private static int CountLeqZero(double[] v)
    {
        int n = 0;
        foreach (var d in v)
            if (d <= 0) n++;
        return n;
    }

    /// <summary>
    /// Drops the first nRemove open, centre and close times for one moment; zero or negative does
    /// nothing.
    /// </summary>
    private static void RemoveHeadGates(Header header, int nRemove, bool lm)
    {
        if (nRemove <= 0) return;
        var t = header.ProcessedGateTimes;
        if (lm)
        {
            t.LM_ChA_OpenTime = t.LM_ChA_OpenTime[nRemove..];
            t.LM_ChA_CenterTime = t.LM_ChA_CenterTime[nRemove..];
            t.LM_ChA_CloseTime = t.LM_ChA_CloseTime[nRemove..];
        }
        else
        {
            t.HM_ChA_OpenTime = t.HM_ChA_OpenTime[nRemove..];
            t.HM_ChA_CenterTime = t.HM_ChA_CenterTime[nRemove..];
            t.HM_ChA_CloseTime = t.HM_ChA_CloseTime[nRemove..];
        }
    }

    /// <summary>
    /// NaN when the aux dictionary is null or lacks the key.
    /// </summary>
    private static double AuxVal(Datastack rec, string key)
        => rec.AuxDevice1Values != null && rec.AuxDevice1Values.TryGetValue(key, out double v) ? v : double.NaN;

    private static void WriteFile(string path, StringBuilder sb)
        => File.WriteAllText(path, sb.ToString().Replace("\n", "\r\n"), new UTF8Encoding(false));

    /// <summary>
    /// Any delete error is swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
