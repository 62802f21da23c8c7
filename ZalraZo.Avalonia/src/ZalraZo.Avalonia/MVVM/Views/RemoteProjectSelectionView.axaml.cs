namespace ZalraZo.Avalonia.MVVM.Views
{
    using System;
    using System.Threading.Tasks;

    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Markup.Xaml;

    using ZalraZo.Avalonia.MVVM.ViewModels;

    /// <summary>
    /// Window for selecting the matching project on the remote machine.
    /// </summary>
    public partial class RemoteProjectSelectionView : Window
    {
        /// <summary>
        /// Holds the task completion source used to bridge dialog results back to the caller.
        /// </summary>
        private TaskCompletionSource<string> _dialogCompletionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteProjectSelectionView"/> class.
        /// </summary>
        public RemoteProjectSelectionView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteProjectSelectionView"/> class.
        /// </summary>
        /// <param name="viewModel">Remote project selection view model.</param>
        public RemoteProjectSelectionView(RemoteProjectSelectionViewModel viewModel)
            : this()
        {
            this.DataContext = viewModel;
            // OnClosed removes this handler again.
            viewModel.SelectionCompleted += this.OnSelectionCompleted;
        }

        /// <summary>
        /// Shows the dialog modally when an owner is available.
        /// </summary>
        /// <param name="owner">Optional owner window.</param>
        /// <returns>The selected remote project path.</returns>
        public async Task<string> ShowDialogAsync(Window? owner = null)
        {
            // A fresh source per call keeps a reshown window from returning an earlier result.
            // Asynchronous continuations keep the caller's code from running inside TrySetResult,
            // ahead of Close.
            this._dialogCompletionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (owner != null)
            {
                await this.ShowDialog(owner).ConfigureAwait(true);
            }
            else
            {
                this.Show();
            }

            return await this._dialogCompletionSource.Task.ConfigureAwait(true);
        }

        /// <summary>
        /// Completes the dialog and closes the window.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="selectedPath">Selected remote project path.</param>
        private void OnSelectionCompleted(object? sender, string selectedPath)
        {
            this._dialogCompletionSource.TrySetResult(selectedPath);
            this.Close();
        }

        /// <summary>
        /// Detaches the selection event subscription when the window closes.
        /// </summary>
        /// <param name="e">Event args.</param>
        protected override void OnClosed(EventArgs e)
        {
            if (this.DataContext is RemoteProjectSelectionViewModel viewModel)
            {
                viewModel.SelectionCompleted -= this.OnSelectionCompleted;
            }

            // Closing without a selection gives the caller null, despite the non-nullable string.
            // A path already set by OnSelectionCompleted is kept.
            this._dialogCompletionSource?.TrySetResult(null!);
            base.OnClosed(e);
        }
    }
}
