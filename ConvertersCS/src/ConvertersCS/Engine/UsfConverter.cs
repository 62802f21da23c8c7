/*
 * Converts an sTEM-family RALNEVAN file into one USF text file plus a per-project notes file.
 * Convert checks the input, adjusts gate times in the header, reads the sibling .stn station file,
 * then sorts every datastack into a soft channel and collects GPS fixes and start/stop times. It
 * derives a station center, writes the notes and builds a header. WriteSweeps then writes either
 * one sweep per record or one stacked sweep per channel. Output is buffered and written with CRLF
 * endings; any exception other than cancellation becomes a failed EngineResult.
 */
using ConvertersCS.Geo;
using ConvertersCS.Math;
using ConvertersCS.Model;
using ConvertersCS.Ralnevan;
using ConvertersCS.Stn;
using ConvertersCS.Waveform;
using ConvertersCS.Writers;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Engine;

/// <summary>Legacy USF export for sTEM / sTEMp / xTEM.</summary>
public sealed class UsfConverter : IRalnevanConverter
{
    private static readonly string ExeVer = AppVersion.Current;
    /// <summary>
    /// Modified z-score cutoff; records of a gate scoring above it are dropped before averaging in
    /// the stacked branch of WriteSweeps.
    /// </summary>
    private const double SpikeThreshold = 3.5;
    /// <summary>
    /// Distance passed to Geodesic.MoveCoordinate when shifting the xTEM center along the station
    /// heading.
    /// </summary>
    private const double DistRxInsToRxCen = 4.9;

    /// <inheritdoc />
    public EngineResult Convert(EngineRequest request, CancellationToken cancellationToken = default)
    {
        var inputPath = request.InputPath;
        // True for any mode except "rs" (case-insensitive), including null; WriteSweeps treats
        // true as one averaged sweep per channel, and "rs" gives one sweep per record.
        var exportInLineMode = !string.Equals(request.Mode, "rs", StringComparison.OrdinalIgnoreCase);

        try
        {
            if (!File.Exists(inputPath))
            {
                return EngineResult.Fail("ralnevan-file does not exist: " + inputPath);
            }

            var ralnevan = RALNEVANFile.Read(inputPath);
            var header = ralnevan.Header;
            var instrumentType = (header.InstrumentInfo.InstrumentType ?? string.Empty).Trim();

            if (!RalnevanHelpers.IsStemFamilyInstrument(instrumentType))
            {
                return EngineResult.Fail($"Only sTEM-family instrument types (sTEM/sTEMp/xTEM) are supported. Current: {instrumentType}");
            }

            if (RalnevanHelpers.FileVersion(header) < 3.0)
            {
                return EngineResult.Fail("RALNEVAN-file version must be >= 3.0.");
            }

            var saveStackType = header.Aux.SaveStackType;
            if (!RalnevanHelpers.HasSaveType2or3DataPart(saveStackType))
            {
                return EngineResult.Fail($"SaveStackType={saveStackType} - converter supports only SaveStackType 2, 3, 12, 13.");
            }

            // Runs on the header before UsfChannels.FromHeader reads it.
            ConversionWaveform.ApplyAlternatingWaveform(header);

            // With save type 3 and channel A window function 1, the low- and high-moment channel A
            // open/close times are replaced by the tapered values from AdjustTimeOpenClose. This
            // happens before the channels are built from the header.
            if ((saveStackType == 3 || saveStackType == 1) && header.Tapering.ChA_WinFunc == 1)
            {
                var pgt = header.ProcessedGateTimes;
                (pgt.LM_ChA_OpenTime, pgt.LM_ChA_CloseTime) = WaveformBuilder.AdjustTimeOpenClose(
                    pgt.LM_ChA_OpenTime, pgt.LM_ChA_CloseTime, pgt.LM_ChA_CenterTime, header.Tapering.ChA_GateSymLog, header.Tapering.ChA_WinFuncPar1);
                (pgt.HM_ChA_OpenTime, pgt.HM_ChA_CloseTime) = WaveformBuilder.AdjustTimeOpenClose(
                    pgt.HM_ChA_OpenTime, pgt.HM_ChA_CloseTime, pgt.HM_ChA_CenterTime, header.Tapering.ChA_GateSymLog, header.Tapering.ChA_WinFuncPar1);
            }

            var soft = UsfChannels.FromHeader(header);

            // The station file must share the input's folder and base name, e.g. data/run1.ral
            // pairs with data/run1.stn.
            var stnPath = Path.ChangeExtension(inputPath, ".stn");
            if (!File.Exists(stnPath))
            {
                return EngineResult.Fail("Error opening/reading stn-file: " + stnPath);
            }

            var station = StnReader.ReadUsf(stnPath);

            var lat = new List<double>();
            var lon = new List<double>();
            var alt = new List<double>();
            DateTime? timeStart = null;
            DateTime? timeStop = null;
            // Counts every datastack; zero later means failure, which also guarantees timeStart
            // and timeStop are set.
            int n = 0;

            foreach (var ds in ralnevan.Datastacks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                n++;
                if (n == 1)
                {
                    // timeStart comes from the first datastack and timeStop from the last, both
                    // taken from GPSStart.
                    timeStart = ds.GPSStart.Time;
                }

                timeStop = ds.GPSStart.Time;
                // Only stacks with GPS lock contribute, and each adds both its start and stop fix,
                // so each list grows by two.
                if (ds.GPSStart.Lock)
                {
                    lat.Add(ds.GPSStart.Latitude);
                    lat.Add(ds.GPSStop.Latitude);
                    lon.Add(ds.GPSStart.Longitude);
                    lon.Add(ds.GPSStop.Longitude);
                    alt.Add(ds.GPSStart.Altitude);
                    alt.Add(ds.GPSStop.Altitude);
                }

                // Soft channels are read back by index 1 to 8 in WriteSweeps.
                var softSel = SoftChannelRouter.Route(ds.Channel, ds.HighMoment, ds.TxOn);
                var s = soft[(int)softSel];
                s.Nrec++;
                s.Current.Add(ds.TxCurrent);
                s.Dbdt.Add(RalnevanHelpers.StackData(ds, saveStackType));
                s.Std.Add(RalnevanHelpers.StackStd(ds, saveStackType));
                // Overwritten on every record with the first record's gate count; the stacked
                // branch indexes every record up to this count.
                s.NGates = s.Dbdt[0].Length;
            }

            if (n == 0)
            {
                return EngineResult.Fail("No readable data-records in file to convert.");
            }

            double centerX = 0;
            double centerY = 0;
            double centerZ = 0;
            // Medians are taken per coordinate independently; centerX carries latitude and centerY
            // longitude throughout.
            if (lat.Count > 0)
            {
                var med = NumPyCompat.Median(lat);
                var medLon = NumPyCompat.Median(lon);
                centerZ = NumPyCompat.Median(alt);
                centerX = med;
                centerY = medLon;
                if (RalnevanHelpers.ApplyGPScorrectionByHeading(instrumentType))
                {
                    // Headings outside -180..360 leave the median position unshifted.
                    if (station.Heading <= 360 && station.Heading >= -180)
                    {
                        var rx = header.RxTxSpecs;
                        // Manhattan XY distance between Tx loop and Rx coil; below 0.1 means an
                        // sTEM coil sits at the loop center.
                        var dist = System.Math.Abs(rx.TxLoop_XYZPos.X - rx.RxCoil_XYZPos.X) + System.Math.Abs(rx.TxLoop_XYZPos.Y - rx.RxCoil_XYZPos.Y);
                        if (string.Equals(instrumentType, "stem", StringComparison.OrdinalIgnoreCase) && dist < 0.1)
                        {
                            // Half the loop diagonal plus 2.5, e.g. lengths 40 and 30 give 50 / 2
                            // + 2.5 = 27.5.
                            var dcs = System.Math.Sqrt((rx.TxLoop_XYLength.X * rx.TxLoop_XYLength.X) + (rx.TxLoop_XYLength.Y * rx.TxLoop_XYLength.Y)) / 2.0 + 2.5;
                            (centerX, centerY) = Geodesic.MoveCoordinate(med, medLon, dcs, station.Heading);
                        }
                        else if (string.Equals(instrumentType, "xtem", StringComparison.OrdinalIgnoreCase))
                        {
                            (centerX, centerY) = Geodesic.MoveCoordinate(med, medLon, DistRxInsToRxCen, station.Heading);
                        }
                    }
                }
            }
            else
            {
                // Without locked GPS, valid station coordinates are used; otherwise the center
                // becomes (1, 1) with zero topo.
                if (station.Lat >= -90 && station.Lat <= 90 && station.Long >= -180 && station.Long <= 180)
                {
                    centerX = station.Lat;
                    centerY = station.Long;
                    centerZ = station.Topo;
                }
                else
                {
                    centerX = 1;
                    centerY = 1;
                    centerZ = 0;
                }
            }

            var ralnevanDir = Path.GetDirectoryName(inputPath)!;
            // Output goes two levels above the input folder, e.g. /a/b/c/run1.ral writes to
            // /a/USF_Files_<Project>.
            var uplevel = Directory.GetParent(ralnevanDir)?.Parent;
            if (uplevel is null)
            {
                return EngineResult.Fail("Cannot resolve USF output folder (ralnevan-file too shallow in tree).");
            }

            var outDir = Path.Combine(uplevel.FullName, "USF_Files_" + station.Project);
            Directory.CreateDirectory(outDir);

            var fileBase = Path.GetFileNameWithoutExtension(inputPath);
            var fileOut = Path.Combine(outDir, $"L{PrintfFormatter.Zfill(station.LineNo, 3)}_S{PrintfFormatter.Zfill(station.StationNo, 3)}_{fileBase}.usf");
            var fileOutNote = Path.Combine(outDir, "Notes_" + station.Project + ".txt");
            // Notes are written before the USF, so they remain even if a later step throws.
            UsfWriter.WriteNotes(fileOutNote, station.Notes, centerY, centerX, station.LineNo, station.StationNo, timeStart!.Value, timeStop!.Value, Path.GetFileName(inputPath));

            var (numActive, nSweep) = soft.GetNumActive();

            var hInfo = new UsfHeaderInfo
            {
                ExeVer = ExeVer,
                RalnevanFilePath = inputPath,
                StationStack = exportInLineMode,
                Project = station.Project,
                FileVersionStr = $"{header.FileVersionMajor}.{header.FileVersionMinor}",
                TimeStart = timeStart!.Value,
                LineNo = station.LineNo,
                StationNo = station.StationNo,
                NSweep = nSweep,
                NActiveCh = numActive,
                LongCen = centerY,
                LatCen = centerX,
                Topo = centerZ,
            };

            using var sw = new StringWriter();
            UsfWriter.WriteHeader(sw, header, hInfo);
            WriteSweeps(sw, header, soft, exportInLineMode);

            // Converts LF to CRLF; UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(fileOut, sw.ToString().Replace("\n", "\r\n"), new System.Text.UTF8Encoding(false));

            return EngineResult.Ok(fileOut, fileOutNote);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a failed result.
            throw;
        }
        catch (Exception ex)
        {
            return EngineResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Normalizes each non-empty soft channel by turns and current and writes its sweeps. In
    /// stacked mode it averages spike-filtered records per gate with a combined relative error.
    /// </summary>
    private static void WriteSweeps(TextWriter w, Header header, UsfChannels soft, bool stationStack)
    {
        var numTurns = header.RxTxSpecs.TxLoop_NTurns;
        var uniStd = header.Processing.UniStd;
        // Sweep number running across all channels, incremented once per sweep written.
        var n = 0;

        // Channels 1, 2, 5 and 6 come before 3, 4, 7 and 8, whose normalization reads their
        // CurMean computed earlier in this loop.
        for (int i = 1; i <= 8; i++)
        {
            var s = soft[i];
            if (s.Nrec <= 0)
            {
                continue;
            }

            s.CurMean = NumPyCompat.Mean(s.Current);
            // A mean current below 0.001 is replaced by 1.0 so later divisions stay finite.
            if (s.CurMean < 0.001)
            {
                s.CurMean = 1.0;
            }

            double tMax = double.NegativeInfinity;
            foreach (var t in s.Geo.WaveformTime)
            {
                if (t > tMax)
                {
                    tMax = t;
                }
            }

            // Earliest usable time is the later of front gate + 1.9 µs and waveform end, plus 0.5
            // µs. For example, FrontGate 2e-6 and tMax 5e-6 give 5.5e-6.
            var tBeginEarliest = System.Math.Max(s.Geo.FrontGate + 1.9e-6, tMax) + 5.0e-7;
            int nSkip = 0;
            // nSkip counts gates whose shifted center falls before that time; the writers receive
            // it.
            for (int i2 = 0; i2 < s.Geo.GateCenTime.Length; i2++)
            {
                if (tBeginEarliest > s.Geo.GateCenTime[i2] + s.Geo.TimeShift)
                {
                    nSkip++;
                }
            }

            if (!stationStack)
            {
                for (int i1 = 0; i1 < s.Nrec; i1++)
                {
                    n++;
                    // Header current is rounded to two decimals with banker's rounding.
                    UsfWriter.WriteSweepHeader(w, header, s, n, System.Math.Round(s.Current[i1], 2, MidpointRounding.ToEven), nSkip);
                    var rawDb = s.Dbdt[i1];
                    var dbdt = new double[rawDb.Length];
                    // Channels 3, 4, 7 and 8 use the mean current of 1, 2, 5 and 6; others use the
                    // record's own current. For example, raw 2.0, 4 turns and 0.5 A give 1.0.
                    var curMean = s.ChNum switch
                    {
                        3 => soft[1].CurMean,
                        4 => soft[2].CurMean,
                        7 => soft[5].CurMean,
                        8 => soft[6].CurMean,
                        _ => s.Current[i1],
                    };
                    for (int j = 0; j < rawDb.Length; j++)
                    {
                        dbdt[j] = rawDb[j] / numTurns / curMean;
                    }

                    var rawStd = s.Std[i1];
                    var std = new double[rawStd.Length];
                    for (int j = 0; j < rawStd.Length; j++)
                    {
                        // Std is scaled by 100.
                        std[j] = rawStd[j] * 100f;
                    }

                    UsfWriter.WriteSweepData(w, dbdt, std, s.Geo.GateCenTime, nSkip, false, s.Geo.GateOpenTime, s.Geo.GateCloseTime);
                }
            }
            else
            {
                n++;
                var nrec = s.Nrec;
                var gates = s.NGates;
                var dbdt = new double[gates];
                var std = new double[gates];
                for (int j = 0; j < gates; j++)
                {
                    var series = new double[nrec];
                    for (int rec = 0; rec < nrec; rec++)
                    {
                        var raw = s.Dbdt[rec][j];
                        var c = s.ChNum switch
                        {
                            1 or 2 or 5 or 6 => s.Current[rec],
                            3 => soft[1].CurMean,
                            4 => soft[2].CurMean,
                            7 => soft[5].CurMean,
                            8 => soft[6].CurMean,
                            _ => s.Current[rec],
                        };
                        // Values are rounded to single precision before filtering and averaging.
                        series[rec] = (float)(raw / c);
                    }

                    var keep = NumPyCompat.ModifiedZScoreFilter(series, SpikeThreshold);
                    var kept = new List<double>();
                    for (int k = 0; k < nrec; k++)
                    {
                        if (keep[k])
                        {
                            kept.Add(series[k]);
                        }
                    }

                    var avg = NumPyCompat.Mean(kept);
                    dbdt[j] = avg;
                    var s2 = NumPyCompat.Std(kept);
                    // Relative standard error of the mean is added in quadrature to uniStd, then
                    // scaled by 100. For example, std 0.2, mean 1 and 4 kept give 0.1; with uniStd
                    // 0.05, sqrt(0.0125) ≈ 0.1118 becomes 11.18.
                    var err = s2 / avg / System.Math.Sqrt(kept.Count);
                    err = System.Math.Sqrt((err * err) + (uniStd * uniStd));
                    std[j] = err * 100.0;
                }

                for (int j = 0; j < gates; j++)
                {
                    // Dividing by turns after the error step leaves the relative error unchanged.
                    dbdt[j] /= numTurns;
                }

                // The stacked header reports the unrounded mean of all record currents.
                var meanCur = NumPyCompat.Mean(s.Current);
                UsfWriter.WriteSweepHeader(w, header, s, n, meanCur, nSkip);
                UsfWriter.WriteSweepData(w, dbdt, std, s.Geo.GateCenTime, nSkip, true, s.Geo.GateOpenTime, s.Geo.GateCloseTime);
            }
        }
    }
}
