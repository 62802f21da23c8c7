/*
 * Uploads a queue of local files and folders over SFTP, recording an outcome for each item and
 * reporting progress across the whole batch. UploadAsync resets the per-batch fields and pre-scans
 * the queue for total bytes and file count. It then dequeues each entry into UploadDirectoryAsync,
 * which creates remote folders and recurses, or into UploadFileAsync. Each file passes the
 * Maps-folder check and is staged through StagedWrite, with UploadStreamAsync moving the bytes,
 * and BuildResult turns the accumulated counters and failures into an UploadResult. All batch
 * state lives in instance fields, so concurrent calls on one instance would share and reset it.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Upload service that handles its own validation and confirmation dialogs
/// </summary>
public class UploadService : IUploadService, IService
{
    /// <summary>
    /// The SftpClient is read from this service on every use rather than cached, so each call sees
    /// whatever client the connection service currently holds.
    /// </summary>
    private readonly IConnectionService _connectionService;
    private readonly IMessageService _messageService;
    
    // Upload state
    private IProgress<FileTransferProgress>? _progress;
    /// <summary>
    /// Sum of local sizes found by the pre-scan; entries that are missing or unreadable at scan
    /// time add nothing.
    /// </summary>
    private long _totalBytes;
    private long _bytesUploaded;
    private Stopwatch _stopwatch;
    /// <summary>
    /// Linked to the caller's token so one token flows to every directory and file call, and
    /// cancellation is read from it after each step.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Starts at 1 and is forced to at least 1 per batch, so overall-percent math never divides by
    /// zero; _filesTransferred is the 1-based index of the file in flight.
    /// </summary>
    private int _totalFiles = 1;
    private int _filesTransferred;

    // Outcome counters reset at the start of each batch and converted into an UploadResult.
    private int _filesUploaded;
    private int _filesSkipped;
    /// <summary>
    /// Collects missing, skipped, cancelled and failed items; cleared at the start of each batch
    /// and copied into the result.
    /// </summary>
    private readonly List<TransferItemFailure> _itemFailures = new();

    // Cap on failures listed inline in the result/dialogs; the rest is summarized with a count.
    private const int MaxListedItemFailures = 5;

    public string ServiceName => "Upload Service";

    public UploadService(IConnectionService connectionService, IMessageService messageService)
    {
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
        _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
        _stopwatch = new Stopwatch();
    }

    /// <summary>
    /// Consumes the queue of (local path, remote path, is-directory) entries; on cancellation the
    /// loop breaks and the entries not yet dequeued stay in the queue.
    /// </summary>
    public async Task<UploadResult> UploadAsync(Queue<Tuple<string, string, bool>> uploadQueue, IProgress<FileTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (uploadQueue == null)
            throw new ArgumentNullException(nameof(uploadQueue));
            
        _progress = progress;
        // Counters and failures are reset before the pre-scan so nothing from a previous batch
        // leaks into this result.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _itemFailures.Clear();
        _filesUploaded = 0;
        _filesSkipped = 0;

        // Calculate total size for progress tracking
        _totalBytes = CalculateTotalSize(uploadQueue);
        _bytesUploaded = 0;
        _stopwatch.Start();
        // Example: one file plus a folder holding three files gives 4; an empty queue or only
        // missing paths gives 0, which is raised to 1.
        _totalFiles = CalculateTotalFileCount(uploadQueue);
        if (_totalFiles <= 0)
            _totalFiles = 1;
        _filesTransferred = 0;
        
        while (uploadQueue.Count > 0)
        {
            var (localPath, remotePath, isDirectory) = uploadQueue.Dequeue();
            
            if (isDirectory)
            {
                // Failures inside a folder are recorded by the directory walk itself, so nothing
                // is counted here.
                await UploadDirectoryAsync(localPath, remotePath, _cancellationTokenSource.Token);
            }
            else
            {
                // True overall progress has to account for the batch, not just the current
                // file - otherwise multi-file uploads visibly restart at zero each time.
                _filesTransferred++;
                var fileName = Path.GetFileName(localPath);
                // Announces the file at 0% before the transfer starts; file 2 of 4 shows overall
                // (1 + 0) / 4 = 25%.
                ReportProgress("Uploading",
                    fileName,
                    _filesTransferred,
                    _totalFiles,
                    0,
                    CalculateOverallPercent(_filesTransferred, _totalFiles, 0));
                await UploadFileAsync(localPath, remotePath, _cancellationTokenSource.Token, _filesTransferred, _totalFiles, fileName);
            }
            
            // Checked after every queue entry so a cancel stops the batch between items as well as
            // inside them.
            if (_cancellationTokenSource.Token.IsCancellationRequested)
                break;
        }

        _stopwatch.Stop();
        // Read from the token rather than from item failures, so a cancel requested after the last
        // file still yields a Cancelled result.
        var cancelled = _cancellationTokenSource.Token.IsCancellationRequested;
        return BuildResult(cancelled);
    }

    /// <summary>
    /// Chooses the failure kind in priority order: cancelled, then no failures, then partial
    /// success, then all-missing, else transfer failure. Example: 1 uploaded and 2 missing gives
    /// Incomplete; 0 uploaded and every failure NotFound gives SourceMissing; 0 uploaded with a
    /// declined Maps file gives TransferFailed. Skipped files count as failures, so declining one
    /// makes Succeeded false.
    /// </summary>
    private UploadResult BuildResult(bool cancelled)
    {
        var failureKind = cancelled
            ? UploadFailureKind.Cancelled
            : _itemFailures.Count == 0
                ? UploadFailureKind.None
                : _filesUploaded > 0
                    ? UploadFailureKind.Incomplete
                    : _itemFailures.All(failure => failure.Kind == TransferItemFailureKind.NotFound)
                        ? UploadFailureKind.SourceMissing
                        : UploadFailureKind.TransferFailed;

        // FilesAttempted counts only files that reached UploadFileAsync, not missing folders;
        // ToList copies the failures so clearing the list in the next batch leaves this result
        // unchanged.
        return new UploadResult
        {
            Succeeded = !cancelled && _itemFailures.Count == 0,
            FilesAttempted = _filesTransferred,
            FilesUploaded = _filesUploaded,
            FilesSkipped = _filesSkipped,
            FailureKind = failureKind,
            FailureMessage = cancelled
                ? "Upload was cancelled."
                : BuildItemFailureSummary(_itemFailures, _filesTransferred),
            ItemFailures = _itemFailures.ToList()
        };
    }

    /// <summary>
    /// Turns the accumulated item failures into one user-facing summary, capped so a batch with
    /// hundreds of files cannot produce a wall of text or an unbounded exception message.
    /// Returns an empty string when there are no failures. Internal for testing.
    /// </summary>
    internal static string BuildItemFailureSummary(IReadOnlyList<TransferItemFailure> failures, int filesAttempted)
    {
        // No failures means an empty message, matching the successful result's default.
        if (failures.Count == 0)
            return string.Empty;

        // Example: 7 failures out of 10 attempts gives "7 of 10 items were not uploaded.", five
        // path lines, then "... and 2 more."; with 0 attempts the shorter header is used.
        var lines = new List<string>
        {
            filesAttempted > 0
                ? $"{failures.Count} of {filesAttempted} items were not uploaded."
                : $"{failures.Count} items were not uploaded."
        };

        foreach (var failure in failures.Take(MaxListedItemFailures))
            lines.Add($"{failure.Path}: {failure.Reason}");

        if (failures.Count > MaxListedItemFailures)
            lines.Add($"... and {failures.Count - MaxListedItemFailures} more.");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Per-entry try/catch keeps one unreadable entry from zeroing the whole estimate; enumerating
    /// the Queue does not dequeue anything.
    /// </summary>
    private long CalculateTotalSize(Queue<Tuple<string, string, bool>> uploadQueue)
    {
        long totalSize = 0;
        foreach (var (localPath, remotePath, isDirectory) in uploadQueue)
        {
            try
            {
                // Skip entries without a local path.
                if (string.IsNullOrEmpty(localPath))
                    continue;

                if (isDirectory)
                {
                    if (Directory.Exists(localPath))
                        totalSize += CalculateDirectorySize(localPath);
                }
                else
                {
                    if (File.Exists(localPath))
                        totalSize += new FileInfo(localPath).Length;
                }
            }
            catch (Exception)
            {
                // Ignore errors in size calculation - will be handled during actual upload
            }
        }
        return totalSize;
    }

    /// <summary>
    /// If listing the tree throws, nothing is summed and 0 is returned; a single unreadable file
    /// only drops its own length.
    /// </summary>
    private long CalculateDirectorySize(string localPath)
    {
        long size = 0;
        try
        {
            if (Directory.Exists(localPath))
            {
                var files = Directory.GetFiles(localPath, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    try
                    {
                        size += new FileInfo(file).Length;
                    }
                    catch (Exception)
                    {
                        // Skip files we can't access
                    }
                }
            }
        }
        catch (Exception)
        {
            // Skip directories we can't access
        }
        return size;
    }

    /// <summary>
    /// Walks one local folder depth-first, creating the remote folder if absent, recursing into
    /// subfolders before uploading this folder's files. A missing folder becomes one NotFound
    /// failure and its files never touch _filesTransferred.
    /// </summary>
    private async Task UploadDirectoryAsync(string localPath, string remotePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(localPath) || !Directory.Exists(localPath))
        {
            _itemFailures.Add(new TransferItemFailure(
                localPath ?? string.Empty,
                "The folder no longer exists on this computer.",
                TransferItemFailureKind.NotFound));
            return;
        }

        // Existing remote folders are reused, so rerunning a batch merges into the same tree.
        if (!_connectionService.SftpClient.Exists(remotePath))
            _connectionService.SftpClient.CreateDirectory(remotePath);

        var directories = Directory.GetDirectories(localPath);
        var files = Directory.GetFiles(localPath);

        foreach (var directory in directories)
        {
            var dirName = Path.GetFileName(directory);
            // Path.Combine uses the OS separator, which is a backslash on Windows; the replace
            // keeps SFTP paths forward-slashed, e.g. "/data" and "sub" become "/data/sub".
            var remoteDir = Path.Combine(remotePath, dirName).Replace("\\", "/");
            await UploadDirectoryAsync(directory, remoteDir, cancellationToken);
            
            // Stops visiting sibling folders once cancelled; callers above repeat the check to
            // unwind.
            if (cancellationToken.IsCancellationRequested)
                break;
        }

        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var remoteFile = Path.Combine(remotePath, fileName).Replace("\\", "/");
            // Count every file into the batch-wide totals so overall progress stays continuous
            // across nested directories instead of restarting at 0% for each file.
            _filesTransferred++;
            // Uses the same batch-wide counters as UploadAsync so a file deep in a tree still
            // advances one continuous overall bar.
            ReportProgress(
                "Uploading",
                fileName,
                _filesTransferred,
                _totalFiles,
                0,
                CalculateOverallPercent(_filesTransferred, _totalFiles, 0));
            await UploadFileAsync(file, remoteFile, cancellationToken, _filesTransferred, _totalFiles, fileName);
            
            if (cancellationToken.IsCancellationRequested)
                break;
        }
    }

    /// <summary>
    /// Records every outcome instead of throwing: missing gives NotFound, a Maps rejection gives
    /// Skipped and bumps _filesSkipped, a cancel or error gives TransferFailed, and only a
    /// completed staged write bumps _filesUploaded.
    /// </summary>
    private async Task UploadFileAsync(string localPath, string remotePath, CancellationToken cancellationToken, int fileIndex, int totalFiles, string fileName)
    {
        if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
        {
            _itemFailures.Add(new TransferItemFailure(
                localPath ?? string.Empty,
                "The file no longer exists on this computer.",
                TransferItemFailureKind.NotFound));
            return;
        }

        // May show a warning or confirmation dialog; ConfigureAwait(false) means the rest of the
        // method can continue off the calling context.
        var shouldUpload = await ValidateMapsUploadAsync(localPath, remotePath, fileName).ConfigureAwait(false);
        if (!shouldUpload)
        {
            ReportProgress("Upload Skipped",
                fileName,
                fileIndex,
                totalFiles,
                0,
                CalculateOverallPercent(fileIndex, totalFiles, 0));
            _filesSkipped++;
            _itemFailures.Add(new TransferItemFailure(
                localPath,
                "Not uploaded: unsupported map format, or the upload was declined.",
                TransferItemFailureKind.Skipped));
            return;
        }

        var fileSize = new FileInfo(localPath).Length;

        // Opened once per file and disposed when the method returns; its Position is what the
        // progress poller in UploadStreamAsync reads.
        using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024);

        var sftpClient = _connectionService.SftpClient;
        
        // OPTIMIZATION: Set buffer size for better performance
        sftpClient.BufferSize = 32 * 1024; // 32KB buffer (larger = faster uploads)
        
        try
        {
            // Stage to a temporary name, then rename into place.
            await StagedWrite.WriteRemoteAsync(
                remotePath,
                (targetPath, token) => UploadStreamAsync(sftpClient, fileStream, targetPath, fileSize, fileIndex, totalFiles, fileName, token),
                path => sftpClient.Exists(path),
                path => sftpClient.DeleteFile(path),
                (from, to) => sftpClient.RenameFile(from, to),
                ExistingTargetPolicy.Overwrite,
                cancellationToken).ConfigureAwait(false);
            
            // Counters change only after the staged write returns without throwing.
            _bytesUploaded += fileSize;
            _filesUploaded++;
            ReportProgress("Upload Complete", fileName, fileIndex, totalFiles, 100, CalculateOverallPercent(fileIndex, totalFiles, 100));
        }
        catch (OperationCanceledException)
        {
            ReportProgress("Upload Cancelled", fileName, fileIndex, totalFiles, 0, CalculateOverallPercent(fileIndex, totalFiles, 0));
            _itemFailures.Add(new TransferItemFailure(
                localPath,
                "Cancelled before the file finished uploading.",
                TransferItemFailureKind.TransferFailed));
        }
        catch (Exception ex)
        {
            ReportProgress("Error: " + ex.Message, fileName, fileIndex, totalFiles, 0, CalculateOverallPercent(fileIndex, totalFiles, 0));
            // Only the first line goes into the item failure so summaries stay short; the progress
            // status above carries the full message.
            _itemFailures.Add(new TransferItemFailure(localPath, FirstLine(ex.Message), TransferItemFailureKind.TransferFailed));
        }
    }

    /// <summary>Collapses an SSH.NET exception message to its first line for display.</summary>
    private static string FirstLine(string message)
        => string.IsNullOrEmpty(message) ? string.Empty : message.Split('\n')[0].Trim();

    /// <summary>
    /// Starts an SSH.NET asynchronous upload and runs two background loops: a poller that reports
    /// speed and percent every 200 ms from the stream position, and a waiter that checks completion
    /// every 50 ms and flags the upload cancelled when the token fires. The finally block ends the
    /// upload and waits for the poller; a cancel surfaces at the end as OperationCanceledException.
    /// </summary>
    private async Task UploadStreamAsync(
        Renci.SshNet.SftpClient sftpClient,
        FileStream fileStream,
        string targetPath,
        long fileSize,
        int fileIndex,
        int totalFiles,
        string fileName,
        CancellationToken cancellationToken)
    {
        long lastUpdateBytes = 0;
        var lastUpdateTime = DateTime.UtcNow;
        // Ring of three speed samples averaged over all three slots, so until it fills, unfilled
        // slots count as zero; a first sample of 6 MB/s shows as 2.0 MB/s.
        var speedBuffer = new double[3];
        var speedBufferIndex = 0;
        double lastReportedAverageSpeed = 0.0;

        // Use BeginUploadFile with callback for async upload
        IAsyncResult? asyncResult = null;
        Task? progressTask = null;

        try
        {
            asyncResult = sftpClient.BeginUploadFile(fileStream, targetPath, null);
            // Non-null local copy captured by both background lambdas.
            var pendingResult = asyncResult;

            // Start progress reporting task with real-time updates every 200ms
            progressTask = Task.Run(async () =>
            {
                while (!pendingResult.IsCompleted && !cancellationToken.IsCancellationRequested)
                {
                    var bytesTransferred = fileStream.Position;
                    // A zero-byte file reports 0% while in flight, avoiding division by zero.
                    var currentPercent = fileSize == 0
                        ? 0
                        : Math.Min(100.0, (bytesTransferred / (double)fileSize) * 100.0);

                    // Update speed calculation every 500ms
                    var now = DateTime.UtcNow;
                    var timeSinceLastUpdate = (now - lastUpdateTime).TotalSeconds;
                    // The loop runs about every 200 ms but samples speed only after more than 0.5
                    // s; e.g. 3 MiB in 0.6 s records 5.0 MB/s.
                    if (timeSinceLastUpdate > 0.5)
                    {
                        var bytesSinceLastUpdate = bytesTransferred - lastUpdateBytes;
                        var speedMBps = (bytesSinceLastUpdate / timeSinceLastUpdate) / (1024.0 * 1024.0);

                        lastUpdateBytes = bytesTransferred;
                        lastUpdateTime = now;

                        speedBuffer[speedBufferIndex] = speedMBps;
                        speedBufferIndex = (speedBufferIndex + 1) % speedBuffer.Length;

                        // Calculate average speed
                        double avgSpeed = 0;
                        foreach (var s in speedBuffer)
                            avgSpeed += s;
                        avgSpeed /= speedBuffer.Length;
                        lastReportedAverageSpeed = avgSpeed;
                    }

                    var overallPercent = CalculateOverallPercent(fileIndex, totalFiles, currentPercent);

                    ReportProgress(
                        $"Uploading... {lastReportedAverageSpeed:F1} MB/s",
                        fileName,
                        fileIndex,
                        totalFiles,
                        currentPercent,
                        overallPercent);

                    // With a cancelled token this delay throws OperationCanceledException, which
                    // the finally block absorbs when awaiting the task.
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                }
            }, CancellationToken.None); // Don't cancel progress task, let it complete

            // Wait for upload to complete with cancellation check
            await Task.Run(() =>
            {
                // Blocks a pool thread with short sleeps because completion is exposed only
                // through the IAsyncResult.
                while (!pendingResult.IsCompleted)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Setting this flag asks SSH.NET to stop sending further data for this
                        // upload.
                        if (pendingResult is Renci.SshNet.Sftp.SftpUploadAsyncResult uploadAsyncResult)
                            uploadAsyncResult.IsUploadCanceled = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Ensure we clean up the async operation
            if (asyncResult != null)
            {
                try
                {
                    // Completes the asynchronous call; outside cancellation any exception it
                    // throws propagates to UploadFileAsync's general catch.
                    sftpClient.EndUploadFile(asyncResult);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Ignore errors during cleanup after cancellation
                }
            }

            // Wait for progress task to complete
            if (progressTask != null)
            {
                try
                {
                    await progressTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation is requested
                }
            }
        }

        // Turns a cooperative stop into an exception so the staging helper and UploadFileAsync
        // take their cancellation paths.
        cancellationToken.ThrowIfCancellationRequested();
    }

/// <summary>
/// Paths outside a Maps segment pass with no dialog; in Maps, an unlisted extension shows a warning
/// and returns false, otherwise the user's confirmation decides.
/// </summary>
private async Task<bool> ValidateMapsUploadAsync(string? localPath, string? remotePath, string fileName)
{
    if (!IsMapsRemotePath(remotePath))
        return true;

    // The extension includes its dot and is matched case-insensitively, so "area.GeoJSON" gives
    // ".GeoJSON" and passes.
    var extension = Path.GetExtension(localPath) ?? string.Empty;
    if (!SupportedMapsExtensions.Contains(extension))
    {
        var message = "Not supported file format.\n\nSupported GIS file formats:\n.png with .pgw\n.jpg with .jgw\n\nFor shape data (point, line, polygon), use .geojson.\n\nSupported EPSG projections: 3857, 4326.";
        await _messageService.ShowWarningAsync(message, "Maps Upload").ConfigureAwait(false);
        return false;
    }

    var confirmation = $"'{fileName}' is being uploaded to the Maps folder.\n\nSupported map file formats are .png, .pgw, .jpg, .jgw, and .geojson.\nThese files are supported only with projection 3857 or 4326.\n\nDo you still want to upload this file?";
    return await _messageService.ShowConfirmationAsync(confirmation, "Maps Upload Warning").ConfigureAwait(false);
}

/// <summary>
/// OrdinalIgnoreCase lets ".PNG" and ".png" match alike.
/// </summary>
private static readonly HashSet<string> SupportedMapsExtensions = new(StringComparer.OrdinalIgnoreCase)
{
    ".png", ".pgw",
    ".jpg", ".jgw", ".jwg",
    ".geojson"
};
    
    /// <summary>
    /// Decide whether an SFTP path is the dedicated Maps folder. Only the exact "Maps" segment
    /// counts; substrings like "RCL_Missions" or "MapsBackup" must not be treated as Maps.
    /// Internal so tests can pin the folder-matching contract.
    /// </summary>
    internal static bool IsMapsRemotePath(string? remotePath)
    {
        if (string.IsNullOrWhiteSpace(remotePath))
            return false;

        // Example: "/srv/Maps/a.png" and "\\srv\\maps\\a.png" both match; "/srv/MapsBackup/a.png"
        // has no exact "Maps" segment and does not.
        var segments = remotePath.Replace("\\", "/")
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => string.Equals(segment, "Maps", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Supplies the batch denominator; folders contribute every file in their whole tree, and
    /// missing or unreadable entries contribute nothing.
    /// </summary>
    private int CalculateTotalFileCount(IEnumerable<Tuple<string, string, bool>> pendingItems)
    {
        int totalFiles = 0;
        foreach (var (localPath, _, isDirectory) in pendingItems)
        {
            try
            {
                if (string.IsNullOrEmpty(localPath))
                    continue;

                if (isDirectory)
                {
                    if (Directory.Exists(localPath))
                        totalFiles += Directory.GetFiles(localPath, "*", SearchOption.AllDirectories).Length;
                }
                else if (File.Exists(localPath))
                {
                    totalFiles++;
                }
            }
            catch (Exception)
            {
                // Ignore file access issues; they will be reported during actual upload
            }
        }

        return totalFiles;
    }

    private void ReportProgress(string status, string fileName, int currentFile, int totalFiles, double currentFilePercent, double overallPercent)
    {
        // With no progress sink supplied, reports are silently dropped.
        _progress?.Report(new FileTransferProgress(status, fileName, currentFile, totalFiles, currentFilePercent, overallPercent));
    }

    /// <summary>
    /// Converts per-file completion into an overall bar value.
    /// Example: file 3/4 at 50% is overall (2 + 0.5) / 4 = 62.5%.
    /// </summary>
    private static double CalculateOverallPercent(int currentFile, int totalFiles, double currentFilePercent)
    {
        // Without a usable total, the bar simply follows the current file.
        if (totalFiles <= 0)
            return FileTransferProgressClamp(currentFilePercent);

        // currentFile is 1-based, so files before it count as done; Max keeps index 0 from going
        // negative.
        var completedFiles = Math.Max(0, currentFile - 1);
        var fileFraction = FileTransferProgressClamp(currentFilePercent) / 100.0;
        var overall = ((completedFiles + fileFraction) / totalFiles) * 100.0;
        return FileTransferProgressClamp(overall);
    }

    private static double FileTransferProgressClamp(double value)
    {
        // NaN or infinity from the speed or percent math becomes 0 instead of reaching the UI;
        // everything else is held within 0 to 100.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0;
        return Math.Max(0, Math.Min(100.0, value));
    }
}
