/*
 * Converts one ralnevan-file into up to four XYZ files: one per hard channel A or B, for each of
 * two data kinds, the save type 2 or 3 stack and the save type 1 stack. Convert first removes old
 * .err and .log files beside the input and checks the file. It then opens one stream and XyzWriter
 * per wanted output, writes each header, and sends every datastack to the writers of its channel.
 * Failures other than cancellation go to the .err file through WriteErr and come back as a failed
 * result; cancellation propagates to the caller.
 */
using FileReaderNET.RALNEVAN;
using ConvertersCS.Model;
using ConvertersCS.Ralnevan;
using ConvertersCS.Writers;

namespace ConvertersCS.Engine;

/// <summary>
/// RALNEVAN → XYZ conversion (native C#).
/// </summary>
public sealed class XyzConverter : IRalnevanConverter
{
    private static readonly string Ralnevan2XyzVersion = AppVersion.Current;

    public EngineResult Convert(EngineRequest request, CancellationToken cancellationToken = default)
    {
        string ralnevanPath = request.InputPath;
        string errPath = Path.ChangeExtension(ralnevanPath, ".err");
        string logPath = Path.ChangeExtension(ralnevanPath, ".log");
        // Stale .err and .log files are removed first, so any .err left afterwards belongs to this
        // run.
        TryDelete(errPath);
        TryDelete(logPath);

        try
        {
            if (!File.Exists(ralnevanPath))
                return WriteErr(errPath, ralnevanPath, "ralnevan-file does not exist: " + ralnevanPath);

            RALNEVANFile ralnevanFile = RALNEVANFile.Read(ralnevanPath);
            Header header = ralnevanFile.Header;
            int estype = header.Aux.SaveStackType;
            // Rejects save stack types with no writable data part before any output file is
            // created.
            if (!RalnevanHelpers.HasWritableDataPart(estype))
            {
                return WriteErr(errPath, ralnevanPath,
                    $"SaveStackType={estype} - native converter supports only SaveStackType 1, 2, 3, 12, 13");
            }

            int gpsInUse = header.Aux.GPS_InUse;
            string channels = header.Aux.ActiveChannel ?? string.Empty;

            var outputs = new List<string>();
            XyzWriter? writerA = null;
            XyzWriter? writerB = null;
            XyzWriter? writerAsti = null;
            XyzWriter? writerBsti = null;
            TextWriter? streamA = null;
            TextWriter? streamB = null;
            TextWriter? streamAsti = null;
            TextWriter? streamBsti = null;
            string? pathA = null;
            string? pathB = null;
            string? pathAsti = null;
            string? pathBsti = null;

            string dir = Path.GetDirectoryName(ralnevanPath) ?? string.Empty;
            string baseName = Path.GetFileNameWithoutExtension(ralnevanPath);
            int saveType = 0;

            // Outputs depend on the letters in ActiveChannel and on the save stack type; a type
            // holding both 1 and 2 or 3 yields both a _ChX and a _ChX_ST1 file for a channel.
            if (channels.Contains('A') && RalnevanHelpers.HasSaveType2or3DataPart(estype))
            {
                // When the save type contains both 2 and 3, 2 is used.
                if (RalnevanHelpers.IntContains(estype, 2)) saveType = 2;
                else if (RalnevanHelpers.IntContains(estype, 3)) saveType = 3;

                pathA = Path.Combine(dir, baseName + "_ChA.xyz");
                streamA = new StreamWriter(pathA);
                writerA = new XyzWriter(header, 'A', saveType, gpsInUse, Ralnevan2XyzVersion);
                writerA.WriteHeader(streamA, RalnevanDisplayPath(pathA));
            }

            if (channels.Contains('A') && RalnevanHelpers.IntContains(estype, 1))
            {
                saveType = 1;
                pathAsti = Path.Combine(dir, baseName + "_ChA_ST1.xyz");
                streamAsti = new StreamWriter(pathAsti);
                writerAsti = new XyzWriter(header, 'A', saveType, gpsInUse, Ralnevan2XyzVersion);
                writerAsti.WriteHeader(streamAsti, RalnevanDisplayPath(pathAsti));
            }

            if (channels.Contains('B') && RalnevanHelpers.HasSaveType2or3DataPart(estype))
            {
                if (RalnevanHelpers.IntContains(estype, 2)) saveType = 2;
                else if (RalnevanHelpers.IntContains(estype, 3)) saveType = 3;

                pathB = Path.Combine(dir, baseName + "_ChB.xyz");
                streamB = new StreamWriter(pathB);
                writerB = new XyzWriter(header, 'B', saveType, gpsInUse, Ralnevan2XyzVersion);
                writerB.WriteHeader(streamB, RalnevanDisplayPath(pathB));
            }

            if (channels.Contains('B') && RalnevanHelpers.IntContains(estype, 1))
            {
                saveType = 1;
                pathBsti = Path.Combine(dir, baseName + "_ChB_ST1.xyz");
                streamBsti = new StreamWriter(pathBsti);
                writerBsti = new XyzWriter(header, 'B', saveType, gpsInUse, Ralnevan2XyzVersion);
                writerBsti.WriteHeader(streamBsti, RalnevanDisplayPath(pathBsti));
            }

            // No writer means nothing was opened, so the .err file can be written directly.
            if (writerA == null && writerB == null && writerAsti == null && writerBsti == null)
                return WriteErr(errPath, ralnevanPath, "ActiveChannel=" + channels + " - no A or B channel to write.");

            try
            {
                foreach (Datastack ds in ralnevanFile.Datastacks)
                {
                    // One datastack can be written twice, once to its channel's type 2/3 writer
                    // and once to its type 1 writer; a null writer skips that output.
                    if (RalnevanHelpers.HasSaveType2or3DataPart(estype))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (ds.Channel == Datastack.ChannelID.A)
                            writerA?.WriteRecord(streamA!, ds);
                        else if (ds.Channel == Datastack.ChannelID.B)
                            writerB?.WriteRecord(streamB!, ds);
                    }

                    if (RalnevanHelpers.IntContains(estype, 1))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (ds.Channel == Datastack.ChannelID.A)
                            writerAsti?.WriteRecord(streamAsti!, ds);
                        else if (ds.Channel == Datastack.ChannelID.B)
                            writerBsti?.WriteRecord(streamBsti!, ds);
                    }
                }

                streamA?.Flush();
                streamAsti?.Flush();
                streamB?.Flush();
                streamBsti?.Flush();
            }
            finally
            {
                // Streams are closed even when writing fails or is cancelled, before the .err file
                // is written or the exception propagates.
                streamA?.Dispose();
                streamAsti?.Dispose();
                streamB?.Dispose();
                streamBsti?.Dispose();
            }

            // Paths are reported only after writing succeeds, in the order A, A_ST1, B, B_ST1.
            if (pathA != null) outputs.Add(pathA);
            if (pathAsti != null) outputs.Add(pathAsti);
            if (pathB != null) outputs.Add(pathB);
            if (pathBsti != null) outputs.Add(pathBsti);

            return EngineResult.Ok(outputs);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being recorded in the .err file.
            throw;
        }
        catch (Exception ex)
        {
            return WriteErr(errPath, ralnevanPath, ex.Message);
        }
    }

    private static string RalnevanDisplayPath(string outputXyzPath)
    {
        // The header remark names the input ralnevan-file, not the derived output path
        int cut = outputXyzPath.LastIndexOf("_Ch", StringComparison.Ordinal);
        // Without "_Ch", the last 8 characters (the length of "_ChA.xyz") are cut;
        // "d/run_ChB_ST1.xyz" becomes "d/run.ralnevan" through the normal path.
        if (cut < 0)
            cut = outputXyzPath.Length - 8;
        return outputXyzPath[..cut] + ".ralnevan"; // _ChA.xyz / _ChA_ST1.xyz -> .ralnevan
    }

    private static EngineResult WriteErr(string errPath, string ralnevanPath, string message)
    {
        try
        {
            // Line breaks become CRLF, and the file is UTF-8 without a byte order mark; if writing
            // fails, the same failure result is still returned.
            string text = ("Input ralnevan-file: " + ralnevanPath + "\n" + message).Replace("\n", "\r\n");
            File.WriteAllText(errPath, text, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // ignore
        }

        return EngineResult.Fail(message);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Errors while deleting are ignored, so a file that cannot be removed does not stop
            // the conversion.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }
}
