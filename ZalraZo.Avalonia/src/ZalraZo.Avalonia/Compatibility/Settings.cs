using System;
using ZalraZo.Avalonia.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZalraZo.Avalonia.Compatibility;

/// <summary>
/// Static wrapper providing Properties.Settings.Default compatibility for Avalonia DI pattern
/// This ensures legacy code continues to work without modification
/// </summary>
public static class Settings
{
    private static SettingsWrapper? _default;
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// Initializes the Settings system with service provider (called from App.axaml.cs)
    /// </summary>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        // A null provider throws before either field is assigned. If GetRequiredService then
        // throws, _serviceProvider is already set but _default keeps its previous value.
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _default = _serviceProvider.GetRequiredService<SettingsWrapper>();
    }

    /// <summary>
    /// Gets the default Settings instance (equivalent to Properties.Settings.Default)
    /// </summary>
    public static SettingsWrapper Default
    {
        get
        {
            // Until Initialize has completed, this throws instead of returning null. Callers that
            // may run earlier should check IsInitialized first.
            if (_default == null)
            {
                throw new InvalidOperationException("Settings system not initialized. Call Settings.Initialize(serviceProvider) first.");
            }
            return _default;
        }
    }

    /// <summary>
    /// Checks if the Settings system has been initialized
    /// </summary>
    public static bool IsInitialized => _default != null;
}
