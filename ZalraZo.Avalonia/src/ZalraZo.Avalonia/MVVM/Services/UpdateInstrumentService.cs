/*
 * Runs instrument maintenance over the connection service's SSH and SFTP clients: SAPI and
 * firmware package updates, calibration editing, licence replacement and protocol upload. Each
 * public entry point checks both clients and classifies the connected instrument type. For
 * dual-node setups it resolves and usually pings the peer before asking the user for a file.
 * Remote work runs inside a progress dialog reporting (status, step, totalSteps, percent):
 * packages are checked locally, staged and extracted remotely, and handed to SapiUpdate or
 * FirmwareUpdate. Dual-node workflows reach the peer through the connected node, copy the package
 * there with scp, and update the connected node before the peer.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using FileReaderNET;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services.Instrument;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// The class holds no state beyond its readonly dependencies. Every operation reads the
    /// connection, OS flag, instrument type, hosts and licence status from the connection service
    /// at call time, so a reconnect between calls is seen by the next call.
    /// </summary>
    public class UpdateInstrumentService : IUpdateInstrumentService, IService

    {
        /// <summary>
        /// This service is the source of the live SshClient and SftpClient, IsLinuxOs, the
        /// connected instrument type, the Tx and Rx source hosts, receiver availability and licence
        /// expiration. None of these values is cached here.
        /// </summary>
        private readonly IConnectionService _connectionService;
        /// <summary>
        /// Both roots are joined directly to "Sapi", "Protocols" or "Sapi/Sapi.ini" with no
        /// separator added, so each must already end in one.
        /// </summary>
        private readonly string _remoteInstrumentDirectoryLinux;
        private readonly string _remoteInstrumentDirectoryWindows;
        private readonly IProgressService _progressService;
        private readonly IMessageService _messageService;
        private readonly IFileDialogService _fileDialogService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// These hold the SAPI and firmware install logic. The SapiUpdate instance is bound to the
        /// Sapi folders under both roots at construction.
        /// </summary>
        private readonly SapiUpdate _sapiUpdate;
        private readonly FirmwareUpdate _firmwareUpdate;


        private const string BootPartition = "/run/media/mmcblk0p1";
        private const string BootPartition_Sapi = @"/media/tem/teminstrument/Sapi";

        /// <summary>
        /// This address is used as the peer when an xTEM connected node reports TransceiverMode Rx,
        /// because that branch reads no peer address from Sapi.ini.
        /// </summary>
        private const string XTemTxHostIp = "192.168.192.1";

        // String names that identify each Service
        public string ServiceName => "Update Instrument Service";

        public UpdateInstrumentService(
            IConnectionService connectionService,
            string remoteInstrumentDirectoryLinux,
            string remoteInstrumentDirectoryWindows,
            IProgressService progressService,
            IMessageService messageService,
            IFileDialogService fileDialogService,
            IDialogService dialogService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _remoteInstrumentDirectoryLinux = remoteInstrumentDirectoryLinux ?? throw new ArgumentNullException(nameof(remoteInstrumentDirectoryLinux));
            _remoteInstrumentDirectoryWindows = remoteInstrumentDirectoryWindows ?? throw new ArgumentNullException(nameof(remoteInstrumentDirectoryWindows));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _sapiUpdate = new SapiUpdate(_remoteInstrumentDirectoryLinux + "Sapi", _remoteInstrumentDirectoryWindows + "Sapi");
            _firmwareUpdate = new FirmwareUpdate();
        }

        /// <summary>
        /// Uploads the SAPI software to the instrument via SSH. It checks if the client is connected.
        /// The instrument is a Windows or Linux based environment, it updates accordingly.
        /// </summary>
        public async Task<bool> UpdateSapiAsync()
        {
            // The || short-circuits, so when SSH is down the SFTP check and its duplicate error
            // message are skipped.
            if (!IsClientConnected(_connectionService.SshClient, "Instrument is not connected! Connect first") ||
                !IsClientConnected(_connectionService.SftpClient, "Instrument is not connected! Connect first"))
                return false;

            // Dual-node readiness is checked before the package file dialog, so a missing,
            // misconfigured or unreachable peer stops the update before a file is picked or
            // uploaded. xTEM is tested first, so an xTEM instrument takes the InstConfig.ini-based
            // routing check even if its architecture is also dual-Linux.
            var classification = GetConnectedInstrumentClassification();
            if (_connectionService.IsLinuxOs && classification.ProductType == InstrumentType.xTEM)
            {
                if (!await EnsureXTemSapiNodesReadyAsync(classification))
                {
                    return false;
                }
            }
            else if (_connectionService.IsLinuxOs && classification.Architecture == DownloadArchitecture.DualBoxDualLinux)
            {
                if (!await EnsureDualLinuxRemoteNodeReadyAsync(classification))
                {
                    return false;
                }
            }

            // An empty string means the file dialog was cancelled, and the update ends with false.
            var localZipFilePath = await GetUpdatePackagePathAsync();
            if (string.IsNullOrWhiteSpace(localZipFilePath))
                return false;


            // The progress service's result is returned. An exception from a workflow leaves the
            // lambda wrapped in an InvalidOperationException with an "Update failed:" prefix and
            // the original as its inner exception.
            return await _progressService.ShowProgressDialogAsync(
            "Updating SAPI",
            async (progress, cancellationToken) =>
            {
                try
                {
         
                    progress.Report(("Preparing for update...", 0, 1, 0));

                    // IsLinuxOs alone picks the OS family. The Linux branch then chooses
                    // single-box, dual-node or xTEM from the classification captured before the
                    // dialog opened.
                    if (_connectionService.IsLinuxOs)
                    {
                        await ExecuteLinuxSapiWorkflowAsync(classification, localZipFilePath, progress, cancellationToken);
                    }
                    else
                    {
                        await ExecuteWindowsSapiWorkflowAsync(localZipFilePath, progress, cancellationToken);
                    }

                    progress.Report(("Update completed successfully.", 1, 1, 100));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Update failed: {ex.Message}", ex);
                }
            }) ;
        }

        public async Task<bool> UpdateFirmwareAsync()
        {
            if (!IsClientConnected(_connectionService.SshClient, "Instrument is not connected! Connect first") ||
               !IsClientConnected(_connectionService.SftpClient, "Instrument is not connected! Connect first"))
                return false;

            var classification = GetConnectedInstrumentClassification();
            // On dual-Linux instruments, the Rx named in Sapi.ini must answer a ping before the
            // power warning or file dialog appears.
            if (_connectionService.IsLinuxOs && classification.Architecture == DownloadArchitecture.DualBoxDualLinux)
            {
                if (!await EnsureDualLinuxRemoteNodeReadyAsync(classification))
                {
                    return false;
                }
            }

            // Other distributed architectures rely on the connection service's IsReceiverAvailable
            // flag instead. Dual-Linux is excluded because its peer was just pinged directly.
            if (RequiresSecondaryUpdateNode(classification) &&
                classification.Architecture != DownloadArchitecture.DualBoxDualLinux &&
                !_connectionService.IsReceiverAvailable)
            {
                await _messageService.ShowErrorAsync("Receiver offline. Firmware update cannot proceed until the receiver is powered on and reachable.", "Receiver Not Available");
                return false;
            }

            // The confirmation comes after the connectivity checks and before the file dialog.
            // Declining returns false with nothing changed on the instrument.
            if (!await _messageService.ShowConfirmationAsync("⚠️ WARNING: Ensure the instrument has more than 25% power before proceeding. Do NOT turn off during the upgrade. Do you want to continue?", "⚠️ WARNING"))
                return false;

             var localZipFilePath = await GetUpdatePackagePathAsync();
            if (string.IsNullOrWhiteSpace(localZipFilePath))
                return false;

            // The flag is set inside the progress lambda and read after the dialog returns. Each
            // firmware workflow returns true when it completes, so a successful dialog is followed
            // by the reboot countdown.
            bool pendingCountdown = false;

            
            if (await _progressService.ShowProgressDialogAsync(
            "Updating Firmware",
            async (progress, cancellationToken) =>
            {
                try
                {

                    progress.Report(("Preparing for Firmware update...", 0, 1, 0));


                    if (_connectionService.IsLinuxOs)
                    {
                        pendingCountdown = await ExecuteLinuxFirmwareWorkflowAsync(classification, localZipFilePath, progress, cancellationToken);
                    }
                    else
                    {
                        pendingCountdown = await ExecuteWindowsFirmwareWorkflowAsync(localZipFilePath, progress, cancellationToken);
                    }

                    progress.Report(("Update completed successfully.", 1, 1, 100));


                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Update failed: {ex.Message}", ex);
                }
            }))
            {
                // The countdown is a separate progress dialog opened after the update dialog has
                // closed.
                if (pendingCountdown)
                {
                    await ShowRebootCountdownAsync();
                }
                return true;
            }
            else
            {
                return false;
            }


        }

        public async Task<bool> UpdateCalibrationAsync()
        {
            if (!IsClientConnected(_connectionService.SshClient, "Instrument is not connected! Connect first") ||
                !IsClientConnected(_connectionService.SftpClient, "Instrument is not connected! Connect first"))
                return false;

            // Both folders follow the connected OS. The calibration service edits InstConfig.ini
            // under the Sapi folder, and the view model also receives the Protocols folder.
            var sapiDir = _connectionService.IsLinuxOs ? _remoteInstrumentDirectoryLinux + "Sapi" : _remoteInstrumentDirectoryWindows + "Sapi";
            var protocolDir = _connectionService.IsLinuxOs ? _remoteInstrumentDirectoryLinux + "Protocols" : _remoteInstrumentDirectoryWindows + "Protocols";


            bool success;
            try
            {
                // The view and view model are created on the UI thread. A fresh
                // UpdateCalibrationIdService is made for each dialog, so the trailer it keeps
                // between load and save lasts only as long as this dialog.
                var result = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
     
                    var dialog = new UpdateCalibrationView();
                    var updateCalService = new UpdateCalibrationIdService(_connectionService.SftpClient, sapiDir);
                    var viewModel = new UpdateCalibrationViewModel(_connectionService.SshClient, _connectionService.SftpClient, sapiDir, protocolDir, updateCalService, _progressService, _messageService, _dialogService);
                    dialog.DataContext = viewModel;

   
                    // The dialog is shown modally over the main window when the app runs under a
                    // desktop lifetime that has one. Its bool? result decides whether SAPI is
                    // restarted.
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    {
                        var mainWindow = lifetime.MainWindow;
                        if (mainWindow != null)
                            return await dialog.ShowDialog<bool?>(mainWindow);
                    }

                    // Without a main window the dialog is shown modelessly and false is returned
                    // at once, so no restart follows whatever the user does in it.
                    dialog.Show(); 
                    return false;
                });

                // A null result, from a dialog closed without a value, counts as not saved.
                success = result ?? false;
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Calibration update failed: {ex.Message}", "Error occurred");
                success = false;
            }

            // SAPI is restarted only after the dialog confirmed a save, so the instrument loads
            // the edited calibration.
            if (success)
            {
                try
                {
                    await RestartSapiServiceAsync();
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed restart still returns true because the calibration file itself was
                    // written. The warning asks the user to restart SAPI by hand.
                    await _messageService.ShowWarningAsync(
                        "The calibration was updated, but SAPI could not be restarted: " + ex.Message + Environment.NewLine +
                        Environment.NewLine +
                        "Restart SAPI on the instrument so the new calibration takes effect.",
                        "Calibration Updated");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Restarts the SAPI service on the connected instrument so a freshly
        /// uploaded calibration is picked up immediately, with visible
        /// progress. Throws if the restart fails.
        /// </summary>
        private async Task RestartSapiServiceAsync()
        {
            var success = await _progressService.ShowProgressDialogAsync(
                "Restarting SAPI",
                async (progress, cancellationToken) =>
                {
                    // step is incremented on every report, giving steps 0, 1, … out of 5. The
                    // Linux path reports twice (50 then 100), so it ends on step 1.
                    int step = 0;
                    await RunSapiRestartCommandsAsync(
                        _connectionService.SshClient,
                        (status, percent) => progress.Report((status, step++, 5, percent)));
                },
                autoClose: false);

            // A false result from the dialog is turned into an exception so that
            // UpdateCalibrationAsync's catch shows the could-not-restart warning.
            if (!success)
            {
                throw new InvalidOperationException("SAPI restart failed. See the restart error for details.");
            }
        }

        /// <summary>
        /// Restarts SAPI over an established SSH connection. Linux nodes run
        /// <c>systemctl restart sapi</c> directly; Windows instruments go through
        /// <see cref="SapiUpdate.RestartWindowsSapiAsync"/>.
        /// </summary>
        private async Task RunSapiRestartCommandsAsync(SshClient ssh, Action<string, double>? report = null)
        {
            // On Linux, 50 is reported before the systemctl call and 100 after it. On Windows,
            // progress reporting is left to SapiUpdate.RestartWindowsSapiAsync.
            if (!_connectionService.IsLinuxOs)
            {
                await SapiUpdate.RestartWindowsSapiAsync(new SshRemoteShell(ssh), report);
            }
            else
            {
                report?.Invoke("Restarting SAPI service to apply changes…", 50);
                await ExecuteCommandAsync(ssh, "systemctl restart sapi");
                report?.Invoke("SAPI restarted.", 100);
            }
        }

        /// <summary>
        /// Uploads a licence file to the connected instrument (and, on dual-node
        /// Linux instruments, optionally to its peer), restarts SAPI, and reports
        /// the resulting licence status.
        /// </summary>
        public async Task<bool> UpdateLicenseAsync()
        {
            if (!IsClientConnected(_connectionService.SshClient, "Instrument is not connected! Connect first") ||
                !IsClientConnected(_connectionService.SftpClient, "Instrument is not connected! Connect first"))
                return false;

            var classification = GetConnectedInstrumentClassification();
            // Only Linux dual-Linux instruments get the per-node Tx/Rx dialog. Every other
            // instrument, including Windows ones, takes the single-node path.
            if (_connectionService.IsLinuxOs && classification.Architecture == DownloadArchitecture.DualBoxDualLinux)
            {
                return await UpdateLicenseDualLinuxAsync(classification);
            }

            return await UpdateLicenseSingleNodeAsync();
        }

        private async Task<bool> UpdateLicenseSingleNodeAsync()
        {
            var selectedFiles = await _fileDialogService.OpenFileDialogAsync(
                "Select License File",
                new List<FileTypeFilter> { new("License files", "*.lic", "*.jwt") },
                allowMultiple: false);
            // Cancelling the picker yields an empty selection and ends without opening a progress
            // dialog.
            if (!selectedFiles.Any())
            {
                return false;
            }

            var localFilePath = selectedFiles.First();

            var sapiDir = _connectionService.IsLinuxOs
                ? _remoteInstrumentDirectoryLinux + "Sapi"
                : _remoteInstrumentDirectoryWindows + "Sapi";
            // The chosen file is always stored as Sapi.lic, whether it was a .lic or a .jwt file.
            var remoteFilePath = sapiDir + "/Sapi.lic";

            var success = await _progressService.ShowProgressDialogAsync(
                "Updating License",
                async (progress, cancellationToken) =>
                {
                    try
                    {
                        progress.Report(("Updating license...", 0, 4, 10));

                        // A failed backup does not stop the upload. Its result only decides later
                        // whether a restore is attempted. The backup script's existence test makes
                        // a missing licence a no-op rather than an error.
                        var backedUp = await BackupExistingLicenseAsync(
                            _connectionService.SshClient, sapiDir, _connectionService.IsLinuxOs);

                        using (var localFileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The local file is opened read-only with FileShare.Read. The SFTP
                            // upload runs on the thread pool and overwrites any existing remote
                            // file.
                            await Task.Run(() => _connectionService.SftpClient.UploadFile(localFileStream, remoteFilePath, true), cancellationToken);
                        }

                        progress.Report(("License uploaded. Restarting SAPI...", 1, 4, 35));

                        // Every restart status is pinned to step 1 at 45, whatever percent the
                        // restart itself reports.
                        await RunSapiRestartCommandsAsync(
                            _connectionService.SshClient,
                            (status, _) => progress.Report((status, 1, 4, 45)));

                        // The refresh reports 60, 80 and possibly 90. Percents of 80 or more map
                        // to step 3 and lower ones to step 2, so the steps read 2, 3 and then 3
                        // again out of 4.
                        if (!await RefreshSapiInfoAfterRestartAsync((status, percent) =>
                            progress.Report((status, percent >= 80 ? 3 : 2, 4, percent))))
                        {
                            // The && skips the restore when the backup failed. In that case
                            // restored stays false and the message says the previous licence could
                            // not be put back.
                            var restored = backedUp && await TryRestoreLicenseAsync(
                                _connectionService.SshClient, sapiDir, _connectionService.IsLinuxOs);

                            // This is thrown inside the try, so the catch below wraps it again
                            // with a "License update failed:" prefix.
                            throw new InvalidOperationException(
                                "The licence file was uploaded, but SAPI did not report a licence status afterwards." +
                                Environment.NewLine + Environment.NewLine +
                                (restored
                                    ? "The previous licence has been put back and SAPI restarted. The instrument is as it was before."
                                    : "The previous licence could NOT be restored automatically. Check the instrument before using it."));
                        }

                        progress.Report(("License update completed.", 4, 4, 100));
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"License update failed: {ex.Message}", ex);
                    }
                });

            // LicenseExpiration was just refreshed by RefreshSapiInfoAfterRestartAsync, so the
            // message describes the licence SAPI loaded after the restart.
            if (success)
            {
                await _messageService.ShowInformationAsync(
                    LicenseStatusFormatter.Describe(_connectionService.LicenseExpiration),
                    "License Update Result");
            }

            return success;
        }

        private async Task<bool> UpdateLicenseDualLinuxAsync(InstrumentClassification classification)
        {
            // Routing is resolved without a ping. The peer is pinged further down only when a
            // licence has actually been chosen for it.
            var routingResult = await ResolveDualLinuxNodeRoutingAsync(classification);
            if (routingResult.Routing is null)
            {
                await _messageService.ShowErrorAsync(
                    routingResult.ErrorMessage ?? $"{classification.DisplayName} license node routing could not be resolved.",
                    routingResult.ErrorTitle ?? "License Update Failed");
                return false;
            }

            var routing = routingResult.Routing;
            // The labels put "(connected)" on the connected node and the peer's address on the
            // other. A connected Tx, for example, gives "Tx (connected)" and "Rx (<peer
            // address>)".
            var connectedIsTx = string.Equals(routing.ConnectedRole, "Tx", StringComparison.OrdinalIgnoreCase);
            var txNodeLabel = connectedIsTx ? "Tx (connected)" : $"Tx ({routing.PeerHostIp})";
            var rxNodeLabel = connectedIsTx ? $"Rx ({routing.PeerHostIp})" : "Rx (connected)";

            // The view model is assigned inside the UI-thread lambda so the paths entered in the
            // dialog can be read after it closes.
            UpdateLicenseViewModel? dialogViewModel = null;
            bool? dialogResult;
            try
            {
                dialogResult = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var dialog = new UpdateLicenseView();
                    dialogViewModel = new UpdateLicenseViewModel(txNodeLabel, rxNodeLabel, _fileDialogService);
                    dialog.DataContext = dialogViewModel;

                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    {
                        var mainWindow = lifetime.MainWindow;
                        if (mainWindow != null)
                        {
                            return await dialog.ShowDialog<bool?>(mainWindow);
                        }
                    }

                    dialog.Show();
                    return false;
                });
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"License update failed: {ex.Message}", "Error occurred");
                return false;
            }

            // Anything but an explicit true, including the modeless fallback's false, ends without
            // changing either node.
            if (dialogResult != true || dialogViewModel is null)
            {
                return false;
            }

            // A blank path means that node is skipped. Non-blank paths are trimmed before use.
            var txNodePath = string.IsNullOrWhiteSpace(dialogViewModel.TxLicensePath)
                ? null
                : dialogViewModel.TxLicensePath.Trim();
            var rxNodePath = string.IsNullOrWhiteSpace(dialogViewModel.RxLicensePath)
                ? null
                : dialogViewModel.RxLicensePath.Trim();

            if (txNodePath is null && rxNodePath is null)
            {
                return false;
            }

            // The Tx and Rx paths are remapped to connected and peer, so the upload and restart
            // steps below do not depend on which role is connected.
            var connectedNodePath = connectedIsTx ? txNodePath : rxNodePath;
            var peerNodePath = connectedIsTx ? rxNodePath : txNodePath;
            var connectedLabel = connectedIsTx ? txNodeLabel : rxNodeLabel;
            var peerLabel = connectedIsTx ? rxNodeLabel : txNodeLabel;

            // The peer is pinged here, before the progress dialog, only when it has a licence to
            // receive. With its row left empty, only the connected node is touched.
            if (peerNodePath is not null)
            {
                try
                {
                    var peerReachable = await IsHostReachableAsync(_connectionService.SshClient, routing.PeerHostIp);
                    if (!peerReachable)
                    {
                        await _messageService.ShowErrorAsync(
                            $"{classification.DisplayName} {routing.PeerRole} unit at {routing.PeerHostIp} is not reachable. Ensure it is powered on and reachable, then try again - or leave its license row empty to update only the connected node.",
                            $"{routing.PeerRole} Not Available");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    await _messageService.ShowErrorAsync(
                        $"Failed to verify the {classification.DisplayName} {routing.PeerRole} unit at {routing.PeerHostIp}: {ex.Message}",
                        $"{routing.PeerRole} Not Available");
                    return false;
                }
            }

            var sapiDir = _remoteInstrumentDirectoryLinux + "Sapi";

            var success = await _progressService.ShowProgressDialogAsync(
                "Updating License",
                async (progress, cancellationToken) =>
                {
                    // The peer session is opened before any file is written, so a failure to reach
                    // the peer aborts before either node's licence changes.
                    DistributedLinuxSession? peerSession = null;

                    try
                    {
                        if (peerNodePath is not null)
                        {
                            progress.Report(($"Connecting to {peerLabel}...", 0, 5, 5));
                            peerSession = await DistributedLinuxSessionFactory.OpenAsync(_connectionService.SshClient, routing.PeerHostIp, cancellationToken)
                                .ConfigureAwait(false);
                        }

                        if (connectedNodePath is not null)
                        {
                            progress.Report(($"Updating license on {connectedLabel}...", 1, 7, 20));
                            // Each selected node is backed up and uploaded before any SAPI
                            // restart, so both nodes hold their new files before either SAPI
                            // restarts.
                            await BackupExistingLicenseAsync(_connectionService.SshClient, sapiDir, isLinux: true);
                            await UploadFileAsync(connectedNodePath, sapiDir + "/Sapi.lic");
                        }

                        if (peerNodePath is not null && peerSession is not null)
                        {
                            progress.Report(($"Updating license on {peerLabel}...", 2, 7, 35));
                            await BackupExistingLicenseAsync(peerSession.SshClient, sapiDir, isLinux: true);
                            // The peer upload goes through the peer session's own SFTP client, to
                            // the same Sapi path as on the connected node.
                            await UploadFileAsync(peerSession.SftpClient, peerNodePath, sapiDir + "/Sapi.lic");
                        }

                        if (connectedNodePath is not null)
                        {
                            progress.Report(($"Restarting SAPI on {connectedLabel}...", 3, 7, 50));
                            await ExecuteCommandAsync(_connectionService.SshClient, "systemctl restart sapi");
                        }

                        if (peerNodePath is not null && peerSession is not null)
                        {
                            progress.Report(($"Restarting SAPI on {peerLabel}...", 4, 7, 60));
                            await ExecuteCommandAsync(peerSession.SshClient, "systemctl restart sapi");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"License update failed: {ex.Message}", ex);
                    }
                    finally
                    {
                        // The peer session is disposed before verification, which only queries the
                        // connected node.
                        peerSession?.Dispose();
                    }

                    // Steps 5 and 6 of 7 use the same at-or-above-80 split as the single-node
                    // path.
                    if (!await RefreshSapiInfoAfterRestartAsync((status, percent) =>
                        progress.Report((status, percent >= 80 ? 6 : 5, 7, percent))))
                    {
                        throw new InvalidOperationException(
                            "The licence files were uploaded, but SAPI did not report a licence status afterwards. Check the instrument before relying on the new licence.");
                    }

                    progress.Report(("License update completed.", 7, 7, 100));
                });

            if (!success)
            {
                return false;
            }

            var connectedStatus = LicenseStatusFormatter.Describe(_connectionService.LicenseExpiration);
            // The peer's status is known only when the connected node is Tx and the receiver is
            // available, in which case LicenseExpiration_Rx is described. When connected to Rx,
            // the Tx status is reported as unknown.
            var peerStatus = !connectedIsTx
                ? "status unknown (connected to the Rx node - run Instrument Info from the Tx to verify)"
                : (_connectionService.IsReceiverAvailable
                    ? LicenseStatusFormatter.Describe(_connectionService.LicenseExpiration_Rx)
                    : "status unknown (receiver not available - use Instrument Info to re-check)");

            // The statuses are mapped back to Tx and Rx order for the final message.
            var txResult = connectedIsTx ? connectedStatus : peerStatus;
            var rxResult = connectedIsTx ? peerStatus : connectedStatus;
            var message = $"Tx: {txResult}\n" +
                          $"Rx: {rxResult}";

            await _messageService.ShowInformationAsync(message, "License Update Result");
            return true;
        }

        /// <summary>
        /// Copies the licence file already on the node (if there is one) to
        /// <c>Sapi.lic.bak</c> before an update replaces it.
        /// </summary>
        private static async Task<bool> BackupExistingLicenseAsync(SshClient sshClient, string sapiDir, bool isLinux)
        {
            // Any exception, including a failed remote command, yields false instead of
            // propagating. The Linux script copies only when Sapi.lic exists, and the Windows
            // script does the same through Test-Path.
            try
            {
                if (isLinux)
                {
                    var licensePath = sapiDir + "/Sapi.lic";
                    await ExecuteCommandAsync(sshClient, RemoteUpdateCommands.BuildLinuxScriptCommand(
                        $"if [ -f {RemoteUpdateCommands.QuoteLinux(licensePath)} ]; then " +
                        $"cp -f {RemoteUpdateCommands.QuoteLinux(licensePath)} {RemoteUpdateCommands.QuoteLinux(licensePath + ".bak")}; fi"));
                }
                else
                {
                    await RemoteUpdateCommands.ExecuteWindowsScriptAsync(sshClient,
                        $"$licence = Join-Path {RemoteUpdateCommands.QuoteWindowsPath(sapiDir)} 'Sapi.lic'; " +
                        "if (Test-Path -LiteralPath $licence -PathType Leaf) { Copy-Item -LiteralPath $licence -Destination ($licence + '.bak') -Force }",
                        "Backing up the existing licence");
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the backed-up licence back (used when SAPI does not pick up
        /// the freshly uploaded file).
        /// </summary>
        private async Task<bool> TryRestoreLicenseAsync(SshClient sshClient, string sapiDir, bool isLinux)
        {
            // Any exception returns false. The Windows script throws when there is no .bak file,
            // which lands in the catch. On Linux, the copy runs only if the .bak file exists.
            try
            {
                if (isLinux)
                {
                    var licensePath = sapiDir + "/Sapi.lic";
                    await ExecuteCommandAsync(sshClient, RemoteUpdateCommands.BuildLinuxScriptCommand(
                        $"test -f {RemoteUpdateCommands.QuoteLinux(licensePath + ".bak")} && " +
                        $"cp -f {RemoteUpdateCommands.QuoteLinux(licensePath + ".bak")} {RemoteUpdateCommands.QuoteLinux(licensePath)}"));
                }
                else
                {
                    await RemoteUpdateCommands.ExecuteWindowsScriptAsync(sshClient,
                        $"$licence = Join-Path {RemoteUpdateCommands.QuoteWindowsPath(sapiDir)} 'Sapi.lic'; " +
                        "if (!(Test-Path -LiteralPath ($licence + '.bak') -PathType Leaf)) { throw 'No licence backup to restore.' }; " +
                        "Copy-Item -LiteralPath ($licence + '.bak') -Destination $licence -Force",
                        "Restoring the previous licence");
                }

                // SAPI is restarted after the copy so the restored licence is loaded. No progress
                // is reported for this restart.
                await RunSapiRestartCommandsAsync(sshClient);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for SAPI to restart after a licence change and re-reads the
        /// connected node's API info so the licence expiration reflects the
        /// new licence immediately. If the status is still unresolved, waits
        /// once more and re-reads it. Returns false only when reading the API
        /// info fails.
        /// </summary>
        private async Task<bool> RefreshSapiInfoAfterRestartAsync(Action<string, double>? report = null)
        {
            // Fixed 3-second waits are used: one before the first read and, only if needed, one
            // before a single retry, so there are at most two reads.
            report?.Invoke("Waiting for SAPI to restart...", 60);
            await Task.Delay(TimeSpan.FromSeconds(3));

            report?.Invoke("Verifying new license information...", 80);
            try
            {
                await _connectionService.GetAllApiVersionInfoAsync();
            }
            catch
            {
                return false;
            }

            // A status still unresolved after the retry is not treated as an error. True is
            // returned and the formatter describes whatever status is stored.
            if (IsLicenseStatusUnresolved(_connectionService.LicenseExpiration))
            {
                report?.Invoke("SAPI is still starting, verifying again...", 90);
                await Task.Delay(TimeSpan.FromSeconds(3));
                try
                {
                    await _connectionService.GetAllApiVersionInfoAsync();
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True while the licence status is still "Requesting..." or
        /// "Information not available".
        /// </summary>
        private static bool IsLicenseStatusUnresolved(string licenseExpiration)
        {
            // A null or empty status counts as resolved. Only the two placeholder prefixes,
            // compared case-insensitively, count as unresolved.
            return !string.IsNullOrEmpty(licenseExpiration) &&
                   (licenseExpiration.StartsWith("Requesting", StringComparison.OrdinalIgnoreCase) ||
                    licenseExpiration.StartsWith("Information not available", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opens the upload-protocols dialog and pushes the selected files to
        /// the connected instrument and, on xTEM instruments, to its peer node
        /// when that node is reachable.
        /// </summary>
        public async Task<bool> UploadProtocolAsync()
        {
            if (!IsClientConnected(_connectionService.SshClient, "Instrument is not connected! Connect first") ||
                !IsClientConnected(_connectionService.SftpClient, "Instrument is not connected! Connect first"))
                return false;

            // Folders follow the connected OS. The calibration service built from the Sapi folder
            // is passed to the upload view model alongside the protocol service.
            var sapiDir = _connectionService.IsLinuxOs
                ? _remoteInstrumentDirectoryLinux + "Sapi"
                : _remoteInstrumentDirectoryWindows + "Sapi";
            var protocolDir = _connectionService.IsLinuxOs
                ? _remoteInstrumentDirectoryLinux + "Protocols"
                : _remoteInstrumentDirectoryWindows + "Protocols";

            var classification = GetConnectedInstrumentClassification();
            DistributedLinuxSession? peerSession = null;
            var primaryNodeLabel = "the instrument";
            string? peerNodeLabel = null;

            // Only xTEM instruments on Linux look for a second node. Every other instrument
            // uploads to the connected node alone.
            if (_connectionService.IsLinuxOs && classification.ProductType == InstrumentType.xTEM)
            {
                var routingResult = await ResolveDualLinuxNodeRoutingAsync(classification);
                // A routing failure does not abort the upload. The labels become generic and,
                // after a warning, protocols go to the connected node only.
                if (routingResult.Routing is null)
                {
                    primaryNodeLabel = "this node";
                    peerNodeLabel = "the other node";
                    await _messageService.ShowWarningAsync(
                        (routingResult.ErrorMessage ?? "The second node could not be resolved.") + "\n\nProtocols will be uploaded to the connected node only.",
                        routingResult.ErrorTitle ?? "Second Node Not Available");
                }
                else
                {
                    var routing = routingResult.Routing;
                    primaryNodeLabel = routing.ConnectedRole;
                    peerNodeLabel = routing.PeerRole;

                    string? peerFailureDetail = null;
                    // The peer session is opened only after a successful ping, with no
                    // cancellation token. A ping or connect exception is kept as detail for the
                    // warning.
                    try
                    {
                        if (await IsHostReachableAsync(_connectionService.SshClient, routing.PeerHostIp))
                            peerSession = await DistributedLinuxSessionFactory.OpenAsync(_connectionService.SshClient, routing.PeerHostIp, CancellationToken.None)
                                .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        peerFailureDetail = ex.Message;
                        peerSession = null;
                    }

                    // peerSession stays null both when the ping fails and when opening throws.
                    // Either way, the upload continues to the connected node only.
                    if (peerSession is null)
                    {
                        // Protocols only reach the connected node when the second unit is not online.
                        await _messageService.ShowWarningAsync(
                            $"The {routing.PeerRole} unit at {routing.PeerHostIp} is not online or could not be reached" +
                            (peerFailureDetail is null ? string.Empty : $" ({peerFailureDetail})") + ".\n\n" +
                            $"Protocols will be uploaded to {primaryNodeLabel} only. Upload them again once the {routing.PeerRole} unit is available so both nodes carry the same protocols.",
                            $"{routing.PeerRole} Not Available");
                    }
                }
            }

            bool success;
            try
            {
                var result = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
     
                    var dialog = new UploadProtocolView();
                    var updateCalService = new UpdateCalibrationIdService(_connectionService.SftpClient, sapiDir);
                    // UpdateProtocolsService receives the peer's SFTP client, which is null when
                    // no peer session was opened, together with the node labels it uses in
                    // messages.
                    var viewModel = new UploadProtocolViewModel(
                        new UpdateProtocolsService(
                            _connectionService.SftpClient,
                            protocolDir,
                            peerSession?.SftpClient,
                            primaryNodeLabel,
                            peerNodeLabel),
                        updateCalService,
                        _progressService,
                        _messageService,
                        _fileDialogService);
                    dialog.DataContext = viewModel;

   
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    {
                        var mainWindow = lifetime.MainWindow;
                        if (mainWindow != null)
                            return await dialog.ShowDialog<bool?>(mainWindow);
                    }

                    dialog.Show(); 
                    return false;
                });

                success = result ?? false;
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Protocol upload failed: {ex.Message}", "Error occurred");
                success = false;
            }
            finally
            {
                // The peer session is disposed once the dialog call returns, whether it returned a
                // result, returned null or threw.
                peerSession?.Dispose();
            }

            return success;

        }


        private async Task ExecuteSingleBoxLinuxSapiWorkflowAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            // The package is checked locally before any remote command runs.
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            progress.Report(("Preparing directories...", 0, 6,10 ));

            // These are fixed /tmp paths. Staging deletes and recreates both folders first, so
            // files from an earlier run are removed.
            var tempDir = "/tmp/SapiUpdate";
            var extractDir = "/tmp/SapiExtract";
            var remoteZipPath = tempDir + "/update.zip";

            // The call resets the folders, uploads through the delegate, extracts, and returns the
            // payload folder resolved inside the extraction folder.
            var fullPath = await StageLinuxPackageFromLocalUploadAsync(
                _connectionService.SshClient,
                tempDir,
                extractDir,
                remoteZipPath,
                async remoteFilePath =>
                {
                    await UploadFileAsync(localZipFilePath, remoteFilePath);
                });

            progress.Report(("Checking required files...", 3, 6, 60));

            // The payload is checked against the resolved folder before the SingleNode install is
            // applied.
            await _sapiUpdate.ValidateLinuxPayloadAsync(_connectionService.SshClient, fullPath);

            progress.Report(("Installing files...", 5, 6,90 ));
            await _sapiUpdate.ApplyLinuxSapiUpdateAsync(UpdateNodeRole.SingleNode, _connectionService.SshClient, fullPath, cancellationToken);
            progress.Report(("SAPI update completed.", 6, 6,100));

        }

        private async Task ExecuteWindowsSapiWorkflowAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own staging
            // folder under C:/TEMP/SapiUpdate.
            var remoteTempDir = $"C:/TEMP/SapiUpdate/{Guid.NewGuid():N}";

            var fullPath = await StageWindowsPackageAsync(localZipFilePath, remoteTempDir, progress);

 

            progress.Report(("Checking required files...", 3, 6, 60));

            await _sapiUpdate.ValidateWindowsPayloadAsync(_connectionService.SshClient, fullPath);

            progress.Report(("Installing files...", 5, 6, 90));
            await _sapiUpdate.ApplyWindowsSapiUpdateAsync(UpdateNodeRole.SingleNode, _connectionService.SshClient, fullPath, cancellationToken);

            progress.Report(("Removing temporary update files...", 5, 6, 95));
            // Cleanup is best effort and is reached only after a successful install. The parent
            // folder is passed to the cleanup script along with this run's folder.
            await TryCleanupWindowsStagingAsync(remoteTempDir, "C:/TEMP/SapiUpdate");

            progress.Report(("SAPI update completed.", 6, 6, 100));
        }

        private async Task<bool> ExecuteSingleBoxLinuxFirmwareWorkflowAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            // Staging and payload checks (steps 0 to 3) happen before the FPGA host is pinged. An
            // unreachable host throws before installation starts.
            var preparedPayload = await PrepareSingleBoxLinuxFirmwarePayloadAsync(localZipFilePath, progress);

             progress.Report(("Verifying Tx device connectivity...", 3, 6, 65));
            await VerifyHostReachableAsync(preparedPayload.FpgaHost, "Tx");

            progress.Report(("Installing firmware...", 4, 6, 80));
            await _firmwareUpdate.ApplyLinuxFirmwareUpdateAsync(UpdateNodeRole.SingleNode, _connectionService.SshClient, preparedPayload.PayloadPath, preparedPayload.FpgaHost, cancellationToken);
            progress.Report(("Firmware update completed.", 6, 6, 100));

            return true;
        }

        private async Task ExecuteLinuxSapiWorkflowAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            var workflow = SelectLinuxSapiWorkflow(classification);

            switch (workflow)
            {
                case LinuxSapiWorkflow.DualNode:
                    await ExecuteDualLinuxSapiWorkflowAsync(classification, localZipFilePath, progress, cancellationToken);
                    break;
                case LinuxSapiWorkflow.XTemDualNode:
                    await ExecuteXTemDualLinuxSapiWorkflowAsync(classification, localZipFilePath, progress, cancellationToken);
                    break;
                default:
                    await ExecuteSingleBoxLinuxSapiWorkflowAsync(localZipFilePath, progress, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Decides how a Linux instrument is updated from its classification:
        /// xTEM instruments use the xTEM dual-node workflow, dual-Linux boxes
        /// the dual-node workflow, and everything else the single-box one.
        /// An unknown instrument type or architecture is rejected outright.
        /// </summary>
        internal static LinuxSapiWorkflow SelectLinuxSapiWorkflow(InstrumentClassification classification)
        {
            // Both fields must be known. An Unknown in either throws before anything is staged,
            // because the choice between single-box and dual-node depends on them.
            if (classification.ProductType == InstrumentType.Unknown ||
                classification.Architecture == DownloadArchitecture.Unknown)
            {
                throw new InvalidOperationException(
                    "The instrument type could not be identified, so the SAPI update cannot tell whether this is a single-box or a dual-node instrument." + Environment.NewLine +
                    Environment.NewLine +
                    "Reconnect to the instrument and confirm the instrument type, then run the update again. Nothing has been changed.");
            }

            // Product type is checked before architecture, so an xTEM classified as
            // DualBoxDualLinux still gets XTemDualNode.
            if (classification.ProductType == InstrumentType.xTEM)
            {
                return LinuxSapiWorkflow.XTemDualNode;
            }

            // Any other known architecture, such as SingleBox or DualBoxEmbeddedLinux, falls to
            // the single-box workflow.
            return classification.Architecture == DownloadArchitecture.DualBoxDualLinux
                ? LinuxSapiWorkflow.DualNode
                : LinuxSapiWorkflow.SingleBox;
        }

        /// <summary>
        /// Sanity checks the peer address before any connection attempt: it must
        /// be set, must not be a loopback address and must not equal the address
        /// of the connected unit. Returns a human-readable reason to stop, or
        /// <c>null</c> when the peer is usable.
        /// </summary>
        internal static string? ValidatePeerHost(string? peerHost, string? connectedHost)
        {
            // Null, empty and whitespace-only addresses are rejected first, so the later checks
            // can trim without a null test.
            if (string.IsNullOrWhiteSpace(peerHost))
            {
                return "No address is configured for the second node.";
            }

            var peer = peerHost.Trim();

            // Loopback names are compared exactly after trimming, with no other normalisation.
            if (peer == "127.0.0.1" || peer == "::1" || peer == "localhost")
            {
                return $"The second node is configured as '{peer}', which is this same unit. Fix the [Remote] address in Sapi.ini on the instrument, then try again.";
            }

            // The connected host is compared as text, ignoring case, after trimming both sides. No
            // name resolution takes place.
            if (!string.IsNullOrWhiteSpace(connectedHost) &&
                string.Equals(peer, connectedHost.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return $"The second node is configured with the same address as the connected unit ({peer}). Fix the [Remote] address in Sapi.ini on the instrument so it points at the other node, then try again.";
            }

            // Null means no problem was found. Callers treat any returned string as a reason to
            // stop.
            return null;
        }

        private async Task<bool> ExecuteLinuxFirmwareWorkflowAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            // Firmware follows architecture only, unlike SAPI, which checks the xTEM product type
            // first. Unknown or any other value throws before anything is staged.
            switch (classification.Architecture)
            {
                case DownloadArchitecture.SingleBox:
                    return await ExecuteSingleBoxLinuxFirmwareWorkflowAsync(localZipFilePath, progress, cancellationToken);
                case DownloadArchitecture.DualBoxEmbeddedLinux:
                    return await ExecuteEmbeddedReceiverFirmwareWorkflowAsync(localZipFilePath, progress, cancellationToken);
                case DownloadArchitecture.DualBoxDualLinux:
                    return await ExecuteDualLinuxFirmwareWorkflowAsync(classification, localZipFilePath, progress, cancellationToken);
                default:
                    throw new InvalidOperationException($"Unsupported instrument architecture '{classification.DisplayName}' for Linux firmware update.");
            }
        }

        private async Task<bool> ExecuteEmbeddedReceiverFirmwareWorkflowAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            // The addresses come from the connection service's Tx and Rx source hosts, each with a
            // fixed fallback. Both hosts are pinged before any staging.
            var (txHost, rxHost) = ResolveEmbeddedReceiverHosts();

            progress.Report(("Verifying Tx device connectivity...", 0, 10, 6));
            await VerifyHostReachableAsync(txHost, "Tx");

            progress.Report(("Verifying Rx device connectivity...", 0, 10, 8));
            await VerifyHostReachableAsync(rxHost, "Rx");

            // The finally removes the TEM2Go staging folders whether the install succeeded or
            // threw. Cleanup errors are ignored so they cannot replace an install exception.
            try
            {
                var preparedPayload = await PrepareEmbeddedReceiverFirmwarePayloadAsync(localZipFilePath, (txHost, rxHost), progress);

                progress.Report(("Installing embedded receiver firmware...", 7, 10, 75));
                // Both payload paths and both hosts go to a single install call made through the
                // connected node.
                await _firmwareUpdate.ApplyEmbeddedReceiverFirmwareUpdateAsync(
                    _connectionService.SshClient,
                    preparedPayload.TxPayloadPath,
                    preparedPayload.TxHost,
                    preparedPayload.RxPayloadPath,
                    preparedPayload.RxHost,
                    cancellationToken);
            }
            finally
            {
                try
                {
                    await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf /tmp/TEM2GoUpdate /tmp/TEM2GoExtract");
                }
                catch
                {
                }
            }

            progress.Report(("Embedded receiver firmware update completed.", 10, 10, 100));
            return true;
        }

        private Task<bool> ExecuteDualLinuxFirmwareWorkflowAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            return ExecuteDualLinuxFirmwareWorkflowCoreAsync(classification, localZipFilePath, progress, cancellationToken);
        }

        private async Task<bool> ExecuteDualLinuxFirmwareWorkflowCoreAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            await ExecuteDistributedDualLinuxUpdateAsync(
                classification,
                localZipFilePath,
                progress,
                cancellationToken,
                "FirmwareUpdate",
                async (nodeSsh, nodeSftp, isPrimaryNode, remoteNodeInfo) =>
                {
                    // On the connected node, the FPGA address comes from TxSourceHost. On the
                    // peer, it is the Instrument host of the peer's own Sapi.ini topology, read
                    // through the peer's SFTP client, with a fixed fallback.
                    var fpgaHost = isPrimaryNode
                        ? GetPrimaryNodeFpgaHost()
                        : GetLinuxInstrumentHost(await ReadSapiIniTopologyAsync(nodeSftp), "192.168.211.1");
                    // The ping runs from the node being updated, so each FPGA is checked from that
                    // node's network.
                    await VerifyHostReachableAsync(nodeSsh, fpgaHost, isPrimaryNode ? "primary FPGA" : "remote FPGA");

                    // The zip is already on this node, uploaded or copied by the distributed
                    // routine. Staging therefore keeps /tmp/FirmwareUpdate and only resets the
                    // extraction folder.
                    var fullPath = await StageLinuxPackageFromExistingZipAsync(nodeSsh, "/tmp/FirmwareUpdate", "/tmp/FirmwareExtract", "/tmp/FirmwareUpdate/update.zip");
                    await _firmwareUpdate.ValidateLinuxPayloadAsync(nodeSsh, fullPath);
                    await _firmwareUpdate.InstallLinuxFirmwareAsync(nodeSsh, fullPath, fpgaHost);
                },
                async (nodeSsh, nodeSftp, isPrimaryNode, _) =>
                {
                    // The finalize step resolves the FPGA host again in the same way and reboots
                    // that target. It runs only after both nodes installed, and it passes
                    // CancellationToken.None so a cancel does not skip a reboot.
                    var fpgaHost = isPrimaryNode
                        ? GetPrimaryNodeFpgaHost()
                        : GetLinuxInstrumentHost(await ReadSapiIniTopologyAsync(nodeSftp), "192.168.211.1");
                    await _firmwareUpdate.RebootLinuxFirmwareTargetAsync(nodeSsh, fpgaHost, CancellationToken.None);
                });

            return true;
        }

        private Task ExecuteDualLinuxSapiWorkflowAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            return ExecuteDistributedDualLinuxUpdateAsync(
                classification,
                localZipFilePath,
                progress,
                cancellationToken,
                "SapiUpdate",
                async (nodeSsh, nodeSftp, isPrimaryNode, _) =>
                {
                    // This runs once per node through that node's own SSH client, with the
                    // connected node as Primary and the peer as Secondary.
                    var fullPath = await StageLinuxPackageFromExistingZipAsync(nodeSsh, "/tmp/SapiUpdate", "/tmp/SapiExtract", "/tmp/SapiUpdate/update.zip");
                    await _sapiUpdate.ValidateLinuxPayloadAsync(nodeSsh, fullPath);
                    await _sapiUpdate.ApplyLinuxSapiUpdateAsync(
                        isPrimaryNode ? UpdateNodeRole.Primary : UpdateNodeRole.Secondary,
                        nodeSsh,
                        fullPath,
                        cancellationToken);
                });
        }

        private async Task ExecuteXTemDualLinuxSapiWorkflowAsync(InstrumentClassification classification, string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            // Routing and the peer ping are checked again here, inside the progress dialog. A
            // failure throws with the routing error message.
            var routingResult = await ValidateXTemSapiNodeRoutingAsync(classification, checkPeerReachability: true);
            if (!routingResult.IsValid || routingResult.Plan is null)
            {
                throw new InvalidOperationException(routingResult.ErrorMessage ?? "xTEM SAPI node routing could not be resolved.");
            }

            var routingPlan = routingResult.Plan;

            progress.Report(("Reading xTEM topology...", 0, 9, 5));
            progress.Report(($"Connecting to {routingPlan.PeerNodeLabel}...", 1, 9, 12));
            // The peer session is opened through the connected node's SSH client. The using
            // declaration disposes it when the method exits, including on failure.
            using var peerSession = await DistributedLinuxSessionFactory.OpenAsync(_connectionService.SshClient, routingPlan.PeerHostIp, cancellationToken).ConfigureAwait(false);

            var peerSsh = peerSession.SshClient;
            var tempDir = "/tmp/SapiUpdate";
            var extractDir = "/tmp/SapiExtract";
            var connectedZipPath = tempDir + "/update.zip";
            // Both nodes use the same /tmp path for the package.
            var peerZipPath = tempDir + "/update.zip";

            progress.Report(($"Uploading package to {routingPlan.ConnectedNodeLabel}...", 2, 9, 20));
            // Both nodes' folders are wiped and recreated before the copy, so the scp destination
            // folder exists and holds no old package.
            await PrepareLinuxUpdateDirectoriesAsync(_connectionService.SshClient, tempDir, extractDir);
            await UploadFileAsync(localZipFilePath, connectedZipPath);

            progress.Report(($"Preparing {routingPlan.PeerNodeLabel}...", 3, 9, 30));
            await PrepareLinuxUpdateDirectoriesAsync(peerSsh, tempDir, extractDir);

            progress.Report(($"Copying package to {routingPlan.PeerNodeLabel}...", 4, 9, 40));
            // scp runs on the connected node and pushes its copy to the peer as the same user the
            // app logged in with. It must authenticate without a prompt, or the failure message
            // built below says so.
            var scpCommand =
                "scp " + RemoteUpdateCommands.LinuxSshOptions + " " +
                RemoteUpdateCommands.QuoteLinux(connectedZipPath) + " " +
                RemoteUpdateCommands.QuoteLinux($"{_connectionService.SshClient.ConnectionInfo.Username}@{routingPlan.PeerHostIp}:{peerZipPath}");
            // The exit status is inspected directly, because this helper does not throw on a
            // non-zero exit.
            var scpResult = await ExecuteCommandWithResultAsync(_connectionService.SshClient, scpCommand);
            if (scpResult.ExitStatus != 0)
            {
                throw new InvalidOperationException(BuildRemotePackageCopyFailureMessage(routingPlan.PeerHostIp, scpResult));
            }

            progress.Report(($"Applying {routingPlan.ConnectedPayloadFolderName} SAPI payload on {routingPlan.ConnectedNodeLabel}...", 5, 9, 55));
            // Each node extracts the full package and installs only its own TX or RX folder. The
            // connected node is updated first as Primary, so a failure there leaves the peer
            // unchanged.
            await ApplyXTemSapiPayloadAsync(_connectionService.SshClient, connectedZipPath, tempDir, extractDir, routingPlan.ConnectedPayloadFolderName, routingPlan.ConnectedNodeLabel, UpdateNodeRole.Primary, cancellationToken);

            progress.Report(($"Applying {routingPlan.PeerPayloadFolderName} SAPI payload on {routingPlan.PeerNodeLabel}...", 6, 9, 75));
            await ApplyXTemSapiPayloadAsync(peerSsh, peerZipPath, tempDir, extractDir, routingPlan.PeerPayloadFolderName, routingPlan.PeerNodeLabel, UpdateNodeRole.Secondary, cancellationToken);

            progress.Report(("Cleaning up temporary files...", 7, 9, 90));
            // Cleanup is best effort and is reached only after both installs succeed.
            try
            {
                await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(tempDir) + " " + RemoteUpdateCommands.QuoteLinux(extractDir));
                await ExecuteCommandAsync(peerSsh, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(tempDir) + " " + RemoteUpdateCommands.QuoteLinux(extractDir));
            }
            catch
            {
            }

            progress.Report(("xTEM SAPI update completed.", 9, 9, 100));
        }

        private async Task<PreparedFirmwarePayload> PrepareSingleBoxLinuxFirmwarePayloadAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress)
        {
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            progress.Report(("Preparing directories...", 0, 6,10 ));
             var tempDir = "/tmp/FirmwareUpdate";
            var extractDir = "/tmp/FirmwareExtract";
            var remoteZipPath = tempDir + "/update.zip";

            var fullPath = await StageLinuxPackageFromLocalUploadAsync(
      _connectionService.SshClient,
      tempDir,
      extractDir,
     remoteZipPath,
        async remoteFilePath =>
        {
            await UploadFileAsync(localZipFilePath, remoteFilePath);
        });

            progress.Report(("Checking required files...", 3, 6, 60));

            await _firmwareUpdate.ValidateLinuxPayloadAsync(_connectionService.SshClient, fullPath);

            // The FPGA address comes from TxSourceHost with a fixed fallback. No Windows staging
            // folder is recorded on this path.
            return new PreparedFirmwarePayload(fullPath, ResolvePrimaryFpgaHost());
        }

        private async Task<PreparedEmbeddedReceiverFirmwarePayload> PrepareEmbeddedReceiverFirmwarePayloadAsync(string localZipFilePath, (string TxHost, string RxHost) hosts, IProgress<(string status, int step, int totalSteps, double percent)> progress)
        {
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            progress.Report(("Preparing directories...", 0, 10, 10));
            // The TEM2Go folders are wiped and recreated so leftover archives cannot be matched by
            // the searches below.
            await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf /tmp/TEM2GoUpdate /tmp/TEM2GoExtract");
            await ExecuteCommandAsync(_connectionService.SshClient, "mkdir -p /tmp/TEM2GoUpdate /tmp/TEM2GoExtract");

            progress.Report(("Uploading embedded receiver firmware package...", 1, 10, 20));
            var remoteMasterZip = "/tmp/TEM2GoUpdate/master.zip";
            await UploadFileAsync(localZipFilePath, remoteMasterZip);

            progress.Report(("Extracting bundle...", 2, 10, 30));
            await ExecuteCommandAsync(_connectionService.SshClient, RemoteUpdateCommands.BuildLinuxExtractionCommand(remoteMasterZip, "/tmp/TEM2GoExtract"));

            // Empty output from either search for the inner *_TX.zip or *_RX.zip archive stops the
            // update with FileNotFoundException.
            var txZipPath = (await ExecuteCommandAsync(_connectionService.SshClient, RemoteUpdateCommands.BuildFindUniqueLinuxFileCommand("/tmp/TEM2GoExtract", "*_TX.zip"))).Trim();
            var rxZipPath = (await ExecuteCommandAsync(_connectionService.SshClient, RemoteUpdateCommands.BuildFindUniqueLinuxFileCommand("/tmp/TEM2GoExtract", "*_RX.zip"))).Trim();

            if (string.IsNullOrEmpty(txZipPath) || string.IsNullOrEmpty(rxZipPath))
            {
                throw new FileNotFoundException("TEM2Go inner firmware archives not found (expected *_TX.zip and *_RX.zip).");
            }

            progress.Report(("Unpacking TX firmware...", 3, 10, 40));
            // Each inner archive gets its own cleared folder, so TX and RX files never mix.
            await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf /tmp/TEM2GoExtract/TX && mkdir -p /tmp/TEM2GoExtract/TX");
            await ExecuteCommandAsync(_connectionService.SshClient, RemoteUpdateCommands.BuildLinuxExtractionCommand(txZipPath, "/tmp/TEM2GoExtract/TX"));

            progress.Report(("Unpacking RX firmware...", 4, 10, 50));
            await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf /tmp/TEM2GoExtract/RX && mkdir -p /tmp/TEM2GoExtract/RX");
            await ExecuteCommandAsync(_connectionService.SshClient, RemoteUpdateCommands.BuildLinuxExtractionCommand(rxZipPath, "/tmp/TEM2GoExtract/RX"));

            // The payload folder is the directory that holds BOOT.BIN, wherever it sits after
            // extraction.
            var txPayloadPath = await FindPayloadDirectoryContainingBootBinAsync("/tmp/TEM2GoExtract/TX");
            var rxPayloadPath = await FindPayloadDirectoryContainingBootBinAsync("/tmp/TEM2GoExtract/RX");

            if (string.IsNullOrEmpty(txPayloadPath) || string.IsNullOrEmpty(rxPayloadPath))
            {
                throw new FileNotFoundException("Payload folders not found after extraction.");
            }

            progress.Report(("Validating TX firmware files...", 5, 10, 60));
            await _firmwareUpdate.ValidateLinuxPayloadAsync(_connectionService.SshClient, txPayloadPath);

            progress.Report(("Validating RX firmware files...", 6, 10, 65));
            await _firmwareUpdate.ValidateLinuxPayloadAsync(_connectionService.SshClient, rxPayloadPath);

            return new PreparedEmbeddedReceiverFirmwarePayload(txPayloadPath, rxPayloadPath, hosts.TxHost, hosts.RxHost);
        }

        private async Task<bool> ExecuteWindowsFirmwareWorkflowAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress, CancellationToken cancellationToken)
        {
            var preparedPayload = await PrepareWindowsFirmwarePayloadAsync(localZipFilePath, progress);

            // The Windows payload is staged and checked before the FPGA host is pinged.
            progress.Report(("Verifying Tx device connectivity...", 3, 6, 65));
            await VerifyHostReachableAsync(preparedPayload.FpgaHost, "Tx");

            progress.Report(("Installing firmware...", 4, 6,80 ));
            await _firmwareUpdate.ApplyWindowsFirmwareUpdateAsync(UpdateNodeRole.SingleNode, _connectionService.SshClient, preparedPayload.PayloadPath, preparedPayload.FpgaHost, cancellationToken);

            // Only the Windows preparation records a staging folder, and it always sets one, so
            // cleanup runs after every successful install here. Cleanup is best effort.
            if (preparedPayload.WindowsStagingDirectory is not null)
            {
                await TryCleanupWindowsStagingAsync(preparedPayload.WindowsStagingDirectory, "C:/TEMP/FirmwareUpdate");
            }

             progress.Report(("Firmware update completed.", 6, 6,100));

            return true;
        }

        private async Task<PreparedFirmwarePayload> PrepareWindowsFirmwarePayloadAsync(string localZipFilePath, IProgress<(string status, int step, int totalSteps, double percent)> progress)
        {
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            // The GUID gives each firmware run its own folder under C:/TEMP/FirmwareUpdate, which
            // is also the parent passed to cleanup.
            var remoteTempDir = $"C:/TEMP/FirmwareUpdate/{Guid.NewGuid():N}";

            var fullPath = await StageWindowsPackageAsync(localZipFilePath, remoteTempDir, progress);

            progress.Report(("Checking required files...", 3, 6, 60));
            await _firmwareUpdate.ValidateWindowsPayloadAsync(_connectionService.SshClient, fullPath);

            return new PreparedFirmwarePayload(fullPath, ResolvePrimaryFpgaHost(), remoteTempDir);
        }

        private async Task<string?> FindPayloadDirectoryContainingBootBinAsync(string extractRoot)
        {
            // returnDirectory: true asks for the folder containing BOOT.BIN rather than the file
            // itself. The output is trimmed and may be empty.
            var command = RemoteUpdateCommands.BuildFindUniqueLinuxFileCommand(extractRoot, "BOOT.BIN", returnDirectory: true);
            return (await ExecuteCommandAsync(_connectionService.SshClient, command)).Trim();
        }

        private string ResolvePrimaryFpgaHost()
        {
            // A blank TxSourceHost falls back to a fixed address. Otherwise the value is trimmed.
            // GetPrimaryNodeFpgaHost applies the same rule.
            return string.IsNullOrWhiteSpace(_connectionService.TxSourceHost)
                ? "192.168.211.1"
                : _connectionService.TxSourceHost.Trim();
        }

        private (string TxHost, string RxHost) ResolveEmbeddedReceiverHosts()
        {
            // Tx follows ResolvePrimaryFpgaHost. Rx uses RxSourceHost, trimmed, or its own fixed
            // fallback when that is blank.
            return (ResolvePrimaryFpgaHost(), string.IsNullOrWhiteSpace(_connectionService.RxSourceHost)
                ? "192.168.192.11"
                : _connectionService.RxSourceHost.Trim());
        }

        private bool IsClientConnected(BaseClient client, string errorMessage)
        {
            if (client == null || !client.IsConnected)
            {
                // The error dialog is started without being awaited, so false returns at once and
                // the caller exits while the message is shown.
                Task.Run(() => _messageService.ShowErrorAsync(errorMessage, "Error"));
                return false;
            }

            return true;
        }

        private async Task VerifyHostReachableAsync(string host, string label)
        {
            // The ping is sent from the connected node.
            var reachable = await IsHostReachableAsync(_connectionService.SshClient, host);
            if (!reachable)
            {
                throw new InvalidOperationException($"The {label} device at {host} is not reachable. Please ensure it is powered on and connected, then try again.");
            }
        }

        private async Task VerifyHostReachableAsync(SshClient sshClient, string host, string label)
        {
            // The ping is sent from whichever node sshClient is connected to, which may be the
            // peer.
            var reachable = await IsHostReachableAsync(sshClient, host);
            if (!reachable)
            {
                throw new InvalidOperationException($"The {label} device at {host} is not reachable. Please ensure it is powered on and connected, then try again.");
            }
        }

        private async Task<bool> IsHostReachableAsync(SshClient sshClient, string host)
        {
            // The host is placed into a shell command unquoted, so only ASCII letters, digits,
            // '.', '-' and ':' are accepted. Anything else, or blank input, counts as unreachable
            // without running a command.
            if (string.IsNullOrWhiteSpace(host) ||
                !host.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == ':'))
            {
                return false;
            }

            // The ping syntax follows the connected instrument's OS: one echo request with a
            // 2-second wait on Linux (-W in seconds), or 2000 ms on Windows (-w in milliseconds).
            var pingCommand = _connectionService.IsLinuxOs
                ? $"ping -c 1 -W 2 {host}"
                : $"ping -n 1 -w 2000 {host}";

            var pingResult = await ExecuteCommandWithResultAsync(sshClient, pingCommand);

            // Windows ping can exit 0 on replies such as "Destination host unreachable", so a real
            // reply must also contain "TTL=". On Linux the exit status alone decides.
            return _connectionService.IsLinuxOs
                ? pingResult.ExitStatus == 0
                : pingResult.ExitStatus == 0 && pingResult.Output.Contains("TTL=", StringComparison.OrdinalIgnoreCase);
        }

        private InstrumentClassification GetConnectedInstrumentClassification()
        {
            // The classification is recomputed from ConnectedInstrumentType on every call.
            return InstrumentArchitectureClassifier.Classify(_connectionService.ConnectedInstrumentType);
        }

        private static bool RequiresSecondaryUpdateNode(InstrumentClassification classification)
        {
            return classification.IsDistributed;
        }

        private async Task<string> GetUpdatePackagePathAsync()
        {
            // The picker runs on the UI thread. A cancelled dialog yields an empty string rather
            // than null.
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var selectedFiles = await _fileDialogService.OpenFileDialogAsync(
                    "Select Update Package",
                    new List<FileTypeFilter> { new("ZIP files", "*.zip") },
                    allowMultiple: false);

                return selectedFiles.FirstOrDefault() ?? string.Empty;
            });
        }

        private async Task<string> StageWindowsPackageAsync(
         string localZipPath,
          string stagingDir,
           IProgress<(string status, int step, int totalSteps, double percent)> progress)
        {
            // Extraction goes into an Extract subfolder of the per-run staging folder, with the
            // zip sitting beside it.
            var extractDir = $"{stagingDir}/Extract";
            var zipPath = $"{stagingDir}/update.zip";

            progress.Report(("Preparing directories...", 0, 6, 10));

            // New-Item -Force creates the whole path, including the staging folder, and does not
            // fail if it already exists.
            await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                _connectionService.SshClient,
                "New-Item -ItemType Directory -Path " + RemoteUpdateCommands.QuoteWindowsPath(extractDir) + " -Force | Out-Null",
                "Preparing update staging directory");

            progress.Report(("Uploading update package...", 1, 6, 20));

            // The SFTP path gets a leading '/' (for example
            // /C:/TEMP/SapiUpdate/<guid>/update.zip), while the PowerShell steps use the plain C:/
            // form.
            await UploadFileAsync(localZipPath, "/" + zipPath);

            progress.Report(("Extracting package...", 2, 6, 40));

            await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                _connectionService.SshClient,
                RemoteUpdateCommands.BuildWindowsExtractionScript(zipPath, extractDir),
                "Extracting update package");

            // The result is the payload root found in the Windows extraction folder, trimmed.
            return await GetExtractedFolderPathAsync(extractDir, false);
        }

        private async Task TryCleanupWindowsStagingAsync(string directory, string parent)
        {
            // Every cleanup failure is swallowed, so a finished update is not reported as failed
            // because of leftover files.
            try
            {
                await CleanupWindowsStagingAsync(directory, parent).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private Task CleanupWindowsStagingAsync(string directory, string parent)
        {
            return RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                _connectionService.SshClient,
                RemoteUpdateCommands.BuildWindowsCleanupScript(directory, parent),
                "Removing temporary update files");
        }

        private async Task UploadFileAsync(string localFilePath, string remoteFilePath)
        {
            await UploadFileAsync(_connectionService.SftpClient, localFilePath, remoteFilePath);
        }

        private async Task UploadFileAsync(SftpClient sftpClient, string localFilePath, string remoteFilePath)
        {
            // The upload overwrites any existing remote file and runs on the thread pool. It takes
            // no cancellation token.
            using var localFileStream = new FileStream(localFilePath, FileMode.Open);
            await Task.Run(() => sftpClient.UploadFile(localFileStream, remoteFilePath, true));
        }

        private async Task<string> GetExtractedFolderPathAsync(string extractDir, bool isLinux)
        {
            return await GetExtractedFolderPathAsync(_connectionService.SshClient, extractDir, isLinux);
        }

        private async Task<string> GetExtractedFolderPathAsync(SshClient sshClient, string extractDir, bool isLinux)
        {
            // The output is trimmed. An empty result means no payload folder was found.
            return (await ExecuteCommandAsync(sshClient, RemoteUpdateCommands.BuildResolvePayloadCommand(extractDir, isLinux))).Trim();
        }

        private async Task<bool> CheckRequiredFilesExistAsync(string fullPath, string[] requiredFiles, bool isLinux)
        {
            return await CheckRequiredFilesExistAsync(_connectionService.SshClient, fullPath, requiredFiles, isLinux);
        }

        private async Task<bool> CheckRequiredFilesExistAsync(SshClient sshClient, string fullPath, string[] requiredFiles, bool isLinux)
        {
            var command = RemoteUpdateCommands.BuildRequiredFilesCommand(fullPath, requiredFiles, isLinux);

            // The result is true only when the remote check prints exactly "EXISTS" after
            // trimming.
            return (await ExecuteCommandAsync(sshClient, command)).Trim() == "EXISTS";
        }

        private async Task<string> StageLinuxPackageFromLocalUploadAsync(SshClient sshClient, string tempDir, string extractDir, string remoteZipPath, Func<string, Task> uploadAsync)
        {
            // The folders are reset before the upload, because resetting afterwards would delete
            // the uploaded zip inside tempDir.
            await PrepareLinuxUpdateDirectoriesAsync(sshClient, tempDir, extractDir);
            await uploadAsync(remoteZipPath);
            return await ExtractLinuxPackageAsync(sshClient, remoteZipPath, extractDir);
        }

        private async Task<string> StageLinuxPackageFromExistingZipAsync(SshClient sshClient, string tempDir, string extractDir, string remoteZipPath)
        {
            // This path is used when the zip is already in tempDir. tempDir is only ensured to
            // exist and only the extraction folder is reset, so the zip survives.
            await PrepareLinuxExtractionFromExistingZipAsync(sshClient, tempDir, extractDir);
            return await ExtractLinuxPackageAsync(sshClient, remoteZipPath, extractDir);
        }

        private static async Task PrepareLinuxUpdateDirectoriesAsync(SshClient sshClient, string tempDir, string extractDir)
        {
            // '--' ends option parsing, so a path beginning with '-' is not read as an option.
            await ExecuteCommandAsync(sshClient, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(tempDir));
            await ExecuteCommandAsync(sshClient, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(extractDir));
            await ExecuteCommandAsync(sshClient, "mkdir -p -- " + RemoteUpdateCommands.QuoteLinux(tempDir));
            await ExecuteCommandAsync(sshClient, "mkdir -p -- " + RemoteUpdateCommands.QuoteLinux(extractDir));
        }

        private static async Task PrepareLinuxExtractionFromExistingZipAsync(SshClient sshClient, string tempDir, string extractDir)
        {
            await ExecuteCommandAsync(sshClient, "mkdir -p -- " + RemoteUpdateCommands.QuoteLinux(tempDir));
            await ExecuteCommandAsync(sshClient, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(extractDir));
            await ExecuteCommandAsync(sshClient, "mkdir -p -- " + RemoteUpdateCommands.QuoteLinux(extractDir));
        }

        private async Task<string> ExtractLinuxPackageAsync(SshClient sshClient, string remoteZipPath, string extractDir)
        {
            // isLinux is true here, so the Linux form of the payload lookup is used.
            await ExecuteCommandAsync(sshClient, RemoteUpdateCommands.BuildLinuxExtractionCommand(remoteZipPath, extractDir));
            return await GetExtractedFolderPathAsync(sshClient, extractDir, true);
        }

        private async Task ExecuteDistributedDualLinuxUpdateAsync(
            InstrumentClassification classification,
            string localZipFilePath,
            IProgress<(string status, int step, int totalSteps, double percent)> progress,
            CancellationToken cancellationToken,
            string packageFolderName,
            Func<SshClient, SftpClient, bool, DistributedRemoteNodeInfo, Task> applyNodeUpdateAsync,
            Func<SshClient, SftpClient, bool, DistributedRemoteNodeInfo, Task>? finalizeNodeAsync = null)
        {
            // This routine is shared by the dual-Linux SAPI and firmware updates: check locally,
            // check the Rx, stage on Tx, scp to Rx, apply on Tx then Rx, optionally finalize both,
            // then clean up. The delegates receive each node's SSH and SFTP clients and whether
            // that node is the connected primary.
            if (!ValidateZipFile(localZipFilePath))
            {
                throw new InvalidDataException("Invalid or corrupted ZIP file. Update cancelled.");
            }

            // The Rx address comes from the connected node's Sapi.ini, must pass ValidatePeerHost
            // and must answer a ping.
            var remoteNodeValidation = await ValidateDualLinuxRemoteNodeAsync(classification, checkPeerReachability: true);
            if (!remoteNodeValidation.IsValid || remoteNodeValidation.RemoteNode is null)
            {
                throw new InvalidOperationException(remoteNodeValidation.ErrorMessage ?? $"{classification.DisplayName} Rx could not be reached.");
            }

            var remoteNode = remoteNodeValidation.RemoteNode;

            progress.Report(("Reading distributed topology...", 0, 9, 5));
            progress.Report(("Connecting to Rx...", 1, 9, 12));
            // The Rx session is opened through the connected node and disposed when the method
            // exits, including on exceptions.
            using var remoteSession = await DistributedLinuxSessionFactory.OpenAsync(_connectionService.SshClient, remoteNode.HostIp, cancellationToken)
                .ConfigureAwait(false);

            var remoteSsh = remoteSession.SshClient;
            var remoteSftp = remoteSession.SftpClient;
            var tempDir = "/tmp/" + packageFolderName;
            // The extraction folder is derived by replacing "Update" with "Extract". "SapiUpdate"
            // gives /tmp/SapiExtract and "FirmwareUpdate" gives /tmp/FirmwareExtract, matching the
            // paths the callers' delegates stage from.
            var extractDir = "/tmp/" + packageFolderName.Replace("Update", "Extract");
            var primaryZipPath = tempDir + "/update.zip";
            var remoteZipPath = tempDir + "/update.zip";

            progress.Report(("Uploading package to Tx...", 2, 9, 20));
            await PrepareLinuxUpdateDirectoriesAsync(_connectionService.SshClient, tempDir, extractDir);
            await UploadFileAsync(localZipFilePath, primaryZipPath);

            progress.Report(("Preparing  Rx...", 3, 9, 30));
            // The Rx folders are reset before the copy, so the scp target directory exists and
            // holds no old package.
            await PrepareLinuxUpdateDirectoriesAsync(remoteSsh, tempDir, extractDir);

            progress.Report(("Copying package to Rx...", 4, 9, 40));
            var scpCommand =
                "scp " + RemoteUpdateCommands.LinuxSshOptions + " " +
                RemoteUpdateCommands.QuoteLinux(primaryZipPath) + " " +
                RemoteUpdateCommands.QuoteLinux($"{_connectionService.SshClient.ConnectionInfo.Username}@{remoteNode.HostIp}:{remoteZipPath}");
            // A non-zero exit becomes an exception whose text BuildRemotePackageCopyFailureMessage
            // picks from the scp output.
            var scpResult = await ExecuteCommandWithResultAsync(_connectionService.SshClient, scpCommand);
            if (scpResult.ExitStatus != 0)
            {
                throw new InvalidOperationException(BuildRemotePackageCopyFailureMessage(remoteNode.HostIp, scpResult));
            }

            progress.Report(("Applying update on Tx...", 5, 9, 55));
            // Tx is updated before Rx, so an exception on Tx stops the run before Rx changes.
            await applyNodeUpdateAsync(_connectionService.SshClient, _connectionService.SftpClient, true, remoteNode);

            progress.Report(("Applying update on Rx...", 6, 9, 75));
            await applyNodeUpdateAsync(remoteSsh, remoteSftp, false, remoteNode);

            // Finalization waits until both nodes are applied, then runs on Tx before Rx.
            if (finalizeNodeAsync is not null)
            {
                progress.Report(("Restarting both nodes...", 7, 9, 85));
                await finalizeNodeAsync(_connectionService.SshClient, _connectionService.SftpClient, true, remoteNode);
                await finalizeNodeAsync(remoteSsh, remoteSftp, false, remoteNode);
            }

            // Step 7 is reported again, now at 90. Cleanup failures are ignored, and cleanup is
            // skipped entirely if an earlier step threw.
            progress.Report(("Cleaning up temporary files...", 7, 9, 90));
            try
            {
                await ExecuteCommandAsync(_connectionService.SshClient, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(tempDir) + " " + RemoteUpdateCommands.QuoteLinux(extractDir));
                await ExecuteCommandAsync(remoteSsh, "rm -rf -- " + RemoteUpdateCommands.QuoteLinux(tempDir) + " " + RemoteUpdateCommands.QuoteLinux(extractDir));
            }
            catch
            {
            }

            progress.Report(("Distributed update completed.", 9, 9, 100));
        }

        private string GetPrimaryNodeFpgaHost()
        {
            return string.IsNullOrWhiteSpace(_connectionService.TxSourceHost)
                ? "192.168.211.1"
                : _connectionService.TxSourceHost.Trim();
        }

        private async Task<SapiIniTopology> ReadSapiIniTopologyAsync(SftpClient sftpClient)
        {
            // The path is always the Linux Sapi.ini path. The SFTP client passed in decides which
            // node's file is read.
            return await SapiIniTopologyReader.ReadAsync(sftpClient, _remoteInstrumentDirectoryLinux + "Sapi/Sapi.ini");
        }

        private static DistributedRemoteNodeInfo GetDistributedRemoteNodeInfo(
            SapiIniTopology topology)
        {
            // This copies the Remote host and the SAPI service port. The host is not trimmed here;
            // ValidateDualLinuxRemoteNodeAsync trims it.
            return new DistributedRemoteNodeInfo(
                topology.Remote.HostIp,
                topology.Remote.SapiServicePort);
        }

        /// <summary>
        /// Resolves which role (Tx/Rx) the connected unit of a dual-node pair has
        /// and where its peer is. xTEM instruments take the role from
        /// InstConfig.ini; other dual-Linux instruments are connected to the Tx
        /// and find the Rx through the [Remote] section of Sapi.ini.
        /// </summary>
        private async Task<DualLinuxNodeRoutingResult> ResolveDualLinuxNodeRoutingAsync(InstrumentClassification classification)
        {
            // No ping happens here (checkPeerReachability: false). Each caller decides whether and
            // when to check the peer.
            if (classification.ProductType == InstrumentType.xTEM)
            {
                var xTemRouting = await ValidateXTemSapiNodeRoutingAsync(classification, checkPeerReachability: false);
                if (!xTemRouting.IsValid || xTemRouting.Plan is null)
                {
                    return new DualLinuxNodeRoutingResult(null, xTemRouting.ErrorTitle, xTemRouting.ErrorMessage);
                }

                return new DualLinuxNodeRoutingResult(new DualLinuxNodeRouting(
                    xTemRouting.Plan.ConnectedNodeLabel,
                    xTemRouting.Plan.PeerNodeLabel,
                    xTemRouting.Plan.PeerHostIp), null, null);
            }

            var result = await ValidateDualLinuxRemoteNodeAsync(classification, checkPeerReachability: false);
            if (!result.IsValid || result.RemoteNode is null)
            {
                return new DualLinuxNodeRoutingResult(null, result.ErrorTitle, result.ErrorMessage);
            }

            // Non-xTEM dual-Linux instruments are taken to be connected to Tx, with the Rx at
            // Sapi.ini's Remote host.
            return new DualLinuxNodeRoutingResult(new DualLinuxNodeRouting("Tx", "Rx", result.RemoteNode.HostIp), null, null);
        }

        private async Task<bool> EnsureXTemSapiNodesReadyAsync(InstrumentClassification classification)
        {
            // This is the full check including the ping. Any failure becomes an error dialog and
            // false.
            var routingValidation = await ValidateXTemSapiNodeRoutingAsync(classification, checkPeerReachability: true);
            if (routingValidation.IsValid)
            {
                return true;
            }

            await _messageService.ShowErrorAsync(
                routingValidation.ErrorMessage ?? "xTEM SAPI node routing could not be resolved.",
                routingValidation.ErrorTitle ?? "xTEM SAPI Update Failed");
            return false;
        }

        private async Task<XTemSapiNodeRoutingValidationResult> ValidateXTemSapiNodeRoutingAsync(
            InstrumentClassification classification,
            bool checkPeerReachability = true)
        {
            string? transceiverMode;
            try
            {
                // TransceiverMode in the connected node's InstConfig.ini decides its role. A read
                // error becomes a failed result rather than an exception.
                transceiverMode = await ReadInstConfigTransceiverModeAsync(_connectionService.SftpClient);
            }
            catch (Exception ex)
            {
                return new XTemSapiNodeRoutingValidationResult(
                    false,
                    null,
                    "xTEM InstConfig Not Available",
                    "Failed to read xTEM role from InstConfig.ini: " + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(transceiverMode))
            {
                return new XTemSapiNodeRoutingValidationResult(
                    false,
                    null,
                    "xTEM Transceiver Mode Missing",
                    "xTEM SAPI update could not determine whether the connected node is Tx or Rx because TransceiverMode is missing in InstConfig.ini.");
            }

            string connectedPayloadFolderName;
            string peerPayloadFolderName;
            string connectedNodeLabel;
            string peerNodeLabel;
            string peerHostIp;

            // Tx reads its peer from Sapi.ini's Remote host, while Rx uses the fixed XTemTxHostIp.
            // Matching ignores case, so "tx" and "TX" both work, and any other value is rejected.
            if (string.Equals(transceiverMode, "Tx", StringComparison.OrdinalIgnoreCase))
            {
                SapiIniTopology topology;
                try
                {
                    topology = await ReadSapiIniTopologyAsync(_connectionService.SftpClient);
                }
                catch (Exception ex)
                {
                    return new XTemSapiNodeRoutingValidationResult(
                        false,
                        null,
                        "xTEM Topology Not Available",
                        "Failed to read xTEM topology from Sapi.ini: " + ex.Message);
                }

                peerHostIp = topology.Remote.HostIp?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(peerHostIp))
                {
                    return new XTemSapiNodeRoutingValidationResult(
                        false,
                        null,
                        "Peer Node Not Configured",
                        $"{classification.DisplayName} SAPI update requires an Rx peer IP in Sapi.ini, but no peer host was found in the Remote section.");
                }

                // TX and RX name the package subfolders for each role, while Tx and Rx are the
                // labels shown to the user.
                connectedPayloadFolderName = "TX";
                peerPayloadFolderName = "RX";
                connectedNodeLabel = "Tx";
                peerNodeLabel = "Rx";
            }
            else if (string.Equals(transceiverMode, "Rx", StringComparison.OrdinalIgnoreCase))
            {
                peerHostIp = XTemTxHostIp;
                connectedPayloadFolderName = "RX";
                peerPayloadFolderName = "TX";
                connectedNodeLabel = "Rx";
                peerNodeLabel = "Tx";
            }
            else
            {
                return new XTemSapiNodeRoutingValidationResult(
                    false,
                    null,
                    "Unsupported xTEM Transceiver Mode",
                    $"xTEM SAPI update does not support TransceiverMode '{transceiverMode}' in InstConfig.ini. Expected Tx or Rx.");
            }

            // A loopback peer, or one equal to the SSH connection's host, is rejected before any
            // ping.
            var misconfiguration = ValidatePeerHost(peerHostIp, _connectionService.SshClient?.ConnectionInfo?.Host);
            if (misconfiguration is not null)
            {
                return new XTemSapiNodeRoutingValidationResult(
                    false,
                    null,
                    "Instrument Misconfigured",
                    $"xTEM SAPI update cannot continue. {misconfiguration}");
            }

            // The ping runs from the connected node. A false reply and an exception both return a
            // failed result naming the peer.
            if (checkPeerReachability)
            {
                try
                {
                    var peerReachable = await IsHostReachableAsync(_connectionService.SshClient, peerHostIp);
                    if (!peerReachable)
                    {
                        return new XTemSapiNodeRoutingValidationResult(
                            false,
                            null,
                            $"{peerNodeLabel} Not Available",
                            $"xTEM {peerNodeLabel} unit at {peerHostIp} is not reachable from the connected {connectedNodeLabel} network. Ensure the {peerNodeLabel} unit is powered on and reachable, then try again.");
                    }
                }
                catch (Exception ex)
                {
                    return new XTemSapiNodeRoutingValidationResult(
                        false,
                        null,
                        $"{peerNodeLabel} Not Available",
                        $"Failed to verify the xTEM {peerNodeLabel} unit at {peerHostIp} from the connected {connectedNodeLabel} network: {ex.Message}");
                }
            }

            return new XTemSapiNodeRoutingValidationResult(
                true,
                new XTemSapiNodeRoutingPlan(peerHostIp, connectedPayloadFolderName, peerPayloadFolderName, connectedNodeLabel, peerNodeLabel),
                null,
                null);
        }

        private async Task<string?> ReadInstConfigTransceiverModeAsync(SftpClient sftpClient)
        {
            using var memoryStream = new MemoryStream();
            // The Linux path is read, and the whole file is downloaded into memory before parsing.
            await Task.Run(() => sftpClient.DownloadFile(_remoteInstrumentDirectoryLinux + "Sapi/InstConfig.ini", memoryStream));
            memoryStream.Position = 0;

            using var reader = new StreamReader(memoryStream);
            // Both CRLF and LF endings are split. Sections are not tracked, so the first
            // TransceiverMode key anywhere in the file wins.
            foreach (var line in (await reader.ReadToEndAsync()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var trimmedLine = line.Trim();
                // Blank lines and lines starting with ';' or '#' are skipped.
                if (trimmedLine.Length == 0 || trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                {
                    continue;
                }

                var equalsIndex = trimmedLine.IndexOf('=');
                // A line with no '=' (index -1) or with an empty key (index 0) is skipped.
                if (equalsIndex <= 0)
                {
                    continue;
                }

                if (string.Equals(trimmedLine.Substring(0, equalsIndex).Trim(), "TransceiverMode", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is trimmed and its surrounding quotes removed, so TransceiverMode
                    // = "Rx" yields Rx.
                    return trimmedLine.Substring(equalsIndex + 1).Trim().Trim('"');
                }
            }

            // A missing key returns empty, which the caller reports as a missing TransceiverMode.
            return string.Empty;
        }

        private async Task ApplyXTemSapiPayloadAsync(
            SshClient sshClient,
            string remoteZipPath,
            string tempDir,
            string extractDir,
            string payloadFolderName,
            string nodeLabel,
            UpdateNodeRole nodeRole,
            CancellationToken cancellationToken)
        {
            // The zip stays in tempDir and only the extraction folder is reset before the full
            // package is extracted on this node.
            await PrepareLinuxExtractionFromExistingZipAsync(sshClient, tempDir, extractDir);
            await ExecuteCommandAsync(sshClient, RemoteUpdateCommands.BuildLinuxExtractionCommand(remoteZipPath, extractDir));

            // Only this role's TX or RX subfolder is checked and installed.
            var payloadPath = await ResolveXTemSapiPayloadPathAsync(sshClient, extractDir, payloadFolderName);
            if (string.IsNullOrWhiteSpace(payloadPath))
            {
                throw new FileNotFoundException($"The xTEM SAPI package is missing the required {payloadFolderName}/Sapi payload for {nodeLabel}.");
            }

            await _sapiUpdate.ValidateLinuxPayloadAsync(sshClient, payloadPath);
            await _sapiUpdate.ApplyLinuxSapiUpdateAsync(nodeRole, sshClient, payloadPath, cancellationToken);
        }

        private async Task<string> ResolveXTemSapiPayloadPathAsync(SshClient sshClient, string extractDir, string payloadFolderName)
        {
            var extractedRoot = await GetExtractedFolderPathAsync(sshClient, extractDir, true);
            // Two places are tried: the role folder under the resolved payload root, then directly
            // under the extraction folder. A root of /tmp/SapiExtract/pkg with role TX gives
            // /tmp/SapiExtract/pkg/TX, then /tmp/SapiExtract/TX. Distinct drops the second when
            // the root is the extraction folder itself.
            var candidatePaths = new[]
            {
                extractedRoot.TrimEnd('/') + "/" + payloadFolderName,
                extractDir.TrimEnd('/') + "/" + payloadFolderName
            }.Distinct(StringComparer.Ordinal);

            foreach (var candidatePath in candidatePaths)
            {
                // A candidate is accepted when it contains a "Sapi" entry, and the first match
                // wins.
                if (await CheckRequiredFilesExistAsync(sshClient, candidatePath, new[] { "Sapi" }, true))
                {
                    return candidatePath;
                }
            }

            // An empty result makes ApplyXTemSapiPayloadAsync throw FileNotFoundException.
            return string.Empty;
        }

        private async Task<bool> EnsureDualLinuxRemoteNodeReadyAsync(InstrumentClassification classification)
        {
            // Any failure becomes an error dialog and false.
            var validation = await ValidateDualLinuxRemoteNodeAsync(classification, checkPeerReachability: true);
            if (validation.IsValid)
            {
                return true;
            }

            await _messageService.ShowErrorAsync(
                validation.ErrorMessage ?? $"{classification.DisplayName} Rx validation failed.",
                validation.ErrorTitle ?? "Rx Not Available");
            return false;
        }

        private async Task<DualLinuxRemoteNodeValidationResult> ValidateDualLinuxRemoteNodeAsync(InstrumentClassification classification, bool checkPeerReachability = true)
        {
            DistributedRemoteNodeInfo remoteNode;
            try
            {
                // The topology comes from the connected node's Sapi.ini. Read or parse errors
                // become a failed result with no node info.
                var sapiIniTopology = await ReadSapiIniTopologyAsync(_connectionService.SftpClient);
                remoteNode = GetDistributedRemoteNodeInfo(sapiIniTopology);
            }
            catch (Exception ex)
            {
                return new DualLinuxRemoteNodeValidationResult(
                    false,
                    null,
                    "Rx Not Available",
                    $"Failed to read {classification.DisplayName} distributed topology from Sapi.ini: {ex.Message}");
            }

            // A blank Remote host means no Rx is configured for this Tx.
            if (string.IsNullOrWhiteSpace(remoteNode.HostIp))
            {
                return new DualLinuxRemoteNodeValidationResult(
                    false,
                    null,
                    "Instrument Misconfigured",
                    $"{classification.DisplayName} instrument is misconfigured. No Rx unit is tied to the Tx in Sapi.ini.");
            }

            // 'with' makes a copy whose HostIp is trimmed, and that copy is used for every later
            // check and returned.
            var trimmedRemoteNode = remoteNode with
            {
                HostIp = remoteNode.HostIp.Trim()
            };

            // Misconfiguration and reachability failures still carry the node info, unlike read
            // failures.
            var misconfiguration = ValidatePeerHost(trimmedRemoteNode.HostIp, _connectionService.SshClient?.ConnectionInfo?.Host);
            if (misconfiguration is not null)
            {
                return new DualLinuxRemoteNodeValidationResult(
                    false,
                    trimmedRemoteNode,
                    "Instrument Misconfigured",
                    $"{classification.DisplayName} update cannot continue. {misconfiguration}");
            }

            if (checkPeerReachability)
            {
                try
                {
                    var remoteReachable = await IsHostReachableAsync(_connectionService.SshClient, trimmedRemoteNode.HostIp);
                    if (!remoteReachable)
                    {
                        return new DualLinuxRemoteNodeValidationResult(
                            false,
                            trimmedRemoteNode,
                            "Rx Not Available",
                            $"{classification.DisplayName} remote Rx unit at {trimmedRemoteNode.HostIp} is not online. Ensure the Rx unit tied to this Tx is powered on and reachable, then try again.");
                    }
                }
                catch (Exception ex)
                {
                    return new DualLinuxRemoteNodeValidationResult(
                        false,
                        trimmedRemoteNode,
                        "Rx Not Available",
                        $"Failed to verify the {classification.DisplayName} remote Rx unit at {trimmedRemoteNode.HostIp}: {ex.Message}");
                }
            }

            return new DualLinuxRemoteNodeValidationResult(true, trimmedRemoteNode, null, null);
        }

        private static string GetLinuxInstrumentHost(SapiIniTopology topology, string fallbackHost)
        {
            // The Instrument host is returned untrimmed. A blank value falls back to the given
            // default.
            return string.IsNullOrWhiteSpace(topology.Instrument.HostIp)
                ? fallbackHost
                : topology.Instrument.HostIp;
        }

        private static async Task<string> ExecuteCommandAsync(SshClient sshClient, string command)
        {
            // This delegates to RemoteUpdateCommands and returns the command's output. Callers
            // here never inspect the exit status of commands run through it.
            return await RemoteUpdateCommands.ExecuteAsync(sshClient, command);
        }

        private static async Task<CommandExecutionResult> ExecuteCommandWithResultAsync(SshClient sshClient, string command)
        {
            return await Task.Run(() =>
            {
                // The command runs on the thread pool and returns output, stderr and exit status
                // without throwing on a non-zero exit. A missing exit status becomes -1. It is
                // used where the caller decides from the status, such as ping and scp.
                using var sshCommand = sshClient.CreateCommand(command);
                var output = sshCommand.Execute();
                var error = sshCommand.Error ?? string.Empty;
                return new CommandExecutionResult(output, error, sshCommand.ExitStatus ?? -1);
            });
        }

        private static string BuildRemotePackageCopyFailureMessage(string remoteHostIp, CommandExecutionResult scpResult)
        {
            // Non-blank stderr and stdout are joined, stderr first, and the result is trimmed.
            var combinedOutput = string.Join(Environment.NewLine,
                new[] { scpResult.Error, scpResult.Output }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();

            // Authentication keywords are checked before network ones. "Permission denied
            // (publickey,password)", for example, gives the passwordless-setup message. "password"
            // matches case-insensitively anywhere in the output.
            if (combinedOutput.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
                combinedOutput.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                combinedOutput.Contains("authentication", StringComparison.OrdinalIgnoreCase))
            {
                return $"Remote update is not possible because secure copy to the remote Linux node at {remoteHostIp} requires interactive authentication. Configure passwordless scp/ssh for that remote account, then try again.";
            }

            if (combinedOutput.Contains("Connection timed out", StringComparison.OrdinalIgnoreCase) ||
                combinedOutput.Contains("Could not resolve hostname", StringComparison.OrdinalIgnoreCase) ||
                combinedOutput.Contains("No route to host", StringComparison.OrdinalIgnoreCase))
            {
                return $"Remote update is not possible because secure copy to the remote Linux node at {remoteHostIp} failed. Check network connectivity and try again.";
            }

            // When no keyword matches, the raw output is appended to the message, or a generic
            // message is used when there is no output.
            return string.IsNullOrWhiteSpace(combinedOutput)
                ? $"Remote update is not possible because secure copy to the remote Linux node at {remoteHostIp} failed."
                : $"Remote update is not possible because secure copy to the remote Linux node at {remoteHostIp} failed: {combinedOutput}";
        }

        private bool ValidateZipFile(string zipFilePath)
        {
            try
            {
                // An archive with no entries is rejected.
                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    if (!archive.Entries.Any()) return false; // Empty ZIP is invalid
                }

                // The whole archive is extracted into a random temp folder so damaged entries
                // surface as exceptions. The folder is deleted in the finally either way.
                var outputDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(outputDirPath);

                try
                {
                    ZipFile.ExtractToDirectory(zipFilePath, outputDirPath);
                }
                finally
                {
                    Directory.Delete(outputDirPath, true);
                }

                // Any exception while opening, extracting or deleting yields false.
                return true;
            }
            catch
            {
                return false; // ZIP is invalid or extraction failed
            }
        }

        /// <summary>
        /// ExitStatus is -1 when SSH reported no status.
        /// </summary>
        private sealed record CommandExecutionResult(string Output, string Error, int ExitStatus);

        /// <summary>
        /// The value is chosen by SelectLinuxSapiWorkflow from product type and architecture.
        /// </summary>
        internal enum LinuxSapiWorkflow { SingleBox, DualNode, XTemDualNode }

        private sealed record DistributedRemoteNodeInfo(
            string HostIp,
            int? SapiPort);

        private sealed record DualLinuxRemoteNodeValidationResult(
            bool IsValid,
            DistributedRemoteNodeInfo? RemoteNode,
            string? ErrorTitle,
            string? ErrorMessage);

        private sealed record XTemSapiNodeRoutingPlan(
            string PeerHostIp,
            string ConnectedPayloadFolderName,
            string PeerPayloadFolderName,
            string ConnectedNodeLabel,
            string PeerNodeLabel);

        private sealed record XTemSapiNodeRoutingValidationResult(
            bool IsValid,
            XTemSapiNodeRoutingPlan? Plan,
            string? ErrorTitle,
            string? ErrorMessage);

        private sealed record DualLinuxNodeRouting(string ConnectedRole, string PeerRole, string PeerHostIp);

        private sealed record DualLinuxNodeRoutingResult(DualLinuxNodeRouting? Routing, string? ErrorTitle, string? ErrorMessage);

        /// <summary>
        /// WindowsStagingDirectory is set only by the Windows preparation, so the folder can be
        /// cleaned up after the install.
        /// </summary>
        private sealed record PreparedFirmwarePayload(string PayloadPath, string FpgaHost, string? WindowsStagingDirectory = null);

        private sealed record PreparedEmbeddedReceiverFirmwarePayload(string TxPayloadPath, string RxPayloadPath, string TxHost, string RxHost);

        private async Task ShowRebootCountdownAsync()
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // This runs on the UI thread. The main window is made topmost and activated so the
                // countdown is seen, and its earlier Topmost value is restored afterwards.
                // Failures in either step are ignored.
                var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                var mainWindow = lifetime?.MainWindow;

                bool? restoreTopMost = null;
                try
                {
                    if (mainWindow is not null)
                    {
                        restoreTopMost = mainWindow.Topmost;
                        mainWindow.Topmost = true;
                        mainWindow.Activate();
                    }
                }
                catch
                {
                }

                await _progressService.ShowProgressDialogAsync(
                    "Rebooting Instrument",
                    async (progress, cancellationToken) =>
                    {
                        // There are 60 one-second ticks, with step = 60 − countdown and percent =
                        // (60 − countdown) / 60 × 100. A countdown of 45 therefore reports step 15
                        // at 25. The loop stops early when cancellation is requested.
                        for (int countdown = 60; countdown > 0 && !cancellationToken.IsCancellationRequested; countdown--)
                        {
                            progress.Report(($"Waiting for device to reboot, DO NOT POWER OFF: {countdown} seconds", 60 - countdown, 60, ((60 - countdown) / 60.0) * 100));
                            await Task.Delay(1000, cancellationToken);
                        }

                        progress.Report(("Reboot completed.", 60, 60, 100));
                    },
                    autoClose: false);

                try
                {
                    // restoreTopMost stays null when there is no main window or reading it failed,
                    // and then nothing is restored.
                    if (mainWindow is not null && restoreTopMost.HasValue)
                    {
                        mainWindow.Topmost = restoreTopMost.Value;
                    }
                }
                catch
                {
                }
            });
        }
    }
}
