using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;

public interface IInstrumentDetectionService : IService
{
    /// <summary>
    /// The token defaults to CancellationToken.None, so callers omitting it cannot cancel.
    /// </summary>
    Task<InstrumentDetectionResult> DetectInstrumentAsync(string projectFolder, CancellationToken cancellationToken = default);
}
