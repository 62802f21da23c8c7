/*
 * Turns a conversion request into a per-format plan, runs each planned converter, and folds their
 * outcomes into one summary. The first pass checks each requested format for a registered
 * converter, instrument support and discovered inputs. Any format that fails a check becomes a
 * skip message; the rest enter the plan, and their operation counts add up to a total. The second
 * pass runs the planned converters one format at a time. They share a single progress state and
 * reporter through the execution context, and their skip lists and success counts feed the
 * summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;
/// <summary>
/// Coordinates converter execution and progress aggregation.
/// </summary>
public sealed class ConversionOrchestrator : IConversionOrchestrator
{
    public string ServiceName => nameof(ConversionOrchestrator);
    private readonly IReadOnlyDictionary<OutputFormat, IConverter> _converterLookup;
    private readonly IDataDiscoveryService _dataDiscoveryService;
    private readonly IProcessRunner _processRunner;
    private readonly IConverterLocator _converterLocator;
    public ConversionOrchestrator(
        IEnumerable<IConverter> converters,
        IDataDiscoveryService dataDiscoveryService,
        IProcessRunner processRunner,
        IConverterLocator converterLocator)
    {
        // Builds one converter per output format, keyed by each converter's Format. ToDictionary
        // throws ArgumentException here if two converters report the same format.
        _converterLookup = converters.ToDictionary(c => c.Format);
        _dataDiscoveryService = dataDiscoveryService;
        _processRunner = processRunner;
        _converterLocator = converterLocator;
    }
    /// <summary>
    /// Executes selected converters against the current project folder.
    /// </summary>
    public async Task<ConversionSummary> ConvertAsync(
        ConversionRequest request,
        IProgress<ConversionProgressUpdate>? progress,
        CancellationToken cancellationToken)
    {
        var summary = new ConversionSummary();
        var executionPlan = new Dictionary<OutputFormat, List<ConversionItem>>();
        var totalOperations = 0;

        foreach (var format in request.Formats)
        {
            if (!_converterLookup.TryGetValue(format, out var converter))
            {
                summary.SkippedItems.Add($"{format.ToDisplayName()}: Converter not registered.");
                continue;
            }

            if (!converter.Supports(request.InstrumentType))
            {
                summary.SkippedItems.Add($"{format.ToDisplayName()}: Instrument type not supported.");
                continue;
            }

            // ToList enumerates the lazy discovery result at this point, so the recursive scan,
            // including its system-folder check, runs once for each planned format.
            var items = CollectItems(format, request.InstrumentType, request.ProjectFolder).ToList();
            if (items.Count == 0)
            {
                summary.SkippedItems.Add($"{format.ToDisplayName()}: No matching inputs found.");
                continue;
            }

            executionPlan[format] = items;
            var operationCount = items.Count;

            // For stem-family AgsWorkbench the total counts distinct grandparent folders of the
            // input files' directories rather than files. For example, p/A/date/st1/x.ralnevan and
            // p/A/date/st2/y.ralnevan both resolve to p/A, giving 1 operation instead of 2.
            if (format == OutputFormat.AgsWorkbench && request.InstrumentType.IsStemFamily())
            {
                operationCount = items
                    .Select(item => Path.GetDirectoryName(item.Path))
                    .Where(dir => dir != null)
                    .Select(dir => Directory.GetParent(dir!)?.Parent)
                    .Where(parent => parent != null)
                    .Select(parent => parent!.FullName)
                    .Distinct()
                    .Count();
            }

            totalOperations += operationCount;
        }

        // The total is fixed before any converter runs, and this one ProgressState instance
        // travels in the context to every converter.
        var progressState = new ProgressState { TotalOperations = totalOperations };
        var context = new ConversionExecutionContext
        {
            ProcessRunner = _processRunner,
            ConverterLocator = _converterLocator,
            ProgressState = progressState,
            ProgressReporter = progress
        };

        // Reached when every format was skipped, so the returned summary holds only the skip
        // reasons gathered above.
        if (totalOperations == 0)
        {
            progress?.Report(new ConversionProgressUpdate("No conversion tasks detected.", 0, 0, 0, null, null));
            return summary;
        }

        progress?.Report(new ConversionProgressUpdate("Preparing conversions...", 0, totalOperations, 0, null, null));

        foreach (var (format, items) in executionPlan)
        {
            // Cancellation is checked before each format. A cancel throws out of the method, so
            // the partial summary is not returned.
            cancellationToken.ThrowIfCancellationRequested();
            var converter = _converterLookup[format];
            var conversion = await converter.ConvertAsync(request, items, context, cancellationToken)
                                            .ConfigureAwait(false);

            summary.SkippedItems.AddRange(conversion.Skipped);

            // A format counts as converted when at least one item succeeded. If items were
            // attempted but none succeeded, a failure note is added. If nothing was attempted,
            // only the converter's own skip entries appear.
            if (conversion.Succeeded > 0)
            {
                summary.ConvertedFormats.Add(format.ToDisplayName());
            }
            else if (conversion.Attempted > 0)
            {
                summary.SkippedItems.Add($"{format.ToDisplayName()}: All items failed to convert.");
            }
        }

        // Adds a fallback note when the summary reports no conversions and holds no skip entries,
        // so the caller still gets a message.
        if (!summary.HasConversions && summary.SkippedItems.Count == 0)
        {
            summary.SkippedItems.Add("No conversion operations were executed.");
        }

        return summary;
    }

    private IEnumerable<ConversionItem> CollectItems(
        OutputFormat format,
        InstrumentType instrumentType,
        string projectFolder)
    {
        // Every supported case uses the same recursive .ralnevan scan. AgsWorkbench yields inputs
        // only when the instrument type passes IsStemFamily or IsTtemOrTem2Go. Any other
        // combination returns an empty array, which ConvertAsync reports as "No matching inputs
        // found".
        return format switch
        {
            OutputFormat.AgsSpiaUsf => _dataDiscoveryService.GetAllRalnevanFiles(projectFolder),
            OutputFormat.UsfRaw => _dataDiscoveryService.GetAllRalnevanFiles(projectFolder),
            OutputFormat.AgsWorkbench when instrumentType.IsStemFamily() => _dataDiscoveryService.GetAllRalnevanFiles(projectFolder),
            OutputFormat.AgsWorkbench when instrumentType.IsTtemOrTem2Go() => _dataDiscoveryService.GetAllRalnevanFiles(projectFolder),
            OutputFormat.XyzFile => _dataDiscoveryService.GetAllRalnevanFiles(projectFolder),
            _ => Array.Empty<ConversionItem>()
        };
    }
}
