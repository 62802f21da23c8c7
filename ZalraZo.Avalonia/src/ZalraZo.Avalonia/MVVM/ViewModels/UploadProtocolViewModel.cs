/*
 * Runs the protocol upload dialog: a picked .sts file is checked for a calibration ID that matches
 * one in Calibrations, optionally confirmed for overwrite, uploaded through the protocols service,
 * and the per-node outcome is reported. Deletion and manual refresh go through the same
 * RefreshProtocolsListAsync, which rebuilds AvailableProtocols from the instrument and then
 * reloads Calibrations. Shared state is _sessionUploads, the file names uploaded since the view
 * model was created; it marks protocols as newly uploaded and moves them to the end of the list.
 * Loading starts on the UI dispatcher after construction, so commands can run before either list
 * is filled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels;

/// <summary>
/// ViewModel for the protocol upload dialog.
/// </summary>
public class UploadProtocolViewModel : ViewModelBase
{
    private readonly IUpdateProtocolsService _updateProtocolsService;
    private readonly IUpdateCalibrationIdService _updateCalibrationIdService;
    private readonly IProgressService _progressService;
    private readonly IMessageService _messageService;
    private readonly IFileDialogService _fileDialogService;
    private Protocol? _selectedProtocol;
    private string _selectedProtocolPath = string.Empty;
    /// <summary>
    /// File names, not full paths, in first-upload order with no duplicates; that order decides the
    /// tail order in OrderWithSessionUploadsLast, and deleting an instrument protocol drops its
    /// name.
    /// </summary>
    private readonly List<string> _sessionUploads = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="UploadProtocolViewModel"/> class.
    /// </summary>
    /// <param name="updateProtocolsService">Service for updating protocols.</param>
    /// <param name="updateCalibrationIdService">Service for updating calibration ID.</param>
    /// <param name="progressService">Service for displaying progress.</param>
    /// <param name="messageService">Service for showing messages.</param>
    /// <param name="fileDialogService">Avalonia file picker abstraction.</param>
    public UploadProtocolViewModel(
        IUpdateProtocolsService updateProtocolsService,
        IUpdateCalibrationIdService updateCalibrationIdService,
        IProgressService progressService,
        IMessageService messageService,
        IFileDialogService fileDialogService)
    {
        _updateProtocolsService = updateProtocolsService ?? throw new ArgumentNullException(nameof(updateProtocolsService));
        _updateCalibrationIdService = updateCalibrationIdService ?? throw new ArgumentNullException(nameof(updateCalibrationIdService));
        _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
        _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
        _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));

        SelectProtocolCommand = new AsyncRelayCommand(ExecuteSelectProtocolAsync);
        RemoveProtocolCommand = new AsyncRelayCommand(ExecuteRemoveProtocolAsync, CanExecuteRemoveProtocol);
        RefreshProtocolsCommand = new AsyncRelayCommand(ExecuteRefreshProtocolsAsync);

        // A constructor cannot await, so initialization is queued on the UI thread and the task is
        // discarded; the constructor returns with empty Calibrations and AvailableProtocols.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await InitializeAsync();
        });
    }

    private async Task InitializeAsync()
    {
        // Calibrations are loaded here and again at the end of RefreshProtocolsListAsync.
        await LoadCalibrationsAsync();
        await RefreshProtocolsListAsync();
    }

    /// <summary>
    /// True when the user has uploaded one or more protocol files this session.
    /// </summary>
    public bool HasUploadedProtocols => _sessionUploads.Count > 0;

    /// <summary>
    /// Protocols that exist on the instrument (set by refresh from device).
    /// </summary>
    public ObservableCollection<Protocol> AvailableProtocols { get; } = new();

    /// <summary>
    /// Protocols that are new and not yet on the instrument (added locally, not yet refreshed from device).
    /// </summary>
    public ObservableCollection<Protocol> NewProtocols { get; } = new();

    /// <summary>
    /// Gets or sets the selected protocol.
    /// </summary>
    public Protocol? SelectedProtocol
    {
        get => _selectedProtocol;
        set
        {
            // The Remove command's enabled state depends on the selection, so its CanExecute is
            // re-queried only when the value actually changes.
            if (SetProperty(ref _selectedProtocol, value))
            {
                (RemoveProtocolCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the path to the selected protocol file.
    /// </summary>
    public string SelectedProtocolPath
    {
        get => _selectedProtocolPath;
        set => SetProperty(ref _selectedProtocolPath, value);
    }

    /// <summary>
    /// Gets the calibrations available on the instrument.
    /// </summary>
    public ObservableCollection<Calibration> Calibrations { get; } = new();

    /// <summary>
    /// Gets the command to select a protocol file.
    /// </summary>
    public ICommand SelectProtocolCommand { get; }

    /// <summary>
    /// Gets the command to remove the selected protocol.
    /// </summary>
    public ICommand RemoveProtocolCommand { get; }

    /// <summary>
    /// Gets the command to refresh the protocols list from the instrument.
    /// </summary>
    public ICommand RefreshProtocolsCommand { get; }

    /// <summary>
    /// Opens a file dialog to select a protocol (.sts) file, validates calibration ID and pushes it to the instrument.
    /// </summary>
    private async Task ExecuteSelectProtocolAsync(object? parameter)
    {
        try
        {
            var paths = await _fileDialogService.OpenFileDialogAsync(
                "Select Protocol File",
                new[]
                {
                    new FileTypeFilter("STS Protocol Files", new[] { "*.sts" })
                },
                allowMultiple: false);

            // A null or empty result is treated as the user dismissing the picker, with no
            // message.
            if (paths == null || !paths.Any())
            {
                return;
            }

            var selectedFilePath = paths.First();
            // The bare file name is the key used to match instrument protocols, session uploads
            // and the overwrite prompt.
            var fileName = Path.GetFileName(selectedFilePath);

            // A file without a readable calibration ID is rejected before anything is sent to the
            // instrument.
            var calibrationID = await _updateProtocolsService.ReadLocalCalibrationIdAsync(selectedFilePath);
            if (string.IsNullOrWhiteSpace(calibrationID))
            {
                await _messageService.ShowErrorAsync(
                    "The selected protocol file does not contain a valid Calibration_ID in [RxTxSpecs]. Please update the file or calibration list.",
                    "Calibration Error");
                return;
            }

            // Exact string comparison of each CalibrationID's ToString() with the file's text, so
            // if Calibrations is empty (for example after a failed load) every file is rejected
            // here.
            var calExists = Calibrations.Any(c => c.CalibrationID.ToString() == calibrationID);
            if (!calExists)
            {
                await _messageService.ShowErrorAsync(
                    $"Calibration ID specified in the protocol is not available on the instrument. Use Options > Update Calibration to set the calibration ID number '{calibrationID}'.",
                    "Calibration Error");
                return;
            }

            // Null means the user declined to overwrite an existing protocol, so nothing is
            // recorded or refreshed.
            var syncResult = await SendProtocolToInstrumentAsync(selectedFilePath, fileName);
            if (syncResult is null)
            {
                return;
            }

            // Recorded only after a non-null upload result; re-uploading the same name keeps its
            // original position in the list.
            if (!_sessionUploads.Contains(fileName))
            {
                _sessionUploads.Add(fileName);
            }

            // The refresh replaces every item in AvailableProtocols, so the new selection is
            // looked up by file name afterwards; it is null if the instrument list lacks that
            // name.
            await RefreshProtocolsListAsync();
            SelectedProtocol = AvailableProtocols.FirstOrDefault(p => p.FileName == fileName);
            await ReportSyncResultAsync(syncResult, "updated", "Protocol Uploaded");
        }
        catch (Exception ex)
        {
            // Failures from the picker, the services or the refresh all end here as one error
            // message.
            await _messageService.ShowErrorAsync($"Failed to select protocol: {ex.Message}", "Error");
        }
    }

    private bool CanExecuteRemoveProtocol(object? parameter)
    {
        return SelectedProtocol != null;
    }

    private async Task ExecuteRemoveProtocolAsync(object? parameter)
    {
        if (SelectedProtocol == null)
        {
            return;
        }

        try
        {
            var message = $"You have selected the following protocol to delete:\n\n{SelectedProtocol.FileName}\n\nAre you sure you want to delete this protocol?";
            var confirmed = await _messageService.ShowConfirmationAsync(message, "Confirm Protocol Deletion");
            if (!confirmed)
            {
                return;
            }

            ProtocolSyncResult? syncResult = null;
            // Instrument protocols are deleted through the service; other entries are only removed
            // from NewProtocols, and that branch leaves syncResult null.
            if (SelectedProtocol.IsFromInstrument)
            {
                syncResult = await _updateProtocolsService.DeleteProtocolAsync(SelectedProtocol.FileName);
                // Dropping the name keeps a later re-upload of the same file from inheriting the
                // old position or flag.
                _sessionUploads.Remove(SelectedProtocol.FileName);
            }
            else
            {
                NewProtocols.Remove(SelectedProtocol);
            }

            // Refresh runs before the report so the list already reflects the deletion when the
            // message appears.
            await RefreshProtocolsListAsync();

            // A null result means the local-only branch ran, which gets a plain success message
            // instead of a per-node report.
            if (syncResult is not null)
            {
                await ReportSyncResultAsync(syncResult, "deleted", "Protocol Deleted");
            }
            else
            {
                await _messageService.ShowInformationAsync("Selected protocol has been deleted.", "Success");
            }

            // The previous selection refers to an object that the refresh removed from the lists,
            // so it is cleared.
            SelectedProtocol = null;
            (RemoveProtocolCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            await _messageService.ShowErrorAsync($"Failed to remove protocol: {ex.Message}", "Error");
        }
    }

    private async Task ExecuteRefreshProtocolsAsync(object? parameter)
    {
        try
        {
            await RefreshProtocolsListAsync();
        }
        catch (Exception ex)
        {
            await _messageService.ShowErrorAsync($"Failed to refresh protocols: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Refreshes the calibrations list from the instrument.
    /// </summary>
    public async Task RefreshCalibrationsAsync()
    {
        try
        {
            await LoadCalibrationsAsync();
        }
        catch (Exception ex)
        {
            await _messageService.ShowErrorAsync($"Failed to refresh calibrations: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Both lists are cleared before the fetch, so a failing fetch leaves them empty with an error
    /// shown; calibrations are reloaded whether or not the fetch succeeded.
    /// </summary>
    private async Task RefreshProtocolsListAsync()
    {
        AvailableProtocols.Clear();
        NewProtocols.Clear();
        try
        {
            var instrumentProtocols = await _updateProtocolsService.GetAllProtocolsAsync();

            foreach (var protocol in OrderWithSessionUploadsLast(instrumentProtocols))
            {
                // The flags are written onto the objects the service returned; IsNewlyUploaded is
                // true only for names in _sessionUploads.
                protocol.IsFromInstrument = true;
                protocol.IsNewlyUploaded = _sessionUploads.Contains(protocol.FileName);
                AvailableProtocols.Add(protocol);
            }
        }
        catch (Exception ex)
        {
            await _messageService.ShowErrorAsync($"Failed to retrieve protocols: {ex.Message}", "Error");
        }

        await LoadCalibrationsAsync();
    }

    /// <summary>Existing protocols first; protocols uploaded this session go to the bottom.</summary>
    private IEnumerable<Protocol> OrderWithSessionUploadsLast(IEnumerable<Protocol> protocols)
    {
        // Materialized once because the sequence is scanned by the Where and again for each
        // session name.
        var all = protocols.ToList();
        if (_sessionUploads.Count == 0)
        {
            return all;
        }

        // Example: instrument has A, B, C and session uploads are [C, A]; the result is B, C, A,
        // and a session name missing from the instrument contributes nothing.
        var preInstrument = all.Where(p => !_sessionUploads.Contains(p.FileName));
        // Only the first instrument entry with each session name is taken, so a duplicate file
        // name on the instrument appears once in the tail.
        var newOnInstrument = _sessionUploads
            .Select(name => all.FirstOrDefault(p => p.FileName == name))
            .Where(p => p != null)
            .Select(p => p!);

        return preInstrument.Concat(newOnInstrument);
    }

    private async Task LoadCalibrationsAsync()
    {
        try
        {
            // The second element of the loaded tuple is not used here.
            var (calibrations, _) = await _updateCalibrationIdService.LoadAsync();
            // The bound collection is cleared and filled on the UI thread, and a load failure
            // leaves the previous Calibrations contents untouched.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Calibrations.Clear();
                foreach (var cal in calibrations)
                {
                    Calibrations.Add(cal);
                }
            });
        }
        catch (Exception ex)
        {
            await _messageService.ShowErrorAsync($"Error reading InstConfig.ini: {ex.Message}", "Error");
        }
    }

    private async Task<ProtocolSyncResult?> SendProtocolToInstrumentAsync(string selectedFilePath, string fileName)
    {
        // The overwrite check uses whatever AvailableProtocols currently holds, with exact ordinal
        // file-name equality.
        var exists = AvailableProtocols.Any(p => p.FileName == fileName);
        if (exists)
        {
            var overwriteConfirmed = await _messageService.ShowConfirmationAsync(
                $"The protocol '{fileName}' already exists on the instrument. Do you want to overwrite it?",
                "Protocol Exists");

            if (!overwriteConfirmed)
            {
                return null;
            }
        }

        // The service result is passed back unchanged; a null return skips session recording and
        // the report.
        return await _updateProtocolsService.UploadProtocolAsync(selectedFilePath, fileName);
    }

    private async Task ReportSyncResultAsync(
        ProtocolSyncResult result,
        string pastTenseVerb,
        string title)
    {
        // Only the first updated node is named in the partial-success message; empty if none were
        // updated.
        var updated = result.UpdatedNodes.FirstOrDefault() ?? string.Empty;
        if (result.SkippedNode is not null)
        {
            // Example: SkippedNode "Rx", UpdatedNodes ["Tx"], verb "updated": with no
            // FailureDetail the text is "Protocol updated on Tx only (Rx offline)."; with detail
            // "timeout" it becomes "(Rx not updated)." followed by "Reason: timeout".
            var reason = result.FailureDetail is null
                ? $"{result.SkippedNode} offline"
                : $"{result.SkippedNode} not {pastTenseVerb}";
            var line = $"Protocol {pastTenseVerb} on {updated} only ({reason}).";
            if (result.FailureDetail is not null)
            {
                line += $"\n\nReason: {result.FailureDetail}";
            }

            await _messageService.ShowWarningAsync(line, title);
        }
        else if (result.UpdatedNodes.Count > 1)
        {
            // With ["Tx", "Rx"] this gives "Protocol updated on both Tx and Rx."; more than two
            // names would all be joined with " and ".
            var both = string.Join(" and ", result.UpdatedNodes);
            await _messageService.ShowInformationAsync(
                $"Protocol {pastTenseVerb} on both {both}.",
                "Success");
        }
        else
        {
            // Reached when nothing was skipped and at most one node was updated, including an
            // empty UpdatedNodes list.
            await _messageService.ShowInformationAsync(
                $"Protocol {pastTenseVerb} successfully.",
                "Success");
        }
    }
}
