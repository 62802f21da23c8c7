/*
 * Builds converter executable paths under the application's Converters folder and checks whether
 * such a path exists. Both methods branch on the running OS, and anything other than Windows or
 * macOS is handled as Linux.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;
/// <summary>
/// Resolves converter executable paths under the platform-specific folder.
/// </summary>
public sealed class ConverterLocator : IConverterLocator
{
    public string ServiceName => nameof(ConverterLocator);
    public string GetExecutablePath(string converterName)
    {
        string baseDirectory = AppContext.BaseDirectory;
        string platformFolder = GetPlatformFolder();
        string executable = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
          ? converterName + ".exe"
          : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
              ? Path.Combine(converterName + ".app", "Contents", "MacOS", converterName)
              : converterName;
        // For converter "Foo", Windows gives base/Converters/Windows/Foo/Foo.exe, macOS gives
        // base/Converters/MacOS/Foo/Foo.app/Contents/MacOS/Foo, and other systems give
        // base/Converters/Linux/Foo/Foo.
        return Path.Combine(baseDirectory, "Converters", platformFolder, converterName, executable);
    }
    public bool ConverterExists(string converterPath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return File.Exists(converterPath);
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS, check if it's an .app bundle directory or executable file
            if (converterPath.EndsWith(".app"))
            {
                // The suffix test is case-sensitive, so a path ending in ".APP" falls through to
                // the file check.
                return Directory.Exists(converterPath);
            }
            return File.Exists(converterPath);
        }
        return File.Exists(converterPath);
    }
    private static string GetPlatformFolder()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "MacOS";
        return "Linux";
    }
}
