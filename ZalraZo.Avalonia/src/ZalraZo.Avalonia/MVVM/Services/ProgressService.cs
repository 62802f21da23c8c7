using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Avalonia implementation of progress service.
    /// </summary>
    public class ProgressService : IProgressService, IService
    {
        private readonly IDialogService? _dialogService;
        
        public ProgressService(IDialogService? dialogService = null)
        {
            _dialogService = dialogService;
        }
        
        public string ServiceName => "Progress Service";

        /// <summary>
        /// Delay before a dialog shown with autoClose: false closes after success, so its last status can be read.
        /// </summary>
        private static readonly TimeSpan CompletedDialogHoldTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Shows a progress dialog for an operation reporting (status, step, total steps, percent)
        /// </summary>
        public Task<bool> ShowProgressDialogAsync(string title, Func<IProgress<(string status, int step, int totalSteps, double percent)>, System.Threading.CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true)
        {
            // Passes the tuple explicitly as T so that reports reach the ValueTuple<string, int,
            // int, double> branch of the generic handler. Element names do not matter at run time.
            return ShowProgressDialogAsync<(string status, int step, int totalSteps, double percent)>(title, operation, canCancel, autoClose);
        }

        /// <summary>
        /// Shows a progress dialog for a long-running operation
        /// </summary>
        public async Task<bool> ShowProgressDialogAsync<T>(string title, Func<IProgress<T>, System.Threading.CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true)
        {
            var progressViewModel = new ProgressDialogViewModel(title, canCancel);
            var progressDialog = new ProgressDialogView(progressViewModel, _dialogService);

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            progressViewModel.SetCancellationTokenSource(cancellationTokenSource);

            // Progress<T> runs this handler on the SynchronizationContext captured here, or on the
            // thread pool if there is none. RunOnUiThread makes the view model update land on the
            // UI thread in both cases.
            var progress = new Progress<T>(value =>
            {
                RunOnUiThread(() =>
                {
                    // ConversionProgressUpdate is checked first. Any T that is neither it nor the
                    // four-element tuple is dropped without a status change.
                    if (value is ConversionProgressUpdate update)
                    {
                        ApplyConversionUpdate(update, progressViewModel);
                    }
                    else if (value is ValueTuple<string, int, int, double> step)
                    {
                        progressViewModel.UpdateProgress(step.Item1, step.Item2, step.Item3, step.Item4);
                    }
                });
            });

            // Task.Run keeps the synchronous start of the operation off the UI thread, which still
            // has to open the dialog.
            var operationTask = Task.Run(async () =>
            {
                try
                {
                    await operation(progress, cancellationTokenSource.Token);
                    // An operation that returns normally after cancellation counts as not
                    // succeeded, and SetCompleted is not called.
                    if (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        if (!autoClose)
                        {
                            // The hold comes before SetCompleted, so the last reported status
                            // stays visible for two seconds. The token is not observed during the
                            // hold.
                            await Task.Delay(CompletedDialogHoldTime);
                        }
                        RunOnUiThread(() => progressViewModel.SetCompleted());
                        return true;
                    }
                    return false;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation returns false without SetError, so no error is shown for a user
                    // cancel.
                    return false;
                }
                catch (Exception ex)
                {
                    // Only the message reaches the dialog. The exception is not rethrown, and the
                    // caller sees false.
                    RunOnUiThread(() => progressViewModel.SetError(ex.Message));
                    return false;
                }
            });

            // Show dialog and wait for operation to complete
            var mainWindow = GetMainWindow();
            // The operation is already running, so early reports may update the view model before
            // the window opens.
            var dialogTask = ShowDialogOnUiThreadAsync(progressDialog, mainWindow);

            var completedTask = await Task.WhenAny(operationTask, dialogTask);

            // Whichever task finishes first decides the path. A finished dialog task means the
            // window closed before the operation ended.
            if (completedTask == dialogTask)
            {
                // Dialog was closed by user (cancelled)
                cancellationTokenSource.Cancel();
                // The operation is still awaited after Cancel, so it never outlives this call. The
                // result is true only if the operation passed its cancellation check before Cancel
                // ran.
                return await operationTask;
            }
            else
            {
                // Operation completed
                var result = await operationTask;
                // The result is returned only after the dialog has closed.
                await dialogTask; // Wait for dialog to close
                return result;
            }

            // Builds the status line and the counter for the dialog. Status "Converting" with
            // ItemName "a.csv" gives "Converting: a.csv". A blank Status gives just "a.csv".
            static void ApplyConversionUpdate(ConversionProgressUpdate update, ProgressDialogViewModel viewModel)
            {
                var total = update.Total;
                var current = update.Current;
                var hasItemName = !string.IsNullOrWhiteSpace(update.ItemName);
                var status = string.IsNullOrWhiteSpace(update.ItemName)
                    ? update.Status
                    : string.IsNullOrWhiteSpace(update.Status) ? update.ItemName : update.Status + ": " + update.ItemName;

                var displayCurrent = current;
                // When total <= 0, current is passed through unchanged and no counter text is
                // built.
                if (total > 0)
                {
                    // With no item name, the count is clamped to 0..total. For total 5, current -2
                    // gives 0 and current 7 gives 5.
                    if (!hasItemName)
                    {
                        displayCurrent = Math.Clamp(displayCurrent, 0, total);
                    }
                    else if (displayCurrent <= 0)
                    {
                        displayCurrent = 1;
                    }
                    // Caps the named-item case too. Current 7 with total 5 shows 5.
                    displayCurrent = Math.Min(displayCurrent, total);
                }

                string? detail = null;
                if (!string.IsNullOrWhiteSpace(update.FormatDisplay))
                {
                    // FormatDisplay "CSV" with total 5 and displayCurrent 2 gives "To CSV · 2/5".
                    // When there is no count it gives "To CSV".
                    if (total > 0 && displayCurrent > 0)
                    {
                        detail = $"To {update.FormatDisplay} · {displayCurrent}/{total}";
                    }
                    else
                    {
                        detail = "To " + update.FormatDisplay;
                    }
                }
                else if (total > 0)
                {
                    // Without a format, total 5 gives "2/5" while an item is named. Otherwise it
                    // gives "5 item(s) queued".
                    detail = hasItemName && displayCurrent > 0 ? $"{displayCurrent}/{total}" : $"{total} item(s) queued";
                }

                viewModel.UpdateProgress(status, displayCurrent, total, update.Percentage, detail);
            }
        }

        /// <summary>
        /// Shows a progress dialog for file download operations
        /// </summary>
        public async Task<bool> ShowDownloadProgressAsync(
            Func<IProgress<FileTransferProgress>, System.Threading.CancellationToken, Task> operation)
        {
            var progressViewModel = new ProgressDialogViewModel("Downloading Files", true);
            var progressDialog = new FileTransferProgressView(progressViewModel, _dialogService);

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            progressViewModel.SetCancellationTokenSource(cancellationTokenSource);

            var progress = new Progress<FileTransferProgress>(p =>
            {
                // A blank Status falls back to "Downloading". The label is computed before the UI
                // post.
                var operationLabel = string.IsNullOrWhiteSpace(p.Status) ? "Downloading" : p.Status;
                RunOnUiThread(() =>
                {
                    progressViewModel.UpdateDualProgress(
                        operationLabel,
                        p.CurrentFile,
                        p.TotalFiles,
                        p.CurrentFilePercent,
                        p.OverallPercent,
                        p.FileName);
                });
            });

            return await ExecuteWithDialog(progressDialog, progressViewModel, operation, progress, cancellationTokenSource);
        }

        /// <summary>
        /// Shows a progress dialog for file upload operations
        /// </summary>
        public async Task<bool> ShowUploadProgressAsync(
            Func<IProgress<FileTransferProgress>, System.Threading.CancellationToken, Task> operation)
        {
            var progressViewModel = new ProgressDialogViewModel("Uploading Files", true);
            var progressDialog = new FileTransferProgressView(progressViewModel, _dialogService);

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            progressViewModel.SetCancellationTokenSource(cancellationTokenSource);

            var progress = new Progress<FileTransferProgress>(p =>
            {
                var operationLabel = string.IsNullOrWhiteSpace(p.Status) ? "Uploading" : p.Status;
                RunOnUiThread(() =>
                {
                    progressViewModel.UpdateDualProgress(
                        operationLabel,
                        p.CurrentFile,
                        p.TotalFiles,
                        p.CurrentFilePercent,
                        p.OverallPercent,
                        p.FileName);
                });
            });

            return await ExecuteWithDialog(progressDialog, progressViewModel, operation, progress, cancellationTokenSource);
        }

        /// <summary>
        /// Shows a progress dialog for data conversion operations
        /// </summary>
        public async Task<bool> ShowConversionProgressAsync(
            Func<IProgress<(string status, int current, int total)>, System.Threading.CancellationToken, Task> operation)
        {
            var progressViewModel = new ProgressDialogViewModel("Converting Files", true);
            var progressDialog = new ProgressDialogView(progressViewModel, _dialogService);

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            progressViewModel.SetCancellationTokenSource(cancellationTokenSource);

            var progress = new Progress<(string status, int current, int total)>(p =>
            {
                RunOnUiThread(() =>
                {
                    progressViewModel.UpdateConversionProgress(p.status, p.current, p.total);
                });
            });

            return await ExecuteWithDialog(progressDialog, progressViewModel, operation, progress, cancellationTokenSource);
        }
        
        /// <summary>
        /// Shows a progress dialog for instrument connection operations
        /// </summary>
        public async Task<bool> ShowConnectionProgressAsync(
            string title,
            Func<System.Threading.CancellationToken, Task> operation,
            bool canCancel = true)
        {
            var progressViewModel = new ProgressDialogViewModel(title, canCancel);
            // Set before the view is built, so the first frame already shows a status.
            progressViewModel.UpdateConnectionProgress("Connecting to instrument...");
            var progressDialog = new ProgressDialogView(progressViewModel, _dialogService);

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            progressViewModel.SetCancellationTokenSource(cancellationTokenSource);

            return await ExecuteConnectionWithDialog(progressDialog, progressViewModel, operation, cancellationTokenSource);
        }

        /// <summary>
        /// Shows a simple progress dialog
        /// </summary>
        public ProgressDialogViewModel ShowProgressDialog(string title, bool canCancel = true)
        {
            var progressViewModel = new ProgressDialogViewModel(title, canCancel);
            var progressDialog = new ProgressDialogView(progressViewModel, _dialogService);

            // The task from ShowDialog is not awaited. This method returns the view model at once,
            // and the caller drives and closes the dialog through it.
            RunOnUiThread(() =>
            {
                var mainWindow = GetMainWindow();
                if (mainWindow != null)
                {
                    progressDialog.ShowDialog(mainWindow);
                }
                else
                {
                    // Outside a classic desktop lifetime there is no owner, so the window opens
                    // non-modal.
                    progressDialog.Show();
                }
            });

            return progressViewModel;
        }

        /// <summary>
        /// Updates the progress status in an existing dialog
        /// </summary>
        public Task UpdateStatusAsync(string status)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates a progress dialog view model that can be controlled externally
        /// </summary>
        public ProgressDialogViewModel CreateProgressDialog(string title, bool canCancel = true)
        {
            // Nothing is shown here. Pass the view model to
            // ShowProgressDialogAsync(ProgressDialogViewModel) to display it.
            return new ProgressDialogViewModel(title, canCancel);
        }

        /// <summary>
        /// Shows a progress dialog with an existing view model
        /// </summary>
        public async Task<bool> ShowProgressDialogAsync(ProgressDialogViewModel progressDialog)
        {
            var dialogView = new ProgressDialogView(progressDialog, _dialogService);
            var mainWindow = GetMainWindow();
            return await ShowDialogOnUiThreadAsync(dialogView, mainWindow);
        }

        /// <summary>
        /// Same flow as the generic ShowProgressDialogAsync, but with no hold after success.
        /// </summary>
        private async Task<bool> ExecuteWithDialog<T>(
            ProgressDialogWindowBase dialog,
            ProgressDialogViewModel viewModel,
            Func<IProgress<T>, System.Threading.CancellationToken, Task> operation,
            IProgress<T> progress,
            System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            var operationTask = Task.Run(async () =>
            {
                try
                {
                    await operation(progress, cancellationTokenSource.Token);
                    if (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        RunOnUiThread(() => viewModel.SetCompleted());
                        return true;
                    }
                    return false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    RunOnUiThread(() => viewModel.SetError(ex.Message));
                    return false;
                }
            });

            var mainWindow = GetMainWindow();
            var dialogTask = ShowDialogOnUiThreadAsync(dialog, mainWindow);

            var completedTask = await Task.WhenAny(operationTask, dialogTask);

            if (completedTask == dialogTask)
            {
                cancellationTokenSource.Cancel();
                return await operationTask;
            }
            else
            {
                var result = await operationTask;
                await dialogTask;
                return result;
            }
        }
        
        /// <summary>
        /// Executes a connection operation with dialog support
        /// </summary>
        private async Task<bool> ExecuteConnectionWithDialog(
            ProgressDialogWindowBase dialog,
            ProgressDialogViewModel viewModel,
            Func<System.Threading.CancellationToken, Task> operation,
            System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            // Same flow as ExecuteWithDialog for operations that report no progress.
            var operationTask = Task.Run(async () =>
            {
                try
                {
                    await operation(cancellationTokenSource.Token);
                    if (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        RunOnUiThread(() => viewModel.SetCompleted());
                        return true;
                    }
                    return false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    RunOnUiThread(() => viewModel.SetError(ex.Message));
                    return false;
                }
            });

            var mainWindow = GetMainWindow();
            var dialogTask = ShowDialogOnUiThreadAsync(dialog, mainWindow);

            var completedTask = await Task.WhenAny(operationTask, dialogTask);

            if (completedTask == dialogTask)
            {
                cancellationTokenSource.Cancel();
                return await operationTask;
            }
            else
            {
                var result = await operationTask;
                await dialogTask;
                return result;
            }
        }
        
        private global::Avalonia.Controls.Window? GetMainWindow()
        {
            // Returns null outside a classic desktop lifetime. Callers then show the dialog
            // without an owner.
            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.MainWindow;
            }
            return null;
        }

        private static void RunOnUiThread(Action action)
        {
            // Runs inline when already on the UI thread, so the update applies before this
            // returns. Otherwise it is queued and not waited for.
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.UIThread.Post(action);
            }
        }

        private static Task<bool> ShowDialogOnUiThreadAsync(ProgressDialogWindowBase dialog, global::Avalonia.Controls.Window? mainWindow)
        {
            // ShowDialogAsync has to be called on the UI thread. From other threads the call is
            // marshalled, and its result is forwarded through tcs.
            if (Dispatcher.UIThread.CheckAccess())
            {
                return dialog.ShowDialogAsync(mainWindow);
            }

            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                // Post takes an Action, so this lambda is async void. The catch makes failures
                // fault tcs.Task instead of escaping to the dispatcher.
                try
                {
                    var result = await dialog.ShowDialogAsync(mainWindow);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }
    }
}
