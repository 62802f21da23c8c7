/*
 * Validates .lin files line by line and turns the findings into a readable report.
 * ValidateLinFiles drives the run: it drops blank and repeated paths, records missing files, skips
 * empty or whitespace-only files, and sends the rest to ValidateSingleLinFile. That method parses
 * each line with TryParseLinEntry and groups Start and End entries by the line number in their
 * header. The result is a LinValidationReport, which BuildIssueSummary renders, matching each
 * issue text against fixed phrases in GetCourseOfAction to add a fix hint. The issue messages and
 * those phrases must therefore stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraZo.Avalonia.MVVM.Services;

internal static class LinFileValidationHelper
{
    public static LinValidationReport ValidateLinFiles(IEnumerable<string>? linFilePaths)
    {
        // Keys compare case-insensitively, like the Distinct below, so one path given in two
        // casings yields one entry.
        var issuesByFile = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var filesWithoutIssues = new List<string>();

        if (linFilePaths == null)
            return new LinValidationReport(issuesByFile, filesWithoutIssues);

        foreach (var filePath in linFilePaths
                     .Where(p => !string.IsNullOrWhiteSpace(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Any exception for one file becomes that file's only issue, so one unreadable file
            // does not stop the others from being checked.
            try
            {
                if (!File.Exists(filePath))
                {
                    issuesByFile[filePath] = new List<string> { "File not found." };
                    continue;
                }

                // Zero-length or whitespace-only files go into neither list, so they never appear
                // in the summary.
                if (IsEmptyLinFile(filePath))
                    continue;

                var issues = ValidateSingleLinFile(filePath);
                if (issues.Count > 0)
                    issuesByFile[filePath] = issues;
                else
                    filesWithoutIssues.Add(filePath);
            }
            catch (Exception ex)
            {
                issuesByFile[filePath] = new List<string> { $"Validation failed: {ex.Message}" };
            }
        }

        return new LinValidationReport(issuesByFile, filesWithoutIssues);
    }

    public static string BuildIssueSummary(LinValidationReport report)
    {
        // Returns an empty string when nothing failed, even if some files passed; the passed files
        // are listed only next to at least one failing file.
        if (report == null || report.FilesWithIssues.Count == 0)
            return string.Empty;

        var builder = new StringBuilder();
        builder.AppendLine("Fix the LIN issues below before importing data into any processing software.");
        builder.AppendLine();
        builder.AppendLine("Issues found while validating .lin files:");
        builder.AppendLine();

        // Sorting uses the file name alone, so files with the same name in two folders print as
        // two identical headings.
        foreach (var pair in report.FilesWithIssues
                     .OrderBy(pair => Path.GetFileName(pair.Key), StringComparer.OrdinalIgnoreCase))
        {
            builder.AppendLine(Path.GetFileName(pair.Key));

            var isFirstIssue = true;
            // Identical issue texts within one file collapse into one bullet; most texts carry a
            // line prefix and so stay distinct.
            foreach (var issue in pair.Value
                         .Distinct(StringComparer.Ordinal))
            {
                // Each issue is already followed by a blank line, so this adds a second blank line
                // between issues of the same file, but not before a file's first issue.
                if (!isFirstIssue)
                    builder.AppendLine();

                builder.AppendLine($"    - {issue}");
                var course = GetCourseOfAction(issue);
                if (!string.IsNullOrWhiteSpace(course))
                    builder.AppendLine($"      To Fix: {course}");
                builder.AppendLine();
                isFirstIssue = false;
            }
        }

        if (report.FilesWithoutIssues.Count > 0)
        {
            builder.AppendLine("Validated without issues:");
            foreach (var fileName in report.FilesWithoutIssues
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine($"  • {Path.GetFileName(fileName)}");
            }
        }

        // TrimEnd removes the trailing newlines, including the blank line after the last issue
        // when no file passed.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Checks substrings in order, so more specific phrases must come first. For example,
    /// "Timestamp must match format" is tested before the bare "Timestamp", which would otherwise
    /// catch it as well.
    /// </summary>
    private static string GetCourseOfAction(string issue)
    {
        if (string.IsNullOrWhiteSpace(issue))
            return string.Empty;

        if (issue.Contains("Empty line", StringComparison.OrdinalIgnoreCase))
            return "Remove the empty line from the .lin file.";

        if (issue.Contains("Missing start entry", StringComparison.OrdinalIgnoreCase) ||
            issue.Contains("End entry encountered before start", StringComparison.OrdinalIgnoreCase))
            return "Add the missing Start record so it appears before the End entry for that line.";

        if (issue.Contains("Missing end entry", StringComparison.OrdinalIgnoreCase))
            return "Add the corresponding End record for the line.";

        if (issue.Contains("Duplicate start entry", StringComparison.OrdinalIgnoreCase))
            return "Remove duplicate Start entries, leaving a single Start per line.";

        if (issue.Contains("Duplicate end entry", StringComparison.OrdinalIgnoreCase))
            return "Remove duplicate End entries, leaving a single End per line.";

        if (issue.Contains("Timestamp must match format", StringComparison.OrdinalIgnoreCase))
            return "Rewrite the timestamp using the dd-MM-yyyy HH:mm:ss format (24-hour clock).";

        // Catches the remaining timestamp messages from ValidateSingleLinFile: the in-file
        // sequence check and both per-line Start/End comparisons, since they all contain
        // "Timestamp" in some casing.
        if (issue.Contains("Timestamp", StringComparison.OrdinalIgnoreCase))
            return "Verify the hh:mm:ss values stay below 24/60/60 and ensure Start times precede End times.";

        if (issue.Contains("Line number is not a valid integer", StringComparison.OrdinalIgnoreCase))
            return "Change the line number to a numeric value (no letters).";

        if (issue.Contains("File contains no parsable entries", StringComparison.OrdinalIgnoreCase))
            return "Ensure the file contains Start/End entries in the expected format before retrying.";

        if (issue.Contains("File is empty", StringComparison.OrdinalIgnoreCase))
            return "Populate the file with valid LIN records or remove it from the project.";

        // Fallback for texts that match no phrase, such as the delimiter, header and event
        // descriptor errors, "File not found." and most "Validation failed" messages.
        return "Review this entry and correct the .lin formatting before importing again.";
    }

    /// <summary>
    /// The length check avoids reading zero-byte files; any other file is read in full only to see
    /// whether it holds nothing but whitespace.
    /// </summary>
    private static bool IsEmptyLinFile(string filePath)
    {
        var info = new FileInfo(filePath);
        if (info.Length == 0)
            return true;

        var contents = File.ReadAllText(filePath);
        return string.IsNullOrWhiteSpace(contents);
    }

    /// <summary>
    /// Runs two passes. The first walks the file in order, checking that each parsed timestamp is
    /// later than the one before and pairing Start and End entries per line number. The second
    /// walks line numbers in ascending order and reports a missing Start or End, a Start that is
    /// not before its End, and a Start that is not after the previous line's End. It repeats the
    /// file checks so it can also be called on its own.
    /// </summary>
    public static List<string> ValidateSingleLinFile(string filePath)
    {
        var issues = new List<string>();

        if (!File.Exists(filePath))
        {
            issues.Add("File not found.");
            return issues;
        }

        var lines = File.ReadAllLines(filePath);
        // Through ValidateLinFiles this branch is not reached, because empty files are filtered
        // out first; a file holding only a newline yields one blank line, not zero lines.
        if (lines.Length == 0)
        {
            issues.Add("File is empty.");
            return issues;
        }

        var recordsByLine = new Dictionary<int, LinLineRecord>();
        var linesWithEndBeforeStart = new HashSet<int>();
        DateTime? previousTimestamp = null;
        string? previousKind = null;
        int? previousLine = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var raw = lines[index];
            var lineNumber = index + 1;

            // Blank lines are reported and skipped, so they do not break the timestamp sequence.
            if (string.IsNullOrWhiteSpace(raw))
            {
                issues.Add($"Line {lineNumber}: Empty line detected.");
                continue;
            }

            if (!TryParseLinEntry(raw, out var entry, out var parseError))
            {
                issues.Add($"Line {lineNumber}: {parseError}");
                continue;
            }

            // Compares with the last entry that parsed, whatever its line number; lines that
            // failed to parse are bridged over. An equal timestamp reports "matches" and a smaller
            // one reports "pre-dates".
            if (previousTimestamp.HasValue && entry!.Timestamp <= previousTimestamp.Value)
            {
                var comparison = entry.Timestamp == previousTimestamp.Value
                    ? "matches"
                    : "pre-dates";

                issues.Add($"Line {lineNumber}: Timestamp {entry.Timestamp:dd-MM-yyyy HH:mm:ss} {comparison} previous {previousKind} entry at line {previousLine} ({previousTimestamp:dd-MM-yyyy HH:mm:ss}).");
            }

            // Updated even after an ordering issue, so each entry is compared only with its direct
            // predecessor. With times 10:00, 09:00, 09:30, only 09:00 is reported.
            previousTimestamp = entry!.Timestamp;
            previousKind = entry.IsStart ? "start" : "end";
            previousLine = lineNumber;

            // Entries are grouped by the number in their header, not by position, so a line's
            // Start and End may sit anywhere in the file.
            if (!recordsByLine.TryGetValue(entry.LineNumber, out var record))
            {
                record = new LinLineRecord();
                recordsByLine[entry.LineNumber] = record;
            }

            // Keeps the first Start for a line number; later ones are reported and ignored.
            if (entry.IsStart)
            {
                if (record.Start != null)
                {
                    issues.Add($"Line {lineNumber}: Duplicate start entry for line {entry.LineNumber:D4}.");
                    continue;
                }

                record.Start = entry;
            }
            else
            {
                // A repeated End is reported but still reaches the missing-Start check below, so
                // an End given twice before any Start yields a duplicate issue plus two
                // end-before-start issues.
                if (record.End != null)
                {
                    issues.Add($"Line {lineNumber}: Duplicate end entry for line {entry.LineNumber:D4}.");
                }
                else
                {
                    record.End = entry;
                }

                // Judged when the End appears, so a Start placed later in the file still leaves
                // this issue. The line number is remembered so the second pass does not also
                // report a missing Start for it.
                if (record.Start == null)
                {
                    issues.Add($"Line {lineNumber}: End entry encountered before start for line {entry.LineNumber:D4}.");
                    linesWithEndBeforeStart.Add(entry.LineNumber);
                }
            }
        }

        // Reached when no line parsed; the earlier per-line errors are kept and this issue is
        // added after them.
        if (recordsByLine.Count == 0)
        {
            issues.Add("File contains no parsable entries.");
            return issues;
        }

        LinEntry? previousEnd = null;
        int? previousLineNumber = null;
        var linesMissingEnd = new HashSet<int>();

        // Sorting by key makes this pass independent of where entries sit in the file.
        foreach (var pair in recordsByLine.OrderBy(pair => pair.Key))
        {
            var lineNumber = pair.Key;
            var record = pair.Value;

            if (record.Start == null && !linesWithEndBeforeStart.Contains(lineNumber))
                issues.Add($"Line {lineNumber:D4}: Missing start entry.");

            if (record.End == null)
                linesMissingEnd.Add(lineNumber);

            // An equal Start and End counts as an issue, so every line needs a positive duration.
            if (record.Start != null && record.End != null && record.Start.Timestamp >= record.End.Timestamp)
            {
                var comparison = record.Start.Timestamp == record.End.Timestamp
                    ? "matches"
                    : "occurs after";

                issues.Add($"Line {lineNumber:D4}: Start timestamp {record.Start.Timestamp:dd-MM-yyyy HH:mm:ss} {comparison} end timestamp {record.End.Timestamp:dd-MM-yyyy HH:mm:ss}.");
            }

            if (previousEnd != null && record.Start != null && record.Start.Timestamp <= previousEnd.Timestamp)
            {
                var comparison = record.Start.Timestamp == previousEnd.Timestamp
                    ? "matches"
                    : "is earlier than";

                issues.Add($"Line {lineNumber:D4}: Start timestamp {record.Start.Timestamp:dd-MM-yyyy HH:mm:ss} {comparison} previous line {previousLineNumber:D4} end time {previousEnd.Timestamp:dd-MM-yyyy HH:mm:ss}.");
            }

            if (record.End != null)
            {
                previousEnd = record.End;
                previousLineNumber = lineNumber;
            }
        }

        // Missing-End issues are added after all other issues, so they come last; the HashSet does
        // not promise ascending order.
        foreach (var missingLine in linesMissingEnd)
        {
            if (!linesWithEndBeforeStart.Contains(missingLine))
                issues.Add($"Line {missingLine:D4}: Missing end entry.");
        }

        return issues;
    }

    /// <summary>
    /// Holds the first Start and the first End seen for one line number.
    /// </summary>
    private sealed class LinLineRecord
    {
        public LinEntry? Start { get; set; }
        public LinEntry? End { get; set; }
    }

    private sealed record LinEntry(int LineNumber, DateTime Timestamp, bool IsStart);

    /// <summary>
    /// The text before the first '!' must hold at least five space-separated fields: a date, a
    /// time, a line number and two more that are not read. After the '!', only the first word is
    /// read, and it must be Start or End.
    /// </summary>
    private static bool TryParseLinEntry(string line, out LinEntry? entry, out string error)
    {
        entry = null;
        error = string.Empty;

        var delimiterIndex = line.IndexOf('!');
        if (delimiterIndex < 0)
        {
            error = "Missing '!' delimiter between header and event section.";
            return false;
        }

        string headerSegment = line.Substring(0, delimiterIndex).Trim();
        string eventSegment = line.Substring(delimiterIndex + 1).Trim();

        // Trimming happens first, so a side holding only spaces fails here.
        if (headerSegment.Length == 0 || eventSegment.Length == 0)
        {
            error = "Incomplete line content.";
            return false;
        }

        var headerParts = headerSegment.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (headerParts.Length < 5)
        {
            error = "Header section is malformed.";
            return false;
        }

        var datePart = headerParts[0];
        var timePart = headerParts[1];
        var lineNumberPart = headerParts[2];

        // The exact format with the invariant culture requires a two-digit day and month, a
        // four-digit year and a 24-hour time, so a one-digit day or a 12-hour time with AM/PM
        // fails.
        if (!DateTime.TryParseExact($"{datePart} {timePart}", "dd-MM-yyyy HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp))
        {
            error = "Timestamp must match format dd-MM-yyyy HH:mm:ss.";
            return false;
        }

        // NumberStyles.Integer accepts a leading sign, so a negative number passes and becomes its
        // own line key.
        if (!int.TryParse(lineNumberPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineNumber))
        {
            error = "Line number is not a valid integer.";
            return false;
        }

        var eventParts = eventSegment.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (eventParts.Length == 0)
        {
            error = "Missing event descriptor after '!'.";
            return false;
        }

        bool isStart;
        // Compared case-insensitively, so "start" and "END" are accepted.
        if (eventParts[0].Equals("Start", StringComparison.OrdinalIgnoreCase))
        {
            isStart = true;
        }
        else if (eventParts[0].Equals("End", StringComparison.OrdinalIgnoreCase))
        {
            isStart = false;
        }
        else
        {
            error = "Event descriptor must be either 'Start' or 'End'.";
            return false;
        }

        entry = new LinEntry(lineNumber, timestamp, isStart);
        return true;
    }
}

/// <summary>
/// Carries results from ValidateLinFiles to BuildIssueSummary. It keeps references to the given
/// collections, so later changes to them show through.
/// </summary>
internal sealed class LinValidationReport
{
    public LinValidationReport(
        IReadOnlyDictionary<string, List<string>> filesWithIssues,
        IReadOnlyList<string> filesWithoutIssues)
    {
        FilesWithIssues = filesWithIssues ?? throw new ArgumentNullException(nameof(filesWithIssues));
        FilesWithoutIssues = filesWithoutIssues ?? throw new ArgumentNullException(nameof(filesWithoutIssues));
    }

    public IReadOnlyDictionary<string, List<string>> FilesWithIssues { get; }
    public IReadOnlyList<string> FilesWithoutIssues { get; }
}
