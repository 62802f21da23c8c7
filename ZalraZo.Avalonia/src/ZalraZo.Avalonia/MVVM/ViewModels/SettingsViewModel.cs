using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Settings dialog
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly IConnectionService _connectionService;
        /// <summary>
        /// This holds a value before the asynchronous load finishes, so Cancel always has something
        /// to revert to.
        /// </summary>
        private AppConfiguration _originalConfiguration = new();

        private bool _useAutomaticIPAddress = true;
        private string _manualInstrumentIPAddress = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _windowTitle = string.Empty;
        private string _versionText = string.Empty;

        public SettingsViewModel(IConfigurationService configurationService, IConnectionService connectionService)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            InitializeCommands();
            // This is not awaited. The constructor returns while the fields still hold their
            // defaults, and WindowTitle and VersionText are set only when loading succeeds.
            LoadSettingsAsync();
        }

        /// <summary>
        /// Whether to use automatic IP address resolution
        /// </summary>
        public bool UseAutomaticIPAddress
        {
            get => _useAutomaticIPAddress;
            set
            {
                if (SetProperty(ref _useAutomaticIPAddress, value))
                {
                    // UseManualIPAddress has no field of its own, so its change is raised here.
                    // Setting either property notifies both.
                    OnPropertyChanged(nameof(UseManualIPAddress));
                }
            }
        }

        /// <summary>
        /// Whether to use manual IP address (inverse of UseAutomaticIPAddress)
        /// </summary>
        public bool UseManualIPAddress
        {
            get => !UseAutomaticIPAddress;
            set => UseAutomaticIPAddress = !value;
        }

        /// <summary>
        /// Manual instrument IP address
        /// </summary>
        public string ManualInstrumentIPAddress
        {
            get => _manualInstrumentIPAddress;
            set => SetProperty(ref _manualInstrumentIPAddress, value);
        }

        /// <summary>
        /// Username for instrument access
        /// </summary>
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        /// <summary>
        /// Password for instrument access
        /// </summary>
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        /// <summary>
        /// Window title
        /// </summary>
        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        /// <summary>
        /// Version display text
        /// </summary>
        public string VersionText
        {
            get => _versionText;
            set => SetProperty(ref _versionText, value);
        }

        /// <summary>
        /// Command to save settings
        /// </summary>
        public ICommand SaveCommand { get; private set; } = null!;

        /// <summary>
        /// Command to cancel and close without saving
        /// </summary>
        public ICommand CancelCommand { get; private set; } = null!;

        /// <summary>
        /// Command to restore default settings
        /// </summary>
        public ICommand DefaultsCommand { get; private set; } = null!;

        /// <summary>
        /// Event raised when settings are saved
        /// </summary>
        public event EventHandler? SettingsSaved;

        /// <summary>
        /// Event raised when settings change is cancelled
        /// </summary>
        public event EventHandler? SettingsCancelled;

        private void InitializeCommands()
        {
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync);
            CancelCommand = new RelayCommand(ExecuteCancel);
            DefaultsCommand = new RelayCommand(ExecuteDefaults);
        }

        private async void LoadSettingsAsync()
        {
            try
            {
                var config = await _configurationService.GetConfigurationAsync();
                // The loaded configuration becomes the baseline that ExecuteCancel restores.
                _originalConfiguration = config;
                LoadSettingsFromConfiguration(config);
                WindowTitle = "Instrument Settings";
                SetVersionText();
            }
            catch (Exception)
            {
                // Use defaults
                ExecuteDefaults(null);
            }
        }

        private void SetVersionText()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                VersionText = $"Application version: {version}";
            }
            catch
            {
                VersionText = "Application version: Unknown";
            }
        }        private async Task ExecuteSaveAsync(object? parameter)
        {
            try
            {
                // For automatic discovery, use "Automatic" as the IP address
                string ipAddress = UseAutomaticIPAddress ? "Automatic" : ManualInstrumentIPAddress;

                // If no manual IP address is entered but manual mode is selected, default to automatic
                if (!UseAutomaticIPAddress && string.IsNullOrWhiteSpace(ipAddress))
                {
                    ipAddress = "Automatic";
                    // The toggle is flipped too, so the dialog shows automatic mode, matching what
                    // is saved.
                    UseAutomaticIPAddress = true;
                }

                // Save connection settings
                await _configurationService.UpdateSettingAsync<string>("Connection.InstrumentIPAddress", ipAddress);
                await _configurationService.UpdateSettingAsync<string>("Connection.Username", Username);
                await _configurationService.UpdateSettingAsync<string>("Connection.Password", Password);
                // The manual address is stored even in automatic mode.
                // LoadSettingsFromConfiguration shows it again in the manual field.
                await _configurationService.UpdateSettingAsync<string>("Connection.UserProvidedIPAddress", ManualInstrumentIPAddress);
                // These values are written on every save and cannot be edited in this dialog.
                await _configurationService.UpdateSettingAsync<bool>("Connection.EnableAlternateIP", false);
                await _configurationService.UpdateSettingAsync<int>("Connection.ConnectionTimeoutSeconds", 30);
                await _configurationService.UpdateSettingAsync<int>("Connection.RetryAttempts", 3);

                // Save to file
                await _configurationService.SaveConfigurationAsync();

                // Reconnect with new settings
                try
                {
                    // Reconnecting happens only after the file is written. A connection failure is
                    // swallowed, and SettingsSaved is still raised.
                    await _connectionService.DisconnectAsync();
                    await _connectionService.ConnectAsync(true, null);
                }
                catch (Exception)
                {
                    // Connection failed with new settings, but settings are saved
                    // Don't prevent saving settings if connection fails
                }

                // This is reached only if every update and the file save succeeded. An earlier
                // exception leaves the dialog open with no event.
                SettingsSaved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Don't close the dialog if save fails
            }
        }

        private void ExecuteCancel(object? parameter)
        {
            // Revert any changes made
            if (_originalConfiguration != null)
            {
                // This reverts the fields to the loaded configuration, or to the initial empty one
                // if loading has not completed.
                LoadSettingsFromConfiguration(_originalConfiguration);
            }

            SettingsCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void ExecuteDefaults(object? parameter)
        {
            // Reset to default values
            UseAutomaticIPAddress = true;
            ManualInstrumentIPAddress = string.Empty;
            Username = "admin";
            Password = "admin";
        }

        private void LoadSettingsFromConfiguration(AppConfiguration config)
        {
            // Use AppConfiguration object directly for loading current values
            var ipAddress = config.Connection.InstrumentIPAddress;

            // Determine whether to use automatic or manual IP based on the stored value
            if (string.Equals(ipAddress, "Automatic", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(ipAddress))
            {
                // Blank or "Automatic" in any letter case selects automatic mode. Any other stored
                // value is shown as a manual address as is.
                UseAutomaticIPAddress = true;
                // If there was a user-provided IP address, show it in the manual field
                ManualInstrumentIPAddress = config.Connection.UserProvidedIPAddress;
            }
            else
            {
                UseAutomaticIPAddress = false;
                ManualInstrumentIPAddress = ipAddress;
            }

            Username = config.Connection.Username;
            Password = config.Connection.Password;
        }
    }
}
