/*
 * Shows a text-input window and reports through a Task<bool> whether the user confirmed (true) or
 * cancelled or closed it (false). OkRequested and CancelRequested from the view model complete a
 * shared TaskCompletionSource and close the window, and OnClosed completes it with false if
 * neither did. Callers await ShowDialog to read the result.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class InputDialogView : Window
    {
        /// <summary>
        /// Starts with an instance so the handlers and OnClosed have a source even if the window is
        /// shown without ShowDialog.
        /// </summary>
        private TaskCompletionSource<bool> _dialogCompletionSource = new TaskCompletionSource<bool>();

        // Parameterless constructor — used by XAML Designer and AXAML loader
        public InputDialogView()
        {
            InitializeComponent();
        }

        public InputDialogView(InputDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;

            // Wire button command events to dialog result handling
            viewModel.OkRequested += delegate { OnOkCommand(); };
            viewModel.CancelRequested += delegate { OnCancelCommand(); };

            // Give keyboard focus to the text box on window open
            this.Opened += delegate { InputTextBox.Focus(); };

            // Notify the ViewModel whenever the TextBox text changes.
            InputTextBox.PropertyChanged += (s, e) =>
            {
                // PropertyChanged fires for every property of the box, so only Text changes reach
                // the view model.
                if (e.Property?.Name == "Text")
                {
                    viewModel.OnInputTextChanged();
                }
            };
        }

        /// <summary>
        /// Builds its own view model from the prompt strings, then wires it the same way as the
        /// other constructor.
        /// </summary>
        public InputDialogView(string title, string promptText, string defaultValue = "") : this()
        {
            var viewModel = new InputDialogViewModel(title, promptText, defaultValue);
            DataContext = viewModel;

            viewModel.OkRequested += delegate { OnOkCommand(); };
            viewModel.CancelRequested += delegate { OnCancelCommand(); };

            this.Opened += delegate { InputTextBox.Focus(); };
            InputTextBox.PropertyChanged += (s, e) =>
            {
                if (e.Property?.Name == "Text")
                {
                    viewModel.OnInputTextChanged();
                }
            };
        }

        public async Task<bool> ShowDialog<T>(Window? owner = null)
        {
            // A fresh source per call keeps a result from an earlier showing from being returned
            // again.
            _dialogCompletionSource = new TaskCompletionSource<bool>();

            if (owner != null)
            {
                await this.ShowDialog(owner);
            }
            else
            {
                // Without an owner the window is modeless and Show returns at once, so the await
                // below waits for OK, Cancel or close.
                this.Show();
            }

            return await _dialogCompletionSource.Task;
        }

        void OnOkCommand()
        {
            // The result is set before Close, so OnClosed's TrySetResult(false) finds it already
            // completed and true stands.
            _dialogCompletionSource.SetResult(true);
            Close();
        }

        void OnCancelCommand()
        {
            _dialogCompletionSource.SetResult(false);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing by any other route, such as the title-bar button, completes the dialog as
            // false.
            _dialogCompletionSource?.TrySetResult(false);
            base.OnClosed(e);
        }
    }
}
