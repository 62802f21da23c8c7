using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

public interface IConverter
{
    OutputFormat Format { get; }

    bool Supports(InstrumentType instrumentType);

    /// <summary>
    /// The cancellation token has no default here, so every caller must pass one explicitly.
    /// </summary>
    Task<ConversionOutcome> ConvertAsync(
        ConversionRequest request,
        IReadOnlyList<ConversionItem> items,
        ConversionExecutionContext context,
        CancellationToken cancellationToken);
}
