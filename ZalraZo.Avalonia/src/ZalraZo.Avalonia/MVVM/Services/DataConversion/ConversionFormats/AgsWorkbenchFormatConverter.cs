using ConvertersCS.Engine;
using ConvertersCS.Model;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

public sealed class AgsWorkbenchFormatConverter : IConverter
{
    private readonly IConfigurationService _configurationService;
    private readonly WorkbenchConverterSelector _engine;

    public AgsWorkbenchFormatConverter(IConfigurationService configurationService, WorkbenchConverterSelector engine)
    {
        _configurationService = configurationService;
        _engine = engine;
    }

    public OutputFormat Format => OutputFormat.AgsWorkbench;

    public bool Supports(InstrumentType instrumentType) => instrumentType.AllowsAgsWorkbench();

    public async Task<ConversionOutcome> ConvertAsync(ConversionRequest request, IReadOnlyList<ConversionItem> items, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        if (!request.InstrumentType.SupportsConversionFormat(OutputFormat.AgsWorkbench))
        {
            return new ConversionOutcome(0, 0, ["Instrument type not supported for AGS Workbench conversion."]);
        }

        if (items.Count == 0)
        {
            return new ConversionOutcome(0, 0, []);
        }

        var isStem = request.InstrumentType.IsStemFamily();
        var targets = isStem
            ? items
                .Select(item => Path.GetDirectoryName(item.Path))
                .Where(dir => dir is not null)
                .Select(dir => Directory.GetParent(dir!)?.Parent) // Move two levels up
                .Where(parent => parent is not null)
                .Select(parent => parent!.FullName)
                .Distinct()
                .OrderBy(path => path)
                .ToList()
            : items.Select(item => item.Path).ToList();

        if (ConverterShared.UseNative(_configurationService, Format))
        {
            var instrument = ConverterShared.ToEngineInstrument(request.InstrumentType);
            return await Task.Run(() => ConverterShared.RunEngine(_engine, targets, path => new EngineRequest(
                path, instrument, request.InstrumentTypeName, "wb"), context, Format.ToDisplayName(), cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }

        return await ConvertWithExeAsync(request, targets, context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ConversionOutcome> ConvertWithExeAsync(ConversionRequest request, IReadOnlyList<string> targets, ConversionExecutionContext context, CancellationToken cancellationToken)
    {
        var converterName = request.InstrumentType.IsStemFamily() ? "sTEM_ralnevan2xyz" : "ralnevan2xyz";
        var executablePath = context.ConverterLocator.GetExecutablePath(converterName);
        if (!context.ConverterLocator.ConverterExists(executablePath))
        {
            return new ConversionOutcome(
                0,
                0,
                [$"AGS Workbench converter not found: {executablePath}"]);
        }

        var skipped = new List<string>();
        var successCount = 0;
        var formatDisplay = Format.ToDisplayName();

        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var displayName = Path.GetFileName(target);
            context.ReportPending("Converting", displayName, formatDisplay);
            var arguments = $"\"{target}\" wb";

            var result = await context.ProcessRunner.RunAsync(executablePath, arguments, cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", displayName, formatDisplay);
                continue;
            }

            var err = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
            skipped.Add($"{target}: {err}");
            context.Advance($"Failed ({err})", displayName, formatDisplay);
        }

        return new ConversionOutcome(targets.Count, successCount, skipped);
    }
}

/// <summary>Helpers shared by the native-engine backed converters.</summary>
internal static class ConverterShared
{
    public static bool UseNative(IConfigurationService config, OutputFormat format)
    {
        var conversion = config.Configuration.Conversion;
        return conversion.UseNativeConverters is not null &&
               conversion.UseNativeConverters.TryGetValue(format.ToString(), out var native)
            ? native
            : conversion.UseNativeDefault;
    }

    public static EngineInstrument ToEngineInstrument(this InstrumentType instrumentType) =>
        instrumentType switch
        {
            InstrumentType.STEM or InstrumentType.STEMp or InstrumentType.xTEM => EngineInstrument.StationaryInstrument,
            InstrumentType.TTEM or InstrumentType.FloaTEM or InstrumentType.TEM2Go or InstrumentType.dTEM => EngineInstrument.ContinuousInstrument,
            _ => EngineInstrument.Unknown,
        };

    public static ConversionOutcome RunEngine(IRalnevanConverter engine, IReadOnlyList<string> targets,
        Func<string, EngineRequest> requestFactory, ConversionExecutionContext context, string formatDisplay,
        CancellationToken cancellationToken, Func<string, string?>? skipReason = null)
    {
        var skipped = new List<string>();
        var successCount = 0;

        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var displayName = Path.GetFileName(target);
            context.ReportPending("Converting", displayName, formatDisplay);

            var reason = skipReason?.Invoke(target);
            if (reason is not null)
            {
                skipped.Add($"{target}: {reason}");
                context.Advance($"Skipped ({reason})", displayName, formatDisplay);
                continue;
            }

            EngineResult result;
            try
            {
                result = engine.Convert(requestFactory(target), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result = EngineResult.Fail(ex.Message);
            }

            if (result.Success)
            {
                successCount++;
                context.Advance("Converted", displayName, formatDisplay);
                continue;
            }

            var err = string.IsNullOrWhiteSpace(result.Error) ? "Unknown error" : result.Error.Trim();
            skipped.Add($"{target}: {err}");
            context.Advance($"Failed ({err})", displayName, formatDisplay);
        }

        return new ConversionOutcome(targets.Count, successCount, skipped);
    }
}
