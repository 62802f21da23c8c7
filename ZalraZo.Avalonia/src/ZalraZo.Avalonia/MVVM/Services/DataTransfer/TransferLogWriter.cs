/*
 * Builds plain-text transfer log entries and appends them. Write takes each destination that is an
 * existing directory, searches it breadth-first for project Logs folders, and appends one entry to
 * each distinct transfer.log. Failures are gathered as diagnostic strings instead of being thrown.
 * BuildEntry writes the context as label/value lines, then rescans the project folder through
 * ProjectFileCounts to report the files on disk at that moment. TransferLogContext,
 * TransferLogItem and TransferLogMergeSummary are init-only holders that the caller fills before
 * calling Write.
 */
using System.Globalization;
using System.Text;

namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Appends one plain-text entry per transfer to a <c>transfer.log</c> inside the project's
/// <c>Logs</c> folder.
/// </summary>
public static class TransferLogWriter
{
    public const string LogsFolderName = "Logs";
    public const string LogFileName = "transfer.log";

    /// <summary>
    /// Line pads each label so the colon lands at column 28 for every row. An indented row pads to
    /// 28 minus its indent, so indent 2 pads the label to 26.
    /// </summary>
    private const int LabelWidth = 28;
    /// <summary>
    /// Shown when the reported type is blank or the detected type is null.
    /// </summary>
    private const string NotDetected = "None (detection failed)";

    /// <summary>
    /// Without a byte-order mark, a log file that AppendAllText creates starts directly with text.
    /// </summary>
    private static readonly Encoding LogEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Writes one entry to every project Logs folder reachable from each item's destination.
    /// </summary>
    /// <returns>Diagnostics for projects that could not be logged.</returns>
    public static IReadOnlyList<string> Write(TransferLogContext context)
    {
        var diagnostics = new List<string>();
        // Keyed by full path, ignoring case. Two items that reach the same project get one entry,
        // built from the first such item.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in context.Items)
        {
            // An item whose LocalPath is not an existing directory is skipped and produces no
            // diagnostic.
            if (!Directory.Exists(item.LocalPath))
                continue;

            foreach (var logsFolder in FindProjectLogsFolders(item.LocalPath))
            {
                // Normalizing to a full path lets differently spelled paths to the same log
                // deduplicate.
                var logPath = Path.GetFullPath(Path.Combine(logsFolder, LogFileName));
                if (!written.Add(logPath))
                    continue;

                try
                {
                    // The project folder is the parent of Logs. The item path is used only when
                    // GetDirectoryName returns null.
                    var projectFolder = Path.GetDirectoryName(logsFolder) ?? item.LocalPath;
                    File.AppendAllText(logPath, BuildEntry(context, item, projectFolder), LogEncoding);
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including any thrown by BuildEntry, so one
                    // unwritable project does not stop the others.
                    diagnostics.Add($"Could not write the transfer log '{logPath}': {ex.Message}");
                }
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Project logs folders reachable from a destination: a Logs folder directly inside the destination, otherwise
    /// the nearest Logs folders found in the folders beneath it.
    /// </summary>
    public static IEnumerable<string> FindProjectLogsFolders(string root)
    {
        // Breadth-first search that stops descending below a directory once that directory has a
        // Logs child. If root/Logs exists, only it is yielded. For a root holding A/Logs and
        // B/C/Logs, both are yielded: A's at depth one, C's after B is expanded. The iterator is
        // lazy and runs while it is enumerated.
        var pending = new Queue<string>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            var current = pending.Dequeue();

            string[] children;
            try
            {
                children = Directory.GetDirectories(current);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An unreadable directory is skipped, and nothing beneath it is searched.
                continue;
            }

            // The name match ignores case; if several children qualify, the first in
            // GetDirectories order wins.
            var logs = children.FirstOrDefault(child =>
                string.Equals(Path.GetFileName(child), LogsFolderName, StringComparison.OrdinalIgnoreCase));

            if (logs != null)
            {
                yield return logs;
                continue;
            }

            foreach (var child in children)
                pending.Enqueue(child);
        }
    }

    public static string BuildEntry(TransferLogContext context, TransferLogItem item, string projectFolder)
    {
        // The scan happens at log time and skips files named transfer.log, so it shows what the
        // transfer left on disk.
        var folderCounts = ProjectFileCounts.Scan(projectFolder);
        var builder = new StringBuilder();

        builder.AppendLine(new string('=', 80));
        builder.AppendLine("TEM Data Manager - data transfer");
        builder.AppendLine(new string('=', 80));

        Line(builder, "Finished", FormatTime(context.Finished));
        Line(builder, "Started", FormatTime(context.Started));
        // A negative span, where Finished precedes Started, prints as 00:00:00.
        Line(builder, "Duration", FormatDuration(context.Finished - context.Started));
        Line(builder, "App version", context.AppVersion);
        Line(builder, "Instrument type (reported)",
            string.IsNullOrWhiteSpace(context.InstrumentType) ? NotDetected : context.InstrumentType);
        // The architecture appears only next to a detected type.
        Line(builder, "Instrument type (detected)",
            context.DetectedInstrumentType == null
                ? NotDetected
                : $"{context.DetectedInstrumentType} ({context.InstrumentArchitecture})");
        if (!string.IsNullOrWhiteSpace(context.InstrumentId))
            Line(builder, "Instrument ID", context.InstrumentId);
        Line(builder, "Transfer mode", DescribeMode(context.Mode));
        if (!string.IsNullOrWhiteSpace(context.TxHost))
            Line(builder, "Connected host", context.TxHost);
        // A non-blank fallback reason switches the annotation to "(fallback)" and adds a reason
        // row.
        if (!string.IsNullOrWhiteSpace(context.RxHost))
        {
            // The annotation says whether it came from Sapi.ini or the fallback host.
            Line(builder, "Receiver (Rx) host",
                string.IsNullOrWhiteSpace(context.RxHostFallbackReason)
                    ? $"{context.RxHost} (from Sapi.ini)"
                    : $"{context.RxHost} (fallback)");
            if (!string.IsNullOrWhiteSpace(context.RxHostFallbackReason))
                Line(builder, "Rx host fallback reason", context.RxHostFallbackReason);
        }

        Line(builder, "Source (instrument)", item.RemotePath);
        foreach (var (label, value) in item.SourceDetails)
            Line(builder, label, value);
        Line(builder, "Destination", item.LocalPath);
        // This row appears only when the project folder differs from the destination, comparing
        // full paths and ignoring case.
        if (!string.Equals(Path.GetFullPath(projectFolder), Path.GetFullPath(item.LocalPath), StringComparison.OrdinalIgnoreCase))
            Line(builder, "Project folder", projectFolder);

        // Only the warning count changes this row; it always starts with "Completed".
        Line(builder, "Result", context.Warnings.Count == 0
            ? "Completed"
            : $"Completed with {context.Warnings.Count} warning(s)");
        if (context.ConnectionLost)
            Line(builder, "Connection", "Lost after the data was staged");

        builder.AppendLine();
        builder.AppendLine("Transfer summary");
        // These are whole-transfer totals, so every entry written by one Write call repeats them.
        Line(builder, "Files downloaded", $"{context.FilesDownloaded} (whole transfer)", indent: 2);
        if (context.FilesFailed > 0)
            Line(builder, "Files failed", $"{context.FilesFailed} (see warnings below)", indent: 2);
        if (context.Mode == TransferLogMode.DistributedPairMerge)
        {
            Line(builder, "Receiver sync attempts", Count(context.SyncAttempts), indent: 2);
            Line(builder, "Rx files synced to Tx", Count(context.RxFilesSynced), indent: 2);
        }
        if (context.IncludesRxAuxFiles)
        {
            Line(builder, "Rx aux files copied", $"{context.RxAuxFilesCopied} (.nmea, .adc, .log)", indent: 2);
            Line(builder, "Rx aux name conflicts", $"{context.RxAuxNameConflicts} (saved as _Tx / _Rx)", indent: 2);
        }
        // Merge rows are per item and are omitted when the caller leaves Merge null.
        if (item.Merge != null)
        {
            Line(builder, "Tx .ralnevan files found", Count(item.Merge.TxFilesFound), indent: 2);
            Line(builder, "Rx .ralnevan files found", Count(item.Merge.RxFilesFound), indent: 2);
            Line(builder, "Merged .ralnevan written", $"{item.Merge.Merged} of {item.Merge.Attempted}", indent: 2);
            Line(builder, "Merge errors", Count(item.Merge.Errors), indent: 2);
            Line(builder, "Rename failures", Count(item.Merge.RenameFailures), indent: 2);
        }

        builder.AppendLine();
        builder.AppendLine("Files in project folder after transfer");
        if (folderCounts.ScanError != null)
        {
            Line(builder, "Scan failed", folderCounts.ScanError, indent: 2);
        }
        else
        {
            Line(builder, "All files", $"{folderCounts.TotalFiles} ({FormatSize(folderCounts.TotalBytes)})", indent: 2);
            // Outside Direct mode, plain .ralnevan files are labelled as merged output.
            Line(builder, context.Mode == TransferLogMode.Direct ? ".ralnevan files" : "Merged .ralnevan files",
                Count(folderCounts.PlainRalnevan), indent: 2);
            // Tx/Rx rows appear for a distributed instrument, or whenever any such file exists in
            // the folder.
            if (context.IsDistributedInstrument || folderCounts.TxRalnevan + folderCounts.RxRalnevan + folderCounts.UnrenamedTx + folderCounts.UnrenamedRx > 0)
            {
                Line(builder, "Tx files (.txstb)", Count(folderCounts.TxRalnevan), indent: 2);
                Line(builder, "Rx files (.rxstb)", Count(folderCounts.RxRalnevan), indent: 2);
                Line(builder, "Un-renamed _Tx.ralnevan", Count(folderCounts.UnrenamedTx), indent: 2);
                Line(builder, "Un-renamed _Rx.ralnevan", Count(folderCounts.UnrenamedRx), indent: 2);
            }
            if (folderCounts.Stn > 0)
                Line(builder, ".stn files", Count(folderCounts.Stn), indent: 2);

            // Un-renamed files are called out only in merge modes; in Direct mode they are
            // expected.
            if (context.Mode != TransferLogMode.Direct && folderCounts.UnrenamedTx + folderCounts.UnrenamedRx > 0)
            {
                builder.AppendLine("  NOTE: this transfer renames _Tx.ralnevan/_Rx.ralnevan to .txstb/.rxstb. Un-renamed files either");
                builder.AppendLine("        failed to rename (see Rename failures) or are left from an earlier transfer into this folder.");
            }
            if (context.Mode == TransferLogMode.Direct && context.IsDistributedInstrument)
                builder.AppendLine("  NOTE: distributed instrument copied directly - Tx/Rx files were not merged or renamed.");
            if (context.DetectedInstrumentType == null)
                builder.AppendLine("  NOTE: instrument type was not detected - data was copied directly, without Tx/Rx merge or rename.");
        }

        if (context.Warnings.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Warnings");
            foreach (var warning in context.Warnings)
            {
                // CRLF and CR become LF before splitting. For example, "a\r\nb" prints as "  - a"
                // and "    b", keeping continuation lines under the text.
                var lines = warning.ReplaceLineEndings("\n").Split('\n');
                builder.Append("  - ").AppendLine(lines[0]);
                foreach (var more in lines.Skip(1))
                    builder.Append("    ").AppendLine(more);
            }
        }

        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// Writes one row as indent spaces, then the padded label, ": ", and the value.
    /// </summary>
    private static void Line(StringBuilder builder, string label, string value, int indent = 0)
        => builder.Append(' ', indent).Append(label.PadRight(LabelWidth - indent)).Append(": ").AppendLine(value);

    /// <summary>
    /// Invariant culture keeps counts free of locale grouping.
    /// </summary>
    private static string Count(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Direct and any unlisted mode both print "Direct copy".
    /// </summary>
    private static string DescribeMode(TransferLogMode mode) => mode switch
    {
        TransferLogMode.DistributedPairMerge => "Distributed - receiver sync + Tx/Rx merge by file name (TEM2Go/dTEM)",
        TransferLogMode.XTemPooledMerge => "Distributed - Tx and Rx units, pooled Tx merge (xTEM)",
        _ => "Direct copy",
    };

    /// <summary>
    /// Prints the literal "UTC" followed by the offset, such as "UTC+02:00".
    /// </summary>
    private static string FormatTime(DateTimeOffset time)
        => time.ToString("yyyy-MM-dd HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture);

    private static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        // Whole hours come from TotalHours, so a span of over a day does not wrap: 26 h 5 min 3 s
        // prints as "26:05:03".
        return ((int)duration.TotalHours).ToString("00", CultureInfo.InvariantCulture)
               + duration.ToString("\\:mm\\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Divides by 1,048,576 and rounds to one decimal; 1,572,864 bytes prints as "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes)
        => (bytes / 1_048_576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Counts files in one recursive pass. ScanError is set if the enumeration throws partway, and
    /// BuildEntry then prints only the error.
    /// </summary>
    private sealed class ProjectFileCounts
    {
        public int TotalFiles { get; private set; }
        public long TotalBytes { get; private set; }
        public int PlainRalnevan { get; private set; }
        public int TxRalnevan { get; private set; }
        public int RxRalnevan { get; private set; }
        public int UnrenamedTx { get; private set; }
        public int UnrenamedRx { get; private set; }
        public int Stn { get; private set; }
        public string? ScanError { get; private set; }

        public static ProjectFileCounts Scan(string projectFolder)
        {
            var counts = new ProjectFileCounts();
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };

            try
            {
                foreach (var file in new DirectoryInfo(projectFolder).EnumerateFiles("*", options))
                {
                    // A file named transfer.log is excluded at any depth, so the log's own growth
                    // is not counted.
                    if (file.Name.Equals(LogFileName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    counts.TotalFiles++;
                    counts.TotalBytes += file.Length;

                    // Files are sorted by extension first, and .ralnevan files by stem suffix.
                    // "L1_Tx.ralnevan" counts as UnrenamedTx and "L1.ralnevan" as PlainRalnevan.
                    // Other extensions add only to the totals.
                    var extension = file.Extension;
                    var stem = Path.GetFileNameWithoutExtension(file.Name);
                    if (extension.Equals(".txstb", StringComparison.OrdinalIgnoreCase))
                        counts.TxRalnevan++;
                    else if (extension.Equals(".rxstb", StringComparison.OrdinalIgnoreCase))
                        counts.RxRalnevan++;
                    else if (extension.Equals(".stn", StringComparison.OrdinalIgnoreCase))
                        counts.Stn++;
                    else if (extension.Equals(".ralnevan", StringComparison.OrdinalIgnoreCase))
                    {
                        if (stem.EndsWith("_Tx", StringComparison.OrdinalIgnoreCase))
                            counts.UnrenamedTx++;
                        else if (stem.EndsWith("_Rx", StringComparison.OrdinalIgnoreCase))
                            counts.UnrenamedRx++;
                        else
                            counts.PlainRalnevan++;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                counts.ScanError = ex.Message;
            }

            return counts;
        }
    }
}

/// <summary>
/// Everything one transfer produced, formatted by <see cref="TransferLogWriter"/> into a log entry.
/// </summary>
public sealed class TransferLogContext
{
    public string AppVersion { get; init; } = string.Empty;
    public DateTimeOffset Started { get; init; }
    public DateTimeOffset Finished { get; init; }
    public string InstrumentType { get; init; } = string.Empty;
    /// <summary>
    /// Null means detection failed; it selects NotDetected and the direct-copy note.
    /// </summary>
    public string? DetectedInstrumentType { get; init; }
    public string InstrumentArchitecture { get; init; } = string.Empty;
    public bool IsDistributedInstrument { get; init; }
    public string InstrumentId { get; init; } = string.Empty;
    public TransferLogMode Mode { get; init; }
    public string? TxHost { get; init; }

    /// <summary>
    /// <see cref="RxHostFallbackReason"/> distinguishes a host resolved from Sapi.ini from a fallback host.
    /// </summary>
    public string? RxHost { get; init; }

    /// <summary>
    /// Non-blank marks RxHost as a fallback, and this text is logged as the reason.
    /// </summary>
    public string? RxHostFallbackReason { get; init; }
    public int SyncAttempts { get; init; }
    public int RxFilesSynced { get; init; }
    public bool IncludesRxAuxFiles { get; init; }
    public int RxAuxFilesCopied { get; init; }
    public int RxAuxNameConflicts { get; init; }
    public int FilesDownloaded { get; init; }
    public int FilesFailed { get; init; }
    public bool ConnectionLost { get; init; }
    /// <summary>
    /// Each warning may span several lines; a non-empty list changes the Result row.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<TransferLogItem> Items { get; init; } = Array.Empty<TransferLogItem>();
}

public sealed class TransferLogItem
{
    public string RemotePath { get; init; } = string.Empty;
    public string LocalPath { get; init; } = string.Empty;
    /// <summary>
    /// Printed in order between the Source and Destination rows.
    /// </summary>
    public IReadOnlyList<(string Label, string Value)> SourceDetails { get; init; } = Array.Empty<(string, string)>();
    public TransferLogMergeSummary? Merge { get; init; }
}

public sealed class TransferLogMergeSummary
{
    public int TxFilesFound { get; init; }
    public int RxFilesFound { get; init; }
    public int Attempted { get; init; }
    /// <summary>
    /// Printed as "Merged of Attempted".
    /// </summary>
    public int Merged { get; init; }
    public int Errors { get; init; }
    public int RenameFailures { get; init; }
}
