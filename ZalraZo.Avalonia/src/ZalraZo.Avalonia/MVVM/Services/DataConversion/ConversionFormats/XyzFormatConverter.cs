/*
 * Converts a batch of files to the XYZ format for any instrument type. As in the USF raw
 * converter, ConverterShared.UseNative decides between the in-process engine and an external
 * executable started once per file. Neither path here adds a mode argument: the engine gets only
 * the path, instrument and type name, and the executable gets only the quoted path.
 */
using ConvertersCS.Engine;
using ConvertersCS.Model;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

public sealed class XyzFormatConverter : IConverter
{
    private readonly IConfigurationService _configurationService;
    private readonly XyzConverter _engine;

    public XyzFormatConverter(IConfigurationService configurationService, XyzConverter engine)
    {
        _configurationService = configurationService;
        _engine = engine;
    }

    public OutputFormat Format => OutputFormat.XyzFile;

    /// <summary>
    /// Returns true unconditionally, so this format is offered for every instrument type.
    /// </summary>
    public bool Supports(InstrumentType instrumentType) => true;

    public async Task<ConversionOutcome> ConvertAsync(ConversionRequest request, IReadOnlyList<ConversionItem> items, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        if (items.Count == 0)
        {
            return new ConversionOutcome(0, 0, []);
        }

        if (ConverterShared.UseNative(_configurationService, Format))
        {
            var targets = items.Select(item => item.Path).ToList();
            var instrument = ConverterShared.ToEngineInstrument(request.InstrumentType);
            // Task.Run moves the engine call onto the thread pool. The token passed to Task.Run
            // only stops a run that has not started yet; once it is running, cancellation relies
            // on the token handed to RunEngine.
            return await Task.Run(() => ConverterShared.RunEngine(_engine, targets, path => new EngineRequest(
                path, instrument, request.InstrumentTypeName), context, Format.ToDisplayName(), cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        return await ConvertWithExeAsync(items, context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ConversionOutcome> ConvertWithExeAsync(IReadOnlyList<ConversionItem> items, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing executable yields an outcome of zero items and a single not-found message, so
        // the caller sees the failure without any file being touched.
        var executablePath = context.ConverterLocator.GetExecutablePath("ralnevan2xyz");
        if (!context.ConverterLocator.ConverterExists(executablePath))
        {
            return new ConversionOutcome(0, 0, [$"xyz-file converter not found: {executablePath}"]);
        }

        var skipped = new List<string>();
        var successCount = 0;
        var formatDisplay = Format.ToDisplayName();

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var displayName = Path.GetFileName(item.Path);
            context.ReportPending("Converting", displayName, formatDisplay);

            // The path is wrapped in quotes so that a path containing spaces arrives as one
            // argument.
            var result = await context.ProcessRunner.RunAsync(executablePath, $"\"{item.Path}\"", cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", displayName, formatDisplay);
                continue;
            }

            var err = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
            skipped.Add($"{item.Path}: {err}");
            context.Advance($"Failed ({err})", displayName, formatDisplay);
        }

        // Failed files appear in skipped as "path: error" and still count toward the total.
        return new ConversionOutcome(items.Count, successCount, skipped);
    }
}
