using System;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the non-blocking progress dialog
    /// </summary>
    public class ProgressDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Until an update arrives, the dialog shows an animated bar with an enabled Cancel button.
        /// </summary>
        private string _title = "Progress";
        private string _statusMessage = "Processing...";
        private string _detailedStatus = "";
        private string _progressText = "";
        private int _progressPercentage;
        private bool _isIndeterminate = true;
        private bool _canCancel = true;
        private string _cancelButtonText = "Cancel";
        private CancellationTokenSource _cancellationTokenSource;
        private bool _isErrorState;

        // Dual progress bar properties for two-tier progress tracking
        private string _currentFileText = "";
        private int _currentFileProgress;
        private string _overallText = "";
        private int _overallProgress;
        private bool _isCurrentFileIndeterminate = true;
        private bool _isOverallIndeterminate = true;

        /// <summary>
        /// Per-file progress percentage for download/upload operations (0-100).
        /// </summary>
        public int CurrentFileProgress
        {
            get => _currentFileProgress;
            // The value is clamped to 0–100 before it is stored and compared, so 150 is stored as
            // 100 and -5 as 0.
            set => SetProperty(ref _currentFileProgress, Math.Max(0, Math.Min(100, value)), nameof(CurrentFileProgress));
        }

        /// <summary>
        /// Overall progress across all files (0-100).
        /// </summary>
        public int OverallProgress
        {
            get => _overallProgress;
            set => SetProperty(ref _overallProgress, Math.Max(0, Math.Min(100, value)), nameof(OverallProgress));
        }

        /// <summary>
        /// Text displayed above the current file progress bar.
        /// </summary>
        public string CurrentFileText
        {
            get => _currentFileText;
            set => SetProperty(ref _currentFileText, value);
        }

        /// <summary>
        /// Text displayed above the overall progress bar.
        /// </summary>
        public string OverallText
        {
            get => _overallText;
            set => SetProperty(ref _overallText, value);
        }

        /// <summary>
        /// Whether the current file progress bar is in indeterminate mode.
        /// </summary>
        public bool IsCurrentFileIndeterminate
        {
            get => _isCurrentFileIndeterminate;
            set => SetProperty(ref _isCurrentFileIndeterminate, value);
        }

        /// <summary>
        /// Whether the overall progress bar is in indeterminate mode.
        /// </summary>
        public bool IsOverallIndeterminate
        {
            get => _isOverallIndeterminate;
            set => SetProperty(ref _isOverallIndeterminate, value);
        }

        /// <summary>
        /// Updates both progress bars simultaneously for download/upload operations.
        /// </summary>
        /// <param name="operation">Operation name (Download/Upload/Convert)</param>
        /// <param name="currentFile">Current file number (1-based)</param>
        /// <param name="totalFiles">Total number of files</param>
        /// <param name="currentFilePercent">Current file progress percentage (0-100)</param>
        /// <param name="overallPercent">Overall progress percentage (0-100)</param>
        /// <param name="currentFileName">Name of the current file being processed</param>
        public void UpdateDualProgress(string operation, int currentFile, int totalFiles,
                                       double currentFilePercent, double overallPercent,
                                       string currentFileName)
        {
            StatusMessage = operation;
            // Math.Round rounds halves to even by default: 42.5 becomes 42 and 43.5 becomes 44.
            CurrentFileProgress = (int)Math.Round(currentFilePercent);
            OverallProgress = (int)Math.Round(overallPercent);

            IsCurrentFileIndeterminate = false;
            IsOverallIndeterminate = false;

            // The texts read the clamped, rounded properties, not the raw arguments, so 120.3 is
            // shown as "100%".
            CurrentFileText = $"{currentFileName} ({CurrentFileProgress}%)";
            OverallText = $"File {currentFile} of {totalFiles} ({OverallProgress}%)";
            // This clears any detail text left by the single-bar update methods.
            DetailedStatus = string.Empty;
        }

        /// <summary>
        /// Resets both progress bars to 0 with indeterminate animation state.
        /// Call at the start of a new download/upload operation.
        /// </summary>
        public void ResetDualProgress(string operation)
        {
            StatusMessage = operation;
            CurrentFileProgress = 0;
            OverallProgress = 0;
            IsCurrentFileIndeterminate = true;
            IsOverallIndeterminate = true;
            CurrentFileText = string.Empty;
            OverallText = string.Empty;
            DetailedStatus = string.Empty;
        }

        /// <summary>
        /// Title of the progress dialog
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Main status message
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Detailed status message (optional)
        /// </summary>
        public string DetailedStatus
        {
            get => _detailedStatus;
            set => SetProperty(ref _detailedStatus, value);
        }

        /// <summary>
        /// Progress text to display (e.g., "2 of 5 files" or "53%")
        /// </summary>
        public string ProgressText
        {
            get => _progressText;
            set => SetProperty(ref _progressText, value);
        }

        /// <summary>
        /// Progress percentage (0-100)
        /// </summary>
        public int ProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                // ProgressText is rewritten only when the clamped value actually changes. Setting
                // 150 while already at 100 leaves any custom ProgressText in place.
                if (SetProperty(ref _progressPercentage, Math.Max(0, Math.Min(100, value))))
                {
                    // Update progress text when percentage changes
                    ProgressText = $"{_progressPercentage}%";
                }
            }
        }

        /// <summary>
        /// Whether to show indeterminate progress (spinning animation)
        /// </summary>
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set => SetProperty(ref _isIndeterminate, value);
        }

        /// <summary>
        /// Whether the cancel button is enabled
        /// </summary>
        public bool CanCancel
        {
            get => _canCancel;
            set => SetProperty(ref _canCancel, value);
        }

        /// <summary>
        /// Whether the dialog is showing an error state (vs progress)
        /// </summary>
        public bool IsError
        {
            get => _isErrorState;
            // IsError is changed only by SetCompleted and SetError. ExecuteCancel reads the
            // backing field directly.
            private set => SetProperty(ref _isErrorState, value);
        }

        /// <summary>
        /// Text displayed on the cancel/close button
        /// </summary>
        public string CancelButtonText
        {
            get => _cancelButtonText;
            set => SetProperty(ref _cancelButtonText, value);
        }

        /// <summary>
        /// Command to cancel the operation
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Event raised when cancel is requested
        /// </summary>
        public event EventHandler CancelRequested;

        /// <summary>
        /// Event raised when the progress dialog should close.
        /// </summary>
        public event EventHandler Completed;

        public ProgressDialogViewModel()
        {
            InitializeCommands();
        }

        public ProgressDialogViewModel(string title, bool canCancel = true)
        {
            InitializeCommands();
            Title = title;
            CanCancel = canCancel;
        }

        private void InitializeCommands()
        {
            // The command's enabled state is whatever CanCancel holds when it is queried.
            CancelCommand = new RelayCommand(ExecuteCancel, CanExecuteCancel);
        }

        /// <summary>
        /// The button has two roles. In the error state it closes the dialog. Otherwise it only
        /// asks the owner to confirm cancellation. CanCancel is cleared first in both branches, so
        /// a repeated click finds CanExecuteCancel false.
        /// </summary>
        private void ExecuteCancel(object parameter)
        {
            if (_isErrorState)
            {
                // In error state, close the dialog
                CanCancel = false;
                // Completed is queued on the UI thread instead of being raised inline. Handlers
                // such as closing the window then run after this command returns.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    Completed?.Invoke(this, EventArgs.Empty);
                });
            }
            else
            {
                // The actual work is only cancelled via ConfirmCancellation() after the user agrees.
                CanCancel = false;
                // The token is not cancelled here. The handler must call ConfirmCancellation or
                // AbortCancellation, and until AbortCancellation runs, CanCancel stays false.
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        // Called after the user agrees to stop.
        internal void ConfirmCancellation()
        {
            CanCancel = false;
            // If SetCancellationTokenSource was never called, confirming only disables the button.
            _cancellationTokenSource?.Cancel();
        }

        // Called if the user chooses to continue.
        internal void AbortCancellation()
        {
            CanCancel = true;
        }

        private bool CanExecuteCancel(object parameter)
        {
            return CanCancel;
        }

        /// <summary>
        /// Sets the cancellation token source for the operation
        /// </summary>
        public void SetCancellationTokenSource(CancellationTokenSource cancellationTokenSource)
        {
            // The source is only held here. This class never cancels it except in
            // ConfirmCancellation, and never disposes it.
            _cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Updates the progress with a new status and percentage
        /// </summary>
        public void UpdateProgress(string status, int currentItem, int totalItems, double progressPercentage = -1, string detailOverride = null)
        {
            StatusMessage = status;

            // Precedence: a non-blank override wins, then the item counts, otherwise the detail is
            // cleared. An override made only of whitespace counts as absent.
            if (!string.IsNullOrWhiteSpace(detailOverride))
            {
                DetailedStatus = detailOverride;
            }
            else if (totalItems > 0)
            {
                // An index of 0 or less is shown as the first item: (0, 5) gives "Processing 1 of
                // 5".
                if (currentItem <= 0)
                {
                    // Default to first item when caller hasn't tracked index yet
                    DetailedStatus = $"Processing 1 of {totalItems}";
                }
                else
                {
                    DetailedStatus = $"Processing item {currentItem} of {totalItems}";
                }
            }
            else
            {
                DetailedStatus = string.Empty;
            }

            // Any negative value (the default is -1) means unknown. The bar animates, and the
            // stored percentage keeps its last value.
            if (progressPercentage >= 0)
            {
                IsIndeterminate = false;
                ProgressPercentage = (int)Math.Round(progressPercentage);
            }
            else
            {
                IsIndeterminate = true;
            }
        }

        /// <summary>
        /// Updates the progress for file operations
        /// </summary>
        public void UpdateFileProgress(string fileName, int currentFile, int totalFiles, double fileProgress = -1)
        {
            StatusMessage = $"Processing: {fileName}";
            DetailedStatus = $"File {currentFile} of {totalFiles}";

            if (fileProgress >= 0)
            {
                IsIndeterminate = false;
                // This truncates, unlike UpdateProgress, which rounds: 99.9 becomes 99.
                ProgressPercentage = (int)fileProgress;
            }
            else
            {
                // CurrentItem and TotalItems are 1-based (display values), so no offset:
                // 0/N = 0%  (not started), 1/N = N%, N/N = 100% (complete)
                double overallProgress = ((double)currentFile / totalFiles) * 100;
                // Example: file 3 of 8 gives 37.5, truncated to 37.
                IsIndeterminate = false;
                ProgressPercentage = (int)overallProgress;
            }
        }

        /// <summary>
        /// Updates progress for download operations
        /// </summary>
        public void UpdateDownloadProgress(string status, int currentFile, int totalFiles, double progressPercentage)
        {
            StatusMessage = "Downloading files...";
            DetailedStatus = $"{status} - File {currentFile} of {totalFiles}";
            IsIndeterminate = false;
            // The value is truncated toward zero, and the setter then clamps it to 0–100.
            ProgressPercentage = (int)progressPercentage;
        }

        /// <summary>
        /// Updates progress for upload operations
        /// </summary>
        public void UpdateUploadProgress(string status, int currentFile, int totalFiles, double progressPercentage)
        {
            StatusMessage = "Uploading files...";
            DetailedStatus = $"{status} - File {currentFile} of {totalFiles}";
            IsIndeterminate = false;
            ProgressPercentage = (int)progressPercentage;
        }

        /// <summary>
        /// Updates progress for conversion operations
        /// </summary>
        public void UpdateConversionProgress(string fileName, int currentFile, int totalFiles)
        {
            StatusMessage = "Converting to USF...";
            DetailedStatus = $"Converting: {fileName}";
            IsIndeterminate = false;

            // CurrentItem and TotalItems are 1-based (display values), so no offset needed
            double overallProgress = ((double)currentFile / totalFiles) * 100;
            // Each call counts the current file as already done: file 1 of 4 gives 25, and 4 of 4
            // gives 100.
            ProgressPercentage = (int)overallProgress;
        }

        /// <summary>
        /// Updates progress for connection operations
        /// </summary>
        public void UpdateConnectionProgress(string status = "Connecting to instrument...")
        {
            StatusMessage = status;
            DetailedStatus = "Establishing connection...";
            IsIndeterminate = true;
            // The percentage is reset while the bar animates, so a later switch to determinate
            // mode starts from 0 unless a new value is set.
            ProgressPercentage = 0;
        }

        /// <summary>
        /// Updates just the status text without changing the progress bar.
        /// Useful for showing incremental steps during operations.
        /// </summary>
        public void UpdateStatus(string status)
        {
            // DetailedStatus, the percentage and the indeterminate flag are left untouched.
            StatusMessage = status;
        }

        /// <summary>
        /// Resets progress to 0 and switches to indeterminate animation.
        /// </summary>
        public void SetIndeterminateProgress(string status)
        {
            StatusMessage = status;
            IsIndeterminate = true;
            ProgressPercentage = 0;
        }

        /// <summary>
        /// Sets the operation as completed
        /// </summary>
        public void SetCompleted(string message = null)
        {
            // The error flag and button text are restored first, so a dialog reused after SetError
            // goes back to "Cancel" and the progress branch of ExecuteCancel.
            IsError = false;
            CancelButtonText = "Cancel";

            // A null or blank message keeps the previous StatusMessage.
            if (!string.IsNullOrWhiteSpace(message))
            {
                StatusMessage = message;
            }

            DetailedStatus = "";
            ProgressPercentage = 100;
            IsIndeterminate = false;
            // CanCancel is cleared before Completed is queued, so the button cannot start a
            // cancellation during closing.
            CanCancel = false;

            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Completed?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Sets an error state for the progress dialog
        /// </summary>
        public void SetError(string errorMessage)
        {
            // Null or blank input becomes empty. Anything else is trimmed before splitting.
            string normalized = string.IsNullOrWhiteSpace(errorMessage)
                ? string.Empty
                : errorMessage.Trim();

            string primary = normalized;
            string secondary = string.Empty;
            // The text is split at the first line break: "Upload failed\r\nTimeout" gives primary
            // "Upload failed" and secondary "Timeout". Later line breaks stay in the secondary
            // text.
            int splitIndex = normalized.IndexOfAny(new[] { '\r', '\n' });
            if (splitIndex >= 0)
            {
                primary = normalized.Substring(0, splitIndex).Trim();
                secondary = normalized.Substring(splitIndex).Trim();
            }

            IsError = true;
            // Because the input was trimmed, primary can only be blank when the whole message was
            // blank.
            StatusMessage = string.IsNullOrWhiteSpace(primary) ? "Error occurred" : primary;
            DetailedStatus = secondary;
            IsIndeterminate = false;
            ProgressPercentage = 0;
            CancelButtonText = "Close";
            // Re-enabling the button is what lets the user dismiss the error. With IsError set,
            // the click raises Completed rather than CancelRequested.
            CanCancel = true; // Allow user to close the dialog
        }
    }
}
