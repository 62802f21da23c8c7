using System.ComponentModel.DataAnnotations;

namespace ZalraZo.Avalonia.Configuration;

/// <summary>
/// Logging configuration settings
/// </summary>
public class LoggingSettings
{
    /// <summary>
    /// Log level configuration
    /// </summary>
    public LogLevelSettings LogLevel { get; set; } = new();
    
    /// <summary>
    /// Enable file logging
    /// </summary>
    public bool EnableFileLogging { get; set; } = true;
    
    /// <summary>
    /// Log file path
    /// </summary>
    public string LogFilePath { get; set; } = "logs/tem-data-manager.log";
    
    /// <summary>
    /// Maximum log file size in MB
    /// </summary>
    [Range(1, 100)]
    public int MaxLogFileSizeMB { get; set; } = 10;
    
    /// <summary>
    /// Number of log files to retain
    /// </summary>
    [Range(1, 50)]
    public int RetainedLogFiles { get; set; } = 5;
}

/// <summary>
/// Log level configuration for different categories
/// </summary>
public class LogLevelSettings
{
    /// <summary>
    /// Default log level
    /// </summary>
    public string Default { get; set; } = "Information";
    
    /// <summary>
    /// Log level for TEM Data Manager specifically
    /// </summary>
    public string ZalraZo { get; set; } = "Debug";
}
