/*
 * Hosts a progress view model in a window and turns its outcome into the boolean returned by
 * ShowDialogAsync: true when the view model reports completion, false when a cancellation is
 * confirmed or the window closes any other way. The constructor subscribes to the view model's
 * CancelRequested and Completed events. A cancel request asks for confirmation, through the
 * injected dialog service if there is one or else through a modal window built in code, then
 * either confirms or aborts the cancellation on the view model. One completion source is shared by
 * all these paths, and TrySetResult means whichever path resolves it first decides the result.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    /// <summary>
    /// Base class for progress dialog windows with common functionality
    /// </summary>
    public class ProgressDialogWindowBase : Window
    {
        /// <summary>
        /// Created anew by each ShowDialogAsync call and null before the first one, so the
        /// handlers' null-conditional calls do nothing if the window is shown some other way.
        /// </summary>
        private TaskCompletionSource<bool>? _dialogCompletionSource;
        private readonly IDialogService? _dialogService;

        protected ProgressDialogWindowBase()
        {
            _dialogService = null;
        }

        /// <summary>
        /// OnClosed detaches these handlers from whatever ProgressDialogViewModel is the
        /// DataContext at close time.
        /// </summary>
        protected ProgressDialogWindowBase(ProgressDialogViewModel viewModel, IDialogService? dialogService = null) : this()
        {
            DataContext = viewModel;
            _dialogService = dialogService;
            viewModel.CancelRequested += OnCancelRequested;
            viewModel.Completed += OnCompleted;
            
            Title = viewModel.Title;
        }

        protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            
            // Ensure the window appears in front and stays focused
            Topmost = true;
            Focus();
        }

        private async void OnCancelRequested(object? sender, EventArgs e)
        {
            // A cancel request is ignored unless the DataContext is a ProgressDialogViewModel.
            if (DataContext is ProgressDialogViewModel vm)
            {
                // Use dialog service if available, otherwise fall back to the built-in dialog
                bool confirmed;
                if (_dialogService != null)
                {
                    confirmed = await _dialogService.ShowConfirmationDialogAsync("Cancel Operation", 
                        "Are you sure you want to cancel the current operation?");
                }
                else
                {
                    confirmed = await ShowConfirmationDialog("Cancel Operation", 
                        "Are you sure you want to cancel the current operation?");
                }
                
                if (confirmed)
                {
                    // The view model is told before the result is set to false and the window
                    // closes; OnClosed's own TrySetResult(false) then has no effect.
                    vm.ConfirmCancellation();
                    _dialogCompletionSource?.TrySetResult(false);
                    Close();
                }
                else
                {
                    // On a declined confirmation the window stays open and the view model is told
                    // to resume.
                    vm.AbortCancellation();
                }
            }
        }

        private void OnCompleted(object? sender, EventArgs e)
        {
            // Setting true before Close matters, because the false that OnClosed tries to set is
            // then ignored.
            _dialogCompletionSource?.TrySetResult(true);
            Close();
        }

        public async Task<bool> ShowDialogAsync(Window? owner = null)
        {
            _dialogCompletionSource = new TaskCompletionSource<bool>();

            // With an owner, ShowDialog is modal and finishes only when this window closes, so the
            // source is already resolved by then. Without an owner, Show returns at once and the
            // await below waits for completion, a confirmed cancel or a close.
            if (owner != null)
            {
                await ShowDialog(owner);
            }
            else
            {
                Show();
            }

            return await _dialogCompletionSource.Task;
        }

        private async Task<bool> ShowConfirmationDialog(string title, string message)
        {
            // Calculate approximate number of lines needed for text
            double estimatedLines = Math.Ceiling(message.Length / 80.0); // Approximate characters per line
            // Estimates height from about 80 characters per line at 22 pixels each on a 160 base,
            // with a floor of 260. The 54-character cancel message gives 1 line, 182, raised to
            // 260; 1200 characters give 15 lines, 490; 2000 give 25 lines, 710, capped at 600
            // below.
            double dialogHeight = Math.Max(260, 160 + (estimatedLines * 22)); // Base height + line height estimation

            Window confirmDialog = new Window
            {
                Title = title,
                Width = 420, // Wider default width to accommodate longer text comfortably
                Height = Math.Min(600, dialogHeight), // Dynamic height but capped at 600
                MinWidth = 320,
                MinHeight = 220,
                MaxWidth = 800, // allow user to widen if needed
                MaxHeight = 600, // keep a reasonable ceiling
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = true,
                SystemDecorations = SystemDecorations.BorderOnly,
                Topmost = true
            };

            var panel = new StackPanel { Spacing = 15 };
            
            var textBlock = new TextBlock 
            { 
                Text = message, 
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            
            // Wrap text in ScrollViewer for longer messages
            var scrollViewer = new ScrollViewer
            {
                Content = textBlock,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                MaxHeight = 400 // Reasonable max height for the scrollable content
            };
            
            var buttonPanel = new StackPanel 
            { 
                Orientation = global::Avalonia.Layout.Orientation.Horizontal, 
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, 
                Spacing = 10 
            };
            
            var yesButton = new global::Avalonia.Controls.Button
            {
                Classes = { "accent-button" },
                Content = "Yes",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            
            var noButton = new global::Avalonia.Controls.Button
            {
                Classes = { "secondary-button" },
                Content = "No",
                Width = 100,
                Height = 36,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            
            // Captured by the closures below; each button sets it before closing, so the Closed
            // handler resolves with the value already chosen, and a close with no button pressed
            // keeps false.
            bool result = false;
            var tcs = new TaskCompletionSource<bool>();
            
            // If user closes the window via the title bar, treat it as "No"
            confirmDialog.Closed += (s, e) => tcs.TrySetResult(result);
            
            yesButton.Click += (s, e) => 
            { 
                result = true; 
                tcs.TrySetResult(true);
                confirmDialog.Close(); 
            };
            
            noButton.Click += (s, e) => 
            { 
                result = false; 
                tcs.TrySetResult(false);
                confirmDialog.Close(); 
            };
            
            buttonPanel.Children.Add(yesButton);
            buttonPanel.Children.Add(noButton);
            panel.Children.Add(scrollViewer);
            panel.Children.Add(buttonPanel);
            confirmDialog.Content = panel;
            
            // Modal on this window; by the time it returns, a button or the Closed handler has
            // resolved tcs, so the next await completes at once.
            await confirmDialog.ShowDialog(this);
            
            // Wait for the dialog to close and return the result
            await tcs.Task;
            return result;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaching the handlers stops the view model from reaching a closed window.
            if (DataContext is ProgressDialogViewModel vm)
            {
                vm.CancelRequested -= OnCancelRequested;
                vm.Completed -= OnCompleted;
            }
            // Any close that neither completion nor a confirmed cancel has already resolved, such
            // as the user closing the window, reports false.
            _dialogCompletionSource?.TrySetResult(false);
            base.OnClosed(e);
        }
    }
}
