using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.Infrastructure.Logging;
using System.Linq;
using ZalraZo.Avalonia.Platform.Utils;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for managing application configuration.
/// </summary>
public interface IConfigurationService : IService
{
    /// <summary>
    /// Gets the current application configuration.
    /// </summary>
    AppConfiguration Configuration { get; }

    /// <summary>
    /// Loads configuration from file.
    /// </summary>
    Task LoadConfigurationAsync();

    /// <summary>
    /// Gets the current configuration, loading it if not already loaded.
    /// </summary>
    Task<AppConfiguration> GetConfigurationAsync();

    /// <summary>
    /// Saves the current configuration to file.
    /// </summary>
    Task SaveConfigurationAsync();

    /// <summary>
    /// Resets configuration to default values.
    /// </summary>
    Task ResetToDefaultsAsync();

    /// <summary>
    /// Updates a setting value.
    /// </summary>
    Task UpdateSettingAsync<T>(string path, T value);

    /// <summary>
    /// Gets a setting value.
    /// </summary>
    T GetSetting<T>(string path, T defaultValue = default!);

    /// <summary>
    /// Validates the current configuration against schema.
    /// </summary>
    bool ValidateConfiguration(out string[] errors);

    /// <summary>
    /// Event raised when configuration changes.
    /// </summary>
    event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

    /// <summary>
    /// Migrate from legacy XML configuration.
    /// </summary>
    Task MigrateFromLegacyConfigAsync(string legacyConfigPath);

    /// <summary>
    /// Legacy theme helpers for backward compatibility
    /// </summary>
    bool IsBRAROVIOThemeEnabled();
    string GetThemeColor();
    string GetApplicationTitle();
    string GetProgressType();
    string GetPlatformAppDataDirectory();
    string GetPlatformLogDirectory();
    bool IsPlatformFeatureSupported(string featureName);
    string GetCurrentPlatform();
}
