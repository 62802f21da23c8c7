/*
 * Backs the main window: it exposes a title, a busy flag and a status message to the view, along
 * with a fixed menu list and two commands. The title is read once from assembly attributes when
 * the instance is created, and the constructor builds the commands. Refresh sets the busy state
 * and clears it after a delay. Settings updates the status and hands navigation to the injected
 * service.
 */
using System.Reflection;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private bool _isBusy;
        private readonly INavigationService _navigationService;
        /// <summary>
        /// The field initializer runs before the constructor body, so the title is resolved once
        /// per instance.
        /// </summary>
        private string _title = ResolveApplicationTitle();
        private string _statusMessage = "Ready";

        public MainViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            InitializeCommands();
        }

        /// <summary>
        /// Tries the product attribute first, then the title attribute, then the literal. Null,
        /// empty or whitespace-only values fall through to the next step. The entry assembly can be
        /// null, so this class's own assembly is the fallback.
        /// </summary>
        private static string ResolveApplicationTitle()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(MainViewModel).Assembly;
            var productName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }

            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            return "TEM Data Manager";
        }

        public string Title 
        { 
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsBusy 
        { 
            get => _isBusy; 
            set => SetProperty(ref _isBusy, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // Collections
        public ObservableCollectionBase<string> MenuItems { get; } = new()
        {
            "File Management",
            "Data Transfer",
            "Settings",
            "Help"
        };

        // Commands
        public RelayCommand RefreshCommand { get; private set; }
        public RelayCommand SettingsCommand { get; private set; }

        private void InitializeCommands()
        {
            RefreshCommand = new RelayCommand(ExecuteRefresh, CanExecuteRefresh);
            SettingsCommand = new RelayCommand(ExecuteSettings);
        }

        private void ExecuteRefresh(object parameter)
        {
            // Busy and status are set right away. The reset happens one second later, inside the
            // continuation.
            IsBusy = true;
            StatusMessage = "Refreshing...";

            // Simulate data refresh
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ =>
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The continuation may run off the UI thread, so the property changes are
                    // posted to the Avalonia UI thread.
                    IsBusy = false;
                    StatusMessage = "Refresh completed";
                }));
        }

        /// <summary>
        /// Gates the refresh command, allowing it only while IsBusy is false.
        /// </summary>
        private bool CanExecuteRefresh(object parameter)
        {
            return !IsBusy;
        }

        private void ExecuteSettings(object parameter)
        {
            StatusMessage = "Opening settings...";
            // The status is set before navigating, so it reads "Opening settings..." when the
            // navigation service takes over.
            _navigationService.NavigateTo<SettingsViewModel>();
        }
    }
}
