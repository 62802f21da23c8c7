using System.ComponentModel.DataAnnotations;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// Platform-specific settings for cross-platform deployment
/// </summary>
public class PlatformSettings
{
    /// <summary>
    /// Whether running on Linux platform
    /// </summary>
    public bool IsLinux { get; set; } = false;
    
    /// <summary>
    /// Platform-specific configuration flags
    /// </summary>
    public bool CrossPlatformMode { get; set; } = true;
    
    /// <summary>
    /// Default shell for cross-platform operations
    /// </summary>
    public string DefaultShell { get; set; } = "/bin/bash";
}
