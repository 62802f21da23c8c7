using System.Collections.Generic;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Result of downloading TEM2Go data files.
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Success is set on its own. The class does not derive it from SuccessfulFiles and TotalFiles.
    /// </summary>
    public bool Success { get; set; }
    public int TotalFiles { get; set; }
    public int SuccessfulFiles { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can Add to it without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Result of uploading TEM2Go data files.
/// </summary>
public class UploadResult
{
    public bool Success { get; set; }
    public int TotalFiles { get; set; }
    public int SuccessfulFiles { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Result of converting TEM2Go files to legacy Tx/Rx format.
/// </summary>
public class ConversionResult
{
    public bool Success { get; set; }
    public int TotalFiles { get; set; }
    public int SuccessfulConversions { get; set; }
    public List<string> Errors { get; set; } = new();
}
