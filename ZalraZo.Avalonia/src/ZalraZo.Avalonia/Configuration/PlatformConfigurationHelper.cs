using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// Helper class for platform-specific configuration operations
/// </summary>
public static class PlatformConfigurationHelper
{
    /// <summary>
    /// Gets the current platform name
    /// </summary>
    public static string CurrentPlatform =>
        OperatingSystem.IsWindows() ? "Windows" :
        OperatingSystem.IsMacOS() ? "macOS" :
        OperatingSystem.IsLinux() ? "Linux" :
        "Unknown";
    
    /// <summary>
    /// Gets the current architecture
    /// </summary>
    public static string CurrentArchitecture => RuntimeInformation.ProcessArchitecture.ToString();
    
    /// <summary>
    /// Determines if running on a Unix-like operating system
    /// </summary>
    public static bool IsUnixLike => OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
    
    /// <summary>
    /// Determines if running on Windows
    /// </summary>
    public static bool IsWindows => OperatingSystem.IsWindows();
    
    /// <summary>
    /// Determines if running on macOS
    /// </summary>
    public static bool IsMacOS => OperatingSystem.IsMacOS();
    
    /// <summary>
    /// Determines if running on Linux
    /// </summary>
    public static bool IsLinux => OperatingSystem.IsLinux();
    
    /// <summary>
    /// Gets the appropriate user data directory for the current platform
    /// </summary>
    public static string GetAppDataDirectory(string appName = "ZalraZo")
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        }

        if (OperatingSystem.IsMacOS())
        {
            // The macOS path is the same as GetLocalAppDataDirectory's, so on macOS both methods
            // return one directory.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", appName);
        }

        if (OperatingSystem.IsLinux())
        {
            var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME is treated as unset. With HOME=/home/u and the variable
            // unset, the result is /home/u/.config/ZalraZo.
            if (string.IsNullOrEmpty(xdgConfigHome))
            {
                xdgConfigHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }
            return Path.Combine(xdgConfigHome, appName);
        }

        // Fallback
        return Path.Combine(Environment.CurrentDirectory, appName);
    }
    
    /// <summary>
    /// Gets the appropriate local app data directory for the current platform
    /// </summary>
    /// <param name="appName">The application name for directory structure</param>
    /// <returns>Platform-specific local app data directory path</returns>
    public static string GetConfigurationDirectory(string appName = "ZalraZo")
    {
        // This is the local data directory, not GetAppDataDirectory. On Linux it therefore sits
        // under XDG_DATA_HOME rather than XDG_CONFIG_HOME.
        return GetLocalAppDataDirectory(appName);
    }
    
    /// <summary>
    /// Gets the appropriate local app data directory for the current platform
    /// </summary>
    /// <param name="appName">The application name for directory structure</param>
    /// <returns>Platform-specific local app data directory path</returns>
    public static string GetLocalAppDataDirectory(string appName = "ZalraZo")
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        }

        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", appName);
        }

        if (OperatingSystem.IsLinux())
        {
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(xdgDataHome))
            {
                // Example: with HOME=/home/u and XDG_DATA_HOME unset, the result is
                // /home/u/.local/share/ZalraZo.
                xdgDataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            return Path.Combine(xdgDataHome, appName);
        }

        // Fallback
        return GetAppDataDirectory(appName);
    }
    
    /// <summary>
    /// Gets the appropriate log directory for the current platform
    /// </summary>
    public static string GetLogDirectory(string appName = "ZalraZo")
    {
        // Each platform has its own layout and casing. Windows uses "<local data>\ZalraZo\Logs",
        // macOS uses ~/Library/Logs/ZalraZo, outside Application Support, and Linux uses lowercase
        // "logs". Case-sensitive file systems treat these as different folders.
        return OperatingSystem.IsWindows() ? Path.Combine(GetLocalAppDataDirectory(appName), "Logs") :
               OperatingSystem.IsMacOS() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", appName) :
               OperatingSystem.IsLinux() ? Path.Combine(GetLocalAppDataDirectory(appName), "logs") :
               Path.Combine(GetAppDataDirectory(appName), "logs");
    }
    
    /// <summary>
    /// Gets the temporary directory for the current platform
    /// </summary>
    public static string GetTempDirectory(string appName = "ZalraZo")
    {
        return Path.Combine(Path.GetTempPath(), appName);
    }
    
    /// <summary>
    /// Determines if a feature is supported on the current platform
    /// </summary>
    public static bool IsPlatformFeatureSupported(string featureName)
    {
        // Matching ignores case, so "TrayIcon" and "trayicon" are the same feature. Unknown names
        // return false, and a null name throws. The "nativemenus" and "keychainaccess" results
        // duplicate ShouldUseNativeMenus and ShouldUseKeychain, so change them together.
        return featureName.ToLowerInvariant() switch
        {
            "keychainaccess" => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), // Linux varies
            "nativemenus" => OperatingSystem.IsMacOS(),
            "trayicon" => OperatingSystem.IsWindows() || OperatingSystem.IsLinux(),
            "notifications" => true, // All platforms with varying support
            "fileassociations" => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(),
            "autostart" => true, // All platforms
            "windowstate" => true, // All platforms
            "darkmode" => true, // All platforms with varying support
            "globalkeyboard" => OperatingSystem.IsWindows(),
            "shellexecution" => true, // All platforms with cross-platform handling
            _ => false
        };
    }
    
    /// <summary>
    /// Gets the appropriate default shell for the current platform
    /// </summary>
    public static string GetDefaultShell()
    {
        // The fallback "sh" is a bare name resolved through PATH, unlike the absolute paths above.
        return OperatingSystem.IsWindows() ? "cmd.exe" :
               OperatingSystem.IsMacOS() ? "/bin/zsh" :
               OperatingSystem.IsLinux() ? "/bin/bash" :
               "sh"; // Fallback
    }
    
    /// <summary>
    /// Gets the default DPI scaling for the current platform
    /// </summary>
    public static double GetDefaultDpiScale()
    {
        // This is a fixed default, not a measured display scale.
        return OperatingSystem.IsMacOS() ? 2.0 : 1.0; // macOS Retina displays
    }
    
    /// <summary>
    /// Gets the default timeout for network operations
    /// </summary>
    public static int GetDefaultTimeoutMs()
    {
        // That is 45 seconds on Linux and 30 seconds elsewhere.
        return OperatingSystem.IsLinux() ? 45000 : 30000; // Longer timeout for Linux SSH operations
    }
    
    /// <summary>
    /// Gets the default remote directory for file operations
    /// </summary>
    public static string GetDefaultRemoteDirectory()
    {
        // The non-Linux value matches the "/C:/Data" default in SettingsWrapper.RemoteDir, so keep
        // the two in step.
        return OperatingSystem.IsLinux() ? "/media/tem/temdata/" : "/C:/Data";
    }
    
    /// <summary>
    /// Determines if the application should use native menus
    /// </summary>
    public static bool ShouldUseNativeMenus()
    {
        return OperatingSystem.IsMacOS();
    }
    
    /// <summary>
    /// Determines if the platform supports keychain/credential storage
    /// </summary>
    public static bool ShouldUseKeychain()
    {
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
    }
    
    /// <summary>
    /// Ensures required directories exist for the current platform
    /// </summary>
    public static bool EnsureDirectoryExists(string path)
    {
        // Any failure is reported as false rather than thrown, including a null or invalid path
        // and a permission error. CreateDirectory also creates missing parent directories.
        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the path separator character for the current platform
    /// </summary>
    public static char PathSeparator => Path.DirectorySeparatorChar;

    /// <summary>
    /// Normalizes a path for the current platform
    /// </summary>
    public static string NormalizePath(string path)
    {
        // Null and empty input are returned unchanged. Every slash of either kind becomes the
        // platform separator, so "a\b/c" becomes "a/b/c" on Linux and "a\b\c" on Windows.
        if (string.IsNullOrEmpty(path))
            return path;

        // Use platform-specific path separator
        return path.Replace('\\', PathSeparator).Replace('/', PathSeparator);
    }
}
