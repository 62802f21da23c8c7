using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Views.ConvertData;
using ZalraZo.Avalonia.MVVM.Views.Settings;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Service for managing modal dialogs in the application
    /// Keeps MainWindow view-agnostic by providing dialog management functionality
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly IServiceProvider _serviceProvider;

        /// <inheritdoc />
        public string ServiceName => "Dialog Service";

        /// <summary>
        /// Initializes a new instance of the DialogService
        /// </summary>
        /// <param name="serviceProvider">Service provider for dependency injection</param>
        public DialogService(IServiceProvider serviceProvider)
        {
            // A missing provider fails here at construction rather than on the first dialog
            // request.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        #region Settings Dialog

        /// <summary>
        /// A failure to resolve the view model or open the window returns false, the same value as
        /// a cancelled dialog.
        /// </summary>
        public async Task<bool> ShowSettingsDialogAsync()
        {
            try
            {
                // Get SettingsViewModel from DI
                var settingsViewModel = _serviceProvider.GetRequiredService<SettingsViewModel>();

                // Create settings dialog window
                var settingsDialog = new SettingsView(settingsViewModel);

                // Get the main window
                var mainWindow = GetMainWindow();

                // Show the settings dialog as a modal window and wait for result
                return await settingsDialog.ShowDialogAsync(mainWindow);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Convert Data Dialog

        public async Task<bool> ShowConvertDataDialogAsync(Action<ConvertDataViewModel>? configure = null)
        {
            try
            {
                // Get ConvertDataViewModel from DI
                var convertDataViewModel = _serviceProvider.GetRequiredService<ConvertDataViewModel>();

                // The caller's setup runs on the resolved instance before the view is constructed
                // around it.
                configure?.Invoke(convertDataViewModel);

                // Create convert data dialog window
                var convertDataDialog = new ConvertDataView(convertDataViewModel);

                // Get the main window
                var mainWindow = GetMainWindow();

                // Show the convert data dialog as a modal window
                if (mainWindow != null)
                {
                    // True is returned whether the dialog was accepted or dismissed. Only an
                    // exception yields false.
                    await convertDataDialog.ShowDialog(mainWindow);
                }
                else
                {
                    // Fallback: Show as non-modal window if main window is not available
                    convertDataDialog.Show();
                }

                // In the non-modal branch Show returns at once, so true here means the window
                // opened, not that the user finished with it.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Aux Devices Terminal

        public void ShowAuxDevicesTerminal()
        {
            try
            {
                var terminalViewModel = _serviceProvider.GetRequiredService<NmeaTerminalViewModel>();
                var terminalView = new ZalraZo.Avalonia.MVVM.Views.NmeaTerminalView(terminalViewModel);

                var mainWindow = GetMainWindow();

                // Keep it non-modal so user can type and interact concurrently
                if (mainWindow != null)
                {
                    // With the main window as owner, the terminal stays in front of it while both
                    // remain interactive.
                    terminalView.Show(mainWindow);
                }
                else
                {
                    terminalView.Show();
                }
            }
            catch (Exception)
            {
                // silently handle failure without blocking core app operations
            }
        }

        #endregion

        #region Generic Dialog Methods

        /// <summary>
        /// Shows a dialog for any view model that has a registered view
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model</typeparam>
        /// <param name="viewModel">The view model instance</param>
        /// <returns>True if the dialog was closed successfully, false if cancelled or error</returns>
        public async Task<bool> ShowDialogAsync<TViewModel>(TViewModel viewModel)
            where TViewModel : ViewModelBase
        {
            try
            {
                // Create dialog based on view model type
                var dialog = CreateDialogForViewModel(viewModel);
                // View models with no case in CreateDialogForViewModel end here, and nothing is
                // shown.
                if (dialog == null)
                {
                    return false;
                }

                // Get the main window
                var mainWindow = GetMainWindow();

                // Handle SettingsDialog specially since it has async ShowDialogAsync method
                if (dialog is ZalraZo.Avalonia.MVVM.Views.Settings.SettingsView settingsDialog)
                {
                    // SettingsView supplies its own result, so it skips the ownership and centring
                    // set-up used for the other views.
                    return await settingsDialog.ShowDialogAsync(mainWindow);
                }

                // For other dialogs, show them with proper ownership
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (mainWindow != null)
                {
                    await dialog.ShowDialog(mainWindow);
                }
                else
                {
                    // CenterOwner needs an owner, so without the main window the placement falls
                    // back to the screen centre.
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    dialog.Show();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a dialog for any view model and waits for a result
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model</typeparam>
        /// <typeparam name="TResult">The type of result expected</typeparam>
        /// <param name="viewModel">The view model instance</param>
        /// <returns>The result from the dialog</returns>
        public async Task<TResult?> ShowDialogAsync<TViewModel, TResult>(TViewModel viewModel)
            where TViewModel : ViewModelBase
        {
            await ShowDialogAsync(viewModel);

            return default(TResult);
        }

        #endregion

        #region Confirmation Dialog

        /// <summary>
        /// Shows a text-only confirmation dialog with "yes" or "no" options.
        /// </summary>
        public async Task<bool> ShowConfirmationDialogAsync(string title, string message)
        {
            bool result = false;

            // The confirmation centres over whichever window is active, which may not be the main
            // window.
            var owner = GetDialogOwner();
            // Estimates are raised to at least 420 by 260 here, and the window limits below keep
            // the result within 800 by 600. Example: a single 200-character line estimates 800 by
            // 226 and opens at 800 by 260.
            var (estimatedWidth, estimatedHeight) = EstimateDialogSize(message);
            var dialogWidth = Math.Max(420, estimatedWidth);
            var dialogHeight = Math.Max(260, estimatedHeight);

            // Create the confirmation dialog
            var dialog = new Window
            {
                Title = title,
                Width = dialogWidth,
                Height = dialogHeight,
                MinWidth = 320,
                MinHeight = 220,
                MaxWidth = 800,
                MaxHeight = 600,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                CanResize = true,
                SystemDecorations = SystemDecorations.BorderOnly,
                Topmost = true
            };

            // Create the content panel
            var panel = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(20),
                Spacing = 15
            };

            // Message text
            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Scrollable message area
            var availableMessageHeight = Math.Max(120, dialogHeight - 160);
            // The message area leaves 160 of the height for margins, spacing and the button row,
            // and stays between 120 and 400. At the 260 minimum height this gives 120.
            var messageScrollViewer = new ScrollViewer
            {
                Content = messageText,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = Math.Min(400, availableMessageHeight)
            };

            // Button panel
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };

            // Create buttons
            var yesButton = new Button
            {
                Content = "Yes",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            yesButton.Classes.Add("accent-button");

            var noButton = new Button
            {
                Content = "No",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            noButton.Classes.Add("secondary-button");

            // Track result via window closed event
            var tcs = new TaskCompletionSource<bool>();
            // This covers closing without a button. The result is read when the event fires, so it
            // is still false unless Yes set it first.
            dialog.Closed += (s, e) => tcs.TrySetResult(result);

            // The button completes tcs first, so the later TrySetResult from the Closed handler is
            // ignored.
            yesButton.Click += (s, e) =>
            {
                result = true;
                tcs.TrySetResult(true);
                dialog.Close();
            };

            noButton.Click += (s, e) =>
            {
                result = false;
                tcs.TrySetResult(false);
                dialog.Close();
            };

            // Build the UI
            buttonPanel.Children.Add(yesButton);
            buttonPanel.Children.Add(noButton);
            panel.Children.Add(messageScrollViewer);
            panel.Children.Add(buttonPanel);
            dialog.Content = panel;

            // Show the dialog
            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                // Without an owner, show non-modal and wait until it is closed
                var closeTcs = new TaskCompletionSource();
                // The handler removes itself so that the closure holding the window and the
                // completion source does not outlive a single close.
                EventHandler? onClosed = null;
                onClosed = (s, e) =>
                {
                    dialog.Closed -= onClosed;
                    closeTcs.TrySetResult();
                };
                dialog.Closed += onClosed;
                dialog.Show();
                await closeTcs.Task.ConfigureAwait(true);
            }

            // Both branches arrive here only after the window has closed, and every close
            // completes tcs, so this await does not wait any further.
            await tcs.Task;

            // Return the result
            return result;
        }

        #endregion

        #region Remote Project Selection

        public Task<string?> ShowRemoteProjectSelectionDialogAsync(string? primaryProjectName, IReadOnlyList<string> remoteProjectPaths)
        {
            // Windows are created only on the UI thread. Callers on other threads are marshalled
            // there and receive the selection through the returned task.
            return RunOnUiThreadAsync(() => ShowRemoteProjectSelectionDialogCoreAsync(primaryProjectName, remoteProjectPaths));
        }

        private async Task<string?> ShowRemoteProjectSelectionDialogCoreAsync(string? primaryProjectName, IReadOnlyList<string> remoteProjectPaths)
        {
            var viewModel = new RemoteProjectSelectionViewModel(primaryProjectName, remoteProjectPaths);
            var selectionDialog = new RemoteProjectSelectionView(viewModel)
            {
                Topmost = true
            };

            var owner = GetDialogOwner();
            return await selectionDialog.ShowDialogAsync(owner).ConfigureAwait(true);
        }

        /// <summary>
        /// Creates a dialog window for the given view model
        /// </summary>
        /// <typeparam name="TViewModel">The type of view model</typeparam>
        /// <param name="viewModel">The view model instance</param>
        /// <returns>Dialog window or null if no matching view is found</returns>
        private Window? CreateDialogForViewModel<TViewModel>(TViewModel viewModel) where TViewModel : ViewModelBase
        {
            return viewModel switch
            {
                SettingsViewModel settingsViewModel => new SettingsView(settingsViewModel),
                ConvertDataViewModel convertDataViewModel => new ConvertDataView(convertDataViewModel),
                ShowAllCalibrationViewModel allCalibrationViewModel => new ShowAllCalibrationView(allCalibrationViewModel),
                _ => null
            };
        }

        #endregion

        private static Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> action)
        {
            // On the UI thread the action runs inline instead of being posted behind the current
            // dispatcher work.
            if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                return action();
            }

            // Continuations run asynchronously so that awaiting code does not resume inside
            // TrySetResult on the UI thread.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The posted async lambda has no caller to observe its failures, so every exception is
            // caught and forwarded to the task.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await action().ConfigureAwait(true);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        #region Private Methods

        /// <summary>
        /// Gets the main window of the application
        /// </summary>
        /// <returns>Main window or null if not available</returns>
        private Window? GetMainWindow()
        {
            try
            {
                if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    return desktop.MainWindow;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private Window? GetDialogOwner()
        {
            try
            {
                if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    Window? fallback = null;

                    // Order of preference: the active visible window, then a visible main window,
                    // then the last visible window in enumeration order.
                    foreach (var window in desktop.Windows)
                    {
                        if (!window.IsVisible)
                        {
                            continue;
                        }

                        if (window.IsActive)
                        {
                            return window;
                        }

                        fallback = window;
                    }

                    if (desktop.MainWindow?.IsVisible == true)
                    {
                        return desktop.MainWindow;
                    }

                    return fallback;
                }
            }
            catch
            {
            }

            // A non-desktop lifetime or any failure yields null, and callers then show the window
            // without an owner.
            return null;
        }

        /// <summary>
        /// Returns a rough pixel size from character counts. An empty or whitespace message gives
        /// 420 by 200.
        /// </summary>
        private static (double width, double height) EstimateDialogSize(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return (420, 200);
            }

            var longestLine = 0;
            var currentLine = 0;
            var lineCount = 1;

            foreach (var ch in message)
            {
                // Carriage returns are skipped so that a CRLF pair counts as one line break.
                if (ch == '\r')
                {
                    continue;
                }

                if (ch == '\n')
                {
                    longestLine = Math.Max(longestLine, currentLine);
                    currentLine = 0;
                    lineCount++;
                    continue;
                }

                currentLine++;
            }

            longestLine = Math.Max(longestLine, currentLine);

            // The line count is the larger of the explicit breaks and the whole length wrapped at
            // 80 characters, and that length includes newline characters. Example: 3 lines in 300
            // characters gives max(3, 4) = 4.
            var explicitLines = Math.Max(lineCount, Math.Ceiling(message.Length / 80d));
            // The height is 160 plus 22 per line, clamped to 200..600, so the cap is reached at 20
            // lines.
            var estimatedHeight = Math.Max(200, Math.Min(600, 160 + (explicitLines * 22)));

            // Each character past 80 on the longest line adds 4.5 to the width. Example: 120
            // characters gives 420 + 180 = 600, clamped to 420..800.
            var charactersBeyondBaseline = Math.Max(0, longestLine - 80);
            var estimatedWidth = 420 + (charactersBeyondBaseline * 4.5);
            estimatedWidth = Math.Max(420, Math.Min(800, estimatedWidth));

            return (estimatedWidth, estimatedHeight);
        }

        #endregion
    }
}
