using System.Reflection;

namespace ConvertersCS;

/// <summary>
/// Product name and version for display and for embedding in generated files
/// (e.g. ".usf" notes), sourced from the entry assembly version.
/// Fallback: the version of this assembly.
/// </summary>
public static class AppVersion
{
    /// <summary>Program name.</summary>
    public const string ProductName = "TEM Data Manager";

    /// <summary>Version string of the entry assembly.</summary>
    public static string Current { get; }

    /// <summary>Identification text for embedded file documentation (e.g. USF notes).</summary>
    public static string Banner => $"Created by {ProductName} version {Current}";

    static AppVersion()
    {
        // GetEntryAssembly can return null when there is no managed entry point, and Version can
        // be null, so both are null-checked before falling back.
        string? version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        if (version == null)
        {
            // Falls back to this assembly's version, then to a fixed "1.0.0", so Current is never
            // null.
            version = typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "1.0.0";
        }

        Current = version;
    }
}
