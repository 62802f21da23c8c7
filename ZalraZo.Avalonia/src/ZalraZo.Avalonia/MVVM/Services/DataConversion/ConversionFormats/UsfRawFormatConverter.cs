/*
 * Converts a batch of files to the USF raw format and accepts only instrument types whose
 * IsStemFamily check passes. When ConverterShared.UseNative allows it for this format, the
 * in-process engine runs on the thread pool with one EngineRequest per path. Otherwise an external
 * executable is started once per file. Both paths pass the "rs" argument, and both return a
 * ConversionOutcome of item count, successes and per-file messages.
 */
using ConvertersCS.Engine;
using ConvertersCS.Model;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

public sealed class UsfRawFormatConverter : IConverter
{
    private readonly IConfigurationService _configurationService;
    private readonly UsfConverter _engine;

    public UsfRawFormatConverter(IConfigurationService configurationService, UsfConverter engine)
    {
        _configurationService = configurationService;
        _engine = engine;
    }

    public OutputFormat Format => OutputFormat.UsfRaw;

    public bool Supports(InstrumentType instrumentType) => instrumentType.IsStemFamily();

    public async Task<ConversionOutcome> ConvertAsync(ConversionRequest request, IReadOnlyList<ConversionItem> items, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        // An empty batch returns a zero outcome before either path is chosen, so no executable
        // lookup or engine call happens.
        if (items.Count == 0)
        {
            return new ConversionOutcome(0, 0, []);
        }

        if (ConverterShared.UseNative(_configurationService, Format))
        {
            var targets = items.Select(item => item.Path).ToList();
            var instrument = ConverterShared.ToEngineInstrument(request.InstrumentType);
            return await Task.Run(() => ConverterShared.RunEngine(_engine, targets, path => new EngineRequest(
                path, instrument, request.InstrumentTypeName, "rs"), context, Format.ToDisplayName(), cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }

        return await ConvertWithExeAsync(items, context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ConversionOutcome> ConvertWithExeAsync(IReadOnlyList<ConversionItem> items, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        // If the executable is missing, the outcome reports zero items with one message, and no
        // file is attempted.
        var executablePath = context.ConverterLocator.GetExecutablePath("ralnevan2USF");
        if (!context.ConverterLocator.ConverterExists(executablePath))
        {
            return new ConversionOutcome(
                0,
                0,
                [$"USF-raw converter not found: {executablePath}"]);
        }

        var skipped = new List<string>();
        var successCount = 0;
        var formatDisplay = Format.ToDisplayName();

        foreach (var item in items)
        {
            // Cancellation is checked before each file and surfaces as an exception rather than as
            // a partial outcome.
            cancellationToken.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(item.Path);
            // Each file gets this pending report and then exactly one Advance call, whether it
            // succeeds or fails.
            context.ReportPending("Converting", fileName, formatDisplay);

            var result = await context.ProcessRunner.RunAsync(executablePath, $"\"{item.Path}\" rs", cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", fileName, formatDisplay);
                continue;
            }

            // A blank stderr is replaced by "Unknown error" so the skipped message always carries
            // a reason.
            var err = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
            skipped.Add($"{item.Path}: {err}");
            context.Advance($"Failed ({err})", fileName, formatDisplay);
        }

        // The total is the whole batch, not just the successes: 5 files with 3 successes give (5,
        // 3) and two skipped entries.
        return new ConversionOutcome(items.Count, successCount, skipped);
    }
}
