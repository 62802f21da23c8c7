/*
 * Shows a Wi-Fi connection window bound to a view model and exposes its outcome as an awaitable
 * task. The view model's connect and cancel events record a result, complete the pending task and
 * close the window. Closing completes the task with the recorded result if nothing has done so
 * yet, then detaches the handlers. Call a ShowDialogAsync overload first, because it creates the
 * completion source that the events complete.
 */
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class WiFiConnectionView : Window
    {
        /// <summary>
        /// Replaced by each ShowDialogAsync call and null until then, so the null-conditional calls
        /// below do nothing for a window shown another way.
        /// </summary>
        private TaskCompletionSource<WiFiConnectionResult?>? _dialogCompletion;
        private WiFiConnectionResult? _result;

        public WiFiConnectionView()
        {
            InitializeComponent();
        }

        public WiFiConnectionView(WiFiConnectionViewModel viewModel) : this()
        {
            DataContext = viewModel;
            
            SetupEventHandlers(viewModel);
            // The CustomTheme class is set once here; later changes to the flag are not tracked.
            ApplyTheme(viewModel.IsThemeCustomEnabled);
        }

        private void SetupEventHandlers(WiFiConnectionViewModel viewModel)
        {
            viewModel.ConnectionRequested += OnConnectionRequested;
            viewModel.CancelRequested += OnCancelRequested;
        }

        private void ApplyTheme(bool isCustomTheme)
        {
            if (isCustomTheme)
            {
                this.Classes.Add("CustomTheme");
            }
            else
            {
                this.Classes.Remove("CustomTheme");
            }
        }

        private void OnConnectionRequested(object? sender, WiFiConnectionRequestEventArgs e)
        {
            _result = new WiFiConnectionResult
            {
                SelectedNetwork = e.NetworkSSID,
                Password = e.Password,
                IsConnected = true
            };
            
            // Completing before Close makes OnClosing skip its own SetResult, which would throw on
            // a second completion.
            _dialogCompletion?.SetResult(_result);
            Close();
        }

        private void OnCancelRequested(object? sender, System.EventArgs e)
        {
            _result = null;
            _dialogCompletion?.SetResult(null);
            Close();
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Only set result if not already set
            if (_dialogCompletion?.Task.IsCompleted == false)
            {
                // Reached when the window closes without either event; _result is then null.
                _dialogCompletion.SetResult(_result);
            }
            
            // Unsubscribe from events
            if (DataContext is WiFiConnectionViewModel viewModel)
            {
                viewModel.ConnectionRequested -= OnConnectionRequested;
                viewModel.CancelRequested -= OnCancelRequested;
            }
            
            base.OnClosing(e);
        }

        public Task<WiFiConnectionResult?> ShowDialogAsync()
        {
            _dialogCompletion = new TaskCompletionSource<WiFiConnectionResult?>();
            Show();
            return _dialogCompletion.Task;
        }

        public Task<WiFiConnectionResult?> ShowDialogAsync(Window owner)
        {
            _dialogCompletion = new TaskCompletionSource<WiFiConnectionResult?>();
            if (owner != null)
            {
                // ShowDialog's own task is ignored; callers await the completion source instead.
                ShowDialog(owner);
            }
            else
            {
                // A null owner falls back to a modeless window, which still completes the task
                // when it closes.
                Show();
            }
            return _dialogCompletion.Task;
        }
    }
}
