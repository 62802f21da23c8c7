using System.ComponentModel.DataAnnotations;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// UI-specific settings for the Avalonia application
/// </summary>
public class UISettings
{
    /// <summary>
    /// Selected theme name
    /// </summary>
    public string Theme { get; set; } = "Default";
    
    /// <summary>
    /// Enable custom theme for BRAROVIO
    /// </summary>
    public bool EnableCustomThemeForBRAROVIO { get; set; } = false;
    
    /// <summary>
    /// Window width
    /// </summary>
    [Range(800, 3840)]
    public int WindowWidth { get; set; } = 1400;
    
    /// <summary>
    /// Window height
    /// </summary>
    [Range(600, 2160)]
    public int WindowHeight { get; set; } = 900;
    
    /// <summary>
    /// Progress dialog timeout in seconds
    /// </summary>
    [Range(30, 600)]
    public int ProgressDialogTimeout { get; set; } = 300;
    
    /// <summary>
    /// BRAROVIO color in hex format
    /// </summary>
    public string BRAROVIOColorHex { get; set; } = "#D65A22";
    
    /// <summary>
    /// TEMc color in hex format  
    /// </summary>
    public string TEMcColorHex { get; set; } = "#4696AF";
    
    /// <summary>
    /// BRAROVIO application title
    /// </summary>
    public string BRAROVIOAppTitle { get; set; } = "GroundTEM Connect";
    
    /// <summary>
    /// Default application title
    /// </summary>
    public string DefaultAppTitle { get; set; } = "TEM Data Manager";
}
