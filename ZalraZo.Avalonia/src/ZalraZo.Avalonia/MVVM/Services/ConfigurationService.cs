using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZalraZo.Avalonia.Configuration;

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

/// <summary>
/// Keeps the application settings (<see cref="AppConfiguration"/>) in a JSON file in the per-user
/// configuration folder named by <see cref="PlatformConfigurationHelper.GetConfigurationDirectory"/>.
/// Settings are addressed by dotted paths such as "Connection.Username"; paths the configuration
/// classes do not know are kept in the file as they are. The password is written encrypted through
/// <see cref="ISecurityService"/> while Security.EncryptPasswords is on.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private const string SettingsFileName = "settings.json";

    /// <summary>
    /// Names of the old Properties.Settings entries (App.config) and the paths they map to,
    /// as in <see cref="SettingsWrapper"/>.
    /// </summary>
    private static readonly Dictionary<string, string> LegacySettingPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["InstrumentIPAddress"] = "Connection.InstrumentIPAddress",
        ["InstrumentIPAddress_default"] = "Connection.DefaultIPAddress",
        ["Alternate_IP"] = "Connection.UserProvidedIPAddress",
        ["enable_alternate_IP"] = "Connection.EnableAlternateIP",
        ["Username"] = "Connection.Username",
        ["Password"] = "Connection.Password",
        ["LastLocalDir"] = "Directories.LastLocalDirectory",
        ["RemoteDir"] = "Directories.RemoteDirectory",
        ["progressType"] = "Features.ProgressType",
        ["enableusf2stb"] = "Features.EnableUSF2RALNEVAN",
        ["IncludeRawStackInUSF"] = "Features.IncludeRawStackInUSF",
        ["AskforLocationPermission"] = "Features.AskForLocationPermission",
        ["isLinux"] = "Platform.IsLinux"
    };

    /// <summary>
    /// Populate fills the instances AppConfiguration creates, so keys absent from the file keep
    /// their defaults. For example, a file with only "Connection": { "Username": "x" } still yields
    /// ConnectionTimeoutSeconds 30. Names match regardless of case. ConvertValue uses the same
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    private readonly ISecurityService _securityService;
    /// <summary>
    /// SemaphoreSlim is not re-entrant, so no method may call Load or Save while holding this lock.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private bool _isLoaded;
    /// <summary>
    /// Recorded at load and set after each save. MigrateFromLegacyConfigAsync relies on it to
    /// import legacy values only when no settings file has ever existed.
    /// </summary>
    private bool _settingsFileExisted;

    public ConfigurationService(ISecurityService securityService)
    {
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        Configuration = new AppConfiguration();
    }

    public string ServiceName => "Configuration Service";

    public AppConfiguration Configuration { get; private set; }

    public event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    private static string SettingsFilePath =>
        Path.Combine(PlatformConfigurationHelper.GetConfigurationDirectory(), SettingsFileName);

    public async Task LoadConfigurationAsync()
    {
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var path = SettingsFilePath;
            var document = new JsonObject();
            _settingsFileExisted = File.Exists(path);
            if (_settingsFileExisted)
            {
                try
                {
                    // A root that is not a JSON object, such as an array or null, yields an empty
                    // document and so all defaults. Read errors other than JsonException
                    // propagate.
                    document = JsonNode.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false)) as JsonObject ?? new JsonObject();
                }
                catch (JsonException)
                {
                    // A damaged file is replaced by the defaults at the next save.
                    document = new JsonObject();
                }
            }

            var configuration = new AppConfiguration();
            var loaded = document.Deserialize<AppConfiguration>(JsonOptions);
            if (loaded != null)
            {
                configuration = loaded;
            }

            // Decrypt only when the file really held a password. Otherwise the default "admin"
            // from the initializer would be passed to DecryptAsync.
            if (configuration.Security.EncryptPasswords && document["Connection"]?["Password"] != null)
            {
                configuration.Connection.Password = await _securityService
                    .DecryptAsync(configuration.Connection.Password ?? string.Empty)
                    .ConfigureAwait(false);
            }

            Configuration = configuration;
            _isLoaded = true;
        }
        finally
        {
            _fileLock.Release();
        }

        // Raised after the lock is released, so a handler that updates or saves a setting does not
        // wait on this same lock.
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(string.Empty, Configuration));
    }

    public async Task<AppConfiguration> GetConfigurationAsync()
    {
        // Loads once; later calls return the instance in memory without rereading the file.
        if (!_isLoaded)
        {
            await LoadConfigurationAsync().ConfigureAwait(false);
        }

        return Configuration;
    }

    public async Task SaveConfigurationAsync()
    {
        if (!_isLoaded)
        {
            // Never overwrite the file with defaults that were never loaded from it.
            await LoadConfigurationAsync().ConfigureAwait(false);
        }

        // Load is called above, before this lock is taken, because taking it twice would wait
        // forever.
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Encryption below touches only this node, so Configuration keeps the plain-text
            // password. With EncryptPasswords off, the password is written as it is held.
            var document = JsonSerializer.SerializeToNode(Configuration, JsonOptions)!.AsObject();

            if (Configuration.Security.EncryptPasswords && document["Connection"] is JsonObject connection)
            {
                connection["Password"] = await _securityService
                    .EncryptAsync(Configuration.Connection.Password ?? string.Empty)
                    .ConfigureAwait(false);
            }

            var directory = PlatformConfigurationHelper.GetConfigurationDirectory();
            if (!PlatformConfigurationHelper.EnsureDirectoryExists(directory))
            {
                throw new IOException($"The settings folder {directory} could not be created.");
            }

            var path = SettingsFilePath;
            // Writing to a side file and then moving it over settings.json means an interrupted
            // write leaves the previous file intact. A leftover .tmp file is overwritten by the
            // next save.
            var temporaryPath = path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, document.ToJsonString(JsonOptions)).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
            _settingsFileExisted = true;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task ResetToDefaultsAsync()
    {
        // _isLoaded must be set before saving; otherwise SaveConfigurationAsync would load the old
        // file back over these defaults.
        Configuration = new AppConfiguration();
        _isLoaded = true;
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(string.Empty, Configuration));
        await SaveConfigurationAsync().ConfigureAwait(false);
    }

    public async Task UpdateSettingAsync<T>(string path, T value)
    {
        // An empty path throws here, whereas GetSetting returns the default for it.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A setting path is required.", nameof(path));
        }

        // Load first so the change lands on the file's values rather than on defaults that a later
        // load would replace.
        if (!_isLoaded)
        {
            await LoadConfigurationAsync().ConfigureAwait(false);
        }

        // Unknown paths throw, and so do values ConvertValue cannot convert (for example "abc" for
        // an int). Nothing is then raised or saved.
        if (!TrySetValue(Configuration, path, value))
        {
            throw new ArgumentException($"'{path}' names no setting.", nameof(path));
        }

        // Raised before saving, so listeners see the change even if the save then throws.
        ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(path, value));
        await SaveConfigurationAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Does not load the file; before a load this reads the defaults. Example:
    /// GetSetting&lt;string&gt;("connection.connectiontimeoutseconds") gives "30", since names
    /// match regardless of case.
    /// </summary>
    public T GetSetting<T>(string path, T defaultValue = default!)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return defaultValue;
        }

        try
        {
            return TryGetValue(Configuration, path, out var value) && value is not null
                ? (T)ConvertValue(value, typeof(T))!
                : defaultValue;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or JsonException or OverflowException or ArgumentException)
        {
            return defaultValue;
        }
    }

    public bool ValidateConfiguration(out string[] errors)
    {
        var problems = new List<string>();

        // Validator checks attributes only on each section object itself; objects nested inside a
        // section are not visited.
        foreach (var section in typeof(AppConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var value = section.GetValue(Configuration);
            if (value is null)
            {
                problems.Add($"{section.Name} is missing.");
                continue;
            }

            var results = new List<ValidationResult>();
            if (!Validator.TryValidateObject(value, new ValidationContext(value), results, validateAllProperties: true))
            {
                problems.AddRange(results.Select(r => $"{section.Name}.{string.Join(",", r.MemberNames)}: {r.ErrorMessage}"));
            }
        }

        var connection = Configuration.Connection;
        if (connection != null)
        {
            // Uri.CheckHostName accepts IPv4, IPv6 and DNS names. An empty or blank address gives
            // Unknown and is reported.
            var host = connection.InstrumentIPAddress?.Trim() ?? string.Empty;
            if (!string.Equals(host, "Automatic", StringComparison.OrdinalIgnoreCase) &&
                Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                problems.Add($"Connection.InstrumentIPAddress '{host}' is neither \"Automatic\" nor an IP address or host name.");
            }

            if (string.IsNullOrWhiteSpace(connection.Username))
            {
                problems.Add("Connection.Username is empty.");
            }

            if (connection.ConnectionTimeoutSeconds <= 0)
            {
                problems.Add("Connection.ConnectionTimeoutSeconds must be greater than zero.");
            }

            if (connection.RetryAttempts < 0)
            {
                problems.Add("Connection.RetryAttempts cannot be negative.");
            }
        }

        // On success errors is an empty array, never null.
        errors = problems.ToArray();
        return errors.Length == 0;
    }

    public async Task MigrateFromLegacyConfigAsync(string legacyConfigPath)
    {
        // Load first so _settingsFileExisted reflects the file on disk.
        if (!_isLoaded)
        {
            await LoadConfigurationAsync().ConfigureAwait(false);
        }

        // Only a first start (no settings file yet) takes the old values; later starts keep the user's settings.
        if (_settingsFileExisted || string.IsNullOrWhiteSpace(legacyConfigPath) || !File.Exists(legacyConfigPath))
        {
            return;
        }

        // Malformed XML throws here, before any setting is changed.
        var legacy = XDocument.Load(legacyConfigPath);
        // Reads both <setting name><value> and <add key value> layouts, with the setting entries
        // first. For a duplicated name the last entry applied wins, so an <add> entry overrides a
        // <setting> entry.
        var entries = legacy.Descendants()
            .Where(e => e.Name.LocalName == "setting")
            .Select(e => ((string?)e.Attribute("name"), e.Elements().FirstOrDefault(v => v.Name.LocalName == "value")?.Value))
            .Concat(legacy.Descendants()
                .Where(e => e.Name.LocalName == "add")
                .Select(e => ((string?)e.Attribute("key"), (string?)e.Attribute("value"))));

        var migrated = new List<string>();
        foreach (var (name, value) in entries)
        {
            // Names match case-insensitively through LegacySettingPaths. Values are parsed with
            // the invariant culture, e.g. "True" becomes true and "30" becomes 30. A text that
            // cannot be parsed throws and ends the migration unsaved.
            if (name != null && value != null &&
                LegacySettingPaths.TryGetValue(name, out var path) &&
                TrySetValue(Configuration, path, value.Trim()))
            {
                migrated.Add(path);
            }
        }

        // With no match nothing is saved, so the settings file stays absent and the next start
        // tries the migration again.
        if (migrated.Count > 0)
        {
            foreach (var path in migrated)
            {
                // Reports the stored value after conversion, not the raw text.
                ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(path, GetSetting<object?>(path, null)));
            }

            await SaveConfigurationAsync().ConfigureAwait(false);
        }
    }

    public bool IsBRAROVIOThemeEnabled() => Configuration.UI?.EnableCustomThemeForBRAROVIO == true;

    /// <summary>
    /// When the theme is enabled, IsBRAROVIOThemeEnabled has already proved that UI is not null.
    /// </summary>
    public string GetThemeColor() =>
        IsBRAROVIOThemeEnabled() ? Configuration.UI.BRAROVIOColorHex : Configuration.UI?.TEMcColorHex ?? new UISettings().TEMcColorHex;

    public string GetApplicationTitle() =>
        IsBRAROVIOThemeEnabled() ? Configuration.UI.BRAROVIOAppTitle : Configuration.UI?.DefaultAppTitle ?? new UISettings().DefaultAppTitle;

    public string GetProgressType() => Configuration.Features?.ProgressType ?? new FeatureSettings().ProgressType;

    public string GetPlatformAppDataDirectory() => PlatformConfigurationHelper.GetAppDataDirectory();

    public string GetPlatformLogDirectory() => PlatformConfigurationHelper.GetLogDirectory();

    public bool IsPlatformFeatureSupported(string featureName) =>
        !string.IsNullOrWhiteSpace(featureName) && PlatformConfigurationHelper.IsPlatformFeatureSupported(featureName);

    public string GetCurrentPlatform() => PlatformConfigurationHelper.CurrentPlatform;

    /// <summary>Reads the member at a dotted path; false when a segment names no property or key.</summary>
    private static bool TryGetValue(object root, string path, out object? value)
    {
        value = root;
        // A null section partway along the path gives false; a null final member gives true with a
        // null value.
        foreach (var segment in path.Split('.'))
        {
            if (value is null || !TryGetChild(value, segment, out value))
            {
                value = null;
                return false;
            }
        }

        return true;
    }

    /// <summary>Writes the member at a dotted path, converting the value to the member's type.</summary>
    private static bool TrySetValue(object root, string path, object? value)
    {
        // Missing intermediate objects are created when the property is writable and its type has
        // a parameterless constructor. For example, "Conversion.UseNativeConverters.<format name>"
        // creates the Dictionary<string, bool> before adding the key.
        var segments = path.Split('.');
        var owner = root;
        foreach (var segment in segments.Take(segments.Length - 1))
        {
            if (!TryGetChild(owner, segment, out var child))
            {
                return false;
            }

            if (child is null)
            {
                var property = FindProperty(owner.GetType(), segment);
                if (property is null || !property.CanWrite || property.PropertyType.GetConstructor(Type.EmptyTypes) is null)
                {
                    return false;
                }

                child = Activator.CreateInstance(property.PropertyType)!;
                property.SetValue(owner, child);
            }

            owner = child;
        }

        var name = segments[^1];
        // A dictionary key is the segment text, stored and looked up case-sensitively by the
        // dictionary's own comparer, unlike property names. The value type is the second generic
        // argument (bool for UseNativeConverters), or object for a non-generic dictionary.
        if (owner is IDictionary dictionary)
        {
            var valueType = owner.GetType().GetGenericArguments().ElementAtOrDefault(1) ?? typeof(object);
            dictionary[name] = ConvertValue(value, valueType);
            return true;
        }

        var target = FindProperty(owner.GetType(), name);
        if (target is null || !target.CanWrite)
        {
            return false;
        }

        target.SetValue(owner, ConvertValue(value, target.PropertyType));
        return true;
    }

    private static bool TryGetChild(object owner, string name, out object? child)
    {
        if (owner is IDictionary dictionary)
        {
            // Returns true with a null child when the key or property exists but holds null. This
            // lets TrySetValue create the object instead of rejecting the path.
            var found = dictionary.Contains(name);
            child = found ? dictionary[name] : null;
            return found;
        }

        var property = FindProperty(owner.GetType(), name);
        child = property?.GetValue(owner);
        return property != null;
    }

    private static PropertyInfo? FindProperty(Type type, string name) =>
        type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    private static object? ConvertValue(object? value, Type targetType)
    {
        if (value is null)
        {
            return null;
        }

        // Nullable<T> targets convert to T, e.g. "5" into int? gives 5.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // A value already of the target type is returned as is.
        if (type.IsInstanceOfType(value))
        {
            return value;
        }

        if (type.IsEnum && value is string name)
        {
            return Enum.Parse(type, name, ignoreCase: true);
        }

        // Enums are excluded because Convert.ChangeType cannot produce them. The invariant culture
        // makes "1.5" read as 1.5 under any user locale.
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
        {
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Everything else is converted by a JSON round-trip, for example a list of objects into
        // List<string>.
        return JsonSerializer.SerializeToNode(value, JsonOptions).Deserialize(type, JsonOptions);
    }
}
