using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels;

/// <summary>
/// ViewModel for choosing two license files for the license update dialog (Tx &amp; Rx nodes).
/// </summary>
public class UpdateLicenseViewModel : ViewModelBase
{
    private readonly IFileDialogService _fileDialogService;
    private string _txLicensePath = string.Empty;
    private string _rxLicensePath = string.Empty;
    private bool? _dialogResult;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateLicenseViewModel"/> class.
    /// </summary>
    /// <param name="txNodeLabel">Subject line label for the Tx node (display name or serial).</param>
    /// <param name="rxNodeLabel">Subject line label for the Rx node (display name or serial).</param>
    /// <param name="fileDialogService">Avalonia file picker abstraction.</param>
    public UpdateLicenseViewModel(string txNodeLabel, string rxNodeLabel, IFileDialogService fileDialogService)
    {
        TxNodeLabel = txNodeLabel ?? throw new ArgumentNullException(nameof(txNodeLabel));
        RxNodeLabel = rxNodeLabel ?? throw new ArgumentNullException(nameof(rxNodeLabel));
        _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));

        BrowseTxCommand = new AsyncRelayCommand(ExecuteBrowseTxAsync);
        BrowseRxCommand = new AsyncRelayCommand(ExecuteBrowseRxAsync);
        UpdateCommand = new AsyncRelayCommand(ExecuteUpdateAsync, CanExecuteUpdate);
        CancelCommand = new RelayCommand(ExecuteCancel);
    }

    /// <summary>
    /// Subject / confirmation label for the transmit node (for example display name or serial).
    /// </summary>
    public string TxNodeLabel { get; }

    /// <summary>
    /// Subject / confirmation label for the receive node (for example display name or serial).
    /// </summary>
    public string RxNodeLabel { get; }

    /// <summary>
    /// Path to the base license file (.lic or .jwt) for the Tx node, or empty if not selected.
    /// </summary>
    public string TxLicensePath
    {
        get => _txLicensePath;
        set
        {
            // Null is stored as empty, so the getters never return null and the whitespace checks
            // stay valid.
            if (SetProperty(ref _txLicensePath, value ?? string.Empty))
            {
                OnLicensePathsChanged();
            }
        }
    }

    /// <summary>
    /// Path to the base license file (.lic or .jwt) for the Rx node, or empty if not selected.
    /// </summary>
    public string RxLicensePath
    {
        get => _rxLicensePath;
        set
        {
            if (SetProperty(ref _rxLicensePath, value ?? string.Empty))
            {
                OnLicensePathsChanged();
            }
        }
    }

    /// <summary>
    /// True when both license paths are set and refer to the same file (compared case-insensitively).
    /// </summary>
    public bool ShowSameFileWarning
    {
        get
        {
            // The warning needs both paths set; a single empty or whitespace path never warns.
            if (string.IsNullOrWhiteSpace(_txLicensePath) || string.IsNullOrWhiteSpace(_rxLicensePath))
            {
                return false;
            }

            // GetFullPath resolves relative segments, so "dir/../a.lic" and "a.lic" count as the
            // same file. It throws on malformed paths, which the catch below handles.
            try
            {
                var tx = Path.GetFullPath(_txLicensePath.Trim());
                var rx = Path.GetFullPath(_rxLicensePath.Trim());
                return string.Equals(tx, rx, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If either path cannot be resolved, the trimmed raw text is compared instead, so
                // identical typed strings still raise the warning.
                return string.Equals(_txLicensePath.Trim(), _rxLicensePath.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// True when the user confirmed; false when cancelled; null while the dialog is still open.
    /// </summary>
    public bool? DialogResult
    {
        get => _dialogResult;
        private set => SetProperty(ref _dialogResult, value);
    }

    /// <summary>
    /// Opens a file picker for the Tx node license.
    /// </summary>
    public ICommand BrowseTxCommand { get; }

    /// <summary>
    /// Opens a file picker for the Rx node license.
    /// </summary>
    public ICommand BrowseRxCommand { get; }

    /// <summary>
    /// Confirms the upload (at least one path must be set and each must exist).
    /// </summary>
    public ICommand UpdateCommand { get; }

    /// <summary>
    /// Closes the dialog without confirming.
    /// </summary>
    public ICommand CancelCommand { get; }

    private async Task ExecuteBrowseTxAsync(object? parameter)
    {
        var path = await BrowseForLicenseAsync($"Select License File for {TxNodeLabel}");
        if (path != null)
        {
            TxLicensePath = path;
        }
    }

    private async Task ExecuteBrowseRxAsync(object? parameter)
    {
        var path = await BrowseForLicenseAsync($"Select License File for {RxNodeLabel}");
        if (path != null)
        {
            RxLicensePath = path;
        }
    }

    private async Task<string?> BrowseForLicenseAsync(string title)
    {
        var paths = await _fileDialogService.OpenFileDialogAsync(
            title,
            new List<FileTypeFilter>
            {
                new("License files", new[] { "*.lic", "*.jwt" })
            },
            allowMultiple: false);

        // A cancelled picker (null or no entries) yields null, and the callers then keep the
        // current path.
        return paths?.FirstOrDefault();
    }

    private bool CanExecuteUpdate(object? parameter)
    {
        var hasTx = !string.IsNullOrWhiteSpace(_txLicensePath);
        var hasRx = !string.IsNullOrWhiteSpace(_rxLicensePath);
        // Either node alone is enough, but every path that is set must point at an existing file.
        if (!hasTx && !hasRx)
        {
            return false;
        }

        // File.Exists is re-checked each time CanExecute is queried. Here that is only re-queried
        // after a path change, so a file deleted later keeps Update enabled until a path is
        // edited.
        if (hasTx && !File.Exists(_txLicensePath.Trim()))
        {
            return false;
        }

        if (hasRx && !File.Exists(_rxLicensePath.Trim()))
        {
            return false;
        }

        return true;
    }

    private Task ExecuteUpdateAsync(object? parameter)
    {
        // No file is read here; confirmation is only signalled through DialogResult.
        DialogResult = true;
        return Task.CompletedTask;
    }

    private void ExecuteCancel(object? parameter)
    {
        DialogResult = false;
    }

    private void OnLicensePathsChanged()
    {
        // Both the warning and Update's enablement depend on the two paths, so each path change
        // must refresh both.
        OnPropertyChanged(nameof(ShowSameFileWarning));
        (UpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}
