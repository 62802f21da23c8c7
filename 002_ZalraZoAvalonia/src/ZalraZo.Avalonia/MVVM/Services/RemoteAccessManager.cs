using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.Infrastructure.Logging;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Services.Instrument;
using ZalraZo.Avalonia.Platform.Utils;
using ZalraZo.Avalonia.Platform.Validation;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for handling remote access operations with TEM instruments.
/// </summary>
public interface IRemoteAccessService : IService
{
    Task SetupRemoteAccessAsync();
    Task ShowRemoteIdAsync();
}
