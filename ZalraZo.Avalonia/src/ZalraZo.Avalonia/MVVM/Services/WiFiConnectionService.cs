using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for WiFi connection-related operations
/// </summary>
public interface IWiFiConnectionService : IService
{
    Task<WiFiConnectionResult> ShowConnectionDialogAsync(IList<string> availableNetworks);
}

/// <summary>
/// Shows the Wi-Fi network choice dialog for the networks the instrument found and returns the
/// network and password the user entered, or null when the user cancelled.
/// </summary>
public class WiFiConnectionService : IWiFiConnectionService
{
    private readonly IConfigurationService _configurationService;

    public WiFiConnectionService(IConfigurationService configurationService)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    }

    public string ServiceName => "Wi-Fi Connection Service";

    public Task<WiFiConnectionResult> ShowConnectionDialogAsync(IList<string> availableNetworks)
    {
        var networks = (availableNetworks ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var viewModel = new WiFiConnectionViewModel(networks, _configurationService.IsBRAROVIOThemeEnabled());
            var view = new WiFiConnectionView(viewModel);
            var result = await view.ShowDialogAsync(GetOwnerWindow());
            return result!;
        });
    }

    private static Window? GetOwnerWindow()
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }

        return desktop.Windows.FirstOrDefault(w => w.IsVisible && w.IsActive)
               ?? (desktop.MainWindow?.IsVisible == true ? desktop.MainWindow : null);
    }
}
