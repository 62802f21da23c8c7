/*
 * Defines a converter that produces one output format, declares which instrument types it accepts,
 * and converts a batch of items asynchronously.
 */
using ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Conversion.Converters;

public interface IConverter
{
    OutputFormat Format { get; }

    bool Supports(InstrumentType instrumentType);

    Task<ConversionOutcome> ConvertAsync(
        ConversionRequest request,
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken);
}
