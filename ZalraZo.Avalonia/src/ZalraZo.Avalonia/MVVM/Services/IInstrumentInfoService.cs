using System.Threading.Tasks;
using ZalraZo.Avalonia.Configuration;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Interface for getting detailed instrument information.
/// </summary>
public interface IInstrumentInfoService : IService
{
    /// <summary>
    /// Gets detailed information about the connected TEM instrument.
    /// Returns only the connection info - formatting is handled by MessageService.
    /// </summary>
    /// <returns>Detailed instrument information.</returns>
    Task<string> GetInstrumentInfoAsync();
}
