/*
 * Provides two converters that each run an external command-line tool once per conversion item,
 * sharing the same flow. Each resolves its tool through the context's locator and returns early
 * when there are no items or the tool is missing. Otherwise it loops over the items: it checks for
 * cancellation, reports the item as pending, runs the process, then either counts a success or
 * records the trimmed error output, and advances progress. The two differ only in tool name,
 * arguments and accepted instrument types.
 */
using System.IO;
using ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Conversion.Converters;

public sealed class UsfRawConverter : IConverter
{
    public OutputFormat Format => OutputFormat.UsfRaw;

    /// <summary>
    /// Accepts only instrument types for which IsStemFamily returns true.
    /// </summary>
    public bool Supports(InstrumentType instrumentType) => instrumentType.IsStemFamily();

    public async Task<ConversionOutcome> ConvertAsync(
        ConversionRequest request,
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (items.Count == 0)
        {
            return new ConversionOutcome(0, 0, new List<string>());
        }

        var converterPath = context.ConverterLocator.GetExecutablePath("ralnevan2USF");
        if (!context.ConverterLocator.ConverterExists(converterPath))
        {
            // The total is zero rather than items.Count, so the caller sees no attempted items but
            // one skipped message.
            return new ConversionOutcome(0, 0, new List<string> { $"USF-raw converter not found: {converterPath}" });
        }

        var skipped = new List<string>();
        var successCount = 0;
        var formatDisplay = Format.ToDisplayName();

        foreach (var item in items)
        {
            // Cancellation is checked only between items; a process that is already running
            // receives the same token through RunAsync.
            cancellationToken.ThrowIfCancellationRequested();

            var displayName = Path.GetFileName(item.Path);
            context.ReportPending("Converting", displayName, formatDisplay);

            // The path is quoted so spaces survive as one argument, and "rs" follows as a second
            // argument.
            var result = await context.ProcessRunner.RunAsync(converterPath, $"\"{item.Path}\" rs", cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", displayName, formatDisplay);
            }
            else
            {
                // Empty or whitespace-only error output is reported as "Unknown error".
                var message = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
                skipped.Add($"{item.Path}: {message}");
                context.Advance($"Failed ({message})", displayName, formatDisplay);
            }
        }

        // The total counts every item, so five items with two failures give (5, 3, two messages).
        return new ConversionOutcome(items.Count, successCount, skipped);
    }
}

public sealed class XyzConverter : IConverter
{
    public OutputFormat Format => OutputFormat.XyzFile;

    /// <summary>
    /// Accepts every instrument type, including Unknown.
    /// </summary>
    public bool Supports(InstrumentType instrumentType) => true;

    public async Task<ConversionOutcome> ConvertAsync(
        ConversionRequest request,
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (items.Count == 0)
        {
            return new ConversionOutcome(0, 0, new List<string>());
        }

        var converterPath = context.ConverterLocator.GetExecutablePath("ralnevan2xyz");
        if (!context.ConverterLocator.ConverterExists(converterPath))
        {
            return new ConversionOutcome(0, 0, new List<string> { $"xyz-file converter not found: {converterPath}" });
        }

        var skipped = new List<string>();
        var successCount = 0;
        var formatDisplay = Format.ToDisplayName();

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var displayName = Path.GetFileName(item.Path);
            context.ReportPending("Converting", displayName, formatDisplay);

            // Passes only the quoted path, without the "rs" argument used by the USF-raw tool.
            var result = await context.ProcessRunner.RunAsync(converterPath, $"\"{item.Path}\"", cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", displayName, formatDisplay);
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
                skipped.Add($"{item.Path}: {message}");
                context.Advance($"Failed ({message})", displayName, formatDisplay);
            }
        }

        return new ConversionOutcome(items.Count, successCount, skipped);
    }
}
