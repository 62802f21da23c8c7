using System;
using System.Collections.Generic;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// The application's settings, stored by IConfigurationService and addressed by paths such as
/// "Connection.InstrumentIPAddress" or "Directories.LastLocalDirectory".
/// </summary>
public class AppConfiguration
{
    /// <summary>
    /// Populate handling in ConfigurationService fills this instance rather than replacing it, so a
    /// settings file without these keys keeps these values. "Automatic" is the one non-host value
    /// ValidateConfiguration accepts, timeout 30 passes its "&gt; 0" check, and 3 retries pass its
    /// "&gt;= 0" check.
    /// </summary>
    public ConnectionSettings Connection { get; set; } = new()
    {
        InstrumentIPAddress = "Automatic",
        DefaultIPAddress = "Automatic",
        Username = "admin",
        Password = "admin",
        ConnectionTimeoutSeconds = 30,
        RetryAttempts = 3
    };

    /// <summary>
    /// Every section starts non-null, so dotted paths resolve without TrySetValue creating the
    /// section, and ValidateConfiguration reports no section as missing.
    /// </summary>
    public DirectorySettings Directories { get; set; } = new();

    public FeatureSettings Features { get; set; } = new();

    public ConversionSettings Conversion { get; set; } = new();

    public PlatformSettings Platform { get; set; } = new();

    public UISettings UI { get; set; } = new();

    public LoggingSettings Logging { get; set; } = new();

    public SecuritySettings Security { get; set; } = new();
}

/// <summary>
/// Local and remote folders remembered between sessions.
/// </summary>
public class DirectorySettings
{
    /// <summary>Last local folder shown in the file browser.</summary>
    public string LastLocalDirectory { get; set; } = string.Empty;

    /// <summary>Local folder offered when nothing else is remembered.</summary>
    public string DefaultLocalDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Last local folder used as a data conversion project.</summary>
    public string LastLocalDataConversionDirectory { get; set; } = string.Empty;

    /// <summary>Remote folder on the instrument; empty means the instrument's default data folder.</summary>
    public string RemoteDirectory { get; set; } = string.Empty;
}

/// <summary>
/// Optional behaviours of the application.
/// </summary>
public class FeatureSettings
{
    /// <summary>Convert downloaded data automatically after a download.</summary>
    public bool EnableAutoConversion { get; set; }

    /// <summary>Kind of progress display for transfers.</summary>
    public string ProgressType { get; set; } = "Download";

    /// <summary>Enable USF to RALNEVAN conversion.</summary>
    public bool EnableUSF2RALNEVAN { get; set; }

    /// <summary>Include raw stack data in USF exports.</summary>
    public bool IncludeRawStackInUSF { get; set; }

    /// <summary>Ask the user before using location services.</summary>
    public bool AskForLocationPermission { get; set; } = true;
}

/// <summary>
/// Data conversion choices: project folder, selected output formats and the converter engine per format.
/// </summary>
public class ConversionSettings
{
    /// <summary>Folder holding the project to convert.</summary>
    public string ProjectFolder { get; set; } = string.Empty;

    /// <summary>Names of the selected OutputFormat values.</summary>
    public List<string> SelectedFormats { get; set; } = new();

    /// <summary>Per OutputFormat name: true = built-in C# converter, false = external executable.</summary>
    public Dictionary<string, bool>? UseNativeConverters { get; set; }

    /// <summary>Engine used for formats not listed in <see cref="UseNativeConverters"/>.</summary>
    public bool UseNativeDefault { get; set; } = true;
}

/// <summary>
/// Describes a change of one setting (path as used by GetSetting/UpdateSettingAsync).
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
    /// <summary>
    /// An empty path means the whole configuration was replaced (load or reset), and NewValue is
    /// then the AppConfiguration itself.
    /// </summary>
    public ConfigurationChangedEventArgs(string path, object? newValue)
    {
        Path = path;
        NewValue = newValue;
    }

    public string Path { get; }

    /// <summary>
    /// From UpdateSettingAsync this is the value as the caller passed it, before conversion to the
    /// property's type. For example, "5" stays a string even when the setting is an int.
    /// </summary>
    public object? NewValue { get; }
}
