/*
 * Defines a service that runs a whole conversion request, reports progress updates along the way
 * and returns a cancellable summary.
 */
using ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Conversion;

public interface IConversionOrchestrator : IService
{
    Task<ConversionSummary> ConvertAsync(
        ConversionRequest request,
        IProgress<ConversionProgressUpdate> progress,
        CancellationToken cancellationToken);
}
