/*
 * Backs a simple message dialog with a title, a message and a short status line. Copy places
 * CopyText on the clipboard, or the message with "Info: " removed if CopyText is null. It then
 * reports the outcome in StatusMessage. OK only raises OkRequested, so closing the window is left
 * to whoever handles that event.
 */
using System;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Commands;
using Avalonia.Input.Platform;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the custom message box dialog.
    /// </summary>
    public class CustomMessageBoxViewModel : ViewModelBase
    {
        private string _title;
        private string _message;
        private string _statusMessage = "";

        public CustomMessageBoxViewModel(string title, string message)
        {
            _title = title;
            _message = message;
            InitializeCommands();
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        /// <summary>
        /// Set only when the dialog is created; when left null, the copy falls back to the
        /// displayed message.
        /// </summary>
        public string CopyText { get; init; }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public System.Windows.Input.ICommand CopyCommand { get; private set; }

        public System.Windows.Input.ICommand OkCommand { get; private set; }

        public event System.EventHandler OkRequested;

        private void InitializeCommands()
        {
            CopyCommand = new AsyncRelayCommand(ExecuteCopyAsync);
            OkCommand = new RelayCommand(ExecuteOk);
        }

        private async Task ExecuteCopyAsync(object parameter)
        {
            try
            {
                // A clipboard is found only under a classic desktop lifetime that has a main
                // window; otherwise the status reads "Clipboard not available".
                var clipboard = (global::Avalonia.Application.Current?.ApplicationLifetime as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
                if (clipboard != null)
                {
                    // Replace removes every "Info: " occurrence, not just a leading one; for
                    // example "Info: Saved " becomes "Saved".
                    var textToCopy = CopyText ?? Message.Replace("Info: ", "").Trim();
                    await clipboard.SetTextAsync(textToCopy);
                    StatusMessage = "Copied to clipboard!";
                    // Not awaited; the status text is cleared 3000 ms after this copy.
                    _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ => StatusMessage = "");
                }
                else
                {
                    StatusMessage = "Clipboard not available";
                }
            }
            catch (Exception)
            {
                StatusMessage = "Failed to copy to clipboard";
            }
        }

        private void ExecuteOk(object parameter)
        {
            OkRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
