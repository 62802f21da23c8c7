/*
 * Immutable snapshot of one progress report. The constructor raises negative file counters to zero
 * and clamps both percentages into 0–100, so readers can use them without checking the range.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

public readonly struct FileTransferProgress
{
    public FileTransferProgress(
        string status,
        string fileName,
        int currentFile,
        int totalFiles,
        double currentFilePercent,
        double overallPercent)
    {
        Status = status;
        FileName = fileName;
        CurrentFile = Math.Max(0, currentFile);
        TotalFiles = Math.Max(0, totalFiles);
        CurrentFilePercent = ClampPercent(currentFilePercent);
        OverallPercent = ClampPercent(overallPercent);
    }

    public string Status { get; }

    public string FileName { get; }

    public int CurrentFile { get; }

    public int TotalFiles { get; }

    public double CurrentFilePercent { get; }

    public double OverallPercent { get; }

    /// <summary>
    /// NaN and infinities become 0 rather than a bound, so +∞ gives 0, not 100. Otherwise values
    /// are clamped: 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static double ClampPercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0;

        return Math.Min(100, Math.Max(0, value));
    }
}
