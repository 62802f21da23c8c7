/*
 * Shows message, warning, error, confirmation, text-input, selection and copyable-message dialogs
 * for an Avalonia desktop app, and returns each answer as a task. Every public method hands a
 * private core method to RunOnUiThreadAsync, which runs it directly on the UI thread or posts it
 * there and relays its result or exception through a TaskCompletionSource. The core methods ask
 * GetDialogOwner for a visible window. With an owner they show the dialog modally; without one
 * they show it as a plain window and, apart from the copyable message, wait for its Closed event.
 * The message and confirmation dialogs take their starting size from EstimateDialogSize.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <inheritdoc cref="IMessageService"/>
    public class MessageService : IMessageService
    {
        /// <inheritdoc/>
        public string ServiceName => "Message Service";

        /// <inheritdoc/>
        public Task ShowInformationAsync(string message, string title = "Information")
        {
            // Each of these wrappers only forwards to a core builder through RunOnUiThreadAsync,
            // so callers may await them from any thread and get the dialog's completion back.
            return RunOnUiThreadAsync(() => ShowMessageAsync(message, title, MessageType.Information));
        }

        /// <inheritdoc/>
        public Task ShowErrorAsync(string message, string title = "Error")
        {
            return RunOnUiThreadAsync(() => ShowMessageAsync(message, title, MessageType.Error));
        }

        /// <inheritdoc/>
        public Task ShowWarningAsync(string message, string title = "Warning")
        {
            return RunOnUiThreadAsync(() => ShowMessageAsync(message, title, MessageType.Warning));
        }

        /// <inheritdoc/>
        public Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation")
        {
            // The task carries true only when Yes was clicked; closing the dialog any other way
            // yields false.
            return RunOnUiThreadAsync(() => ShowConfirmationDialogAsync(message, title));
        }
        
        /// <summary>
        /// Shows a CustomMessageBoxView bound to a new view model whose CopyText is copyText;
        /// compact switches the view to its compact layout before it is shown.
        /// </summary>
        public Task ShowMessageWithCopyAsync(string message, string title = "Information", bool compact = false, string? copyText = null)
        {
            return RunOnUiThreadAsync(() => ShowMessageWithCopyCoreAsync(message, title, compact, copyText));
        }

        /// <inheritdoc/>
        public Task<string?> ShowInputDialogAsync(string prompt, string title = "Input", string defaultValue = "")
        {
            return RunOnUiThreadAsync(() => ShowInputDialogCoreAsync(prompt, title, defaultValue));
        }

        /// <summary>
        /// Resolves to the option chosen with OK, or null when Cancel is pressed, the window is
        /// closed otherwise, or the list is empty.
        /// </summary>
        public Task<string?> ShowSelectionDialogAsync(string prompt, IReadOnlyList<string> options, string title = "Select")
        {
            return RunOnUiThreadAsync(() => ShowSelectionDialogCoreAsync(prompt, options, title));
        }

        /// <summary>
        /// Keeps every dialog on the Avalonia UI thread: on that thread the action's own task is
        /// returned unchanged; from any other thread the work is posted and a proxy task stands in
        /// for it.
        /// </summary>
        private static Task RunOnUiThreadAsync(Func<Task> action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return action();
            }

            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // inside TrySetResult on the UI thread, where it could hold up the dispatcher
            // callback.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // ConfigureAwait(true) keeps the rest of the posted callback on the UI thread
                    // after the dialog finishes.
                    await action().ConfigureAwait(true);
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    // Failures are moved into the proxy task, because an exception escaping the
                    // posted async lambda would not reach the caller.
                    tcs.TrySetException(ex);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Same marshalling as the non-generic overload, except that the proxy task also carries
        /// the dialog's return value back to the caller.
        /// </summary>
        private static Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return action();
            }

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.UIThread.Post(async () =>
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

        /// <summary>
        /// Builds the selection window in code. The answer lives in the captured result variable:
        /// the buttons set it and then close the window, and Closed publishes it through tcs. That
        /// way every way of closing completes the task.
        /// </summary>
        private async Task<string?> ShowSelectionDialogCoreAsync(string prompt, IReadOnlyList<string> options, string title)
        {
            Window? owner = GetDialogOwner();


            var dialog = new Window
            {
                Title = title,
                Width = 440,
                Height = 240,
                MinWidth = 360,
                MinHeight = 200,
                MaxWidth = 700,
                MaxHeight = 400,
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                CanResize = false,
                SystemDecorations = SystemDecorations.BorderOnly,
                Topmost = true
            };

            // The handler removes itself on the first Opened, then sets Topmost again and
            // activates the window so it comes to the front once it is really shown.
            EventHandler? openedHandler = null;
            openedHandler = (_, _) =>
            {
                dialog.Opened -= openedHandler;
                dialog.Topmost = true;
                dialog.Activate();
            };
            dialog.Opened += openedHandler;

            var promptText = new TextBlock
            {
                Text = prompt,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var comboBox = new ComboBox
            {
                ItemsSource = options,
                SelectedIndex = options.Count > 0 ? 0 : -1,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var okButton = new Button
            {
                Classes = { "accent-button" },
                Content = "OK",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var cancelButton = new Button
            {
                Classes = { "secondary-button" },
                Content = "Cancel",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // Stays null unless OK runs, so closing the window any other way also returns null.
            string? result = null;
            var tcs = new TaskCompletionSource<string?>();

            // Closed is the single place tcs is completed, which keeps the result set by the
            // button handlers in step with the moment the window goes away.
            dialog.Closed += (s, e) =>
            {
                tcs.TrySetResult(result);
            };

            okButton.Click += (s, e) =>
            {
                // The "as string" cast yields null when nothing is selected.
                result = comboBox.SelectedItem as string;
                dialog.Close();
            };

            cancelButton.Click += (s, e) =>
            {
                result = null;
                dialog.Close();
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var content = new StackPanel
            {
                Spacing = 15,
                Children =
                {
                    promptText,
                    comboBox,
                    buttons
                }
            };

            var border = new Border
            {
                Padding = new Thickness(24),
                Margin = new Thickness(18),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#D0D7E5")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = content
            };

            dialog.Background = new SolidColorBrush(Color.Parse("#F5F7FB"));
            dialog.Content = border;

            try
            {
                // With an owner the await lasts until the modal window closes. Without one, Show
                // returns at once, so the await on tcs below is what waits for the answer.
                if (owner is not null)
                {
                    await dialog.ShowDialog(owner);
                }
                else
                {
                    dialog.Show();
                }

                // After ShowDialog the Closed handler has normally completed tcs already, so this
                // await just reads the result; in the modeless path it is the real wait.
                return await tcs.Task.ConfigureAwait(true);
            }
            finally
            {
                // Detaches the opened handler even when Opened never fired, for example if showing
                // threw. Removing a handler that is no longer attached does nothing.
                dialog.Opened -= openedHandler;
            }
        }

        private async Task ShowMessageWithCopyCoreAsync(string message, string title, bool compact, string? copyText)
        {
            // CopyText is set through the initializer. With a null copyText the view model keeps
            // whatever the view treats as no copy text.
            var viewModel = new CustomMessageBoxViewModel(title, message)
            {
                CopyText = copyText
            };

            var dialog = new CustomMessageBoxView(viewModel);
            if (compact)
            {
                dialog.UseCompactLayout();
            }

            var owner = GetDialogOwner();

            if (owner is not null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                dialog.Show();
            }
        }

        private async Task<string?> ShowInputDialogCoreAsync(string prompt, string title, string defaultValue)
        {
            var viewModel = new InputDialogViewModel(title, prompt, defaultValue);
            var dialog = new InputDialogView(viewModel);

            var owner = GetDialogOwner();

            // With no visible desktop window the input dialog is never shown and the call answers
            // null right away.
            if (owner is null)
            {
                return null;
            }

            var resultObj = await dialog.ShowDialog<bool>(owner);
            // Only a true dialog result returns the typed text; false, including the default from
            // closing without a result, returns null.
            return resultObj ? viewModel.InputText : null;
        }

        /// <summary>
        /// Builds a resizable window with an OK button around a scrollable text block. It completes
        /// when the window closes, whether through OK or the system decorations.
        /// </summary>
        private async Task ShowMessageAsync(string message, string title, MessageType messageType)
        {
            var owner = GetDialogOwner();

            // The estimated width and height also drive the scroll area's height cap below.
            var (windowWidth, windowHeight) = EstimateDialogSize(message);

            var dialog = new Window
            {
                Title = title,
                Width = windowWidth,
                Height = windowHeight,
                MinWidth = 200,
                MinHeight = 200,
                MaxWidth = 800,
                MaxHeight = 600,
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                CanResize = true,
                SystemDecorations = SystemDecorations.Full,
                Topmost = true
            };

            EventHandler? openedHandler = null;
            openedHandler = (_, _) =>
            {
                dialog.Opened -= openedHandler;
                dialog.Topmost = true;
                dialog.Activate();
            };
            dialog.Opened += openedHandler;

            var messagePanel = new StackPanel
            {
                Spacing = 15
            };


            var messageText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // The text is handed to LicenseTextDecorator.Apply rather than set on Text, so what
            // the block shows is whatever that call puts into it.
            LicenseTextDecorator.Apply(messageText, message);


            // Leaves 140 pixels for the button, padding and chrome. For example, a 200-pixel
            // window gives 60, which is raised to 120; a 600-pixel window gives 460, which the
            // next cap cuts to 400.
            var maxMessageHeight = Math.Max(120, windowHeight - 140);

            var messageScrollViewer = new ScrollViewer
            {
                Content = messageText,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                MaxHeight = Math.Min(400, maxMessageHeight)
            };

            var okButton = new Button
            {
                Classes = { "accent-button" },
                Content = "OK",
                Width = 80,
                Height = 44,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            okButton.Click += (s, e) =>
            {
                dialog.Close();
            };

            messagePanel.Children.Add(messageScrollViewer);
            messagePanel.Children.Add(okButton);

            var border = new Border
            {
                Padding = new Thickness(24),
                Margin = new Thickness(18),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#D0D7E5")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = messagePanel
            };

            dialog.Background = new SolidColorBrush(Color.Parse("#F5F7FB"));
            dialog.Content = border;

            try
            {
                // The modal path returns as soon as ShowDialog finishes, since closing is then
                // already known.
                if (owner is not null)
                {
                    await dialog.ShowDialog(owner);
                    return;
                }

                // A shown window does not return a task, so a local TaskCompletionSource completed
                // by a self-removing Closed handler supplies the wait.
                var tcs = new TaskCompletionSource();
                dialog.Closed += ManualClosedHandler;
                dialog.Show();

                await tcs.Task.ConfigureAwait(true);

                void ManualClosedHandler(object? _, EventArgs __)
                {
                    dialog.Closed -= ManualClosedHandler;
                    tcs.TrySetResult();
                }
            }
            finally
            {
                // Clears Topmost once the dialog is done so the window does not keep covering
                // others.
                dialog.Opened -= openedHandler;
                dialog.Topmost = false;
            }
        }

        /// <summary>
        /// Builds a Yes/No window. tcs holds the answer and starts as false, so closing without a
        /// button reports No. The modeless path uses a second source, closeTcs, only to wait for
        /// the close.
        /// </summary>
        private async Task<bool> ShowConfirmationDialogAsync(string message, string title)
        {
            bool result = false;
            var owner = GetDialogOwner();

            var (windowWidth, windowHeight) = EstimateDialogSize(message);
            var dialogWidth = Math.Max(420, windowWidth);
            // The estimate's height is raised to at least 260 pixels for the button row; for
            // example, a one-line message estimated at 200 opens at 260.
            var dialogHeight = Math.Max(260, windowHeight);


            var dialog = new Window
            {
                Title = title,
                Width = dialogWidth,
                Height = dialogHeight,
                MinWidth = 320,
                MinHeight = 220,
                MaxWidth = 800,
                MaxHeight = 600,
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                CanResize = true,
                SystemDecorations = SystemDecorations.BorderOnly,
                Topmost = true
            };

            EventHandler? openedHandler = null;
            openedHandler = (_, _) =>
            {
                dialog.Opened -= openedHandler;
                dialog.Topmost = true;
                dialog.Activate();
            };
            dialog.Opened += openedHandler;

            // Crear los controles
            var messagePanel = new StackPanel
            {
                Spacing = 15
            };

            
            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            

            // This dialog keeps 160 pixels for its buttons and chrome; at the 260 minimum that
            // gives 100, raised to 120, so the scroll area is capped at 120.
            var maxMessageHeight = Math.Max(120, dialogHeight - 160);
            
            var messageScrollViewer = new ScrollViewer
            {
                Content = messageText,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                MaxHeight = Math.Min(400, maxMessageHeight)
            };

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };

            var btnYes = new Button
            {
                Classes = { "accent-button" },
                Content = "Yes",
                Width = 100, Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            var btnNo = new Button
            {
                Classes = { "secondary-button" },
                Content = "No",
                Width = 100, Height = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // TaskCompletionSource para manejar la respuesta
            var tcs = new TaskCompletionSource<bool>();
            result = false;

            // Completes the answer when the window is closed without a button. After a button
            // click this TrySetResult is ignored, because the click already completed tcs.
            dialog.Closed += (s, e) =>
            {
                tcs.TrySetResult(result);
            };

            btnYes.Click += (s, e) =>
            {
                result = true;
                // The answer is set before Close, so Closed cannot record a different value first.
                tcs.TrySetResult(true);
                dialog.Close();
            };

            btnNo.Click += (s, e) =>
            {
                result = false;
                tcs.TrySetResult(false);
                dialog.Close();
            };

            buttonsPanel.Children.Add(btnYes);
            buttonsPanel.Children.Add(btnNo);

            messagePanel.Children.Add(messageScrollViewer);
            messagePanel.Children.Add(buttonsPanel);

            var confirmationBorder = new Border
            {
                Padding = new Thickness(24),
                Margin = new Thickness(18),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#D0D7E5")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = messagePanel
            };

            dialog.Background = new SolidColorBrush(Color.Parse("#F5F7FB"));
            dialog.Content = confirmationBorder;

            try
            {
                // In both branches the dialog has closed before tcs is awaited, so that await only
                // reads the answer already set.
                if (owner is not null)
                {
                    await dialog.ShowDialog(owner);
                }
                else
                {
                    // closeTcs only signals that the modeless window closed; the answer itself
                    // still comes from tcs.
                    var closeTcs = new TaskCompletionSource();
                    dialog.Closed += ManualClosedHandler;
                    dialog.Show();

                    await closeTcs.Task.ConfigureAwait(true);

                    void ManualClosedHandler(object? _, EventArgs __)
                    {
                        dialog.Closed -= ManualClosedHandler;
                        closeTcs.TrySetResult();
                    }
                }

                // Esperar la respuesta del usuario
                return await tcs.Task;
            }
            finally
            {
                // Undoes the self-activation setup and drops Topmost, mirroring the clean-up in
                // ShowMessageAsync.
                dialog.Opened -= openedHandler;
                dialog.Topmost = false;
            }
        }
      
        /// <summary>
        /// Derives a window size from the message text. Empty or whitespace input gets 420 by 200.
        /// Otherwise the width stays 420 up to 80 characters on the longest line and grows 4.5
        /// pixels for each extra character, up to 800; the height is 160 plus 22 per estimated
        /// line, kept between 200 and 600.
        /// </summary>
        private static (double width, double height) EstimateDialogSize(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return (420, 200);
            }

            var longestLine = 0;
            var currentLine = 0;
            var lines = 1;

            foreach (var ch in message)
            {
                // Carriage returns are skipped so that CRLF and LF endings count the same number
                // of characters and lines.
                if (ch == '\r')
                {
                    continue;
                }

                if (ch == '\n')
                {
                    longestLine = Math.Max(longestLine, currentLine);
                    currentLine = 0;
                    lines++;
                    continue;
                }

                currentLine++;
            }

            longestLine = Math.Max(longestLine, currentLine);

            // Counts at least one line for every started 80 characters of the whole message, line
            // breaks included, so long unbroken text still grows in height. A 200-character single
            // line gives max(1, ceil(2.5)) = 3 lines.
            var estimatedLines = Math.Max(lines, Math.Ceiling(message.Length / 80.0));

            // Continuing the 200-character example: 160 + 3 × 22 = 226, which lies inside 200 to
            // 600. A short one-line message gives 182 and is raised to 200.
            var height = Math.Max(200, Math.Min(600, 160 + estimatedLines * 22));
            // In the same example, (200 − 80) × 4.5 = 540, so 420 + 540 = 960 is cut to 800. A
            // line of 80 characters or fewer adds nothing.
            var width = Math.Max(0, longestLine - 80) * 4.5;

            return (Math.Max(420, Math.Min(800, 420 + width)), height);
        }

        /// <summary>
        /// Picks the window a dialog should belong to, and returns null outside a classic desktop
        /// lifetime or when no window is visible.
        /// </summary>
        private Window? GetDialogOwner()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                Window? fallback = null;
                foreach (var window in desktopLifetime.Windows)
                {
                    if (!window.IsVisible)
                    {
                        continue;
                    }

                    // The first visible window that is active wins at once, ahead of the main
                    // window.
                    if (window.IsActive)
                    {
                        return window;
                    }

                    fallback = window;
                }

                // When no window is active, a visible main window is preferred over the fallback.
                if (desktopLifetime.MainWindow?.IsVisible == true)
                {
                    return desktopLifetime.MainWindow;
                }

                // The fallback is the last visible window met during the loop, or null when none
                // is visible.
                return fallback;
            }

            return null;
        }

        private enum MessageType
        {
            Information = 0,
            Warning = 1,
            Error = 2
        }
    }
}
