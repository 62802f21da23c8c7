using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Diagnostics;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer
{
    /// <summary>
    /// Each transfer phase writes to the shared counter and progress fields below, so a new phase
    /// resets them before it counts anything.
    /// </summary>
    public class DownloadService : IDownloadService, IService
    {
        private readonly IConnectionService _connectionService;
        private readonly IFileManagementService _fileManagementService;
        private readonly IMessageService _messageService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Set from the caller's argument at the start of each DownloadAsync call. Every progress
        /// report in the class goes through it with a null check, so a null sink turns all
        /// reporting into no-ops.
        /// </summary>
        private IProgress<FileTransferProgress>? _progress;
        /// <summary>
        /// DownloadItemsAsync restarts it at the start and stops it at the end. DownloadAsync's
        /// finally also stops it when an exception left it running.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Running count of files started in the current phase. It is incremented before each
        /// file's download begins, so during a download it is the 1-based index of that file.
        /// DownloadItemsAsync and DownloadXTemProjectsToStagingAsync reset it. It also feeds the
        /// "of N files" failure summary and the log's FilesDownloaded.
        /// </summary>
        private int _filesTransferred;
        /// <summary>
        /// Lives only for the duration of DownloadAsync: it is created linked to the caller's token
        /// and disposed and nulled in DownloadAsync's finally block.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Written by the ConnectionStatusChanged handler, which can fire on another thread, and
        /// read by the transfer code and IsInstrumentConnectionLost. Volatile keeps those reads
        /// current. Once set during a transfer it stays set until the next DownloadAsync resets it.
        /// </summary>
        private volatile bool _connectionLostDuringTransfer;
        /// <summary>
        /// Denominator for overall-percent math. Every writer clamps it to at least 1, so a phase
        /// with no files can't divide by zero.
        /// </summary>
        private int _totalFiles = 1;
        /// <summary>
        /// Replaced with a fresh instance on each DownloadAsync call. The distributed steps fill it
        /// in, and WriteTransferLog and BuildLogItem read it back.
        /// </summary>
        private TransferLogState _transferLog = new TransferLogState();
        /// <summary>
        /// Filled by RecordItemFailure, cleared at the start of each DownloadAsync call and copied
        /// into the direct-path result, so a later call can't change a returned result's list.
        /// </summary>
        private readonly List<TransferItemFailure> _itemFailures = new List<TransferItemFailure>();
        /// <summary>
        /// Directory on the receiver node whose immediate subdirectories are offered to the user as
        /// candidate projects.
        /// </summary>
        private const string DistributedProjectsRoot = "/media/tem/temdata/projects";
        /// <summary>
        /// Read through the primary (Tx) SFTP client to find the receiver's HostIp in the [Remote]
        /// section.
        /// </summary>
        private const string LinuxSapiIniPath = "/media/tem/teminstrument/Sapi/Sapi.ini";
        /// <summary>
        /// Status labels shown by the xTEM pipeline for its download, merge and final-copy phases.
        /// </summary>
        private const string XTemTransferStatus = "Transferring Tx and Rx files";
        private const string XTemMergeStatus = "Merging Tx and Rx files";
        private const string XTemFinalizeStatus = "Finalizing...";
        /// <summary>
        /// Status label for the best-effort receiver aux-file download on dTEM instruments.
        /// </summary>
        private const string RxAuxStatus = "Transferring Rx aux files";
        /// <summary>
        /// BuildItemFailureSummary lists at most this many failures and folds the rest into a "...
        /// and N more." line.
        /// </summary>
        private const int MaxListedItemFailures = 5;

        public string ServiceName => "Download Service";

        public DownloadService(
            IConnectionService connectionService,
            IFileManagementService fileManagementService,
            IMessageService messageService,
            IDialogService dialogService)
        {
            // Every dependency is required. A null argument throws here, so the methods below can
            // use the fields without null checks.
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _fileManagementService = fileManagementService ?? throw new ArgumentNullException(nameof(fileManagementService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            // Reused for every transfer rather than created per call.
            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Each queue tuple is (remote path, local path, is-directory). The queue is only
        /// enumerated, never dequeued. Cancellation and exceptions are turned into a DownloadResult
        /// instead of being thrown, so the caller branches on FailureKind rather than catching.
        /// </summary>
        public async Task<DownloadResult> DownloadAsync(
            Queue<Tuple<string, string, bool>> downloadQueue,
            IProgress<FileTransferProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Stored in a field because the nested download and merge helpers report through it
            // without taking it as a parameter.
            _progress = progress;
            // The helpers below watch this linked token, not the caller's token directly.
            // Cancelling the caller's token cancels it.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Both are reset here, so a flag or a failure from an earlier call can't leak into
            // this call's result.
            _connectionLostDuringTransfer = false;
            _itemFailures.Clear();

            // A null queue is treated as empty. Materialising the list lets the same items be used
            // for the download, the leftover-file check and the log.
            var items = downloadQueue?
                    .Select(item => new DownloadItem(item.Item1, item.Item2, item.Item3))
                    .ToList()
                ?? new List<DownloadItem>();

            // An empty request succeeds at once. It takes no snapshot, subscribes to no events and
            // writes no transfer log.
            if (items.Count == 0)
            {
                return new DownloadResult { Succeeded = true };
            }

            // The handler only ever sets the flag, on a disconnect. A reconnect during the
            // transfer does not clear it, so the result still reports that the connection was
            // lost.
            EventHandler<ConnectionStatusEventArgs> connectionLostHandler = (_, args) =>
            {
                if (!args.IsConnected)
                {
                    _connectionLostDuringTransfer = true;
                }
            };

            // Subscribed before any remote work and removed in the finally block, so a drop
            // anywhere in the transfer is seen and the handler doesn't outlive the call.
            _connectionService.ConnectionStatusChanged += connectionLostHandler;
            // Local time of the start, kept for the transfer log's Started field.
            var started = DateTimeOffset.Now;
            _transferLog = new TransferLogState();

            try
            {
                // Taken once so that the connection service's instrument type, Rx host and OS flag
                // can't change between the pipeline choice, the download and the log.
                var snapshot = CaptureInstrumentSnapshot();
                DownloadResult result;
                // The staged pipeline runs only when both flags are true. A distributed instrument
                // that is not reported as Linux takes the direct path below.
                if (snapshot.IsDistributed && snapshot.IsLinuxOs)
                {
                    result = await DownloadDistributedAsync(items, snapshot, _cancellationTokenSource.Token)
                        .ConfigureAwait(false);
                }
                else
                {
                    // With failOnError false, a file whose size lookup or download fails is
                    // recorded in _itemFailures and the loop goes on. A failure to list a remote
                    // directory or to create a local file still throws to the catch blocks below.
                    await DownloadItemsAsync(items, _cancellationTokenSource.Token, "Downloading", failOnError: false)
                        .ConfigureAwait(false);
                    // Success means nothing was recorded. For example, 2 failures after 10 files
                    // were attempted give "2 of 10 files could not be downloaded." followed by the
                    // two path/reason lines, and FailureKind RemoteCopyFailed.
                    result = new DownloadResult
                    {
                        Succeeded = _itemFailures.Count == 0,
                        RemotePhaseCompleted = true,
                        ConnectionLost = _connectionLostDuringTransfer,
                        FailureKind = _itemFailures.Count == 0
                            ? DownloadFailureKind.None
                            : DownloadFailureKind.RemoteCopyFailed,
                        FailureMessage = BuildItemFailureSummary(_itemFailures, _filesTransferred),
                        ItemFailures = _itemFailures.ToList()
                    };
                }

                // Log writing is blocking file I/O; keep it off the UI thread like the
                // rest of the pipeline.
                return await Task.Run(
                        () => WriteTransferLog(AddLeftoverTxRxRalnevanWarning(result, items), items, snapshot, started))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached by a cancellation thrown anywhere below, including the rethrows after
                // the distributed pipeline deletes its staging folder. No partial counts or
                // warnings are carried over.
                return new DownloadResult
                {
                    FailureKind = DownloadFailureKind.Cancelled,
                    FailureMessage = "Download was cancelled."
                };
            }
            catch (Exception ex)
            {
                // An exception counts as a lost connection if the event flag was set, the clients
                // no longer report connected, or the exception text contains a known disconnect
                // phrase.
                var failureKind = IsInstrumentConnectionLost(ex)
                    ? DownloadFailureKind.RemoteConnectionLost
                    : DownloadFailureKind.RemoteCopyFailed;

                // A lost connection gets a fixed reconnect message; any other failure passes the
                // exception's own message through. ItemFailures collected before the exception are
                // not copied into this result.
                return new DownloadResult
                {
                    FailureKind = failureKind,
                    FailureMessage = failureKind == DownloadFailureKind.RemoteConnectionLost
                        ? "Connection to the instrument was lost. Transfer may not have been complete. Please reconnect and try again."
                        : ex.Message,
                    ConnectionLost = _connectionLostDuringTransfer || failureKind == DownloadFailureKind.RemoteConnectionLost
                };
            }
            finally
            {
                // Runs on every exit path, so the handler lambda stops receiving events from the
                // shared connection service after this call.
                _connectionService.ConnectionStatusChanged -= connectionLostHandler;

                // The stopwatch is still running if an exception left DownloadItemsAsync before
                // its final Stop.
                if (_stopwatch.IsRunning)
                {
                    _stopwatch.Stop();
                }

                // Disposed and cleared, so a later call starts with its own linked source.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Checks that the request fits the staged pipeline, then picks the pipeline for the
        /// instrument type. Rejections come back as results with UsedDistributedPipeline set, not
        /// as exceptions.
        /// </summary>
        private async Task<DownloadResult> DownloadDistributedAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            // Staging, merging and the Rx lookup all work per project folder, so any plain file in
            // the selection rejects the whole request.
            if (downloadItems.Any(item => !item.IsDirectory))
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = "Distributed downloads require selecting a project folder."
                };
            }

            // The xTEM path asks the user to pick one receiver project per selection and pools the
            // data, so it refuses more than one folder.
            if (snapshot.ProductType == InstrumentType.xTEM && downloadItems.Count > 1)
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RemoteCopyFailed,
                    FailureMessage = "xTEM data transfer supports one project at a time. Please select a single project folder and try again."
                };
            }

            // Only xTEM takes its own pipeline. dTEM and every other distributed type share the
            // receiver-sync pipeline.
            return snapshot.ProductType switch
            {
                InstrumentType.xTEM => await ExecuteXTEMDistributedDownloadAsync(downloadItems, snapshot, cancellationToken).ConfigureAwait(false),
                InstrumentType.dTEM => await ExecuteTem2GoStyleDistributedDownloadAsync(downloadItems, snapshot, cancellationToken).ConfigureAwait(false),
                _ => await ExecuteTem2GoStyleDistributedDownloadAsync(downloadItems, snapshot, cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Receiver-sync pipeline with these steps in order: fetch missing Rx files onto the
        /// instrument (retrying on user request), download every project into staging, add dTEM
        /// receiver aux files, merge and rename, copy to the final folders, delete staging. Each
        /// later step assumes the earlier ones finished, which is why every failure returns early.
        /// </summary>
        private async Task<DownloadResult> ExecuteTem2GoStyleDistributedDownloadAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            // Counts every sync attempt, including the one that succeeds, and is reported as
            // SyncAttempts.
            var syncAttempts = 0;
            // Held back so the sync warnings are added after any aux-file warnings and before the
            // merge warnings.
            var postMergeWarnings = new List<string>();
            string? stagingRoot = null;

            // Repeats the sync until it succeeds, the connection drops, or the user declines to
            // retry. Each pass rescans the remote folders from scratch.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                syncAttempts++;
                var syncResult = await EnsureDistributedReceiverFilesAsync(downloadItems, snapshot, cancellationToken).ConfigureAwait(false);

                // Fail results carry an empty warnings list, so in practice the warnings here come
                // from the successful attempt (receiver files that were absent and skipped).
                if (syncResult.Warnings.Count > 0)
                {
                    postMergeWarnings.AddRange(syncResult.Warnings);
                }

                if (syncResult.Succeeded)
                {
                    // The receiver host and sync count only exist once sync succeeds.
                    _transferLog.RxHost = snapshot.RxSourceHost;
                    _transferLog.RxHostFallbackReason = snapshot.RxSourceHostFallbackReason;
                    _transferLog.RxFilesSynced = syncResult.SyncedFiles;
                    break;
                }

                // A lost connection is returned at once without the retry prompt, because retrying
                // can't help until the user reconnects.
                if (syncResult.FailureKind == DownloadFailureKind.RemoteConnectionLost)
                {
                    return new DownloadResult
                    {
                        UsedDistributedPipeline = true,
                        FailureKind = DownloadFailureKind.RemoteConnectionLost,
                        FailureMessage = syncResult.FailureMessage,
                        SyncAttempts = syncAttempts,
                        ConnectionLost = true
                    };
                }

                // With no message the prompt is only the question. Otherwise the failure text
                // comes first, then a blank line, then the question.
                var retryMessage = string.IsNullOrWhiteSpace(syncResult.FailureMessage)
                    ? "Synchronization was not successful. Try again?"
                    : syncResult.FailureMessage + Environment.NewLine + Environment.NewLine
                        + "Synchronization was not successful. Try again?";
                // The pipeline waits on the user here. Declining ends the download with
                // RxSyncFailed and the last failure message.
                var retrySync = await _messageService
                    .ShowConfirmationAsync(retryMessage, "Receiver Synchronization")
                    .ConfigureAwait(false);
                if (!retrySync)
                {
                    return new DownloadResult
                    {
                        UsedDistributedPipeline = true,
                        FailureKind = DownloadFailureKind.RxSyncFailed,
                        FailureMessage = syncResult.FailureMessage,
                        SyncAttempts = syncAttempts
                    };
                }
            }

            // Unique folder under the temp directory. It is created only after a successful sync,
            // so a failed sync leaves nothing on disk.
            stagingRoot = CreateStagingRoot();
            var warnings = new List<string>();

            try
            {
                // Nothing has been downloaded yet, so a failure here returns LocalCopyFailed with
                // RemotePhaseCompleted left false.
                Directory.CreateDirectory(stagingRoot);
            }
            catch (Exception ex)
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    FailureKind = DownloadFailureKind.LocalCopyFailed,
                    FailureMessage = $"Unable to create the distributed staging folder: {ex.Message}",
                    SyncAttempts = syncAttempts
                };
            }

            // Each item's staged copy goes directly under the staging root, named after the last
            // segment of its local path. For example, local "D:\Data\Proj1\" is trimmed to
            // "D:\Data\Proj1" and staged at "<stagingRoot>\Proj1". FinalLocalPath keeps the user's
            // destination for the later copy.
            var stagedItems = downloadItems
                .Select(item => new StagedDownloadItem(
                    item.RemotePath,
                    item.LocalPath,
                    Path.Combine(stagingRoot, Path.GetFileName(item.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))),
                    item.IsDirectory))
                .ToList();

            try
            {
                // The generic downloader is reused by pointing each item at its staged path
                // instead of its destination.
                var downloadItemsToStage = stagedItems
                    .Select(item => new DownloadItem(item.RemotePath, item.StagedLocalPath, item.IsDirectory))
                    .ToList();
                // failOnError is true: unlike the direct path, the first file that fails aborts
                // the whole staging download, because a partial project must not be merged.
                await DownloadItemsAsync(downloadItemsToStage, cancellationToken, "Downloading to temp", failOnError: true)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the half-filled staging folder is removed before the exception
                // goes up to DownloadAsync, which returns the Cancelled result.
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // Classified before cleanup so the check sees the connection state at the moment
                // of failure.
                var connectionLost = IsInstrumentConnectionLost(ex);
                // Remote-phase failures delete the staging data because it is incomplete. The
                // result still names StagingRoot although the folder has been removed.
                TryDeleteStagingRoot(stagingRoot);
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    FailureKind = connectionLost
                        ? DownloadFailureKind.RemoteConnectionLost
                        : DownloadFailureKind.RemoteCopyFailed,
                    FailureMessage = connectionLost
                        ? "Connection to the instrument was lost. Transfer may not have been complete. Please reconnect and try again."
                        : $"Failed while downloading distributed data to the local staging folder: {ex.Message}",
                    SyncAttempts = syncAttempts,
                    ConnectionLost = _connectionLostDuringTransfer || connectionLost
                };
            }

            // dTEM receivers also keep aux files in their project folders; they are
            // copied into the staged transmitter folders. Best-effort, warned on failure.
            if (snapshot.ProductType == InstrumentType.dTEM)
            {
                // The helper turns its own problems into warnings and never throws except on
                // cancellation, so a receiver aux-file problem doesn't stop the merge.
                var rxAuxWarnings = await DownloadReceiverAuxFilesToStagingAsync(stagedItems, snapshot, cancellationToken)
                    .ConfigureAwait(false);
                warnings.AddRange(rxAuxWarnings);
            }

            // Warning order in the result: aux-file warnings, then sync warnings, then
            // merge/rename warnings, then any staging-cleanup warning.
            warnings.AddRange(postMergeWarnings);

            try
            {
                // Called with the default PairByBaseName mode and default labels. It throws if any
                // folder's merge fails outright or merges none of its pairs.
                var mergeWarnings = await FinalizeDistributedStagingAsync(stagedItems, cancellationToken)
                    .ConfigureAwait(false);
                warnings.AddRange(mergeWarnings);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation deletes staging at this point. The other failures below keep
                // it, because the downloaded data is complete and can be recovered by hand.
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // RemotePhaseCompleted is true and the staging folder is kept;
                // BuildLocalPhaseFailureMessage appends its location to the message.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    RemotePhaseCompleted = true,
                    FailureKind = DownloadFailureKind.LocalFinalizeFailed,
                    FailureMessage = BuildLocalPhaseFailureMessage(
                        $"Failed while finalizing the distributed staging data: {ex.Message}",
                        stagingRoot),
                    SyncAttempts = syncAttempts,
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            try
            {
                // Copies the merged staging contents over the user's chosen folders, overwriting
                // files with the same name.
                await CopyStagedItemsToDestinationAsync(stagedItems, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // The data is already merged here, so the staging folder is again kept and its
                // path included in the message.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    RemotePhaseCompleted = true,
                    FailureKind = DownloadFailureKind.LocalCopyFailed,
                    FailureMessage = BuildLocalPhaseFailureMessage(
                        $"Failed while copying the finalized distributed files to the selected folder: {ex.Message}",
                        stagingRoot),
                    SyncAttempts = syncAttempts,
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            try
            {
                // Cleanup after a successful copy. A delete failure becomes a warning and doesn't
                // change Succeeded.
                if (Directory.Exists(stagingRoot))
                {
                    Directory.Delete(stagingRoot, recursive: true);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"The staging folder '{stagingRoot}' could not be deleted automatically: {ex.Message}");
            }

            // SyncAttempts and Warnings are carried so the log and the UI can report retries and
            // skipped receiver files.
            return new DownloadResult
            {
                Succeeded = true,
                UsedDistributedPipeline = true,
                StagingRoot = stagingRoot,
                RemotePhaseCompleted = true,
                ConnectionLost = _connectionLostDuringTransfer,
                SyncAttempts = syncAttempts,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Returns the core method's task unchanged.
        /// </summary>
        private Task<DownloadResult> ExecuteXTEMDistributedDownloadAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            return ExecuteXTEMDistributedDownloadCoreAsync(downloadItems, snapshot, cancellationToken);
        }

        /// <summary>
        /// xTEM pipeline: find the receiver host from Sapi.ini (or the connect-time fallback),
        /// reject a missing or self-referencing host, ping it, open a session to it, and ask the
        /// user to pair each project with a receiver project. Then download both halves into
        /// staging, merge with the pooled-Tx mode and copy to the destination. Every setup failure
        /// returns before any local folder is created.
        /// </summary>
        private async Task<DownloadResult> ExecuteXTEMDistributedDownloadCoreAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            // Both the SFTP and SSH clients are needed: SFTP to read Sapi.ini and the primary
            // project, SSH to ping and reach the receiver.
            if (!TryGetConnectedClients(out var primarySftpClient, out var sshClient))
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RemoteConnectionLost,
                    FailureMessage = "Connection to the instrument was lost. Transfer may not have been complete. Please reconnect and try again.",
                    ConnectionLost = true
                };
            }

            (string? configuredRemoteHost, string? rxHostFallbackReason) =
                await ResolveConfiguredXTemRemoteHostAsync(primarySftpClient, snapshot, cancellationToken)
                    .ConfigureAwait(false);
            // Empty means Sapi.ini was read but has no [Remote] HostIp, or it could not be read
            // and no connect-time host exists.
            if (string.IsNullOrWhiteSpace(configuredRemoteHost))
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = "xTEM instrument is misconfigured. No RX unit is tied to the Tx in Sapi.ini."
                };
            }

            // Compared case-insensitively after trimming the connected host. A receiver entry that
            // names the transmitter itself would pair the Tx with itself, so it is rejected with a
            // message naming both.
            var primaryHost = primarySftpClient.ConnectionInfo?.Host;
            if (!string.IsNullOrWhiteSpace(primaryHost)
                && string.Equals(configuredRemoteHost, primaryHost.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = $"The receiver (Rx) IP in Sapi.ini [Remote] is the same as the transmitter (Tx) IP ({primaryHost}). Fix the [Remote] HostIp on the instrument so it points at the receiver unit, then try again."
                };
            }

            // The ping runs on the instrument over SSH, so it tests the instrument's route to the
            // receiver rather than this machine's.
            bool configuredHostReachable;
            try
            {
                configuredHostReachable = await IsLinuxHostReachableAsync(sshClient, configuredRemoteHost, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A ping that can't even run is treated as a receiver problem.
                // DescribeRxHostFallback adds the fallback explanation when the host did not come
                // from Sapi.ini.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = $"Failed to verify the xTEM RX unit at {configuredRemoteHost}: {ex.Message}"
                        + SapiIniTopologyReader.DescribeRxHostFallback(configuredRemoteHost, rxHostFallbackReason)
                };
            }

            // A ping with no reply is reported as the receiver being offline, not as a lost
            // connection.
            if (!configuredHostReachable)
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = $"xTEM remote RX unit at {configuredRemoteHost} is not online. Ensure the RX unit tied to this Tx is powered on and reachable, then try again."
                        + SapiIniTopologyReader.DescribeRxHostFallback(configuredRemoteHost, rxHostFallbackReason)
                };
            }

            // Disposed when the method returns, including the early returns below, so the receiver
            // session doesn't outlive the transfer.
            using var remoteSession = await OpenRemoteDistributedSessionAsync(sshClient, configuredRemoteHost, cancellationToken)
                .ConfigureAwait(false);
            IReadOnlyList<XTemProjectMapping> projectMappings;

            try
            {
                // Shows one selection dialog per selected project (one here, after the count
                // check) and inspects both sides for Rx and Tx files.
                projectMappings = await ResolveXTemProjectMappingsAsync(downloadItems, primarySftpClient, remoteSession.SftpClient, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Dismissing the dialog throws OperationCanceledException inside the mapping step.
                // It and a token cancellation are both returned here as a Cancelled result instead
                // of going up to DownloadAsync.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.Cancelled,
                    FailureMessage = "xTEM remote project selection was cancelled."
                };
            }
            catch (Exception ex)
            {
                // Covers an empty receiver project root, ambiguous Tx/Rx roles and listing errors,
                // all reported as RxSyncFailed.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = ex.Message,
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            // Created only after the receiver and the project pairing are settled, so the failures
            // above leave no staging folder.
            var stagingRoot = CreateStagingRoot();
            var warnings = new List<string>();

            try
            {
                Directory.CreateDirectory(stagingRoot);
            }
            catch (Exception ex)
            {
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    FailureKind = DownloadFailureKind.LocalCopyFailed,
                    FailureMessage = $"Unable to create the distributed staging folder: {ex.Message}"
                };
            }

            // Same naming rule as the receiver-sync pipeline: each project is staged under the
            // staging root by the last segment of its local path.
            var stagedItems = downloadItems
                .Select(item => new StagedDownloadItem(
                    item.RemotePath,
                    item.LocalPath,
                    Path.Combine(stagingRoot, Path.GetFileName(item.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))),
                    item.IsDirectory))
                .ToList();

            // Fills the log state with the Tx and Rx hosts and, per project, which host and path
            // each half came from. The log uses it only if files land.
            RecordXTemSourceDetails(
                projectMappings,
                primaryHost,
                configuredRemoteHost,
                rxHostFallbackReason);

            // Flipped only after both halves are in staging. The finalize and copy failure results
            // report it.
            var remotePhaseCompleted = false;
            try
            {
                // Downloads the receiver project and the transmitter files into the same staged
                // folder so the pooled merge sees both.
                await DownloadXTemProjectsToStagingAsync(
                        projectMappings,
                        stagedItems,
                        primarySftpClient,
                        remoteSession.SftpClient,
                        cancellationToken)
                    .ConfigureAwait(false);
                remotePhaseCompleted = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the partial staging data and goes up to DownloadAsync.
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // Any download error in this phase is reported as RxSyncFailed, with the staging
                // folder deleted because its contents are incomplete.
                TryDeleteStagingRoot(stagingRoot);
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    FailureKind = DownloadFailureKind.RxSyncFailed,
                    FailureMessage = $"Failed while preparing xTEM staged data: {ex.Message}",
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            try
            {
                // XTemPooledTx makes the finalize step also rename receiver station files and Tx
                // folders, and its progress uses the xTEM merge and finalize labels.
                var mergeWarnings = await FinalizeDistributedStagingAsync(
                        stagedItems,
                        cancellationToken,
                        RalnevanMergeMode.XTemPooledTx,
                        XTemMergeStatus,
                        XTemFinalizeStatus)
                    .ConfigureAwait(false);
                warnings.AddRange(mergeWarnings);
            }
            catch (OperationCanceledException)
            {
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // Staging is kept because both halves were fully downloaded, and the message
                // points the user to it.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    RemotePhaseCompleted = remotePhaseCompleted,
                    FailureKind = DownloadFailureKind.LocalFinalizeFailed,
                    FailureMessage = BuildLocalPhaseFailureMessage(
                        $"Failed while finalizing the xTEM staging data: {ex.Message}",
                        stagingRoot),
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            try
            {
                // The copy uses the finalize label, so the UI shows one "Finalizing..." phase
                // across the copy and the cleanup.
                await CopyStagedItemsToDestinationAsync(
                        stagedItems,
                        cancellationToken,
                        statusLabel: XTemFinalizeStatus)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryDeleteStagingRoot(stagingRoot);
                throw;
            }
            catch (Exception ex)
            {
                // As with a finalize failure, the downloaded data stays in staging and the message
                // gives its path.
                return new DownloadResult
                {
                    UsedDistributedPipeline = true,
                    StagingRoot = stagingRoot,
                    RemotePhaseCompleted = remotePhaseCompleted,
                    FailureKind = DownloadFailureKind.LocalCopyFailed,
                    FailureMessage = BuildLocalPhaseFailureMessage(
                        $"Failed while copying the finalized xTEM files to the selected folder: {ex.Message}",
                        stagingRoot),
                    ConnectionLost = _connectionLostDuringTransfer
                };
            }

            try
            {
                // Forces a final 100% report with the staged item count before cleanup, so the UI
                // ends at a full bar.
                _progress?.Report(new FileTransferProgress(XTemFinalizeStatus, string.Empty, stagedItems.Count, stagedItems.Count, 100d, 100d));

                // A delete failure here becomes a warning and doesn't change the success result.
                if (Directory.Exists(stagingRoot))
                {
                    Directory.Delete(stagingRoot, recursive: true);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"The staging folder '{stagingRoot}' could not be deleted automatically: {ex.Message}");
            }

            // Unlike the receiver-sync pipeline, there is no sync loop here, so SyncAttempts stays
            // at its default.
            return new DownloadResult
            {
                Succeeded = true,
                UsedDistributedPipeline = true,
                StagingRoot = stagingRoot,
                RemotePhaseCompleted = remotePhaseCompleted,
                ConnectionLost = _connectionLostDuringTransfer,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Lets the user remove a project from an xTEM receiver unit. It resolves the receiver
        /// host, pings it, lists its projects ordered by similarity to deletedProjectName, asks the
        /// user to pick one and confirm, then deletes it over SSH. Each outcome is shown to the
        /// user and returned as a status, so the caller never has to catch.
        /// </summary>
        public async Task<XTemReceiverDeleteResult> DeleteXTemReceiverProjectInteractiveAsync(
            string? deletedProjectName,
            CancellationToken cancellationToken = default)
        {
            // Non-xTEM instruments return NotApplicable without any message, so the caller can
            // call this after every local delete.
            if (!InstrumentArchitectureClassifier.IsXTemInstrumentType(_connectionService.ConnectedInstrumentType))
            {
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.NotApplicable);
            }

            // Unlike the download path, not being connected is reported to the user with a warning
            // before returning.
            if (!TryGetConnectedClients(out var primarySftpClient, out var sshClient))
            {
                await _messageService.ShowWarningAsync("Not connected to the instrument, so the project could not be removed from the Receiver.", "Receiver")
                    .ConfigureAwait(false);
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.ReceiverUnavailable);
            }

            var snapshot = CaptureInstrumentSnapshot();
            // Tolerant read: an unreadable Sapi.ini falls back to the receiver IP captured at
            // connect time.
            (string? rxHost, string? rxHostFallbackReason) =
                await ResolveConfiguredXTemRemoteHostAsync(primarySftpClient, snapshot, cancellationToken)
                    .ConfigureAwait(false);
            // No host from either Sapi.ini or the connect-time capture, so there is no receiver to
            // delete from.
            if (string.IsNullOrWhiteSpace(rxHost))
            {
                await _messageService.ShowWarningAsync("No Receiver (Rx) unit is configured for this xTEM instrument (Sapi.ini). Nothing was removed from the Receiver.", "Receiver")
                    .ConfigureAwait(false);
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.ReceiverUnavailable);
            }

            // Any error while running the ping counts as unreachable and leads to the offline
            // warning below.
            bool rxHostReachable;
            try
            {
                rxHostReachable = await IsLinuxHostReachableAsync(sshClient, rxHost, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                rxHostReachable = false;
            }

            // The warning states that nothing was removed and appends the fallback explanation
            // when the host did not come from Sapi.ini.
            if (!rxHostReachable)
            {
                await _messageService.ShowWarningAsync(
                        $"The Receiver (Rx) unit at {rxHost} is not reachable. Ensure it is powered on and try again. The project was NOT removed from the Receiver."
                            + SapiIniTopologyReader.DescribeRxHostFallback(rxHost, rxHostFallbackReason),
                        "Receiver Offline")
                    .ConfigureAwait(false);
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.ReceiverUnavailable);
            }

            try
            {
                // Opened inside the try so that a failure to connect to the receiver is shown to
                // the user and returned as Failed.
                using var remoteSession = await OpenRemoteDistributedSessionAsync(sshClient, rxHost, cancellationToken)
                    .ConfigureAwait(false);
                // Lists the immediate subdirectories of the projects root. A listing error throws
                // and is caught below.
                var remoteProjects = ListRemoteProjectDirectories(remoteSession.SftpClient, DistributedProjectsRoot);
                if (remoteProjects.Count == 0)
                {
                    await _messageService.ShowInformationAsync("No projects were found on the Receiver (Rx) unit.", "Receiver")
                        .ConfigureAwait(false);
                    return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.NoRemoteProjects);
                }

                // The closest matches to the deleted project's name come first in the dialog.
                var orderedRemoteProjects = OrderRemoteProjects(deletedProjectName, remoteProjects);
                // The dialog receives the deleted project's name as a hint; a null or blank return
                // means the user backed out.
                var selectedProject = await _dialogService
                    .ShowRemoteProjectSelectionDialogAsync(deletedProjectName, orderedRemoteProjects)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(selectedProject))
                {
                    return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.Cancelled);
                }

                // The prompt names only the leaf folder, for example "ProjA" for
                // "/media/tem/temdata/projects/ProjA".
                var confirm = await _messageService.ShowConfirmationAsync(
                        $"Permanently delete the project '{GetRemoteLeafName(selectedProject)}' from the Receiver (Rx) unit?{Environment.NewLine}{Environment.NewLine}"
                        + "This cannot be undone.",
                        "Confirm Receiver Delete")
                    .ConfigureAwait(false);
                if (!confirm)
                {
                    return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.Cancelled);
                }

                // Deletes over the receiver session's own SSH client. The deleted path is returned
                // so the caller can report it.
                await DeleteRemoteDirectoryOverSessionAsync(remoteSession, selectedProject, cancellationToken).ConfigureAwait(false);
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.Deleted, selectedProject);
            }
            catch (Exception ex)
            {
                // One catch covers the session, listing, dialog and delete steps. The error is
                // shown to the user and its message returned with the Failed status.
                await _messageService.ShowErrorAsync($"Failed to remove the project from the Receiver: {ex.Message}", "Receiver")
                    .ConfigureAwait(false);
                return new XTemReceiverDeleteResult(XTemReceiverDeleteStatus.Failed, Message: ex.Message);
            }
        }

        /// <summary>
        /// Builds the remove-directory command for the path and runs it on the receiver session's
        /// SSH client on a pool thread. The output, error text and exit status go to
        /// RemoteUpdateCommands.RequireSuccess with a step label. The token only stops the task
        /// from starting; a running command isn't interrupted.
        /// </summary>
        private static async Task DeleteRemoteDirectoryOverSessionAsync(
            DistributedLinuxSession session,
            string remotePath,
            CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                using var command = session.SshClient.CreateCommand(RemoteUpdateCommands.BuildLinuxRemoveDirectoryCommand(remotePath));
                RemoteUpdateCommands.RequireSuccess(command.Execute(), command.Error, command.ExitStatus, "Remove receiver project");
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the connection service once: the instrument type name is classified into product
        /// type and distributed flag, and the Rx host, its fallback reason and the OS flag are
        /// copied alongside.
        /// </summary>
        private InstrumentSnapshot CaptureInstrumentSnapshot()
        {
            var instrumentTypeName = _connectionService.ConnectedInstrumentType;
            var classification = InstrumentArchitectureClassifier.Classify(instrumentTypeName);
            return new InstrumentSnapshot(
                classification.ProductType,
                instrumentTypeName,
                _connectionService.RxSourceHost,
                _connectionService.RxSourceHostFallbackReason,
                _connectionService.IsLinuxOs,
                classification.IsDistributed);
        }

        /// <summary>
        /// Makes every Tx file under the selected remote folders have a non-empty Rx partner on the
        /// instrument, fetching missing ones from the receiver host over SSH. It checks the
        /// receiver, collects what's missing, then copies file by file. Rx files absent on the
        /// receiver become warnings; other copy errors end the sync with a Fail result.
        /// </summary>
        private async Task<DistributedSyncResult> EnsureDistributedReceiverFilesAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            // Non-distributed or non-Linux instruments have nothing to sync and report success
            // with no warnings.
            if (!snapshot.IsDistributed || !snapshot.IsLinuxOs)
            {
                return DistributedSyncResult.Success();
            }

            // A lost connection is returned as RemoteConnectionLost so the caller skips its retry
            // prompt.
            if (!TryGetConnectedClients(out var sftpClient, out var sshClient))
            {
                return DistributedSyncResult.Fail(
                    DownloadFailureKind.RemoteConnectionLost,
                    "Connection to the instrument was lost. Transfer may not have been complete. Please reconnect and try again.");
            }

            // Without a receiver host there is nothing to ping or fetch from; the user is asked to
            // reconnect so the host is captured again.
            if (string.IsNullOrWhiteSpace(snapshot.RxSourceHost))
            {
                return DistributedSyncResult.Fail(
                    DownloadFailureKind.RxSyncFailed,
                    "The receiver host is not configured. Please reconnect the instrument and try again.");
            }

            try
            {
                // One echo request with a 2-second reply wait, run on the instrument. The host is
                // single-quoted so the shell sees it as one argument.
                var pingCommand = $"ping -c 1 -W 2 {QuoteShellArgument(snapshot.RxSourceHost)}";
                using var command = sshClient.CreateCommand(pingCommand);
                var pingResult = command.Execute();
                // Matched case-sensitively against two ping output formats. Output in any other
                // form is read as no reply.
                var hasResponse = pingResult.Contains("1 received") || pingResult.Contains("1 packets received");
                if (!hasResponse)
                {
                    return DistributedSyncResult.Fail(
                        DownloadFailureKind.RxSyncFailed,
                        $"Receiver offline. The receiver at {snapshot.RxSourceHost} is not reachable. Please ensure it is powered on and try again."
                            + SapiIniTopologyReader.DescribeRxHostFallback(snapshot.RxSourceHost, snapshot.RxSourceHostFallbackReason));
                }
            }
            catch (Exception ex)
            {
                return DistributedSyncResult.Fail(
                    DownloadFailureKind.RxSyncFailed,
                    $"Failed to verify receiver connectivity: {ex.Message}");
            }

            // Folders to scan, deduplicated without regard to case. A file item contributes its
            // parent folder, a directory item contributes itself.
            var remoteDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in downloadItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Converts backslashes and repeated slashes to single forward slashes, so the
                // directory helpers below can split on '/'.
                var normalizedPath = NormalizeRemotePath(item.RemotePath);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    continue;
                }

                // For example a file "/home/admin/p/A_Tx.ralnevan" contributes "/home/admin/p",
                // and a directory "/home/admin/p/" contributes "/home/admin/p".
                var directoryPath = item.IsDirectory
                    ? NormalizeDirectoryPath(normalizedPath)
                    : NormalizeDirectoryPath(GetDirectoryName(normalizedPath));
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    remoteDirectories.Add(directoryPath);
                }
            }

            // Only reached if every path normalized to empty; then there is nothing to sync.
            if (remoteDirectories.Count == 0)
            {
                return DistributedSyncResult.Success();
            }

            // An empty progress report marks the start of the sync phase before the scan.
            _progress?.Report(new FileTransferProgress("Synchronizing Rx/Tx", string.Empty, 0, 0, 0d, 0d));

            var missingItems = new List<DistributedReceiverSyncItem>();
            var syncWarnings = new List<string>();
            // Shared across every root so nested or overlapping selections are scanned once and
            // each Rx file is queued once.
            var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenRxPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var remoteDirectory in remoteDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Recursive scan. A folder that can't be listed throws and is caught by
                // DownloadAsync, not turned into a Fail result.
                CollectMissingRxFiles(
                    sftpClient,
                    remoteDirectory,
                    missingItems,
                    visitedDirectories,
                    seenRxPaths,
                    cancellationToken);
            }

            // Nothing missing: a single 100% report and success with no warnings or synced count.
            if (missingItems.Count == 0)
            {
                _progress?.Report(new FileTransferProgress("Synchronizing Rx/Tx", string.Empty, 0, 0, 100d, 100d));
                return DistributedSyncResult.Success();
            }

            // Overall progress is the share of files finished. For example, with 4 missing files
            // the second file reports 25% when it starts and 50% when it ends.
            for (var index = 0; index < missingItems.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = missingItems[index];
                var current = index + 1;
                var overall = missingItems.Count == 0 ? 100d : (index / (double)missingItems.Count) * 100d;

                _progress?.Report(new FileTransferProgress(
                    "Synchronizing Rx/Tx",
                    item.FileName,
                    current,
                    missingItems.Count,
                    0d,
                    overall));

                try
                {
                    // Fetches on the instrument from the receiver host into the Tx file's folder,
                    // then checks over SFTP that the file arrived.
                    await CopyRxFileAsync(sshClient, sftpClient, snapshot.RxSourceHost, item, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown before the general catch so cancellation is never turned into a
                    // sync failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Checked first, so a dropped instrument connection ends the sync with
                    // RemoteConnectionLost instead of a receiver error.
                    if (IsInstrumentConnectionLost(ex))
                    {
                        return DistributedSyncResult.Fail(
                            DownloadFailureKind.RemoteConnectionLost,
                            "Connection to the instrument was lost. Transfer may not have been complete. Please reconnect and try again.");
                    }

                    // A file absent on the receiver is skipped with a warning giving the Tx file's
                    // path and size, and the loop moves on.
                    if (IsRemoteRxFileMissing(ex.Message))
                    {
                        syncWarnings.Add(BuildRxSyncMissingFileWarning(item));
                        overall = missingItems.Count == 0 ? 100d : (current / (double)missingItems.Count) * 100d;
                        _progress?.Report(new FileTransferProgress(
                            "Synchronizing Rx/Tx",
                            item.FileName,
                            current,
                            missingItems.Count,
                            100d,
                            overall));
                        continue;
                    }

                    // Any other error stops the sync. Its message is reworded for a missing scp
                    // tool or a receiver connection problem.
                    return DistributedSyncResult.Fail(
                        DownloadFailureKind.RxSyncFailed,
                        BuildRxSyncFailureMessage(ex.Message));
                }

                overall = missingItems.Count == 0 ? 100d : (current / (double)missingItems.Count) * 100d;
                _progress?.Report(new FileTransferProgress(
                    "Synchronizing Rx/Tx",
                    item.FileName,
                    current,
                    missingItems.Count,
                    100d,
                    overall));
            }

            // Final 100% report with the file count as both current and total.
            _progress?.Report(new FileTransferProgress("Synchronizing Rx/Tx", string.Empty, missingItems.Count, missingItems.Count, 100d, 100d));
            // Synced count excludes skipped files. For example, 5 missing files with 1 absent on
            // the receiver give 4.
            return DistributedSyncResult.Success(
                syncWarnings,
                missingItems.Count - syncWarnings.Count);
        }

        /// <summary>
        /// Downloads each item in queue order through the connection service's SFTP client, into a
        /// directory tree or a single file. It recounts the total from the remote side first, so
        /// the overall percent reflects files, not items. Whether a failing file throws or is only
        /// recorded depends on failOnError.
        /// </summary>
        private async Task DownloadItemsAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            CancellationToken cancellationToken,
            string statusLabel,
            bool failOnError)
        {
            // The first report uses the item count as a provisional total, before the slower
            // remote file count is done.
            _progress?.Report(new FileTransferProgress(statusLabel, string.Empty, 0, downloadItems.Count, 0d, 0d));
            _stopwatch.Restart();
            // Lists every selected remote directory recursively just to count files. A selection
            // with no files counts 0 and is clamped to 1 on the next line.
            _totalFiles = CalculateTotalFileCount(downloadItems);
            _totalFiles = _totalFiles <= 0 ? 1 : _totalFiles;
            // Reset so numbering restarts at 1 for this phase even if an earlier phase used the
            // counter.
            _filesTransferred = 0;

            foreach (var item in downloadItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A directory's local folder is created even if empty, and its files are numbered
                // as they are found during the walk.
                if (item.IsDirectory)
                {
                    await DownloadDirectoryAsync(
                            item.RemotePath,
                            item.LocalPath,
                            cancellationToken,
                            statusLabel,
                            failOnError)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Incremented before the download, so the reports below show the current
                    // file's 1-based position.
                    _filesTransferred++;
                    var fileName = Path.GetFileName(item.RemotePath);
                    ReportProgress(statusLabel, fileName, _filesTransferred, _totalFiles, 0d, CalculateOverallPercent(_filesTransferred, _totalFiles, 0d));

                    await DownloadFileAsync(
                            item.RemotePath,
                            item.LocalPath,
                            cancellationToken,
                            _filesTransferred,
                            _totalFiles,
                            fileName,
                            statusLabel,
                            failOnError)
                        .ConfigureAwait(false);
                }
            }

            // Not reached when an exception leaves the loop; DownloadAsync's finally stops the
            // stopwatch in that case.
            _stopwatch.Stop();
        }

        /// <summary>
        /// Merges the Tx/Rx pairs in every staged project folder, then renames the
        /// merged files (and, for the xTEM pooled pass, the receiver station files
        /// and the Tx folders). Progress is reported per project folder.
        /// </summary>
        private async Task<IReadOnlyList<string>> FinalizeDistributedStagingAsync(
            IReadOnlyList<StagedDownloadItem> stagedItems,
            CancellationToken cancellationToken,
            RalnevanMergeMode mergeMode = RalnevanMergeMode.PairByBaseName,
            string mergeStatusLabel = "Merging staged files",
            string finalizeStatusLabel = "Merging staged files")
        {
            // Only directory items whose staged folder exists are processed, as full paths
            // deduplicated without regard to case, so two items staged into the same folder are
            // merged once.
            var warnings = new List<string>();
            var directoriesToProcess = stagedItems
                .Where(item => item.IsDirectory && Directory.Exists(item.StagedLocalPath))
                .Select(item => Path.GetFullPath(item.StagedLocalPath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // For each folder: merge, rename, record the outcome, report progress. A merge failure
            // throws and stops the remaining folders.
            for (var index = 0; index < directoriesToProcess.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var directory = directoriesToProcess[index];
                var folderName = Path.GetFileName(directory);
                var current = index + 1;
                // Share of folders already finished; for example, the second of 4 folders starts
                // at 25%.
                var overallPercent = directoriesToProcess.Count == 0
                    ? 100d
                    : (index / (double)directoriesToProcess.Count) * 100d;

                _progress?.Report(new FileTransferProgress(mergeStatusLabel, folderName, current, directoriesToProcess.Count, 0d, overallPercent));

                MergeResult mergeResult;
                try
                {
                    // Maps the merge's own 0–100 into this folder's slice of the overall bar. For
                    // example, with 4 folders the second folder spans 25–50, so 50% merged reports
                    // 25 + 0.5 × 25 = 37.5.
                    var mergeProgress = new Progress<ConversionProgress>(progressUpdate =>
                    {
                        var folderStart = directoriesToProcess.Count == 0
                            ? 0d
                            : (index / (double)directoriesToProcess.Count) * 100d;
                        var folderSpan = directoriesToProcess.Count == 0
                            ? 100d
                            : 100d / directoriesToProcess.Count;
                        var overall = folderStart + (progressUpdate.ProgressPercentage / 100d) * folderSpan;

                        _progress?.Report(new FileTransferProgress(
                            mergeStatusLabel,
                            progressUpdate.CurrentFileName,
                            progressUpdate.CurrentFile,
                            progressUpdate.TotalFiles,
                            progressUpdate.ProgressPercentage,
                            overall));
                    });

                    // Merges the Tx/Rx pairs inside this folder in the given mode. The per-file
                    // progress above is forwarded to the transfer's progress sink.
                    mergeResult = await _fileManagementService
                        .MergeRalnevanFilesAsync(directory, mergeMode, mergeProgress)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Adds the folder path to the error, so the caller's "Failed while finalizing"
                    // message names the folder.
                    throw new InvalidOperationException($"Failed to merge staged files in '{directory}': {ex.Message}", ex);
                }

                // Pair-level merge errors don't stop the transfer; they become warnings prefixed
                // with the folder path.
                if (mergeResult.Errors.Count > 0)
                {
                    warnings.AddRange(mergeResult.Errors.Select(error => $"{directory}: {error}"));
                }

                // Only a total failure is fatal. For example, 10 pairs attempted with 0 merged
                // throws, 10 with 1 merged continues with warnings, and a folder with no pairs
                // continues.
                if (mergeResult.TotalPairs > 0 && mergeResult.SuccessfulMerges == 0)
                {
                    throw new InvalidOperationException(
                        $"No Tx/Rx file pairs could be merged in '{directory}' ({mergeResult.TotalPairs} attempted). " +
                        $"The transferred data is incomplete.");
                }

                // Checked between merge and rename so a cancellation doesn't start renaming a
                // folder.
                cancellationToken.ThrowIfCancellationRequested();

                // The 50% file percent marks the switch from merging to renaming in this folder.
                _progress?.Report(new FileTransferProgress(finalizeStatusLabel, folderName, current, directoriesToProcess.Count, 50d, overallPercent));

                var renameWarnings = new List<string>();
                if (mergeMode == RalnevanMergeMode.XTemPooledTx)
                {
                    // Pooled xTEM only, and done before the general Tx/Rx rename.
                    DistributedInstrumentFileHelper.RenameXTemReceiverStnFiles(directory, renameWarnings);
                }
                // Runs in every mode. Rename failures are collected as warnings, not thrown.
                DistributedInstrumentFileHelper.RenameTxRxFiles(directory, renameWarnings);
                if (mergeMode == RalnevanMergeMode.XTemPooledTx)
                {
                    // Last, so nothing above has to chase renamed paths.
                    DistributedInstrumentFileHelper.RenameXTemTxFolders(directory, renameWarnings);
                }
                // Rename warnings come after the folder's merge warnings.
                if (renameWarnings.Count > 0)
                {
                    warnings.AddRange(renameWarnings);
                }

                // Record what the merge did inside this folder, keyed by the final
                // local path of every staged file whose staged copy is in it.
                var mergeOutcome = new TransferLogMergeSummary
                {
                    TxFilesFound = mergeResult.TxFilesFound,
                    RxFilesFound = mergeResult.RxFilesFound,
                    Attempted = mergeResult.TotalPairs,
                    Merged = mergeResult.SuccessfulMerges,
                    Errors = mergeResult.Errors.Count,
                    RenameFailures = renameWarnings.Count
                };
                // Several staged items can point at the same staged folder; each gets the same
                // summary under its full final path. BuildLogItem looks it up with
                // Path.GetFullPath of the item's local path.
                foreach (var stagedItem in stagedItems.Where(stagedItem =>
                             stagedItem.IsDirectory
                             && string.Equals(Path.GetFullPath(stagedItem.StagedLocalPath), directory, StringComparison.OrdinalIgnoreCase)))
                {
                    _transferLog.MergeOutcomes[Path.GetFullPath(stagedItem.FinalLocalPath)] = mergeOutcome;
                }

                // Recomputed from the folder count so the folder's end report lands exactly on its
                // slice boundary, for example 50% after the second of 4 folders.
                overallPercent = directoriesToProcess.Count == 0
                    ? 100d
                    : (current / (double)directoriesToProcess.Count) * 100d;
                _progress?.Report(new FileTransferProgress(finalizeStatusLabel, folderName, current, directoriesToProcess.Count, 100d, overallPercent));
            }

            return warnings;
        }

        /// <summary>
        /// Writes the transfer log and reports a failed write as a warning. Runs
        /// only once files have landed, so it never risks the transfer itself.
        /// </summary>
        private DownloadResult WriteTransferLog(
            DownloadResult result,
            IReadOnlyList<DownloadItem> items,
            InstrumentSnapshot snapshot,
            DateTimeOffset started)
        {
            // FilesLanded on the result decides whether a log is written at all. Otherwise the
            // result is returned unchanged.
            if (!result.FilesLanded)
                return result;

            IReadOnlyList<string> logWarnings;
            try
            {
                // Classified again from the stored type name to get the display name and
                // architecture for the log header.
                var classification = InstrumentArchitectureClassifier.Classify(snapshot.InstrumentTypeName);
                // Direct when the staged pipeline wasn't used, otherwise pooled merge for xTEM and
                // pair merge for every other distributed type.
                var mode = !result.UsedDistributedPipeline
                    ? TransferLogMode.Direct
                    : snapshot.ProductType == InstrumentType.xTEM
                        ? TransferLogMode.XTemPooledMerge
                        : TransferLogMode.DistributedPairMerge;

                // Write returns the problems it ran into as warning strings. They are added to the
                // result below rather than failing the download.
                logWarnings = TransferLogWriter.Write(new TransferLogContext
                {
                    Started = started,
                    Finished = DateTimeOffset.Now,
                    AppVersion = ConvertersCS.AppVersion.Current,
                    InstrumentType = snapshot.InstrumentTypeName,
                    DetectedInstrumentType = classification.ProductType == InstrumentType.Unknown
                        ? null
                        : classification.DisplayName,
                    InstrumentArchitecture = classification.Architecture.ToString(),
                    InstrumentId = _connectionService.ConnectedInstrumentId,
                    IsDistributedInstrument = snapshot.IsDistributed,
                    Mode = mode,
                    TxHost = GetConnectedHost(),
                    RxHost = mode == TransferLogMode.Direct ? null : _transferLog.RxHost,
                    RxHostFallbackReason = mode == TransferLogMode.Direct ? null : _transferLog.RxHostFallbackReason,
                    SyncAttempts = result.SyncAttempts,
                    RxFilesSynced = _transferLog.RxFilesSynced,
                    IncludesRxAuxFiles = mode == TransferLogMode.DistributedPairMerge
                                         && snapshot.ProductType == InstrumentType.dTEM,
                    RxAuxFilesCopied = _transferLog.RxAuxFilesCopied,
                    RxAuxNameConflicts = _transferLog.RxAuxNameConflicts,
                    FilesDownloaded = _filesTransferred,
                    FilesFailed = result.ItemFailures.Count,
                    ConnectionLost = result.ConnectionLost,
                    Warnings = result.Warnings,
                    Items = items
                        .Where(item => item.IsDirectory)
                        .Select(BuildLogItem)
                        .ToList()
                });
            }
            catch (Exception ex)
            {
                // Any exception from building or writing the log becomes a single warning, so the
                // landed files still count as a success.
                logWarnings = new[] { "Could not write the transfer log: " + ex.Message };
            }

            // The result is rebuilt only when there is something to add; log warnings go after the
            // existing ones.
            return logWarnings.Count == 0
                ? result
                : WithWarnings(result, result.Warnings.Concat(logWarnings));
        }

        /// <summary>
        /// Looks for leftover Tx/Rx files in each downloaded directory's final location and adds at
        /// most one summary warning plus one warning per folder that couldn't be scanned. It runs
        /// before the log is written, so those warnings appear in the log too.
        /// </summary>
        private static DownloadResult AddLeftoverTxRxRalnevanWarning(
            DownloadResult result,
            IReadOnlyList<DownloadItem> items)
        {
            // Nothing is scanned unless files reached their destination.
            if (!result.FilesLanded)
                return result;

            // Plain file items are skipped because the check works on folders.
            var directories = items.Where(item => item.IsDirectory).Select(item => item.LocalPath).ToList();
            if (directories.Count == 0)
                return result;

            var leftovers = new List<LeftoverTxRxRalnevanFile>();
            var scanFailures = new List<string>();
            foreach (var directory in directories)
            {
                try
                {
                    // Folders are scanned one by one so one unreadable folder doesn't hide
                    // leftovers in the others.
                    leftovers.AddRange(DistributedInstrumentFileHelper.FindLeftoverTxRxRalnevanFiles(directory));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access errors become warnings. Any other exception leaves the
                    // Task.Run in DownloadAsync and turns the result into a failure.
                    scanFailures.Add($"Could not check '{directory}' for leftover _Tx.ralnevan/_Rx.ralnevan files: {ex.Message}");
                }
            }

            // The result is left as it is when nothing was found and every scan worked.
            if (leftovers.Count == 0 && scanFailures.Count == 0)
                return result;

            // Parent of the first selected folder, used as the base location in the warning text.
            // For example, "D:\Data\Proj1" gives "D:\Data".
            var parent = Path.GetDirectoryName(Path.GetFullPath(directories[0])) ?? directories[0];
            var leftoverWarnings = leftovers.Count == 0
                ? Array.Empty<string>()
                : new[] { DistributedInstrumentFileHelper.BuildLeftoverTxRxRalnevanWarning(
                    leftovers, parent, result.UsedDistributedPipeline) };

            // The leftover warning comes first, then the scan failures, then the warnings the
            // transfer already had.
            return WithWarnings(result, leftoverWarnings.Concat(scanFailures).Concat(result.Warnings));
        }

        /// <summary>
        /// A non-destructive copy of the record with only Warnings replaced, so the original result
        /// object isn't changed.
        /// </summary>
        private static DownloadResult WithWarnings(DownloadResult result, IEnumerable<string> warnings)
            => result with { Warnings = warnings.ToList() };

        /// <summary>
        /// Fixed view of the connection service's instrument data, taken once per DownloadAsync or
        /// receiver-delete call.
        /// </summary>
        private sealed record InstrumentSnapshot(
            InstrumentType ProductType,
            string? InstrumentTypeName,
            string? RxSourceHost,
            string? RxSourceHostFallbackReason,
            bool IsLinuxOs,
            bool IsDistributed);

        /// <summary>
        /// Fills the log state for the xTEM path: the receiver host and its fallback reason, plus
        /// each project's Rx and Tx source locations.
        /// </summary>
        private void RecordXTemSourceDetails(
            IReadOnlyList<XTemProjectMapping> projectMappings,
            string? primaryHost,
            string rxHost,
            string? rxHostFallbackReason)
        {
            // Uses the primary (connected) host for the primary side and the receiver host for the
            // other. For example, a Tx half on the primary gives "<primaryHost>:<TxProjectPath>".
            string Describe(XTemProjectLocation location, string path)
                => (location == XTemProjectLocation.Primary ? primaryHost : rxHost) + ":" + path;

            // Set here rather than after a sync, because the xTEM path has no sync loop.
            _transferLog.RxHost = rxHost;
            _transferLog.RxHostFallbackReason = rxHostFallbackReason;
            foreach (var mapping in projectMappings)
            {
                // Keyed by the selected project's remote path, which BuildLogItem later looks up;
                // the Rx entry comes before the Tx entry.
                _transferLog.SourceDetails[mapping.PrimaryRemotePath] = new[]
                {
                    ("Rx project", Describe(mapping.RxProjectLocation, mapping.RxProjectPath)),
                    ("Tx project", Describe(mapping.TxProjectLocation, mapping.TxProjectPath))
                };
            }
        }

        /// <summary>
        /// The host is only for the log, so any error reading it gives null instead of failing the
        /// log.
        /// </summary>
        private string? GetConnectedHost()
        {
            try
            {
                return _connectionService.SftpClient?.ConnectionInfo?.Host;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Mutable per-transfer logging state, reset at the start of DownloadAsync.
        /// </summary>
        private sealed class TransferLogState
        {
            /// <summary>
            /// Set only after a successful receiver sync or by the xTEM source recording; the log
            /// drops it in direct mode.
            /// </summary>
            public string? RxHost { get; set; }
            public string? RxHostFallbackReason { get; set; }
            /// <summary>
            /// Number of Rx files actually fetched in the successful sync attempt, skipped files
            /// excluded.
            /// </summary>
            public int RxFilesSynced { get; set; }
            /// <summary>
            /// Raised once per aux file placed in staging by the dTEM receiver aux step.
            /// </summary>
            public int RxAuxFilesCopied { get; set; }
            /// <summary>
            /// Raised when placing an aux file reports a name clash in the destination folder.
            /// </summary>
            public int RxAuxNameConflicts { get; set; }

            /// <summary>
            /// Keyed by remote path: the source of each project half as
            /// "&lt;host&gt;:&lt;remote&gt;", Rx first.
            /// </summary>
            public Dictionary<string, IReadOnlyList<(string Label, string Detail)>> SourceDetails { get; }
                = new Dictionary<string, IReadOnlyList<(string Label, string Detail)>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Keyed by full final local path: what the merge step did to each
            /// project folder.
            /// </summary>
            public Dictionary<string, TransferLogMergeSummary> MergeOutcomes { get; }
                = new Dictionary<string, TransferLogMergeSummary>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the merged staging tree of each item onto its final location, overwriting
        /// existing files, with one numbered progress step per file.
        /// </summary>
        private async Task CopyStagedItemsToDestinationAsync(
            IReadOnlyList<StagedDownloadItem> stagedItems,
            CancellationToken cancellationToken,
            string statusLabel = "Copying to destination")
        {
            // Counted from the local staged files after merging, so the total matches what is
            // actually copied. A file item counts 1.
            var totalFiles = stagedItems.Sum(item => item.IsDirectory ? CountLocalFiles(item.StagedLocalPath) : 1);
            // If nothing is counted, the item count (at least 1) is used so the percent math has a
            // positive denominator.
            totalFiles = totalFiles <= 0 ? Math.Max(1, stagedItems.Count) : totalFiles;
            var copiedFiles = 0;

            foreach (var item in stagedItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (item.IsDirectory)
                {
                    // Created first so an empty staged project still yields its destination
                    // folder.
                    Directory.CreateDirectory(item.FinalLocalPath);

                    // Every subfolder is created ahead of the files, so empty folders are
                    // reproduced as well.
                    foreach (var sourceDirectory in Directory.EnumerateDirectories(item.StagedLocalPath, "*", SearchOption.AllDirectories))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var relativeDirectory = Path.GetRelativePath(item.StagedLocalPath, sourceDirectory);
                        var destinationDirectory = Path.Combine(item.FinalLocalPath, relativeDirectory);
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    foreach (var sourceFile in Directory.EnumerateFiles(item.StagedLocalPath, "*", SearchOption.AllDirectories))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Raised before the copy, so the progress shows this file's 1-based
                        // position.
                        copiedFiles++;

                        // Relative path inside the staged folder, placed at the same relative spot
                        // under the destination. For example "Line1\A.ralnevan".
                        var relativeFile = Path.GetRelativePath(item.StagedLocalPath, sourceFile);
                        var destinationFile = Path.Combine(item.FinalLocalPath, relativeFile);

                        await CopyFileAsync(sourceFile, destinationFile, totalFiles, copiedFiles, cancellationToken, statusLabel).ConfigureAwait(false);
                    }
                }
                else
                {
                    // A single staged file is copied straight to its own final path.
                    copiedFiles++;
                    await CopyFileAsync(item.StagedLocalPath, item.FinalLocalPath, totalFiles, copiedFiles, cancellationToken, statusLabel).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Copies one file with a start and an end progress report. The destination's folder is
        /// created first, so the copy also works for a file item whose folder doesn't exist yet.
        /// </summary>
        private async Task CopyFileAsync(
            string sourceFile,
            string destinationFile,
            int totalFiles,
            int currentFile,
            CancellationToken cancellationToken,
            string statusLabel = "Copying to destination")
        {
            cancellationToken.ThrowIfCancellationRequested();

            var destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            var fileName = Path.GetFileName(sourceFile);
            // Overall percent before the copy: all earlier files done and this one at 0%.
            var overallPercent = CalculateOverallPercent(currentFile, totalFiles, 0d);
            _progress?.Report(new FileTransferProgress(statusLabel, fileName, currentFile, totalFiles, 0d, overallPercent));

            // Runs on a pool thread. The token only stops the copy from starting; a copy in
            // progress runs to the end.
            await Task.Run(() => File.Copy(sourceFile, destinationFile, overwrite: true), cancellationToken).ConfigureAwait(false);

            overallPercent = CalculateOverallPercent(currentFile, totalFiles, 100d);
            _progress?.Report(new FileTransferProgress(statusLabel, fileName, currentFile, totalFiles, 100d, overallPercent));
        }

        /// <summary>
        /// Returns 1 for a file path, 0 for a path that doesn't exist, and otherwise the number of
        /// files anywhere below the folder. Folders aren't counted.
        /// </summary>
        internal static int CountLocalFiles(string rootPath)
        {
            if (File.Exists(rootPath))
            {
                return 1;
            }

            if (!Directory.Exists(rootPath))
            {
                return 0;
            }

            return Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories).Count();
        }

        /// <summary>
        /// Gives both clients when the service reports connected and both clients report connected.
        /// On false the out values are null and must not be used.
        /// </summary>
        private bool TryGetConnectedClients(out SftpClient sftpClient, out SshClient sshClient)
        {
            sftpClient = null!;
            sshClient = null!;

            if (!_connectionService.IsConnected)
            {
                return false;
            }

            try
            {
                // A missing client throws into the catch below, so the method returns false
                // instead of throwing.
                sftpClient = _connectionService.SftpClient ?? throw new InvalidOperationException("SFTP client not connected.");
                sshClient = _connectionService.SshClient ?? throw new InvalidOperationException("SSH client not connected.");
                return sftpClient.IsConnected && sshClient.IsConnected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the remote files under a path recursively. For example, a folder with 2 files and
        /// a subfolder with 3 files returns 5.
        /// </summary>
        private int CountFiles(string remotePath)
        {
            var remoteFiles = _connectionService.SftpClient.ListDirectory(remotePath);
            var fileCount = 0;

            foreach (var file in remoteFiles)
            {
                // The "." and ".." entries returned by the listing are skipped to avoid endless
                // recursion.
                if (file.Name == "." || file.Name == "..") continue;

                if (file.IsDirectory)
                {
                    fileCount += CountFiles(file.FullName);
                }
                else
                {
                    fileCount++;
                }
            }

            return fileCount;
        }

        /// <summary>
        /// Makes sure the local root exists before the walk, so a selected empty remote folder
        /// still creates its local folder.
        /// </summary>
        private async Task DownloadDirectoryAsync(
            string remotePath,
            string localPath,
            CancellationToken cancellationToken,
            string statusLabel,
            bool failOnError)
        {
            // Ensure the target directory exists
            Directory.CreateDirectory(localPath);

            // Now download the contents of the remote directory
            await DownloadDirectoryRecursive(
                    remotePath,
                    localPath,
                    cancellationToken,
                    statusLabel,
                    failOnError)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Walks one remote folder level: subfolders are created locally and walked, files are
        /// downloaded through DownloadFileAsync.
        /// </summary>
        private async Task DownloadDirectoryRecursive(
            string remotePath,
            string localPath,
            CancellationToken cancellationToken,
            string statusLabel,
            bool failOnError)
        {
            // A listing error isn't caught here, so even with failOnError false it ends the whole
            // download.
            var remoteFiles = _connectionService.SftpClient.ListDirectory(remotePath);

            foreach (var file in remoteFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (file.Name == "." || file.Name == "..") continue;

                // Whitespace is trimmed from the local path before the entry name is joined to it.
                var localFilePath = Path.Combine(localPath.Trim(), file.Name);

                if (file.IsDirectory)
                {
                    // For directories, ensure the local directory exists and recurse
                    Directory.CreateDirectory(localFilePath);

                    // Recursively download directory contents
                    await DownloadDirectoryRecursive(
                            file.FullName,
                            localFilePath,
                            cancellationToken,
                            statusLabel,
                            failOnError)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Uses the shared counter so numbering runs on across folders and items in the
                    // same phase.
                    _filesTransferred++;
                    var fileName = Path.GetFileName(file.FullName);
                    ReportProgress(statusLabel, fileName, _filesTransferred, _totalFiles, 0d, CalculateOverallPercent(_filesTransferred, _totalFiles, 0d));

                    await DownloadFileAsync(
                            file.FullName,
                            localFilePath,
                            cancellationToken,
                            _filesTransferred,
                            _totalFiles,
                            fileName,
                            statusLabel,
                            failOnError)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Downloads one remote file into a partial local file and moves it onto the destination
        /// only after a full transfer. Cancellation is passed on as OperationCanceledException.
        /// Other errors are recorded as item failures and rethrown only when failOnError is set.
        /// </summary>
        private async Task DownloadFileAsync(
            string remotePath,
            string localPath,
            CancellationToken cancellationToken,
            int fileIndex,
            int totalFiles,
            string fileName,
            string statusLabel,
            bool failOnError)
        {
            SftpClient sftpClient;
            long fileSize;

            try
            {
                // Asks for the size first so per-file progress can turn bytes into a percent. A
                // missing or unreadable remote file fails here before any local file is created.
                sftpClient = _connectionService.SftpClient;
                fileSize = sftpClient.GetAttributes(remotePath).Size;
            }
            catch (Exception ex)
            {
                // The first error is shown in the status text of the progress report, then
                // recorded.
                ReportProgress($"Error: {ex.Message}", fileName, fileIndex, totalFiles, 0d, CalculateOverallPercent(fileIndex, totalFiles, 0d));
                RecordItemFailure(remotePath, ex);

                if (failOnError)
                {
                    throw;
                }

                return;
            }

            // Bridges the callback-based SSH.NET download to await. Running continuations
            // asynchronously keeps the code after the await off the SSH.NET callback thread.
            var downloadOperationTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Downloads land in a partial file and move onto the destination only
            // after a fully successful transfer, so a failure or cancellation can
            // never leave a damaged file at the destination.
            var partialPath = StagedWrite.GetPartialPath(localPath);
            // Opened exclusively, so nothing else can write to the partial file while the download
            // is running.
            using var fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None);
            // Turns the byte counts SSH.NET reports into this file's percent and the overall
            // percent.
            var fileProgress = CreateDownloadProgressReporter(fileSize, fileIndex, totalFiles, fileName, statusLabel);

            try
            {
                IAsyncResult? asyncResult = null;

                try
                {
                    // EndDownloadFile rethrows any download error, and the task completion source
                    // passes it on to the awaiting code.
                    AsyncCallback downloadCallback = ar =>
                    {
                        try
                        {
                            sftpClient.EndDownloadFile(ar);
                            downloadOperationTcs.TrySetResult(true);
                        }
                        catch (Exception ex)
                        {
                            downloadOperationTcs.TrySetException(ex);
                        }
                    };

                    // Starts the background download and passes byte-progress callbacks to the
                    // reporter.
                    asyncResult = sftpClient.BeginDownloadFile(remotePath, fileStream, downloadCallback, null, fileProgress.Report);

                    // If the token fires before the download finishes, the stream is closed to
                    // unblock the transfer and the awaited task is cancelled. The registration is
                    // removed once the await completes.
                    using (cancellationToken.Register(() =>
                    {
                        if (asyncResult != null && !asyncResult.IsCompleted)
                        {
                            try
                            {
                                // Closing the stream unblocks the SSH.NET background
                                // download thread, which may still be accessing it.
                                // The client itself is left connected for other tasks.
                                fileStream.Close();
                            }
                            catch { }

                            // TrySet is used because the callback may already have completed the
                            // task; the first completion wins.
                            downloadOperationTcs.TrySetCanceled(cancellationToken);
                        }
                    }))
                    {
                        await downloadOperationTcs.Task.ConfigureAwait(false);
                    }

                    // Catches a cancellation that arrives as the download finishes, so the partial
                    // file is discarded rather than moved into place.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Release the partial's handle, then move it onto the destination.
                    fileStream.Dispose();
                    // Any file already at the destination is replaced.
                    StagedWrite.FinalizeLocal(partialPath, localPath, ExistingTargetPolicy.Overwrite);

                    fileProgress.Complete();
                }
                catch (OperationCanceledException)
                {
                    // The partial file is closed before it is deleted, and only the partial is
                    // removed, so a file already at the destination is left as it was.
                    fileProgress.Dispose();
                    ReportProgress("Download Cancelled", fileName, fileIndex, totalFiles, 0d, CalculateOverallPercent(fileIndex, totalFiles, 0d));
                    fileStream.Dispose();
                    StagedWrite.DiscardPartial(partialPath);
                    throw;
                }
                catch (Exception ex)
                {
                    fileProgress.Dispose();
                    // Closing the stream on cancel can surface as an ObjectDisposedException,
                    // directly or as the inner exception. It counts as a cancellation only when
                    // the token is actually cancelled.
                    var looksLikeAbort = ex is ObjectDisposedException
                                          || ex.InnerException is ObjectDisposedException;

                    if (cancellationToken.IsCancellationRequested && looksLikeAbort)
                    {
                        ReportProgress("Download Cancelled (operation aborted)", fileName, fileIndex, totalFiles, 0d, CalculateOverallPercent(fileIndex, totalFiles, 0d));
                        fileStream.Dispose();
                        StagedWrite.DiscardPartial(partialPath);
                        throw new OperationCanceledException(cancellationToken);
                    }

                    // Only the first line of the message goes into the status text.
                    ReportProgress($"Error: {ex.Message.Split('\n')[0]}", fileName, fileIndex, totalFiles, 0d, CalculateOverallPercent(fileIndex, totalFiles, 0d));
                    RecordItemFailure(remotePath, ex);
                    fileStream.Dispose();
                    StagedWrite.DiscardPartial(partialPath);

                    // In staged mode the error goes up and aborts the phase; in direct mode the
                    // loop goes on to the next file.
                    if (failOnError)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // Disposed again here for the paths that didn't already dispose it.
                fileProgress?.Dispose();
            }
        }

        /// <summary>
        /// Stores the remote path, the trimmed first line of the message and a category for the
        /// failure summary and the log count.
        /// </summary>
        private void RecordItemFailure(string remotePath, Exception exception)
        {
            _itemFailures.Add(new TransferItemFailure(
                remotePath,
                exception.Message.Split('\n')[0].Trim(),
                ClassifyItemFailure(exception)));
        }

        /// <summary>
        /// Missing files or paths (SFTP or local) map to NotFound, permission errors (SFTP or
        /// local) to AccessDenied, and everything else to TransferFailed.
        /// </summary>
        internal static TransferItemFailureKind ClassifyItemFailure(Exception exception)
        {
            if (exception is SftpPathNotFoundException or FileNotFoundException or DirectoryNotFoundException)
            {
                return TransferItemFailureKind.NotFound;
            }

            if (exception is SftpPermissionDeniedException or UnauthorizedAccessException)
            {
                return TransferItemFailureKind.AccessDenied;
            }

            return TransferItemFailureKind.TransferFailed;
        }

        /// <summary>
        /// Empty when nothing failed. For example, 7 failures after 20 attempted files give the
        /// header "7 of 20 files could not be downloaded.", 5 path/reason lines and "... and 2
        /// more.". With 0 attempted files the header drops the "of" part.
        /// </summary>
        internal static string BuildItemFailureSummary(
            IReadOnlyList<TransferItemFailure> failures,
            int filesAttempted)
        {
            if (failures.Count == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>
            {
                filesAttempted > 0
                    ? $"{failures.Count} of {filesAttempted} files could not be downloaded."
                    : $"{failures.Count} files could not be downloaded."
            };

            foreach (var failure in failures.Take(MaxListedItemFailures))
            {
                lines.Add(failure.Path + ": " + failure.Reason);
            }

            if (failures.Count > MaxListedItemFailures)
            {
                lines.Add($"... and {failures.Count - MaxListedItemFailures} more.");
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Single place that builds a progress record, skipped when no sink was supplied.
        /// </summary>
        private void ReportProgress(
            string status,
            string fileName,
            int currentFile,
            int totalFiles,
            double currentFilePercent,
            double overallPercent)
        {
            _progress?.Report(new FileTransferProgress(
                status,
                fileName,
                currentFile,
                totalFiles,
                currentFilePercent,
                overallPercent));
        }

        /// <summary>
        /// The reporter gets the file size and a callback that turns a file percent into a report
        /// carrying this file's position and overall percent.
        /// </summary>
        private DownloadProgressReporter CreateDownloadProgressReporter(
            long fileSize,
            int currentFile,
            int totalFiles,
            string fileName,
            string statusLabel)
        {
            return new DownloadProgressReporter(
                fileSize,
                percent => ReportProgress(statusLabel, fileName, currentFile, totalFiles, percent,
                    CalculateOverallPercent(currentFile, totalFiles, percent)));
        }

        /// <summary>
        /// Recursively finds every Tx file whose Rx partner is missing or empty and queues the
        /// fetch. Each Rx folder is listed once per call and the results cached.
        /// </summary>
        private void CollectMissingRxFiles(
            SftpClient sftpClient,
            string directory,
            List<DistributedReceiverSyncItem> missingItems,
            HashSet<string> visitedDirectories,
            HashSet<string> seenRxPaths,
            CancellationToken cancellationToken)
        {
            directory = NormalizeDirectoryPath(directory);
            // Returns at once for a folder already walked, which stops repeated work when one
            // selected folder lies inside another.
            if (!visitedDirectories.Add(directory))
            {
                return;
            }

            IEnumerable<ISftpFile> entries;
            try
            {
                entries = sftpClient.ListDirectory(directory);
            }
            catch (Exception ex)
            {
                // Wraps the error with the folder path. It goes up through
                // EnsureDistributedReceiverFilesAsync to DownloadAsync.
                throw new InvalidOperationException($"Failed to list remote directory '{directory}': {ex.Message}", ex);
            }

            // The cache is local to this call, so each level of recursion lists its Rx folders
            // again.
            var cachedRxDirectoryEntries = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.Name == "." || entry.Name == "..")
                {
                    continue;
                }

                if (entry.IsDirectory)
                {
                    CollectMissingRxFiles(
                        sftpClient,
                        entry.FullName,
                        missingItems,
                        visitedDirectories,
                        seenRxPaths,
                        cancellationToken);
                    continue;
                }

                // Only Tx files start a check; Rx and other files are ignored here.
                if (!entry.Name.EndsWith("_Tx.ralnevan", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, "/home/admin/x/P/A_Tx.ralnevan" gives the Rx path
                // "/media/x/P/A_Rx.ralnevan", whose folder is "/media/x/P" and file name
                // "A_Rx.ralnevan".
                var txPath = NormalizeRemotePath(entry.FullName);
                var rxPath = DeriveRxPath(txPath);
                var rxDirectory = NormalizeDirectoryPath(GetDirectoryName(rxPath));
                var rxFileName = Path.GetFileName(rxPath);

                if (string.IsNullOrWhiteSpace(rxDirectory) || string.IsNullOrWhiteSpace(rxFileName))
                {
                    continue;
                }

                // An Rx folder that can't be listed is cached as empty, so every Tx file in it
                // counts as missing its partner.
                if (!cachedRxDirectoryEntries.TryGetValue(rxDirectory, out var rxDirectoryEntries))
                {
                    rxDirectoryEntries = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        var rxEntries = sftpClient.ListDirectory(rxDirectory);
                        foreach (var rxEntry in rxEntries)
                        {
                            if (rxEntry.IsDirectory)
                            {
                                continue;
                            }

                            // A missing size is stored as 0, which counts the file as missing
                            // below.
                            rxDirectoryEntries[rxEntry.Name] = rxEntry.Attributes?.Size ?? 0L;
                        }
                    }
                    catch
                    {
                        // Leave the cache empty for unavailable or unreadable directories.
                    }

                    cachedRxDirectoryEntries[rxDirectory] = rxDirectoryEntries;
                }

                // Only an Rx file of non-zero size counts as present; an empty Rx file is fetched
                // again.
                if (rxDirectoryEntries.TryGetValue(rxFileName, out var rxFileSize) && rxFileSize > 0L)
                {
                    continue;
                }

                // The fetched Rx file goes into the Tx file's folder, next to its partner.
                var txDirectory = NormalizeDirectoryPath(GetDirectoryName(txPath));
                if (string.IsNullOrWhiteSpace(txDirectory))
                {
                    continue;
                }

                // Stops the same Rx path from being queued twice when two walks reach it.
                if (!seenRxPaths.Add(rxPath))
                {
                    continue;
                }

                // The Tx file's size is kept only for the warning text when the Rx file turns out
                // to be absent.
                missingItems.Add(new DistributedReceiverSyncItem(rxPath, txDirectory, rxFileName, txPath, entry.Attributes?.Size ?? 0L));
            }
        }

        /// <summary>
        /// Runs a fetch command on the instrument that pulls the Rx file from the receiver host
        /// into the Tx folder, then checks the result over SFTP. Errors are thrown so the sync loop
        /// can sort them into missing file, lost connection or failure.
        /// </summary>
        private async Task CopyRxFileAsync(
            SshClient sshClient,
            SftpClient sftpClient,
            string rxSourceHost,
            DistributedReceiverSyncItem item,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fetchCommand = RemoteUpdateCommands.BuildLinuxFetchFileCommand(rxSourceHost, item.RxPath, item.DestinationDirectory);
            using var command = sshClient.CreateCommand(fetchCommand);
            // Runs on a pool thread. The token only stops it from starting, not a fetch already
            // running.
            var commandOutput = await Task.Run(() => command.Execute(), cancellationToken).ConfigureAwait(false);

            // The reason is the error stream if present, otherwise the standard output, otherwise
            // "Unknown error". The sync loop scans that text for missing-file and connection
            // phrases.
            if (command.ExitStatus != 0)
            {
                var reason = string.IsNullOrWhiteSpace(command.Error)
                    ? (string.IsNullOrWhiteSpace(commandOutput) ? "Unknown error" : commandOutput.Trim())
                    : command.Error.Trim();
                throw new InvalidOperationException(reason);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A zero exit code alone isn't trusted: the file must show up in the destination
            // listing. Its size isn't checked.
            if (!DoesFileExist(sftpClient, item.DestinationDirectory, item.FileName))
            {
                throw new InvalidOperationException($"The Rx file '{item.FileName}' is still missing after synchronization.");
            }
        }

        /// <summary>
        /// Case-insensitive name match among the folder's files. A listing error counts as not
        /// found.
        /// </summary>
        private static bool DoesFileExist(SftpClient sftpClient, string directory, string fileName)
        {
            try
            {
                return sftpClient.ListDirectory(directory)
                    .Any(file => !file.IsDirectory && file.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Swaps a trailing "_Tx.ralnevan" for "_Rx.ralnevan" (ignoring case) and then maps the
        /// location to the receiver side. A path without that suffix is only mapped.
        /// </summary>
        internal static string DeriveRxPath(string txPath)
        {
            var candidate = txPath;
            if (candidate.EndsWith("_Tx.ralnevan", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate[..^"_Tx.ralnevan".Length] + "_Rx.ralnevan";
            }

            return MapToRxRemotePath(candidate);
        }

        /// <summary>
        /// Replaces every occurrence of "/home/admin", ignoring case, with "/media", then
        /// normalizes. For example "/home/admin/p/x" gives "/media/p/x".
        /// </summary>
        internal static string MapToRxRemotePath(string txPath)
        {
            return NormalizeRemotePath(txPath.Replace("/home/admin", "/media", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null or whitespace gives an empty string. Otherwise backslashes become slashes and
        /// repeated slashes collapse, so "a\\b//c" gives "a/b/c". Trailing slashes stay.
        /// </summary>
        internal static string NormalizeRemotePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Replace('\\', '/');
            while (normalized.Contains("//", StringComparison.Ordinal))
            {
                normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
            }

            return normalized;
        }

        /// <summary>
        /// Null or whitespace gives "/". Otherwise the path is normalized, trailing slashes are
        /// removed and a leading slash is added, so "proj/sub//" gives "/proj/sub".
        /// </summary>
        internal static string NormalizeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "/";
            }

            var normalized = NormalizeRemotePath(path);
            while (normalized.Length > 1 && normalized.EndsWith('/'))
            {
                normalized = normalized[..^1];
            }

            if (!normalized.StartsWith('/'))
            {
                normalized = "/" + normalized;
            }

            return normalized;
        }

        /// <summary>
        /// Returns everything before the last slash, or "/" when the slash is first or missing. For
        /// example "/a/b" gives "/a", and both "/a" and "a" give "/".
        /// </summary>
        internal static string GetDirectoryName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "/";
            }

            var normalized = NormalizeRemotePath(path);
            var index = normalized.LastIndexOf('/');
            if (index <= 0)
            {
                return "/";
            }

            return normalized[..index];
        }

        /// <summary>
        /// Files before the current one count as done and the current one adds its fraction. For
        /// example, file 3 of 4 at 50% gives (2 + 0.5) / 4 × 100 = 62.5. With no total, the file
        /// percent alone is returned.
        /// </summary>
        internal static double CalculateOverallPercent(int currentFile, int totalFiles, double currentFilePercent)
        {
            if (totalFiles <= 0)
            {
                return FileTransferProgressClamp(currentFilePercent);
            }

            var completedFiles = Math.Max(0, currentFile - 1);
            var currentFileFraction = FileTransferProgressClamp(currentFilePercent) / 100d;
            return FileTransferProgressClamp(((completedFiles + currentFileFraction) / totalFiles) * 100d);
        }

        /// <summary>
        /// NaN and infinities become 0; everything else is clamped to the range 0–100.
        /// </summary>
        internal static double FileTransferProgressClamp(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0d;
            }

            return Math.Max(0d, Math.Min(100d, value));
        }

        /// <summary>
        /// Each directory item is counted by a recursive remote listing and each file item counts
        /// 1.
        /// </summary>
        private int CalculateTotalFileCount(IEnumerable<DownloadItem> pendingItems)
        {
            var totalFileCount = 0;

            foreach (var item in pendingItems)
            {
                totalFileCount += item.IsDirectory ? CountFiles(item.RemotePath) : 1;
            }

            return totalFileCount;
        }

        /// <summary>
        /// With no staging path the reason is returned as is. Otherwise a blank line and the folder
        /// where the data was kept are appended.
        /// </summary>
        internal static string BuildLocalPhaseFailureMessage(string reason, string? stagingRoot)
        {
            if (string.IsNullOrWhiteSpace(stagingRoot))
            {
                return reason;
            }

            return reason + Environment.NewLine + Environment.NewLine
                   + "The data was already transferred from the instrument and has been kept here:" + Environment.NewLine
                   + stagingRoot + Environment.NewLine
                   + "You can copy it manually. It is removed automatically after 7 days.";
        }

        /// <summary>
        /// Removes the staging folder if it exists and ignores every error, so cleanup on a failure
        /// path can't replace the original error.
        /// </summary>
        internal static void TryDeleteStagingRoot(string? stagingRoot)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(stagingRoot) && Directory.Exists(stagingRoot))
                {
                    Directory.Delete(stagingRoot, recursive: true);
                }
            }
            catch
            {
                // Best effort cleanup only.
            }
        }

        /// <summary>
        /// The folder name is a UTC timestamp to the millisecond, an underscore and the random part
        /// of a temp file name with its dot removed. The random part keeps two transfers in the
        /// same millisecond apart.
        /// </summary>
        internal static string CreateStagingRoot()
        {
            // Timestamp prefix keeps folders browsable.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            // The random name has an 8.3 form; removing the dot leaves an 11-character suffix.
            var suffix = Path.GetRandomFileName().Replace(".", string.Empty, StringComparison.Ordinal);
            return Path.Combine(StagingParentDirectory, timestamp + "_" + suffix);
        }

        /// <summary>
        /// All staging folders share this parent under the user's temp directory, which lets the
        /// sweep find abandoned ones.
        /// </summary>
        internal static string StagingParentDirectory
            => Path.Combine(Path.GetTempPath(), "DistributedTransfer");

        /// <summary>
        /// Deletes staging folders whose last write is older than the cutoff.
        /// Normal operation deletes each folder right after the copy; this sweep
        /// only catches folders abandoned by a crashed run. Returns the deleted
        /// folders; a folder that cannot be removed is left for the next sweep.
        /// </summary>
        internal static IReadOnlyList<string> SweepAbandonedStagingRoots(TimeSpan olderThan)
        {
            // A missing parent folder means no staging has ever been created, so there is nothing
            // to sweep.
            var parent = StagingParentDirectory;
            if (!Directory.Exists(parent))
            {
                return Array.Empty<string>();
            }

            var swept = new List<string>();
            // A folder is deleted only if its last write is at or before the cutoff. For example,
            // an olderThan of 7 days spares anything written within the last week.
            var cutoff = DateTime.UtcNow - olderThan;
            string[] children;

            try
            {
                // Only the immediate children are considered, each treated as one staging root.
                children = Directory.GetDirectories(parent);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }

            foreach (var child in children)
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(child) > cutoff)
                    {
                        continue;
                    }

                    Directory.Delete(child, recursive: true);
                    swept.Add(child);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Held by another run or permissions - retried on a later sweep.
                }
            }

            return swept;
        }

        /// <summary>
        /// Decides whether an error should be reported as a lost instrument connection. The event
        /// flag and the live client state are checked before the text, so a drop is caught even
        /// when the exception wording is generic.
        /// </summary>
        private bool IsInstrumentConnectionLost(Exception ex)
        {
            if (_connectionLostDuringTransfer)
            {
                return true;
            }

            if (!TryGetConnectedClients(out _, out _))
            {
                return true;
            }

            // Searches the whole exception text, including inner exceptions, for disconnect
            // phrases, ignoring case.
            return ContainsAny(
                ex.ToString(),
                "session is not open",
                "session is closed",
                "not connected",
                "socket is closed",
                "connection reset",
                "connection aborted",
                "channel was closed",
                "connection lost",
                "connection timed out");
        }

        /// <summary>
        /// Phrases that mean the instrument couldn't reach the receiver, such as no route, refused
        /// connection, broken pipe or a closed channel. Matched without regard to case.
        /// </summary>
        internal static bool IsRemoteRxConnectionIssue(string message)
        {
            return ContainsAny(
                message,
                "connection timed out",
                "no route to host",
                "could not resolve hostname",
                "connection refused",
                "host is unreachable",
                "connection closed",
                "lost connection",
                "broken pipe",
                "connection reset",
                "open failed",
                "administratively prohibited",
                "connect failed",
                "channel was closed",
                "session is not open",
                "forwarded port");
        }

        /// <summary>
        /// Picks the user message for a failed Rx fetch: missing tool first, then a connection
        /// problem to the receiver, otherwise the raw message after a general prefix.
        /// </summary>
        internal static string BuildRxSyncFailureMessage(string message)
        {
            // A missing command means the instrument's fetch tool is absent — not
            // that the receiver went offline — so say so plainly.
            if (IsRemoteToolMissing(message))
            {
                // The raw reported text is kept at the end so it can be diagnosed on the
                // instrument.
                return "The instrument is missing a required command (scp), so receiver files cannot be "
                       + "synchronized. This needs attention on the instrument itself. Reported: " + message;
            }

            if (IsRemoteRxConnectionIssue(message))
            {
                // The raw text is dropped here; the user sees only the offline guidance.
                return "Receiver offline. The connection to the receiver failed during synchronization. "
                       + "Please check the receiver is nearby and try again.";
            }

            return $"Failed to synchronize the receiver and transmitter data: {message}";
        }

        /// <summary>
        /// True for not-found wording, which the sync loop treats as skippable. A missing-tool
        /// message is ruled out first so it isn't mistaken for a missing receiver file.
        /// </summary>
        internal static bool IsRemoteRxFileMissing(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            if (IsRemoteToolMissing(message))
            {
                return false;
            }

            return ContainsAny(
                message,
                "no such file or directory",
                "cannot stat",
                "file not found");
        }

        /// <summary>
        /// Phrases a shell uses when a command isn't installed, matched without regard to case.
        /// Null or blank never matches.
        /// </summary>
        internal static bool IsRemoteToolMissing(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return ContainsAny(
                message,
                "command not found",
                "not found in path",
                "no such command");
        }

        /// <summary>
        /// Four lines: the Rx path, its Tx partner, the Tx size and a note that the download went
        /// on without the Rx file.
        /// </summary>
        internal static string BuildRxSyncMissingFileWarning(DistributedReceiverSyncItem item)
        {
            var txSize = FormatBytes(item.TxFileSizeBytes);
            return $"Receiver file not found on remote unit: {item.RxPath}{Environment.NewLine}"
                   + $"Corresponding transmitter file: {item.TxPath}{Environment.NewLine}"
                   + $"Transmitter file size: {txSize}{Environment.NewLine}"
                   + "Download continued without this receiver file.";
        }

        /// <summary>
        /// Divides by 1024 until under 1024 or at TB. Bytes show as whole numbers, larger units
        /// with up to two decimals; for example 500 gives "500 B" and 1536 gives "1.5 KB". Negative
        /// input shows as "0 B".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double value = Math.Max(0L, bytes);
            var suffixIndex = 0;
            while (value >= 1024d && suffixIndex < suffixes.Length - 1)
            {
                value /= 1024d;
                suffixIndex++;
            }

            return suffixIndex == 0
                ? $"{value:0} {suffixes[suffixIndex]}"
                : $"{value:0.##} {suffixes[suffixIndex]}";
        }

        /// <summary>
        /// Case-insensitive substring test; true when any one phrase occurs.
        /// </summary>
        internal static bool ContainsAny(string source, params string[] values)
        {
            return values.Any(value => source.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// POSIX single-quote escaping: each ' becomes '"'"' inside an outer pair of single quotes.
        /// For example O'Neil becomes 'O'"'"'Neil'.
        /// </summary>
        internal static string QuoteShellArgument(string value)
        {
            return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
        }

        /// <summary>
        /// Downloads the receiver's .nmea/.adc/.log files from the Rx unit's project
        /// folders into the matching staged transmitter folders, where the
        /// conversion pipeline will find them. Best-effort: any problem becomes
        /// a warning and never fails the transfer.
        /// </summary>
        private async Task<IReadOnlyList<string>> DownloadReceiverAuxFilesToStagingAsync(
            IReadOnlyList<StagedDownloadItem> stagedItems,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            // Pairs of (receiver folder, local staged Tx folder) to copy aux files between.
            var warnings = new List<string>();
            var folders = new List<(string RxRemotePath, string LocalDirectory)>();

            foreach (var stagedItem in stagedItems.Where(item => item.IsDirectory))
            {
                // Every staged folder holding transmitter files has a receiver counterpart. For
                // example, staged "Proj\Line1" from remote "/home/admin/x/Proj" maps to
                // "/media/x/Proj/Line1" on the receiver.
                foreach (var txDirectory in DistributedInstrumentFileHelper
                             .FindDirectoriesWithTransmitterRalnevan(stagedItem.StagedLocalPath))
                {
                    var relative = Path.GetRelativePath(stagedItem.StagedLocalPath, txDirectory);
                    // "." means the Tx files are in the project's root folder itself.
                    var txRemotePath = relative == "."
                        ? stagedItem.RemotePath
                        : stagedItem.RemotePath + "/" + relative.Replace(Path.DirectorySeparatorChar, '/');
                    folders.Add((NormalizeDirectoryPath(MapToRxRemotePath(txRemotePath)), txDirectory));
                }
            }

            // No transmitter folders means no aux files are looked for and no session is opened.
            if (folders.Count == 0)
            {
                return warnings;
            }

            // A lost connection is reported as a single warning instead of failing the transfer.
            if (!TryGetConnectedClients(out _, out var sshClient))
            {
                warnings.Add("Rx aux files (.nmea, .adc, .log) were not transferred: the connection to the instrument was lost.");
                return warnings;
            }

            _progress?.Report(new FileTransferProgress(RxAuxStatus, string.Empty, 0, 0, 0d, 0d));

            DistributedLinuxSession rxSession;
            try
            {
                // Opens a separate session that reaches the receiver through the instrument's SSH
                // connection.
                rxSession = await OpenRemoteDistributedSessionAsync(sshClient, snapshot.RxSourceHost!, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is let through; any other error while opening the session becomes a
                // warning with the Rx host fallback explanation.
                warnings.Add($"Rx aux files (.nmea, .adc, .log) were not transferred: {ex.Message}"
                             + SapiIniTopologyReader.DescribeRxHostFallback(snapshot.RxSourceHost, snapshot.RxSourceHostFallbackReason));
                return warnings;
            }

            using (rxSession)
            {
                // Enumerate first so progress can report a total.
                var downloads = new List<(ISftpFile File, string LocalDirectory)>();
                // A folder that can't be listed only adds a warning; the other folders are still
                // searched.
                foreach (var (rxProjectPath, localDirectory) in folders)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Keeps only files that the helper classifies as receiver aux files, each
                        // tagged with the local folder it should go to.
                        downloads.AddRange(rxSession.SftpClient.ListDirectory(rxProjectPath)
                            .Where(file => !file.IsDirectory && DistributedInstrumentFileHelper.IsReceiverAuxFile(file.Name))
                            .Select(file => (file, localDirectory)));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        warnings.Add($"Could not list Rx folder '{rxProjectPath}' for aux files: {ex.Message}");
                    }
                }

                // Files are copied one by one, each numbered against the total gathered above.
                for (var index = 0; index < downloads.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var (file, localDirectory) = downloads[index];
                    var current = index + 1;
                    _progress?.Report(new FileTransferProgress(RxAuxStatus, file.Name, current, downloads.Count, 0d,
                        CalculateOverallPercent(current, downloads.Count, 0d)));

                    // Downloaded into a ".rxpart" partial, placed only once complete.
                    var partialPath = Path.Combine(localDirectory, file.Name + ".rxpart");
                    // The size reported by the listing drives the per-file percent.
                    using var fileProgress = CreateDownloadProgressReporter(file.Length, current, downloads.Count, file.Name, RxAuxStatus);
                    try
                    {
                        // The stream is closed before the file is placed, so the placement step
                        // can move or rename it.
                        using (var stream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await Task.Run(
                                    () => rxSession.SftpClient.DownloadFile(file.FullName, stream, fileProgress.Report),
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // A true result is counted as a name conflict; every file placed counts as
                        // copied.
                        if (DistributedInstrumentFileHelper.PlaceReceiverAuxFile(partialPath, localDirectory, file.Name))
                        {
                            _transferLog.RxAuxNameConflicts++;
                        }
                        _transferLog.RxAuxFilesCopied++;
                        fileProgress.Complete();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        fileProgress.Dispose();
                        try
                        {
                            // Only I/O errors during cleanup are swallowed.
                            File.Delete(partialPath);
                        }
                        catch (IOException)
                        {
                            // Best effort cleanup only.
                        }

                        warnings.Add($"Rx aux file '{file.FullName}' was not transferred: {ex.Message}");
                    }
                }
            }

            return warnings;
        }

        /// <summary>
        /// Adds the receiver host to any connection error, so every caller's message names the unit
        /// that couldn't be reached.
        /// </summary>
        private async Task<DistributedLinuxSession> OpenRemoteDistributedSessionAsync(
            SshClient sshClient,
            string remoteHost,
            CancellationToken cancellationToken)
        {
            try
            {
                return await DistributedLinuxSessionFactory
                    .OpenAsync(sshClient, remoteHost, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to connect to the remote Rx node at {remoteHost}: {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Sapi.ini wins whenever it can be read: a blank HostIp then gives no host and no
        /// fallback. Only a failed read falls back to the host captured at connect time, together
        /// with a reason for the user.
        /// </summary>
        private async Task<(string? Host, string? FallbackReason)> ResolveConfiguredXTemRemoteHostAsync(
            SftpClient primarySftpClient,
            InstrumentSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var sapiIniTopology = await SapiIniTopologyReader
                    .ReadAsync(primarySftpClient, LinuxSapiIniPath)
                    .ConfigureAwait(false);

                return (string.IsNullOrWhiteSpace(sapiIniTopology.Remote.HostIp)
                    ? null
                    : sapiIniTopology.Remote.HostIp.Trim(), null);
            }
            catch (Exception ex)
            {
                // Fall back to the Rx host captured at connect time: an unreadable
                // Sapi.ini shouldn't strand the instrument. The .ini still wins
                // whenever it can be read.
                if (string.IsNullOrWhiteSpace(snapshot.RxSourceHost))
                {
                    // No file and no connect-time host: the caller reports a misconfigured or
                    // unavailable receiver.
                    return (null, null);
                }

                // The trailing period is removed from the exception message before it is put
                // inside the parentheses.
                var reason = $"{LinuxSapiIniPath} could not be read now ({ex.Message.TrimEnd('.')}), so the receiver IP "
                             + "from when the instrument connected is used.";
                // If the connect-time host was itself a fallback, that earlier reason is added
                // too.
                if (!string.IsNullOrWhiteSpace(snapshot.RxSourceHostFallbackReason))
                {
                    reason += " That IP is also a fallback: " + snapshot.RxSourceHostFallbackReason;
                }

                return (snapshot.RxSourceHost.Trim(), reason);
            }
        }

        /// <summary>
        /// Sends one ping with a 2-second wait from the instrument and looks for a reply count in
        /// the output, ignoring case. A missing or odd reply gives false.
        /// </summary>
        private static async Task<bool> IsLinuxHostReachableAsync(
            SshClient sshClient,
            string host,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            return await Task.Run(() =>
            {
                using var command = sshClient.CreateCommand($"ping -c 1 -W 2 {QuoteShellArgument(host)}");
                var commandResult = command.Execute();
                return commandResult.Contains("1 received", StringComparison.OrdinalIgnoreCase)
                       || commandResult.Contains("1 packets received", StringComparison.OrdinalIgnoreCase);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Pairs each selected project with the Rx node project the user picks and
        /// works out which side holds the receiver and which the transmitter files.
        /// </summary>
        private async Task<IReadOnlyList<XTemProjectMapping>> ResolveXTemProjectMappingsAsync(
            IReadOnlyList<DownloadItem> downloadItems,
            SftpClient primarySftpClient,
            SftpClient secondarySftpClient,
            CancellationToken cancellationToken)
        {
            // One mapping per selected folder; plain file items are skipped.
            var mappings = new List<XTemProjectMapping>();

            foreach (var item in downloadItems.Where(item => item.IsDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The leaf name ranks the receiver's projects in the dialog, closest first.
                var selectedProjectName = GetRemoteLeafName(item.RemotePath);
                var secondaryProjectPath = await ResolveXTemRemoteProjectPathAsync(
                        selectedProjectName,
                        secondarySftpClient,
                        cancellationToken)
                    .ConfigureAwait(false);

                // An empty choice from the dialog is thrown as a cancellation, which the xTEM
                // pipeline returns as a Cancelled result.
                if (string.IsNullOrWhiteSpace(secondaryProjectPath))
                {
                    throw new OperationCanceledException();
                }

                // Both projects are scanned for *_Rx.ralnevan and *_Tx.ralnevan files to decide
                // which side holds which role.
                var primaryProjectInfo = await InspectRemoteProjectAsync(
                        primarySftpClient,
                        item.RemotePath,
                        cancellationToken)
                    .ConfigureAwait(false);
                var secondaryProjectInfo = await InspectRemoteProjectAsync(
                        secondarySftpClient,
                        secondaryProjectPath,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Each role is resolved on its own. For example, if only the selected project
                // holds Tx files and only the receiver project holds Rx files, Tx is Primary and
                // Rx is Secondary.
                var rxProject = SelectXTemProjectPath(
                    item.RemotePath, secondaryProjectPath, primaryProjectInfo, secondaryProjectInfo, requireRx: true);
                var txProject = SelectXTemProjectPath(
                    item.RemotePath, secondaryProjectPath, primaryProjectInfo, secondaryProjectInfo, requireRx: false);

                mappings.Add(new XTemProjectMapping(
                    item.RemotePath,
                    secondaryProjectPath,
                    rxProject.Location,
                    rxProject.ProjectPath,
                    txProject.Location,
                    txProject.ProjectPath));
            }

            return mappings;
        }

        /// <summary>
        /// Lists the receiver's projects, orders them by similarity to the selected name and
        /// returns the user's choice, or null or blank if the dialog is dismissed.
        /// </summary>
        private async Task<string?> ResolveXTemRemoteProjectPathAsync(
            string primaryProjectName,
            SftpClient remoteSftpClient,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A listing failure throws and an empty root throws, so the dialog is never shown with
            // nothing to pick.
            var remoteProjects = ListRemoteProjectDirectories(remoteSftpClient, DistributedProjectsRoot);
            if (remoteProjects.Count == 0)
            {
                throw new InvalidOperationException("No remote projects were found on the  Rx node.");
            }

            var orderedProjects = OrderRemoteProjects(primaryProjectName, remoteProjects);
            return await _dialogService.ShowRemoteProjectSelectionDialogAsync(primaryProjectName, orderedProjects)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Plans first and downloads after: it lists every project's Tx files and Rx-side files to
        /// get one total, copies each Rx project folder whole into its staging folder, then
        /// downloads the Tx files into the matching relative paths. The single total keeps
        /// numbering and percent continuous across both phases.
        /// </summary>
        private async Task DownloadXTemProjectsToStagingAsync(
            IReadOnlyList<XTemProjectMapping> projectMappings,
            IReadOnlyList<StagedDownloadItem> stagedItems,
            SftpClient primarySftpClient,
            SftpClient secondarySftpClient,
            CancellationToken cancellationToken)
        {
            // Staged items are looked up by their selected remote path; duplicate paths that
            // differ only in case make ToDictionary throw.
            var stagedItemsByRemotePath = stagedItems.ToDictionary(
                item => item.RemotePath,
                StringComparer.OrdinalIgnoreCase);
            var downloadPlans = new List<XTemDownloadPlan>();
            var totalFiles = 0;

            foreach (var mapping in projectMappings)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!stagedItemsByRemotePath.TryGetValue(mapping.PrimaryRemotePath, out var stagedItem))
                {
                    throw new InvalidOperationException($"The staged xTEM project '{mapping.PrimaryRemotePath}' could not be resolved.");
                }

                // Each role reads from the client chosen during mapping, so either half may come
                // from the instrument or from the receiver.
                var rxClient = mapping.RxProjectLocation == XTemProjectLocation.Primary ? primarySftpClient : secondarySftpClient;
                var txClient = mapping.TxProjectLocation == XTemProjectLocation.Primary ? primarySftpClient : secondarySftpClient;

                var remoteTxFiles = new List<string>();
                // Collects Tx files recursively under the Tx project. A project without any is an
                // error, because there is nothing to pool.
                CollectRemoteFilesBySuffix(
                    txClient,
                    mapping.TxProjectPath,
                    "_Tx.ralnevan",
                    remoteTxFiles,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    cancellationToken);
                if (remoteTxFiles.Count == 0)
                {
                    throw new InvalidOperationException($"No transmitter files were found in the xTEM project '{mapping.TxProjectPath}'.");
                }

                var remoteReceiverFiles = new List<string>();
                // An empty suffix matches every name, so every file of the Rx project is counted,
                // whatever its type.
                CollectRemoteFilesBySuffix(
                    rxClient,
                    mapping.RxProjectPath,
                    string.Empty,
                    remoteReceiverFiles,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    cancellationToken);
                // For example, 40 Rx-side files and 12 Tx files give a total of 52, and the Tx
                // downloads are numbered 41–52.
                totalFiles += remoteReceiverFiles.Count + remoteTxFiles.Count;

                downloadPlans.Add(new XTemDownloadPlan(mapping, stagedItem, rxClient, txClient, remoteTxFiles));
            }

            // Numbering restarts at 1 for this phase, and the total is at least 1.
            _totalFiles = Math.Max(1, totalFiles);
            _filesTransferred = 0;
            var txDownloads = new List<XTemTransmitterFileDownload>();

            foreach (var plan in downloadPlans)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The whole Rx project tree, including subfolders, lands in the staged folder.
                await DownloadDirectoryFromClientAsync(
                        plan.RxClient,
                        plan.Mapping.RxProjectPath,
                        plan.StagedItem.StagedLocalPath,
                        cancellationToken,
                        XTemTransferStatus)
                    .ConfigureAwait(false);

                // Sorted so the Tx files download in a stable order regardless of the listing
                // order.
                foreach (var remoteTxFilePath in plan.RemoteTxFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    // For example, "/p/Tx/Line1/A_Tx.ralnevan" under root "/p/Tx" becomes
                    // "Line1\A_Tx.ralnevan" inside the staged folder.
                    var relativeTxPath = GetRelativeRemotePath(plan.Mapping.TxProjectPath, remoteTxFilePath)
                        .Replace('/', Path.DirectorySeparatorChar);
                    var localTxFile = Path.Combine(plan.StagedItem.StagedLocalPath, relativeTxPath);
                    txDownloads.Add(new XTemTransmitterFileDownload(remoteTxFilePath, localTxFile, plan.TxClient));
                }
            }

            // Runs after every Rx folder has been copied, continuing the same counter.
            foreach (var txFile in txDownloads)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _filesTransferred++;
                var fileName = Path.GetFileName(txFile.LocalPath);
                _progress?.Report(new FileTransferProgress(XTemTransferStatus, fileName, _filesTransferred, _totalFiles, 0d,
                    CalculateOverallPercent(_filesTransferred, _totalFiles, 0d)));

                var localFileDirectory = Path.GetDirectoryName(txFile.LocalPath);
                if (!string.IsNullOrWhiteSpace(localFileDirectory))
                {
                    // The Tx file's folder may not exist yet if the Rx side had no such subfolder.
                    Directory.CreateDirectory(localFileDirectory);
                }

                var txClient = txFile.SourceClient;
                // A per-file size lookup for the percent; a failure here throws and aborts the
                // xTEM staging.
                var fileSize = txClient.GetAttributes(txFile.RemotePath).Size;
                using var fileProgress =
                    CreateDownloadProgressReporter(fileSize, _filesTransferred, _totalFiles, fileName, XTemTransferStatus);
                // Written directly to the staged path, with no partial file, because a failure
                // deletes the whole staging folder anyway.
                using (var localStream = new FileStream(txFile.LocalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await Task.Run(
                        () => txClient.DownloadFile(txFile.RemotePath, localStream, fileProgress.Report),
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();
                fileProgress.Complete();
            }
        }

        /// <summary>
        /// Creates the local root and copies the remote tree through the given client, so the same
        /// code serves the instrument and the receiver.
        /// </summary>
        private async Task DownloadDirectoryFromClientAsync(
            SftpClient sftpClient,
            string remotePath,
            string localPath,
            CancellationToken cancellationToken,
            string statusLabel)
        {
            Directory.CreateDirectory(localPath);
            await DownloadDirectoryFromClientRecursiveAsync(
                    sftpClient,
                    remotePath,
                    localPath,
                    cancellationToken,
                    statusLabel)
                .ConfigureAwait(false);
        }

        private async Task DownloadDirectoryFromClientRecursiveAsync(
            SftpClient sftpClient,
            string remotePath,
            string localPath,
            CancellationToken cancellationToken,
            string statusLabel)
        {
            IEnumerable<ISftpFile> remoteEntries;
            try
            {
                remoteEntries = sftpClient.ListDirectory(remotePath);
            }
            catch (Exception ex)
            {
                // The error names the folder and goes up so the xTEM staging fails as a whole.
                throw new InvalidOperationException($"Failed to list remote xTEM directory '{remotePath}': {ex.Message}", ex);
            }

            foreach (var entry in remoteEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.Name == "." || entry.Name == "..")
                {
                    continue;
                }

                var localEntryPath = Path.Combine(localPath.Trim(), entry.Name);

                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(localEntryPath);
                    await DownloadDirectoryFromClientRecursiveAsync(
                            sftpClient,
                            entry.FullName,
                            localEntryPath,
                            cancellationToken,
                            statusLabel)
                        .ConfigureAwait(false);
                    continue;
                }

                // Shares the phase counter with the Tx downloads so the numbering runs on.
                _filesTransferred++;
                var fileName = Path.GetFileName(entry.FullName);
                ReportProgress(statusLabel, fileName, _filesTransferred, _totalFiles, 0d, CalculateOverallPercent(_filesTransferred, _totalFiles, 0d));

                // The size comes from the listing entry, so no extra attribute request is needed
                // per file.
                using var fileProgress =
                    CreateDownloadProgressReporter(entry.Length, _filesTransferred, _totalFiles, fileName, statusLabel);
                using (var localStream = new FileStream(localEntryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await Task.Run(
                        () => sftpClient.DownloadFile(entry.FullName, localStream, fileProgress.Report),
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();

                fileProgress.Complete();
            }
        }

        /// <summary>
        /// Recursively collects normalized paths of files whose names end with the suffix, ignoring
        /// case. Each folder is walked once per visited set, and a listing error throws with the
        /// folder path.
        /// </summary>
        private static void CollectRemoteFilesBySuffix(
            SftpClient sftpClient,
            string directory,
            string suffix,
            List<string> matchingFiles,
            HashSet<string> visitedDirectories,
            CancellationToken cancellationToken)
        {
            directory = NormalizeDirectoryPath(directory);
            if (!visitedDirectories.Add(directory))
            {
                return;
            }

            IEnumerable<ISftpFile> entries;
            try
            {
                entries = sftpClient.ListDirectory(directory);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to list remote xTEM directory '{directory}': {ex.Message}", ex);
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.Name == "." || entry.Name == "..")
                {
                    continue;
                }

                if (entry.IsDirectory)
                {
                    CollectRemoteFilesBySuffix(sftpClient, entry.FullName, suffix, matchingFiles, visitedDirectories, cancellationToken);
                    continue;
                }

                // With an empty suffix every file matches.
                if (entry.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    matchingFiles.Add(NormalizeRemotePath(entry.FullName));
                }
            }
        }

        /// <summary>
        /// Finds which client owns a remote path: the first mapping whose selected project contains
        /// or equals the path gives the primary client, and one whose receiver project does gives
        /// the secondary. For example, "/proj/A/x" under a mapping for "/proj/A" gives the primary
        /// client. No match throws.
        /// </summary>
        internal static SftpClient FindXTemClientForPath(
            IReadOnlyList<XTemProjectMapping> mappings,
            string remotePath,
            SftpClient primarySftpClient,
            SftpClient secondarySftpClient)
        {
            var normalizedPath = NormalizeRemotePath(remotePath);
            foreach (var mapping in mappings)
            {
                if (normalizedPath.StartsWith(NormalizeDirectoryPath(mapping.PrimaryRemotePath) + "/", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedPath, NormalizeDirectoryPath(mapping.PrimaryRemotePath), StringComparison.OrdinalIgnoreCase))
                {
                    return primarySftpClient;
                }

                if (normalizedPath.StartsWith(NormalizeDirectoryPath(mapping.SecondaryProjectPath) + "/", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedPath, NormalizeDirectoryPath(mapping.SecondaryProjectPath), StringComparison.OrdinalIgnoreCase))
                {
                    return secondarySftpClient;
                }
            }

            throw new InvalidOperationException($"Unable to resolve the xTEM source client for '{remotePath}'.");
        }

        /// <summary>
        /// Returns the only side that has the role. If both sides have it the role is ambiguous,
        /// and if neither does the files are missing; both cases throw with a message naming the
        /// role or suffix.
        /// </summary>
        internal static (XTemProjectLocation Location, string ProjectPath) SelectXTemProjectPath(
            string primaryProjectPath,
            string secondaryProjectPath,
            XTemProjectInspection primaryProjectInfo,
            XTemProjectInspection secondaryProjectInfo,
            bool requireRx)
        {
            var primaryHasRole = requireRx ? primaryProjectInfo.HasRxFiles : primaryProjectInfo.HasTxFiles;
            var secondaryHasRole = requireRx ? secondaryProjectInfo.HasRxFiles : secondaryProjectInfo.HasTxFiles;

            if (primaryHasRole && !secondaryHasRole)
            {
                return (XTemProjectLocation.Primary, primaryProjectPath);
            }

            if (!primaryHasRole && secondaryHasRole)
            {
                return (XTemProjectLocation.Secondary, secondaryProjectPath);
            }

            if (primaryHasRole && secondaryHasRole)
            {
                var roleName = requireRx ? "receiver" : "transmitter";
                throw new InvalidOperationException($"Unable to determine the xTEM {roleName} project because both Tx and Rx project folders contain {roleName} RALNEVAN files.");
            }

            var missingFiles = requireRx ? "_Rx.ralnevan" : "_Tx.ralnevan";
            throw new InvalidOperationException($"Unable to determine the xTEM project roles because neither Tx nor Rx project folder contains {missingFiles} files.");
        }

        /// <summary>
        /// Runs synchronously and returns a finished task. It walks the whole project and only
        /// checks the name suffixes.
        /// </summary>
        private static Task<XTemProjectInspection> InspectRemoteProjectAsync(
            SftpClient sftpClient,
            string projectPath,
            CancellationToken cancellationToken)
        {
            var ralnevanPaths = new List<string>();

            CollectRemoteFilesBySuffix(
                sftpClient,
                projectPath,
                ".ralnevan",
                ralnevanPaths,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                cancellationToken);

            return Task.FromResult(new XTemProjectInspection(
                HasRxFiles: ralnevanPaths.Any(path => path.EndsWith("_Rx.ralnevan", StringComparison.OrdinalIgnoreCase)),
                HasTxFiles: ralnevanPaths.Any(path => path.EndsWith("_Tx.ralnevan", StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Immediate subfolders only, as normalized paths sorted case-insensitively. A listing
        /// error is wrapped with the root path.
        /// </summary>
        private static IReadOnlyList<string> ListRemoteProjectDirectories(SftpClient sftpClient, string rootDirectory)
        {
            try
            {
                return sftpClient.ListDirectory(rootDirectory)
                    .Where(entry => entry.IsDirectory && entry.Name != "." && entry.Name != "..")
                    .Select(entry => NormalizeDirectoryPath(entry.FullName))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to list remote projects under '{rootDirectory}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sorted by match category, then by edit distance between normalized names, then
        /// alphabetically by leaf name, so the closest candidate comes first.
        /// </summary>
        internal static IReadOnlyList<string> OrderRemoteProjects(string? primaryProjectName, IReadOnlyList<string> remoteProjects)
        {
            return remoteProjects
                .OrderBy(remotePath => GetRemoteProjectMatchCategory(primaryProjectName, GetRemoteLeafName(remotePath)))
                .ThenBy(remotePath => GetLevenshteinDistance(NormalizeProjectName(primaryProjectName), NormalizeProjectName(GetRemoteLeafName(remotePath))))
                .ThenBy(remotePath => GetRemoteLeafName(remotePath), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 0 when equal ignoring case ("Site A" and "site a"), 1 when equal after normalizing
        /// ("Site_A" and "SiteA"), 2 when one contains the other ("SiteA" and "SiteA2"), 3 when a
        /// token is shared ("North Site" and "Site_B"), otherwise 4. An empty normalized name is
        /// contained in every name, so it puts every non-equal name in category 2.
        /// </summary>
        internal static int GetRemoteProjectMatchCategory(string? primaryProjectName, string remoteProjectName)
        {
            var normalizedPrimary = NormalizeProjectName(primaryProjectName);
            var normalizedRemote = NormalizeProjectName(remoteProjectName);

            if (string.Equals(primaryProjectName, remoteProjectName, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(normalizedPrimary, normalizedRemote, StringComparison.Ordinal))
            {
                return 1;
            }

            if (normalizedPrimary.Contains(normalizedRemote, StringComparison.Ordinal) || normalizedRemote.Contains(normalizedPrimary, StringComparison.Ordinal))
            {
                return 2;
            }

            var primaryTokens = SplitProjectNameTokens(primaryProjectName);
            var remoteTokens = SplitProjectNameTokens(remoteProjectName);
            if (primaryTokens.Intersect(remoteTokens, StringComparer.Ordinal).Any())
            {
                return 3;
            }

            return 4;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased; for example "Proj-01 A" becomes "proj01a".
        /// Null gives an empty string.
        /// </summary>
        internal static string NormalizeProjectName(string? value)
        {
            return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        /// <summary>
        /// Splits on space, underscore, hyphen and dot, then normalizes each part and drops empty
        /// ones; for example "Site_A-2.v1" gives site, a, 2 and v1.
        /// </summary>
        internal static string[] SplitProjectNameTokens(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<string>();
            }

            return value
                .Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(NormalizeProjectName)
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToArray();
        }

        /// <summary>
        /// Edit distance with a single row of costs. For example "kitten" to "sitting" is 3. An
        /// empty side gives the other side's length.
        /// </summary>
        internal static int GetLevenshteinDistance(string? source, string? target)
        {
            if (string.IsNullOrEmpty(source))
            {
                return string.IsNullOrEmpty(target) ? 0 : target.Length;
            }

            if (string.IsNullOrEmpty(target))
            {
                return source.Length;
            }

            var distances = new int[target.Length + 1];
            for (var j = 0; j <= target.Length; j++)
            {
                distances[j] = j;
            }

            for (var i = 1; i <= source.Length; i++)
            {
                // Holds the previous row's value at j−1 before it is overwritten, which the
                // substitution step needs.
                var previousDiagonal = distances[0];
                distances[0] = i;

                for (var j = 1; j <= target.Length; j++)
                {
                    var currentValue = distances[j];
                    var cost = source[i - 1] == target[j - 1] ? 0 : 1;
                    // Minimum of deletion (value above + 1), insertion (value to the left + 1) and
                    // substitution (diagonal + 0 or 1).
                    distances[j] = Math.Min(
                        Math.Min(distances[j] + 1, distances[j - 1] + 1),
                        previousDiagonal + cost);
                    previousDiagonal = currentValue;
                }
            }

            return distances[target.Length];
        }

        /// <summary>
        /// Strips the root and its slash when the path lies under it, ignoring case. Otherwise only
        /// the leaf name is returned. For example, root "/p" and path "/p/a/b.x" give "a/b.x",
        /// while "/q/b.x" gives "b.x".
        /// </summary>
        internal static string GetRelativeRemotePath(string rootDirectory, string fullPath)
        {
            var normalizedRoot = NormalizeDirectoryPath(rootDirectory);
            var normalizedPath = NormalizeRemotePath(fullPath);
            if (normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedPath[(normalizedRoot.Length + 1)..];
            }

            return GetRemoteLeafName(normalizedPath);
        }

        /// <summary>
        /// Last segment after normalizing. For example "/a/b/" gives "b", and an empty path gives
        /// "" because it normalizes to "/".
        /// </summary>
        internal static string GetRemoteLeafName(string remotePath)
        {
            var normalized = NormalizeDirectoryPath(remotePath);
            var index = normalized.LastIndexOf('/');
            return index < 0 ? normalized : normalized[(index + 1)..];
        }

        /// <summary>
        /// Log entry for one selected folder, with the source details keyed by remote path and the
        /// merge summary keyed by full local path. Either is empty or null when that step didn't
        /// run.
        /// </summary>
        private TransferLogItem BuildLogItem(DownloadItem item)
            => new()
            {
                RemotePath = item.RemotePath,
                LocalPath = item.LocalPath,
                SourceDetails = _transferLog.SourceDetails.TryGetValue(item.RemotePath, out var source)
                    ? source
                    : Array.Empty<(string Label, string Detail)>(),
                Merge = _transferLog.MergeOutcomes.GetValueOrDefault(Path.GetFullPath(item.LocalPath))
            };

        /// <summary>
        /// One queued request: remote source, local destination, and whether it is a folder.
        /// </summary>
        private sealed record DownloadItem(string RemotePath, string LocalPath, bool IsDirectory);

        /// <summary>
        /// StagedLocalPath is where the pipeline downloads and merges; FinalLocalPath is the user's
        /// destination, reached only by the final copy.
        /// </summary>
        private sealed record StagedDownloadItem(
            string RemotePath,
            string FinalLocalPath,
            string StagedLocalPath,
            bool IsDirectory);

        /// <summary>
        /// PrimaryRemotePath is the selected project on the instrument and SecondaryProjectPath is
        /// the receiver project the user picked. The Rx and Tx entries say which of the two holds
        /// each role.
        /// </summary>
        internal sealed record XTemProjectMapping(
            string PrimaryRemotePath,
            string SecondaryProjectPath,
            XTemProjectLocation RxProjectLocation,
            string RxProjectPath,
            XTemProjectLocation TxProjectLocation,
            string TxProjectPath);

        /// <summary>
        /// Primary is the connected instrument's client, Secondary is the receiver session's
        /// client.
        /// </summary>
        internal enum XTemProjectLocation
        {
            Primary,
            Secondary
        }

        /// <summary>
        /// Whether a project tree holds any *_Rx.ralnevan or *_Tx.ralnevan files.
        /// </summary>
        internal sealed record XTemProjectInspection(bool HasRxFiles, bool HasTxFiles);

        /// <summary>
        /// One project's download plan: its mapping, staging folder, the Rx and Tx
        /// source clients and the transmitter files to fetch.
        /// </summary>
        private sealed record XTemDownloadPlan(
            XTemProjectMapping Mapping,
            StagedDownloadItem StagedItem,
            SftpClient RxClient,
            SftpClient TxClient,
            List<string> RemoteTxFiles);

        /// <summary>
        /// One Tx file to fetch, with its local staged target and the client to read it from.
        /// </summary>
        private sealed record XTemTransmitterFileDownload(
            string RemotePath,
            string LocalPath,
            SftpClient SourceClient);

        /// <summary>
        /// One Rx file to fetch: the receiver path, the instrument folder to put it in, its file
        /// name, and the Tx partner's path and size for the warning text.
        /// </summary>
        internal sealed class DistributedReceiverSyncItem
        {
            public DistributedReceiverSyncItem(string rxPath, string destinationDirectory, string fileName, string txPath, long txFileSizeBytes)
            {
                RxPath = rxPath;
                DestinationDirectory = destinationDirectory;
                FileName = fileName;
                TxPath = txPath;
                TxFileSizeBytes = txFileSizeBytes;
            }

            public string RxPath { get; }
            public string DestinationDirectory { get; }
            public string FileName { get; }
            public string TxPath { get; }
            public long TxFileSizeBytes { get; }
        }

        /// <summary>
        /// Outcome of one receiver sync attempt. SyncedFiles and Warnings are filled only on
        /// success.
        /// </summary>
        private sealed record DistributedSyncResult(
            bool Succeeded,
            DownloadFailureKind FailureKind,
            string? FailureMessage,
            IReadOnlyList<string> Warnings,
            int SyncedFiles)
        {
            /// <summary>
            /// Success with an empty message; the warnings list defaults to empty so callers can
            /// read it without a null check.
            /// </summary>
            public static DistributedSyncResult Success(
                IReadOnlyList<string>? warnings = null,
                int syncedFiles = 0)
                => new(
                    Succeeded: true,
                    FailureKind: DownloadFailureKind.None,
                    FailureMessage: string.Empty,
                    Warnings: warnings ?? Array.Empty<string>(),
                    SyncedFiles: syncedFiles);

            /// <summary>
            /// A failure carries no warnings and no synced count, only the kind and the message.
            /// </summary>
            public static DistributedSyncResult Fail(DownloadFailureKind failureKind, string failureMessage)
                => new(
                    Succeeded: false,
                    FailureKind: failureKind,
                    FailureMessage: failureMessage,
                    Warnings: Array.Empty<string>(),
                    SyncedFiles: 0);
        }
    }
}
