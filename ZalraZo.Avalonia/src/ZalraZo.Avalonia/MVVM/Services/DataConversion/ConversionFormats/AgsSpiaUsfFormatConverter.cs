using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConvertersCS.Engine;
using ConvertersCS.Model;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

/// <summary>
/// Converts STEM-family recordings into the AGS SPIA, USF format. Uses the in-process native
/// converter when the shared <see cref="ConverterShared.UseNative"/> gate allows it, and the
/// ralnevan2USF converter executable otherwise.
/// </summary>
public sealed class AgsSpiaUsfFormatConverter(
    IDataDiscoveryService dataDiscoveryService,
    IConfigurationService configurationService,
    UsfConverter engine) : IConverter
{
    /// <summary>The single format this converter produces, paired with <see cref="Supports"/>.</summary>
    public OutputFormat Format => OutputFormat.AgsSpiaUsf;

    /// <summary>Predicate paired with <see cref="Format"/>; the USF sounding needs trace and station files, so this is the STEM family.</summary>
    public bool Supports(InstrumentType instrumentType) => instrumentType.IsStemFamily();

    /// <summary>
    /// Converts the given items, using the in-process native converter when enabled and the
    /// converter executable otherwise.
    /// </summary>
    /// <param name="request">The conversion inputs; read here for the instrument classification.</param>
    /// <param name="items">Files or folders to convert, already expanded by the view model.</param>
    /// <param name="context">Converter locator, process runner, and progress reporter for the run.</param>
    /// <param name="cancellationToken">Cancellation observed between items and forwarded into the process runner.</param>
    /// <returns>Attempted and succeeded counts plus skip reasons.</returns>
    public async Task<ConversionOutcome> ConvertAsync(
        ConversionRequest request,
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (items.Count == 0)
        {
            // An empty selection returns before choosing between native and executable, so no
            // engine or executable lookup happens.
            return new ConversionOutcome(0, 0, []);
        }

        if (ConverterShared.UseNative(configurationService, Format))
        {
            var targets = items.Select(item => item.Path).ToList();
            EngineInstrument instrument = ConverterShared.ToEngineInstrument(request.InstrumentType);
            // Task.Run keeps the engine run off the caller's thread. The token given to Task.Run
            // only stops a start that has not happened yet; the token passed into RunEngine covers
            // the work once it is running.
            return await Task.Run(
                () => ConverterShared.RunEngine(
                    engine,
                    targets,
                    path => new EngineRequest(
                        path, instrument, request.InstrumentTypeName, null),
                    context,
                    OutputFormatExtensions.ToDisplayName(Format),
                    cancellationToken,
                    path => !dataDiscoveryService.HasValidStationFile(path)
                        ? "Missing or empty .stn file"
                        : null),
                cancellationToken).ConfigureAwait(false);
        }

        return await ConvertWithExeAsync(items, context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the converter executable on each item sequentially. Items without a valid .stn file,
    /// or where the converter fails, are collected as skip reasons rather than failing the whole
    /// batch. Reports two progress states per item ("Converting" before it runs, then the
    /// outcome), because ralnevan2USF has no reporting channel of its own and makes a long batch
    /// look frozen.
    /// </summary>
    private async Task<ConversionOutcome> ConvertWithExeAsync(
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken)
    {
        string executablePath = context.ConverterLocator.GetExecutablePath("ralnevan2USF");
        if (!context.ConverterLocator.ConverterExists(executablePath))
        {
            // Zero attempted marks that the converter declined to run, rather than that items
            // failed.
            return new ConversionOutcome(0, 0, [$"USF converter not found: {executablePath}"]);
        }

        var skipped = new List<string>();
        int successCount = 0;
        string formatDisplay = Format.ToDisplayName();

        foreach (ConversionItem item in items)
        {
            // Cancellation throws instead of returning a partial outcome, so counts for items
            // already converted are not reported.
            cancellationToken.ThrowIfCancellationRequested();

            string fileName = Path.GetFileName(item.Path);
            context.ReportPending("Converting", fileName, formatDisplay);

            // This check comes after ReportPending, so a skipped item still gets its two progress
            // states: pending, then the outcome.
            if (!dataDiscoveryService.HasValidStationFile(item.Path))
            {
                skipped.Add($"{item.Path}: Missing or empty .stn file");
                context.Advance("Skipped (missing .stn)", fileName, formatDisplay);
                continue;
            }

            // The path is quoted so one containing spaces reaches the executable as a single
            // argument.
            ProcessResult result = await context.ProcessRunner
                .RunAsync(executablePath, $"\"{item.Path}\"", cancellationToken)
                .ConfigureAwait(false);

            if (result.IsSuccess)
            {
                successCount++;
                context.Advance("Converted", fileName, formatDisplay);
            }
            else
            {
                // A blank stderr is replaced so the skip entry and status never end with an empty
                // reason.
                string stderr = string.IsNullOrWhiteSpace(result.StandardError) ? "Unknown error" : result.StandardError.Trim();
                skipped.Add($"{item.Path}: {stderr}");
                context.Advance($"Failed ({stderr})", fileName, formatDisplay);
            }
        }

        // Attempted counts every item, including ones skipped for a missing .stn file. For
        // example, 3 items with 1 skipped and 1 failed give Attempted 3, Succeeded 1 and two skip
        // entries.
        return new ConversionOutcome(items.Count, successCount, skipped);
    }
}
