using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for WiFi connection-related operations
/// </summary>
public interface IWiFiConnectionService : IService
{
    Task<WiFiConnectionResult> ShowConnectionDialogAsync(IList<string> availableNetworks);
}
