using System;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// Wrapper class providing Properties.Settings.Default compatibility
/// Maps to the new nested configuration structure
/// </summary>
public class SettingsWrapper
{
    private readonly IConfigurationService _configurationService;
    
    public SettingsWrapper(IConfigurationService configurationService)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    }

    #region Connection Settings
    
    /// <summary>
    /// Instrument IP Address (maps to Connection.InstrumentIPAddress)
    /// </summary>
    public string InstrumentIPAddress
    {
        // Every get goes through the configuration service, and nothing is cached in this wrapper.
        // The second argument is the default given to GetSetting for this key.
        get => _configurationService.GetSetting<string>("Connection.InstrumentIPAddress", "Automatic");
        // Every setter blocks on the async update with Wait(), so a failure surfaces here as an
        // AggregateException.
        set => _configurationService.UpdateSettingAsync("Connection.InstrumentIPAddress", value).Wait();
    }

    /// <summary>
    /// Default Instrument IP Address (maps to Connection.DefaultIPAddress)
    /// </summary>
    public string InstrumentIPAddress_default
    {
        get => _configurationService.GetSetting<string>("Connection.DefaultIPAddress", "Automatic");
        set => _configurationService.UpdateSettingAsync("Connection.DefaultIPAddress", value).Wait();
    }

    /// <summary>
    /// Alternate IP Address (maps to Connection.UserProvidedIPAddress)
    /// </summary>
    public string Alternate_IP
    {
        // The empty default pairs with enable_alternate_IP defaulting to false.
        get => _configurationService.GetSetting<string>("Connection.UserProvidedIPAddress", string.Empty);
        set => _configurationService.UpdateSettingAsync("Connection.UserProvidedIPAddress", value).Wait();
    }

    /// <summary>
    /// Enable Alternate IP (maps to Connection.EnableAlternateIP)
    /// </summary>
    public bool enable_alternate_IP
    {
        get => _configurationService.GetSetting<bool>("Connection.EnableAlternateIP", false);
        set => _configurationService.UpdateSettingAsync("Connection.EnableAlternateIP", value).Wait();
    }

    /// <summary>
    /// Username for FTP connection (maps to Connection.Username)
    /// </summary>
    public string Username
    {
        get => _configurationService.GetSetting<string>("Connection.Username", "admin");
        set => _configurationService.UpdateSettingAsync("Connection.Username", value).Wait();
    }

    /// <summary>
    /// Password for FTP connection (maps to Connection.Password)
    /// </summary>
    public string Password
    {
        get => _configurationService.GetSetting<string>("Connection.Password", "admin");
        set => _configurationService.UpdateSettingAsync("Connection.Password", value).Wait();
    }

    #endregion

    #region Directory Settings

    /// <summary>
    /// Last used local directory (maps to Directories.LastLocalDirectory)
    /// </summary>
    public string LastLocalDir
    {
        // The default is computed from the user profile on each read, so it follows the current
        // user.
        get => _configurationService.GetSetting<string>("Directories.LastLocalDirectory", 
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        set => _configurationService.UpdateSettingAsync("Directories.LastLocalDirectory", value).Wait();
    }

    /// <summary>
    /// Remote directory on instrument (maps to Directories.RemoteDirectory)
    /// </summary>
    public string RemoteDir
    {
        // This default is the same on every platform. The Linux value from
        // PlatformConfigurationHelper.GetDefaultRemoteDirectory is not applied here.
        get => _configurationService.GetSetting<string>("Directories.RemoteDirectory", "/C:/Data");
        set => _configurationService.UpdateSettingAsync("Directories.RemoteDirectory", value).Wait();
    }

    #endregion

    #region File Format Settings

    /// <summary>
    /// Progress type for downloads (maps to Features.ProgressType)
    /// </summary>
    public string progressType
    {
        get => _configurationService.GetSetting<string>("Features.ProgressType", "Download");
        set => _configurationService.UpdateSettingAsync("Features.ProgressType", value).Wait();
    }

    /// <summary>
    /// Enable USF to RALNEVAN conversion (maps to Features.EnableUSF2RALNEVAN)
    /// </summary>
    public bool enableusf2stb
    {
        // The property name and the setting key differ. Legacy callers use the property name and
        // stored configuration uses the key, so neither can be renamed alone.
        get => _configurationService.GetSetting<bool>("Features.EnableUSF2RALNEVAN", false);
        set => _configurationService.UpdateSettingAsync("Features.EnableUSF2RALNEVAN", value).Wait();
    }

    /// <summary>
    /// Include raw stack data in USF exports (maps to Features.IncludeRawStackInUSF)
    /// </summary>
    public bool IncludeRawStackInUSF
    {
        get => _configurationService.GetSetting<bool>("Features.IncludeRawStackInUSF", false);
        set => _configurationService.UpdateSettingAsync("Features.IncludeRawStackInUSF", value).Wait();
    }

    #endregion

    #region Location & Permissions

    /// <summary>
    /// Ask for location permission (maps to Features.AskForLocationPermission)
    /// </summary>
    public bool AskforLocationPermission
    {
        get => _configurationService.GetSetting<bool>("Features.AskForLocationPermission", true);
        set => _configurationService.UpdateSettingAsync("Features.AskForLocationPermission", value).Wait();
    }

    #endregion

    #region Platform Settings

    /// <summary>
    /// Check if running on Linux (maps to Platform.IsLinux)
    /// </summary>
    public bool isLinux
    {
        // This reads a stored setting, not the operating system, so it can disagree with
        // PlatformConfigurationHelper.IsLinux.
        get => _configurationService.GetSetting<bool>("Platform.IsLinux", false);
        set => _configurationService.UpdateSettingAsync("Platform.IsLinux", value).Wait();
    }

    #endregion

    /// <summary>
    /// Saves the current settings (equivalent to Settings.Default.Save())
    /// </summary>
    public void Save()
    {
        // Save, Reset and Reload all block until the async operation finishes, and any error
        // arrives wrapped in an AggregateException.
        _configurationService.SaveConfigurationAsync().Wait();
    }

    /// <summary>
    /// Resets settings to defaults (equivalent to Settings.Default.Reset())
    /// </summary>
    public void Reset()
    {
        _configurationService.ResetToDefaultsAsync().Wait();
    }

    /// <summary>
    /// Reloads settings from configuration file
    /// </summary>
    public void Reload()
    {
        _configurationService.LoadConfigurationAsync().Wait();
    }
}
