using System;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;

public interface IConversionOrchestrator : IService
{
    /// <summary>
    /// Progress is nullable, so callers that want no updates may pass null.
    /// </summary>
    Task<ConversionSummary> ConvertAsync(
        ConversionRequest request,
        IProgress<ConversionProgressUpdate>? progress,
        CancellationToken cancellationToken);
}
