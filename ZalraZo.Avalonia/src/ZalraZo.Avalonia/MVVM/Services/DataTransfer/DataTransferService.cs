/*
 * Turns raw byte counts from a single download into throttled percentage callbacks, and defines
 * the record that describes how a download ended. Report and Complete share one lock with Dispose,
 * so calls from the transfer thread and from cleanup are serialized. Report never sends exactly
 * 100; only Complete sends 100, and only once. After Complete or Dispose, every later call does
 * nothing.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Tracks the progress of a single file download transfer.
/// </summary>
internal sealed class DownloadProgressReporter : IDisposable
{
    private readonly long _fileSize;
    private readonly Action<double> _reportProgress;
    private readonly TimeSpan _reportInterval;
    /// <summary>
    /// Highest byte count seen so far; Report ignores counts that do not go past it.
    /// </summary>
    private ulong _lastBytesDownloaded;
    private bool _finished;
    private readonly object _gate = new();
    private readonly System.Diagnostics.Stopwatch _sinceLastReport = new();

    internal DownloadProgressReporter(long fileSize, Action<double> reportProgress, TimeSpan? reportInterval = null)
    {
        ArgumentNullException.ThrowIfNull(reportProgress);
        _fileSize = fileSize;
        _reportProgress = reportProgress;
        _reportInterval = reportInterval ?? TimeSpan.FromMilliseconds(100);
        if (_reportInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(reportInterval));
        }
    }

    internal void Report(ulong bytesDownloaded)
    {
        lock (_gate)
        {
            // A zero or negative size is skipped here, which keeps the division below from
            // dividing by zero.
            if (_finished || _fileSize <= 0 || bytesDownloaded <= _lastBytesDownloaded)
            {
                return;
            }

            _lastBytesDownloaded = bytesDownloaded;
            // The full-size count is stored but not reported, so the final 100 comes only from
            // Complete.
            if (bytesDownloaded >= (ulong)_fileSize)
            {
                return;
            }

            // The stopwatch is not running before the first report, so the first eligible count is
            // sent at once; after that, reports are at least one interval apart.
            if (_sinceLastReport.IsRunning && _sinceLastReport.Elapsed < _reportInterval)
            {
                return;
            }

            _sinceLastReport.Restart();
            // Example: with a 1000-byte file and 500 bytes, this gives 50. BitDecrement caps the
            // value just below 100.
            var progress = Math.Min(Math.BitDecrement(100d), bytesDownloaded * 100.0 / _fileSize);
            _reportProgress(progress);
        }
    }

    internal void Complete()
    {
        lock (_gate)
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            _reportProgress(100d);
        }
    }

    /// <summary>
    /// Marks the reporter finished without sending 100, so an abandoned download never shows as
    /// complete.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _finished = true;
        }
    }
}

public sealed record DownloadResult
{
    public bool Succeeded { get; init; }
    public bool UsedDistributedPipeline { get; init; }
    public string? StagingRoot { get; init; }
    public bool RemotePhaseCompleted { get; init; }
    public bool ConnectionLost { get; init; }
    public DownloadFailureKind FailureKind { get; init; }
    public string FailureMessage { get; init; } = string.Empty;
    public int SyncAttempts { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<TransferItemFailure> ItemFailures { get; init; } = Array.Empty<TransferItemFailure>();

    /// <summary>
    /// True when the whole download succeeded or when some per-item failures were recorded.
    /// </summary>
    public bool FilesLanded => Succeeded || ItemFailures.Count > 0;
}
