/*
 * Detects the instrument type of a project folder asynchronously; the token is optional and
 * defaults to none.
 */
using ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Conversion;

public interface IInstrumentDetectionService : IService
{
    Task<InstrumentDetectionResult> DetectInstrumentAsync(string projectFolder, CancellationToken cancellationToken = default);
}
