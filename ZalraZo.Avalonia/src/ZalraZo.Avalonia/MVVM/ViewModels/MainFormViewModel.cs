/*
 * Backs the main window of a desktop app that connects to a field instrument. It shows local and
 * instrument file trees side by side, moves files between them, and runs follow-up work such as
 * LIN validation, auto-conversion, instrument updates and remote-access tools. The constructor
 * stores the injected services, seeds the bindable properties, builds every command and then
 * subscribes to connection and directory-change events. Those events drive most of the state: a
 * status change sets the connection flags, loads the remote listing on a new connection and
 * re-evaluates which commands may run. Commands set IsBusy and StatusMessage, call one service,
 * and report the outcome through the message service. Both file lists are rebuilt on the UI thread
 * and re-sorted with the remembered column, with folders kept ahead of files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Models.FileManagement;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// Bindable state for the main window. SetProperty comes from ViewModelBase and returns whether
    /// the stored value actually changed, which ApplicationVersion relies on to chain a second
    /// notification. Most properties are plain backing-field wrappers; the ones with private
    /// setters are written only from inside this class, mainly from the connection event handler.
    /// </summary>
    public class MainFormViewModel : ViewModelBase
    {
        #region Services
        /// <summary>
        /// Collaborators supplied by the constructor. Each one is required: the constructor throws
        /// ArgumentNullException for any that is null, so the methods below use them without null
        /// checks.
        /// </summary>
        private readonly IConnectionService _connectionService;
        private readonly IFileManagementService _fileManagementService;
        private readonly IInstrumentInfoService _instrumentInfoService;
        private readonly IUpdateInstrumentService _updateInstrumentService;
        private readonly INavigationService _navigationService;
        private readonly IDownloadService _downloadService;
        private readonly IUploadService _uploadService;
        private readonly INetworkService _networkService;
        private readonly IRemoteAccessService _remoteAccessService;
        private readonly IProgressService _progressService;
        private readonly IDialogService _dialogService;
        private readonly IMessageService _messageService;
        private readonly IFileDialogService _fileDialogService;
        #endregion

        #region Private Fields
        /// <summary>
        /// True only while ExecuteConnectAsync runs between starting the connection and its finally
        /// block. CanExecuteConnect reads it so the Connect command is disabled while an attempt is
        /// running, even before IsConnected changes.
        /// </summary>
        private bool _isConnectionInProgress;
        private readonly IConfigurationService _configurationService;
        private readonly IInstrumentDetectionService _instrumentDetectionService;
        private readonly IConversionOrchestrator _conversionOrchestrator;

        private bool _isBusy;
        private bool _isConnected;
        private bool _isDistributedInstrumentConnected;
        /// <summary>
        /// Set when a connected distributed instrument reports its receiver offline, and cleared
        /// when the receiver is reported available again or the connection drops. The flag
        /// therefore tracks the offline state for the current connection only.
        /// </summary>
        private bool _hasShownRxOfflineWarning;
        /// <summary>
        /// Records the last folder the user picked in the folder dialog of
        /// ExecuteSelectLocalFolderAsync.
        /// </summary>
        private string _initialLocalDirectory = string.Empty;
        /// <summary>
        /// Remote directory recorded right after InitializeRemoteDirectoryAsync.
        /// ExecuteNavigateRemoteUpAsync treats it as the upper limit for navigation. It stays empty
        /// until the first remote initialization, and while it is empty no limit is applied.
        /// </summary>
        private string _remoteDataDirectory = string.Empty;
        /// <summary>
        /// Computed once, when the instance is created, from assembly metadata; see
        /// ResolveApplicationTitle for the order of fallbacks.
        /// </summary>
        private string _title = ResolveApplicationTitle();
        private string _statusMessage = "Ready";
        /// <summary>
        /// Starts true, so no receiver-offline state is shown before the first connection event
        /// arrives.
        /// </summary>
        private bool _isReceiverAvailable = true;
        private string _connectionStatus = "Disconnected";
        private string _connectedInstrumentInfo = "No Instrument Connected";
        private string _localCurrentDirectory = string.Empty;
        private string _remoteCurrentDirectory = string.Empty;
        private bool _showConvertButton = true;
        private string _applicationVersion = "Unknown";
        /// <summary>
        /// The sort state for each pane starts as newest first. It is kept here so that a listing
        /// rebuilt by a refresh can be sorted the same way again through ReapplyLocalSort or
        /// ReapplyRemoteSort.
        /// </summary>
        private string _localSortMember = "DateModified";
        private ListSortDirection _localSortDirection = ListSortDirection.Descending;
        private string _remoteSortMember = "DateModified";
        private ListSortDirection _remoteSortDirection = ListSortDirection.Descending;
        /// <summary>
        /// Both capability flags start true and are recalculated by UpdateInstrumentCapabilityFlags
        /// from the connection service's IsConnected and IsLinuxOs values.
        /// </summary>
        private bool _showExternalNetworkControls = true;
        private bool _showWindowsRemoteAccessControls = true;
        #endregion

        #region Collections
        /// <summary>
        /// Listings for the two panes. RefreshLocalFilesAsync and RefreshRemoteFilesAsync clear and
        /// refill them on the UI thread, and the sort methods reorder them in place.
        /// </summary>
        public ObservableCollection<FileItem> LocalFiles { get; } = new();
        public ObservableCollection<FileItem> RemoteFiles { get; } = new();

        /// <summary>
        /// Filled from the view's selection. The download, upload and delete commands read these
        /// counts, as do their CanExecute checks. This class does not watch the collections for
        /// changes, so command availability is re-evaluated only when something raises
        /// CanExecuteChanged.
        /// </summary>
        public ObservableCollection<FileItem> SelectedLocalFiles { get; } = new();

        public ObservableCollection<FileItem> SelectedRemoteFiles { get; } = new();

        #endregion

        #region Constructor
        /// <summary>
        /// Stores each service, throwing ArgumentNullException for any that is null, then runs the
        /// three setup steps in a fixed order. Properties come first, so the directories and flags
        /// are seeded. Commands come next, and events are subscribed last, so a status event
        /// handled after subscription finds every command already built.
        /// </summary>
        public MainFormViewModel(
            IConnectionService connectionService,
            IFileManagementService fileManagementService,
            IInstrumentInfoService instrumentInfoService,
            IUpdateInstrumentService updateInstrumentService,
            INavigationService navigationService,
            IDownloadService downloadService,
            IUploadService uploadService,
            INetworkService networkService,
            IProgressService progressService,
            IDialogService dialogService,
            IMessageService messageService,
            IFileDialogService fileDialogService,
            IConfigurationService configurationService,
            IInstrumentDetectionService instrumentDetectionService,
            IConversionOrchestrator conversionOrchestrator,
            IRemoteAccessService remoteAccessService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _fileManagementService = fileManagementService ?? throw new ArgumentNullException(nameof(fileManagementService));
            _instrumentInfoService = instrumentInfoService ?? throw new ArgumentNullException(nameof(instrumentInfoService));
            _updateInstrumentService = updateInstrumentService ?? throw new ArgumentNullException(nameof(updateInstrumentService));
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
            _networkService = networkService ?? throw new ArgumentNullException(nameof(networkService));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _instrumentDetectionService = instrumentDetectionService ?? throw new ArgumentNullException(nameof(instrumentDetectionService));
            _conversionOrchestrator = conversionOrchestrator ?? throw new ArgumentNullException(nameof(conversionOrchestrator));
            _remoteAccessService = remoteAccessService ?? throw new ArgumentNullException(nameof(remoteAccessService));

            InitializeProperties();
            InitializeCommands();
            // Dispose removes exactly the three handlers attached here.
            SubscribeToEvents();
        }
        #endregion

        #region Public Properties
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

        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        /// <summary>
        /// Written only from connection status events; it says whether the receiver side of the
        /// instrument is reachable.
        /// </summary>
        public bool IsReceiverAvailable
        {
            get => _isReceiverAvailable;
            private set => SetProperty(ref _isReceiverAvailable, value);
        }

        /// <summary>
        /// True only while a connection is up and the classifier reports the connected type as
        /// distributed; it is reset to false on disconnect.
        /// </summary>
        public bool IsDistributedInstrumentConnected
        {
            get => _isDistributedInstrumentConnected;
            private set => SetProperty(ref _isDistributedInstrumentConnected, value);
        }

        /// <summary>
        /// Computed on every read from the connection service's current type, so it raises no
        /// change notification of its own. OnConnectionStatusChanged raises one for it after each
        /// status event, and ExecuteDeleteAsync reads it at the moment of deletion.
        /// </summary>
        public bool IsXTemInstrumentConnected =>
            InstrumentArchitectureClassifier.Classify(_connectionService.ConnectedInstrumentType).ProductType == InstrumentType.xTEM;

        public string ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public string ConnectedInstrumentInfo
        {
            get => _connectedInstrumentInfo;
            set => SetProperty(ref _connectedInstrumentInfo, value);
        }

        public string LocalCurrentDirectory
        {
            get => _localCurrentDirectory;
            set => SetProperty(ref _localCurrentDirectory, value);
        }

        public string RemoteCurrentDirectory
        {
            get => _remoteCurrentDirectory;
            set => SetProperty(ref _remoteCurrentDirectory, value);
        }

        public bool ShowConvertButton
        {
            get => _showConvertButton;
            set => SetProperty(ref _showConvertButton, value);
        }

        /// <summary>
        /// While disconnected both control groups are shown. Once connected, external network
        /// controls show only for a Linux instrument and Windows remote-access controls only for a
        /// non-Linux one.
        /// </summary>
        public bool ShowExternalNetworkControls
        {
            get => _showExternalNetworkControls;
            private set => SetProperty(ref _showExternalNetworkControls, value);
        }

        public bool ShowWindowsRemoteAccessControls
        {
            get => _showWindowsRemoteAccessControls;
            private set => SetProperty(ref _showWindowsRemoteAccessControls, value);
        }

        /// <summary>
        /// A real change also raises a notification for ApplicationVersionDisplay, which is derived
        /// from this value. Assigning the same value raises nothing, because SetProperty then
        /// returns false.
        /// </summary>
        public string ApplicationVersion
        {
            get => _applicationVersion;
            private set
            {
                if (SetProperty(ref _applicationVersion, value))
                {
                    OnPropertyChanged(nameof(ApplicationVersionDisplay));
                }
            }
        }

        public string ApplicationVersionDisplay => $"Version {ApplicationVersion}";
        /// <summary>
        /// Read-only views of the remembered sort state. They change only through ApplyLocalSort
        /// and ApplyRemoteSort and raise no change notifications.
        /// </summary>
        public string LocalSortMember => _localSortMember;
        public ListSortDirection LocalSortDirection => _localSortDirection;
        public string RemoteSortMember => _remoteSortMember;
        public ListSortDirection RemoteSortDirection => _remoteSortDirection;

        #endregion

        #region Commands

        /// <summary>
        /// Every command is assigned in InitializeCommands during construction; the null-forgiving
        /// initializer only covers the moment before that call.
        /// </summary>
        public ICommand ConnectCommand { get; private set; } = null!;
        public ICommand DisconnectCommand { get; private set; } = null!;
        public ICommand ShowInstrumentInfoCommand { get; private set; } = null!;
        public ICommand RefreshLocalCommand { get; private set; } = null!;
        public ICommand RefreshRemoteCommand { get; private set; } = null!;
        public ICommand NavigateLocalUpCommand { get; private set; } = null!;
        public ICommand NavigateRemoteUpCommand { get; private set; } = null!;
        public ICommand CreateRemoteFolderCommand { get; private set; } = null!;
        public ICommand DownloadCommand { get; private set; } = null!;
        public ICommand UploadCommand { get; private set; } = null!;
        public ICommand DeleteCommand { get; private set; } = null!;
        public ICommand PowerOffCommand { get; private set; } = null!;
        public ICommand CreateLocalFolderCommand { get; private set; } = null!;
        public ICommand OpenSystemFolderCommand { get; private set; } = null!;
        public ICommand SelectLocalFolderCommand { get; private set; } = null!;
        public ICommand NavigateToRemoteFolderCommand { get; private set; } = null!;
        public ICommand NavigateToLocalFolderCommand { get; private set; } = null!;
        public ICommand OpenFileCommand { get; private set; } = null!;
        public ICommand DownloadAndOpenFileCommand { get; private set; } = null!;
        public ICommand UpdateCalibrationCommand { get; private set; } = null!;
        public ICommand UpdateSapiCommand { get; private set; } = null!;
        public ICommand UpdateFirmwareCommand { get; private set; } = null!;
        public ICommand UpdateLicenseCommand { get; private set; } = null!;
        public ICommand UploadProtocolCommand { get; private set; } = null!;
        public ICommand ConnectInternetCommand { get; private set; } = null!;
        public ICommand GetTeamViewerIdCommand { get; private set; } = null!;
        public ICommand SetupRemoteAccessCommand { get; private set; } = null!;
        public ICommand GetRemoteIdCommand { get; private set; } = null!;
        public ICommand SettingsCommand { get; private set; } = null!;
        public ICommand ShowVersionInfoCommand { get; private set; } = null!;
        public ICommand ShowConvertDataCommand { get; private set; } = null!;
        public ICommand SetupAuxDevicesCommand { get; private set; } = null!;
        #endregion

        #region Initialization Methods
        /// <summary>
        /// Copies the service's starting directories so the bindings show them before any change
        /// event arrives. It also computes the capability flags against whatever connection state
        /// exists at construction, which is normally disconnected, so both control groups start
        /// visible.
        /// </summary>
        private void InitializeProperties()
        {
            // Initialize with default values
            LocalCurrentDirectory = _fileManagementService.LocalCurrentDirectory;
            RemoteCurrentDirectory = _fileManagementService.RemoteCurrentDirectory;
            ApplicationVersion = ResolveApplicationVersion();
            IsReceiverAvailable = true;
            IsDistributedInstrumentConnected = false;
            _hasShownRxOfflineWarning = false;
            UpdateInstrumentCapabilityFlags();
        }

        /// <summary>
        /// Static because the _title field initializer calls it. It prefers the entry assembly and
        /// falls back to the assembly of this class when no entry assembly is available. The
        /// Product attribute wins over Title, blank values are skipped, and if neither gives text a
        /// fixed name is returned.
        /// </summary>
        private static string ResolveApplicationTitle()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly()
                           ?? typeof(MainFormViewModel).Assembly;

            var product = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product;
            if (!string.IsNullOrWhiteSpace(product))
            {
                return product;
            }

            var title = assembly.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>()?.Title;
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            return "TEM Data Manager";
        }

        private string ResolveApplicationVersion()
        {
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                          ?? typeof(MainFormViewModel).Assembly.GetName().Version;

            return version?.ToString() ?? "Unknown";
        }

        /// <summary>
        /// Shows the current version in an information dialog. If showing that dialog throws, the
        /// failure is reported through the error dialog instead.
        /// </summary>
        private async Task ExecuteShowVersionInfoAsync(object? parameter)
        {
            try
            {
                var message = $"Application version: {ApplicationVersion}{Environment.NewLine}Copyright GarviTor © 2026";
                await _messageService.ShowInformationAsync(message, "Version Info");
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Unable to show version details: {ex.Message}", "Version Info");
            }
        }

        /// <summary>
        /// Builds every command. ConnectCommand is a RelayCommand around an async lambda, and its
        /// availability comes from CanExecuteConnect, which tracks the in-progress flag instead of
        /// IsBusy. Most instrument actions share CanExecuteWhenConnected. Commands built without a
        /// predicate, such as refresh and navigation, have no availability check supplied here.
        /// </summary>
        private void InitializeCommands()
        {
            ConnectCommand = new RelayCommand(async (parameter) => await ExecuteConnectAsync(parameter),
                                              CanExecuteConnect);

            DisconnectCommand = new AsyncRelayCommand(ExecuteDisconnectAsync, CanExecuteDisconnect);
            ShowInstrumentInfoCommand = new AsyncRelayCommand(ExecuteShowInstrumentInfoAsync, CanExecuteWhenConnected);
            RefreshLocalCommand = new AsyncRelayCommand(ExecuteRefreshLocalAsync);
            RefreshRemoteCommand = new AsyncRelayCommand(ExecuteRefreshRemoteAsync);
            NavigateLocalUpCommand = new AsyncRelayCommand(ExecuteNavigateLocalUpAsync);
            NavigateRemoteUpCommand = new AsyncRelayCommand(ExecuteNavigateRemoteUpAsync);
            CreateRemoteFolderCommand = new AsyncRelayCommand(ExecuteCreateRemoteFolderAsync);
            DownloadCommand = new AsyncRelayCommand(ExecuteDownloadAsync, CanExecuteDownload);
            UploadCommand = new AsyncRelayCommand(ExecuteUploadAsync, CanExecuteUpload);
            DeleteCommand = new AsyncRelayCommand(ExecuteDeleteAsync, CanExecuteDelete);
            PowerOffCommand = new AsyncRelayCommand(ExecutePowerOffAsync, CanExecuteWhenConnected);
            CreateLocalFolderCommand = new AsyncRelayCommand(ExecuteCreateLocalFolderAsync);
            // OpenSystemFolder, OpenFile and Settings are plain RelayCommands. ExecuteSettings is
            // async void and does its awaiting internally.
            OpenSystemFolderCommand = new RelayCommand(ExecuteOpenSystemFolder);
            SelectLocalFolderCommand = new AsyncRelayCommand(ExecuteSelectLocalFolderAsync);
            NavigateToRemoteFolderCommand = new AsyncRelayCommand(ExecuteNavigateToRemoteFolderAsync);
            NavigateToLocalFolderCommand = new AsyncRelayCommand(ExecuteNavigateToLocalFolderAsync);
            OpenFileCommand = new RelayCommand(ExecuteOpenFile);
            DownloadAndOpenFileCommand = new AsyncRelayCommand(ExecuteDownloadAndOpenFileAsync, CanExecuteDownload);
            UpdateCalibrationCommand = new AsyncRelayCommand(ExecuteUpdateCalibrationAsync, CanExecuteWhenConnected);
            UpdateSapiCommand = new AsyncRelayCommand(ExecuteUpdateSapiAsync, CanExecuteWhenConnected);
            UpdateFirmwareCommand = new AsyncRelayCommand(ExecuteUpdateFirmwareAsync, CanExecuteWhenConnected);
            UpdateLicenseCommand = new AsyncRelayCommand(ExecuteUpdateLicenseAsync, CanExecuteWhenConnected);
            UploadProtocolCommand = new AsyncRelayCommand(ExecuteUploadProtocolAsync, CanExecuteWhenConnected);
            ConnectInternetCommand = new AsyncRelayCommand(ExecuteConnectInternetAsync, CanExecuteWhenConnected);
            GetTeamViewerIdCommand = new AsyncRelayCommand(ExecuteGetTeamViewerIdAsync, CanExecuteWhenConnected);
            SetupRemoteAccessCommand = new AsyncRelayCommand(ExecuteSetupRemoteAccessAsync, CanExecuteWhenConnected);
            GetRemoteIdCommand = new AsyncRelayCommand(ExecuteGetRemoteIdAsync, CanExecuteWhenConnected);
            SettingsCommand = new RelayCommand(ExecuteSettings);
            ShowConvertDataCommand = new AsyncRelayCommand(ExecuteShowConvertDataDialogAsync);
            SetupAuxDevicesCommand = new AsyncRelayCommand(ExecuteSetupAuxDevicesAsync, CanExecuteWhenConnected);
            ShowVersionInfoCommand = new AsyncRelayCommand(ExecuteShowVersionInfoAsync);
        }

        /// <summary>
        /// The three handlers update the current-directory properties and reload listings. They are
        /// async void, so each returns to the event raiser at its first incomplete await.
        /// </summary>
        private void SubscribeToEvents()
        {
            // Connection service events
            _connectionService.ConnectionStatusChanged += OnConnectionStatusChanged;

            // Product file management events
            _fileManagementService.LocalDirectoryChanged += OnLocalDirectoryChanged;
            _fileManagementService.RemoteDirectoryChanged += OnRemoteDirectoryChanged;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Mirrors each connection status event into bindable state. wasConnected is captured
        /// before IsConnected is overwritten so that the remote directory is initialized only on a
        /// disconnected-to-connected transition. Repeated connected events, such as a receiver
        /// going offline, only update texts and flags. On disconnect the remote list is emptied and
        /// the distributed and warning flags are reset. In both cases the xTEM notification, the
        /// command states and the capability flags are refreshed at the end.
        /// </summary>
        private async void OnConnectionStatusChanged(object? sender, ConnectionStatusEventArgs e)
        {
            var wasConnected = IsConnected;

            IsConnected = e.IsConnected;
            ConnectionStatus = e.Status;
            IsReceiverAvailable = e.IsReceiverAvailable;
            // A null type becomes empty and is then shown as the generic word "instrument"; for
            // example, a null type with no receiver issue gives "Connected to instrument".
            var instrumentType = e.InstrumentType ?? string.Empty;
            var instrumentDisplayName = string.IsNullOrWhiteSpace(instrumentType) ? "instrument" : instrumentType;
            var distributedInstrument = InstrumentArchitectureClassifier.IsDistributedInstrumentType(instrumentType);
            IsDistributedInstrumentConnected = e.IsConnected && distributedInstrument;

            if (e.IsConnected)
            {
                ConnectedInstrumentInfo = $"Connected to instrument: {e.InstrumentId}";

                // The receiver-offline text is used only for distributed instruments. For other
                // types IsReceiverAvailable is still stored, but the status message stays plain.
                if (IsDistributedInstrumentConnected && !e.IsReceiverAvailable)
                {
                    StatusMessage = $"Connected to {instrumentDisplayName} (Receiver offline)";

                    if (!_hasShownRxOfflineWarning)
                    {
                        _hasShownRxOfflineWarning = true;
                    }
                }
                else
                {
                    StatusMessage = $"Connected to {instrumentDisplayName}";
                    _hasShownRxOfflineWarning = false;
                }

                // Only initialize remote context when we transition from disconnected to connected
                if (!wasConnected)
                {
                    // This runs inside an async void handler, so the raiser regains control before
                    // the remote listing has finished loading.
                    await InitializeRemoteContextAsync();
                }
            }
            else
            {
                // The disconnected branch resets every instrument-specific value, so a later
                // connection starts from a clean state.
                ConnectedInstrumentInfo = "No Instrument Connected";
                StatusMessage = "Disconnected";
                RemoteFiles.Clear();
                IsDistributedInstrumentConnected = false;
                _hasShownRxOfflineWarning = false;
            }

            // Raised by hand because IsXTemInstrumentConnected is computed and has no setter that
            // could raise it.
            OnPropertyChanged(nameof(IsXTemInstrumentConnected));
            RefreshCanExecuteStates();
            UpdateInstrumentCapabilityFlags();
        }

        /// <summary>
        /// Reads the connection service directly rather than the IsConnected property, so it
        /// reflects the service at the time of the call. Example: connected to a Linux instrument,
        /// external network controls show and Windows remote access hides; connected to a non-Linux
        /// instrument, the reverse.
        /// </summary>
        private void UpdateInstrumentCapabilityFlags()
        {
            ShowExternalNetworkControls = !_connectionService.IsConnected || _connectionService.IsLinuxOs;
            ShowWindowsRemoteAccessControls = !_connectionService.IsConnected || !_connectionService.IsLinuxOs;
        }

        /// <summary>
        /// Follows the service's local directory: it stores the new path and then reloads the
        /// listing. The local navigation commands depend on this, because they only move the
        /// service's directory and do not refresh the pane themselves.
        /// </summary>
        private async void OnLocalDirectoryChanged(object? sender, DirectoryChangedEventArgs e)
        {
            LocalCurrentDirectory = e.NewPath;
            await RefreshLocalFilesAsync();
        }

        /// <summary>
        /// The remote counterpart of OnLocalDirectoryChanged. RefreshRemoteFilesAsync does nothing
        /// while disconnected.
        /// </summary>
        private async void OnRemoteDirectoryChanged(object? sender, DirectoryChangedEventArgs e)
        {
            RemoteCurrentDirectory = e.NewPath;
            await RefreshRemoteFilesAsync();
        }
        #endregion

        #region Command Implementations
        /// <summary>
        /// Connects in three stages: resolve a host, check the Wi-Fi result, then connect. The
        /// parameter says whether the user started the attempt. Early returns in the first two
        /// stages still pass through finally, which clears the busy and in-progress flags and
        /// requeries the commands.
        /// </summary>
        private async Task ExecuteConnectAsync(object? parameter)
        {
            try
            {
                // A bool is used as is, and a string is parsed; for example "True" gives true,
                // while "yes" fails TryParse and gives false. Null and any other type also count
                // as not user-initiated.
                var userInitiated = parameter switch
                {
                    bool b => b,
                    string s when bool.TryParse(s, out var sb) => sb,
                    _ => false
                };

                // Step 1: Get IP Configuration (non-blocking)
                StatusMessage = "Validating network connection...";
                // userInitiated is passed to both DetermineHostAsync and ConnectAsync, so the
                // service can act differently for manual and automatic attempts.
                var hostResolution = await _connectionService.DetermineHostAsync(userInitiated);

                // Check if user cancelled the IP dialog
                if (string.IsNullOrWhiteSpace(hostResolution.HostIp))
                {
                    StatusMessage = "Connection cancelled.";
                    return;
                }

                // Step 2: Validate Network and Prompt User (non-blocking)
                if (!userInitiated && !hostResolution.IsWifiValid)
                {
                    // Only automatic attempts stop on a failed Wi-Fi check; a user-initiated
                    // connect continues with the resolved host even when the Wi-Fi check fails.
                    StatusMessage = "Instrument Wi-Fi not detected.";
                    return;
                }

                // Step 3: Proceed with connection
                _isConnectionInProgress = true;
                // The in-progress flag is set before this requery, so CanExecuteConnect already
                // returns false when the bound buttons query it.
                RefreshCanExecuteStates();
                IsBusy = true;
                StatusMessage = "Connecting to instrument...";

                // The host resolution from stage one is passed on, so the connection uses the host
                // that was just validated.
                var connectionResult = await _connectionService.ConnectAsync(userInitiated, hostResolution);

                // Only a true result loads the remote directory from this method; a false result
                // adds no message of its own.
                if (connectionResult)
                {
                    await InitializeRemoteContextAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures in host resolution or connection end here and are shown only in the
                // status bar, without a dialog.
                StatusMessage = $"Connection failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
                _isConnectionInProgress = false;
                RefreshCanExecuteStates();
            }
        }

        /// <summary>
        /// Asks the service to pick its starting remote directory, records that directory as the
        /// limit for the Up command, and loads its listing. Errors are shown only in the status
        /// bar. If initialization throws, the recorded limit keeps its previous value.
        /// </summary>
        private async Task InitializeRemoteContextAsync()
        {
            try
            {
                await _fileManagementService.InitializeRemoteDirectoryAsync();
                // Read after initialization so that the limit is the directory the service
                // actually settled on.
                _remoteDataDirectory = _fileManagementService.RemoteCurrentDirectory;
                await RefreshRemoteFilesAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to load remote directory: {ex.Message}";
            }
        }

        /// <summary>
        /// Only asks the service to disconnect. The visible state is cleared by
        /// OnConnectionStatusChanged when the service reports the new status.
        /// </summary>
        private async Task ExecuteDisconnectAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Disconnecting...";

                await _connectionService.DisconnectAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Disconnect error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
                // Commands are requeried after IsBusy drops, so CanExecuteDisconnect and
                // CanExecuteWhenConnected, which both check IsBusy, see the final state.
                RefreshCanExecuteStates();
            }
        }

        /// <summary>
        /// Fetches an instrument information text and shows it in a dialog that offers copying. A
        /// null or empty text counts as failure; it shows an error dialog and sets a failure
        /// status.
        /// </summary>
        private async Task ExecuteShowInstrumentInfoAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Retrieving instrument information...";

                var instrumentInfo = await _instrumentInfoService.GetInstrumentInfoAsync();

                if (!string.IsNullOrEmpty(instrumentInfo))
                {
                    await _messageService.ShowMessageWithCopyAsync(instrumentInfo, "Instrument Information");
                    StatusMessage = "Instrument information retrieved";
                }
                else
                {
                    StatusMessage = "Failed to retrieve instrument information";
                    await _messageService.ShowErrorAsync("Failed to retrieve instrument information. Please ensure the instrument is connected and try again.", "Instrument Information Error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error retrieving instrument info: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error retrieving instrument information: {ex.Message}", "Instrument Information Error");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteRefreshLocalAsync(object? parameter)
        {
            await RefreshLocalFilesAsync();
        }

        private async Task ExecuteRefreshRemoteAsync(object? parameter)
        {
            await RefreshRemoteFilesAsync();
        }

        /// <summary>
        /// A false result from the service means there is no parent level, and it shows a dialog as
        /// well as a status line. The listing itself is reloaded by the directory-change handler,
        /// not here.
        /// </summary>
        private async Task ExecuteNavigateLocalUpAsync(object? parameter)
        {
            try
            {
                if (await _fileManagementService.NavigateLocalUpAsync())
                {
                    StatusMessage = "Navigated up one level";
                }
                else
                {
                    StatusMessage = "Cannot navigate up - already at root";
                    await _messageService.ShowErrorAsync("Cannot navigate up - already at the root directory.", "Navigation Error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error navigating up: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error navigating up: {ex.Message}", "Navigation Error");
            }
        }

        /// <summary>
        /// Adds a limit on top of the service's own root check. Once the remote directory equals
        /// the one recorded after connecting, compared without regard to case, Up is refused with a
        /// dialog. While no limit has been recorded, only the service decides.
        /// </summary>
        private async Task ExecuteNavigateRemoteUpAsync(object? parameter)
        {
            try
            {
                // Check if we're already at the instrument root directory
                if (!string.IsNullOrEmpty(_remoteDataDirectory) &&
                    RemoteCurrentDirectory.Equals(_remoteDataDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    StatusMessage = "Cannot navigate up - already at the instrument data root";
                    await _messageService.ShowErrorAsync("Cannot navigate up beyond the instrument data directory. This is the root of the instrument's data folder.", "Navigation Boundary");
                    return;
                }

                StatusMessage = "Navigating up...";
                // The service's result covers the case of a true root above the recorded limit;
                // the listing again reloads through the directory-change handler.
                if (await _fileManagementService.NavigateRemoteUpAsync())
                {
                    StatusMessage = "Navigated up one level";
                }
                else
                {
                    StatusMessage = "Cannot navigate up - already at root";
                    await _messageService.ShowErrorAsync("Cannot navigate up - already at the root directory.", "Navigation Error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error navigating up: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error navigating up: {ex.Message}", "Navigation Error");
            }
        }

        /// <summary>
        /// Prompts for a name, with NewFolder prefilled. Blank or cancelled input aborts before
        /// IsBusy is set, so nothing needs undoing. The typed name is passed to the service
        /// unchanged; on success only the remote pane is reloaded, and on failure an error dialog
        /// asks the user to check the name.
        /// </summary>
        private async Task ExecuteCreateRemoteFolderAsync(object? parameter)
        {
            try
            {
                var folderName = await _messageService.ShowInputDialogAsync(
                    "Enter the name for the new folder:",
                    "Create Remote Folder",
                    "NewFolder");

                if (string.IsNullOrWhiteSpace(folderName))
                {
                    StatusMessage = "Folder creation cancelled";
                    return;
                }

                IsBusy = true;
                StatusMessage = "Creating remote folder...";

                if (await _fileManagementService.CreateRemoteDirectoryAsync(folderName))
                {
                    StatusMessage = $"Folder '{folderName}' created successfully";
                    await RefreshRemoteFilesAsync(); // Only refresh remote directory
                }
                else
                {
                    StatusMessage = "Failed to create folder";
                    await _messageService.ShowErrorAsync($"Failed to create folder '{folderName}'. Please check the name and try again.", "Create Folder Error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error creating folder: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error creating folder: {ex.Message}", "Create Folder Error");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Downloads the selected remote items into the current local folder. If any files arrived,
        /// it validates LIN files, reloads the local pane, saves the last target in settings,
        /// reports warnings and, on full success, runs auto-conversion. The instrument type is read
        /// once at the start, so every later check uses the type that was connected when the
        /// transfer began. The selection count is read again afterwards for the status text.
        /// </summary>
        private async Task ExecuteDownloadAsync(object? parameter)
        {
            // Checked before the try block, so an empty selection returns without any dialog and
            // without touching IsBusy.
            if (SelectedRemoteFiles.Count == 0)
            {
                StatusMessage = "No files selected for download";
                return;
            }

            try
            {
                StatusMessage = "Starting download...";

                // Captured once, so LIN validation and the distributed checks use the type that
                // was connected when the download started.
                var instrumentTypeAtStart = _connectionService.ConnectedInstrumentType;
                var connectedClassification = InstrumentArchitectureClassifier.Classify(instrumentTypeAtStart);
                var isDistributedDownload = connectedClassification.IsDistributed;
                // xTEM transfers handle one project at a time: more than one selected item is
                // refused with a warning, whether the items are files or folders.
                if (connectedClassification.ProductType == InstrumentType.xTEM &&
                    SelectedRemoteFiles.Count > 1)
                {
                    StatusMessage = "xTEM data transfer supports one project at a time";
                    await _messageService.ShowWarningAsync(
                        "xTEM data transfer supports one project at a time. Please select a single project folder and try again.",
                        "Single Project Only");
                    return;
                }

                // Distributed instruments transfer whole project folders, so a selection
                // containing any plain file is refused.
                if (isDistributedDownload &&
                     SelectedRemoteFiles.Any(file => !file.IsDirectory))
                {
                    StatusMessage = "Distributed downloads require a project folder";
                    await _messageService.ShowWarningAsync(
                        "Distributed downloads must be started from a project folder. Please select the project folder you want to transfer and try again.",
                        "Project Folder Required");
                    return;
                }

                // Set inside Select as each item is projected. ToList forces the projection
                // immediately, so afterwards this holds the local path of the last item in
                // selection order, or null when nothing was projected.
                string? lastLocalPath = null;

                var downloadItems = SelectedRemoteFiles
                    .Select(file =>
                    {
                        // Example: local folder C:\Data and remote item P1 give C:\Data\P1. Each
                        // tuple holds the remote full path, the local target path and whether the
                        // item is a folder.
                        var localPath = Path.Combine(LocalCurrentDirectory, file.Name);
                        lastLocalPath = localPath;
                        return Tuple.Create(file.FullPath, localPath, file.IsDirectory);
                    })
                    .ToList();

                // Assigned inside the progress callback so the outcome survives even when the
                // callback throws to signal failure to the progress dialog.
                DownloadResult? downloadResult = null;

                // The callback turns a cancelled result into OperationCanceledException and any
                // other failure into InvalidOperationException, so the progress service can end
                // its dialog in the matching state. The bool it returns is used below only when no
                // result was produced.
                var progressResult = await _progressService.ShowDownloadProgressAsync(async (progress, cancellationToken) =>
                {
                    // A fresh queue is built from the list each time the callback runs, leaving
                    // downloadItems intact for validation and conversion afterwards.
                    var downloadQueue = new Queue<Tuple<string, string, bool>>(downloadItems);
                    downloadResult = await _downloadService.DownloadAsync(downloadQueue, progress, cancellationToken);

                    if (downloadResult is not null && !downloadResult.Succeeded && downloadResult.FailureKind == DownloadFailureKind.Cancelled)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    if (downloadResult is not null && !downloadResult.Succeeded)
                    {
                        throw new InvalidOperationException(downloadResult.FailureMessage);
                    }
                });

                // FilesLanded, not Succeeded, decides whether post-processing runs. A partial
                // transfer is still validated, refreshed and reported, but it skips
                // auto-conversion.
                if (downloadResult is not null && downloadResult.FilesLanded)
                {
                    // Uses the tuples and the type captured at the start, so LIN validation looks
                    // only at the paths this download targeted.
                    await ValidateDownloadedLinFilesAsync(downloadItems, instrumentTypeAtStart);

                    await RefreshLocalFilesAsync();

                    // Prefers the last item's path over the folder, for example C:\Data\P1 rather
                    // than C:\Data. The chosen value is saved as the last conversion directory and
                    // becomes the anchor for the conversion fallback.
                    var pathToPersist = !string.IsNullOrWhiteSpace(lastLocalPath)
                        ? lastLocalPath
                        : LocalCurrentDirectory;

                    if (!string.IsNullOrWhiteSpace(pathToPersist))
                    {
                        await _configurationService
                            .UpdateSettingAsync("Directories.LastLocalDataConversionDirectory", pathToPersist);
                    }

                    var projectFolderForConversion = string.IsNullOrWhiteSpace(pathToPersist)
                        ? LocalCurrentDirectory
                        : pathToPersist;

                    // Surface partial success and recoverable warnings (e.g. metadata lost after transfer)
                    var warningMessages = new List<string>(downloadResult.Warnings);
                    // A lost connection gets the extra note only when the remote staging phase had
                    // already finished. It is inserted first in the warning list.
                    if (downloadResult.ConnectionLost && downloadResult.RemotePhaseCompleted)
                    {
                        warningMessages.Insert(0,
                            "The instrument disconnected after the distributed data was staged. File transfer to the local PC completed. Please make sure the required project was copied.");
                    }

                    // The failure message is placed ahead of all other warnings, so the dialog
                    // leads with it. Example: 2 item failures give "Downloaded with 2 failed
                    // file(s)".
                    if (!downloadResult.Succeeded)
                    {
                        StatusMessage = $"Downloaded with {downloadResult.ItemFailures.Count} failed file(s)";
                        warningMessages.Insert(0, downloadResult.FailureMessage);
                    }
                    else if (warningMessages.Count > 0)
                    {
                        // Counts come from the current selection, not from the download result, so
                        // they reflect how many items were selected.
                        StatusMessage = $"Downloaded {SelectedRemoteFiles.Count} files with warnings";
                    }
                    else
                    {
                        StatusMessage = $"Downloaded {SelectedRemoteFiles.Count} files successfully";
                    }

                    // Auto-convert only when the transfer fully succeeded.
                    if (downloadResult.Succeeded)
                    {
                        // Folder candidates come from the download targets;
                        // MaybeRunAutoConversionAsync falls back to the anchor path only when none
                        // of them exists.
                        var projectFolders = GetAutoConversionProjectFolders(downloadItems, LocalCurrentDirectory);
                        await MaybeRunAutoConversionAsync(projectFolders, projectFolderForConversion);
                    }

                    // All warnings go into a single dialog, separated by blank lines. Its title
                    // depends on whether the distributed pipeline was used.
                    if (warningMessages.Count > 0)
                    {
                        await _messageService.ShowWarningAsync(
                            string.Join($"{Environment.NewLine}{Environment.NewLine}", warningMessages),
                            downloadResult.UsedDistributedPipeline ? "Distributed Transfer" : "Download Warning");
                    }
                }
                else
                {
                    // A null result means the download service never returned one; progressResult
                    // then only chooses between two generic messages.
                    if (downloadResult is null)
                    {
                        StatusMessage = progressResult ? "Download did not complete." : "Download did not complete. See the error for details.";
                    }
                    else
                    {
                        // Cancellation gets its own text. Otherwise the service's failure message
                        // is shown, or a generic text when that message is blank.
                        StatusMessage = downloadResult.FailureKind == DownloadFailureKind.Cancelled
                            ? "Download was cancelled"
                            : string.IsNullOrWhiteSpace(downloadResult.FailureMessage)
                                ? "Download failed."
                                : downloadResult.FailureMessage;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Download error: {ex.Message}";
            }
        }

        /// <summary>
        /// Turns download targets into distinct absolute folders: a folder item contributes its own
        /// local path and a file item contributes its parent folder. Duplicates are dropped without
        /// regard to case, and first-seen order is kept. Example: C:\Data\P1 as a folder and
        /// C:\Data\a.lin as a file give C:\Data\P1 and C:\Data. If nothing is left, the fallback
        /// root is added when it resolves.
        /// </summary>
        private static IReadOnlyList<string> GetAutoConversionProjectFolders(IEnumerable<Tuple<string, string, bool>> downloadItems, string localRootFallback)
        {
            var folders = new List<string>();

            foreach (var item in downloadItems)
            {
                var localPath = item.Item2;
                string? folder = item.Item3 ? localPath : Path.GetDirectoryName(localPath);

                if (string.IsNullOrWhiteSpace(folder))
                {
                    continue;
                }

                try
                {
                    // GetFullPath throws on malformed paths; such an item is skipped instead of
                    // aborting the whole list.
                    folder = Path.GetFullPath(folder);
                }
                catch
                {
                    continue;
                }

                // The case-insensitive check keeps C:\Data and c:\data from both being converted.
                if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                {
                    folders.Add(folder);
                }
            }

            // The fallback applies only when no item produced a folder, and an invalid fallback
            // simply leaves the list empty.
            if (folders.Count == 0 && !string.IsNullOrWhiteSpace(localRootFallback))
            {
                try
                {
                    folders.Add(Path.GetFullPath(localRootFallback));
                }
                catch
                {
                    // Invalid fallback path; nothing to add.
                }
            }

            return folders;
        }

        /// <summary>
        /// Makes sure the conversion logic runs on the UI thread, because it opens progress and
        /// message dialogs. When called from another thread it dispatches there and awaits the
        /// dispatched call.
        /// </summary>
        private async Task MaybeRunAutoConversionAsync(IReadOnlyList<string> projectFolders, string anchorPath)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                await Dispatcher.UIThread.InvokeAsync(() => MaybeRunAutoConversionCoreAsync(projectFolders, anchorPath));
                return;
            }

            await MaybeRunAutoConversionCoreAsync(projectFolders, anchorPath);
        }

        /// <summary>
        /// Converts each downloaded project folder when auto-conversion is enabled. Format names
        /// are parsed once; for each folder the instrument is detected, the formats are narrowed to
        /// what that instrument supports, and a cancellable progress dialog runs the orchestrator.
        /// The results are gathered into one summary dialog. Cancelling any project ends the whole
        /// run, and an exception in setup or detection ends in a warning dialog.
        /// </summary>
        private async Task MaybeRunAutoConversionCoreAsync(IReadOnlyList<string> projectFolders, string anchorPath)
        {
            try
            {
                var config = await _configurationService.GetConfigurationAsync();
                // With the feature flag off, nothing is reported at all: no status change and no
                // dialog.
                if (!config.Features.EnableAutoConversion)
                {
                    return;
                }

                // xyz is removed from the app; never auto-process it.
                var configuredFormats = GetConfiguredFormats(config);
                // If this format appears anywhere in the list, the whole run is skipped silently,
                // not only that format.
                if (configuredFormats.Contains(OutputFormat.XyzFile))
                {
                    return;
                }

                // Also reached when every configured name failed to parse, since unparsed names
                // are dropped.
                if (configuredFormats.Count == 0)
                {
                    await SetStatusMessageAsync("Data conversion skipped: no formats configured.");
                    return;
                }

                // Only folders that still exist on disk are converted, so this list can be shorter
                // than the set of downloaded folders.
                var foldersToConvert = projectFolders
                    .Where(folder => !string.IsNullOrWhiteSpace(folder))
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (foldersToConvert.Count == 0)
                {
                    // When none exist, a single folder is resolved from configuration, the anchor
                    // path or the local folder, and it must exist too.
                    var fallback = ResolveAutoConversionProjectFolder(anchorPath, config);
                    if (!string.IsNullOrWhiteSpace(fallback) && Directory.Exists(fallback))
                    {
                        foldersToConvert.Add(fallback);
                    }
                }

                if (foldersToConvert.Count == 0)
                {
                    await SetStatusMessageAsync("Data conversion skipped: project folder not found.");
                    return;
                }

                // Example: two surviving folders give "Data conversion starting (2
                // project(s))...".
                await SetStatusMessageAsync($"Data conversion starting ({foldersToConvert.Count} project(s))...");

                var resultLines = new List<string>();
                var combinedSkippedItems = new List<string>();

                foreach (var projectFolder in foldersToConvert)
                {
                    // The label is the last path segment. Trailing separators are trimmed first,
                    // so C:\Data\P1\ gives P1, while a root such as C:\ leaves an empty name and
                    // falls back to the full path.
                    var projectLabel = Path.GetFileName(projectFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(projectLabel))
                    {
                        projectLabel = projectFolder;
                    }

                    // Detection runs per folder, so each project can yield a different instrument
                    // type and a different format list.
                    var detectionResult = await _instrumentDetectionService.DetectInstrumentAsync(projectFolder);
                    var instrumentType = detectionResult.InstrumentType;

                    // Only strip empty entries and formats the detected instrument cannot produce.
                    var supportedFormats = configuredFormats
                        .Where(format => format != default)
                        .Where(format => IsFormatSupportedForInstrument(instrumentType, detectionResult.InstrumentTypeName, format))
                        .Distinct()
                        .ToList();

                    // When nothing is left after dropping default values, unsupported formats and
                    // repeats, the project gets a skip line and the loop moves on.
                    if (supportedFormats.Count == 0)
                    {
                        resultLines.Add(projectLabel + ": skipped (configured formats not supported for detected instrument)");
                        continue;
                    }

                    var request = new ConversionRequest
                    {
                        ProjectFolder = projectFolder,
                        InstrumentType = instrumentType,
                        InstrumentTypeName = detectionResult.InstrumentTypeName,
                        Formats = supportedFormats
                    };

                    // Set inside the callback. Conversion exceptions are caught there and turned
                    // into a summary with one skipped item, so a failing project still gets a
                    // result line.
                    ConversionSummary? summary = null;
                    // canCancel lets the user stop the run; the dialog result is false in that
                    // case.
                    var progressResult = await _progressService.ShowProgressDialogAsync<ConversionProgressUpdate>(
                        $"Data Converting: {projectLabel}...",
                        async (progress, cancellationToken) =>
                        {
                            try
                            {
                                summary = await _conversionOrchestrator
                                    .ConvertAsync(request, progress, cancellationToken)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception convertEx)
                            {
                                summary = new ConversionSummary();
                                summary.SkippedItems.Add("Conversion failed: " + convertEx.Message);
                            }
                        },
                        canCancel: true);

                    // A false dialog result counts as cancellation and ends the whole run.
                    // Projects converted earlier get no summary dialog, only the status text.
                    var wasCancelled = !progressResult;
                    if (wasCancelled)
                    {
                        await SetStatusMessageAsync("Data conversion cancelled");
                        return;
                    }

                    // A null summary means the callback never assigned one; an empty summary then
                    // reports that no conversions were performed.
                    if (summary is null)
                    {
                        summary = new ConversionSummary();
                    }

                    // Example: P1 with converted formats A and B gives "P1: A, B".
                    var singleResult = summary.HasConversions
                        ? projectLabel + ": " + string.Join(", ", summary.ConvertedFormats)
                        : projectLabel + ": no conversions performed";

                    // A failed detection with a message replaces the result line, even if some
                    // formats were converted.
                    if (!detectionResult.Success && !string.IsNullOrWhiteSpace(detectionResult.Message))
                    {
                        singleResult = projectLabel + ": " + detectionResult.Message;
                    }

                    resultLines.Add(singleResult);

                    // Skipped items are grouped under a heading with the project label and
                    // prefixed with dashes.
                    if (summary.SkippedItems.Any())
                    {
                        combinedSkippedItems.Add(projectLabel + " skipped items:");
                        combinedSkippedItems.AddRange(summary.SkippedItems.Select(item => "- " + item));
                    }
                }

                // One project gives a single sentence; several give a bulleted list, for example
                // "Data conversion finished for 2 project(s):" followed by "- P1: ..." lines.
                // Skipped items are appended after a blank line.
                var finalMessage = foldersToConvert.Count == 1
                    ? $"Data conversion finished for {resultLines[0]}."
                    : $"Data conversion finished for {foldersToConvert.Count} project(s):\n\n- {string.Join("\n- ", resultLines)}";

                if (combinedSkippedItems.Count > 0)
                {
                    finalMessage += "\n\n" + string.Join("\n", combinedSkippedItems);
                }

                // The dialog and status go through helpers that switch to the UI thread if needed.
                await ShowInformationDialogAsync(finalMessage, "Convert Data");
                await SetStatusMessageAsync("Data conversion finished");
            }
            catch (Exception ex)
            {
                // Any exception outside the per-project callback ends the run here with a status
                // text and a warning dialog.
                await SetStatusMessageAsync("Data conversion failed");
                await ShowWarningDialogAsync($"Data conversion failed: {ex.Message}", "Convert Data");
            }
        }

        /// <summary>
        /// Returns an empty string, never null, when no candidate exists; the caller checks for
        /// blank and existence again.
        /// </summary>
        private string? ResolveAutoConversionProjectFolder(string? anchorPath, AppConfiguration config)
        {
            // The configured conversion folder wins, then the anchor path (or its parent),
            // then the current local folder.
            if (!string.IsNullOrWhiteSpace(config.Conversion?.ProjectFolder) &&
                Directory.Exists(config.Conversion.ProjectFolder))
            {
                return config.Conversion.ProjectFolder;
            }

            // The anchor may be a folder or a file path. For example, C:\Data\P1 that no longer
            // exists falls back to C:\Data if that folder exists.
            if (!string.IsNullOrWhiteSpace(anchorPath))
            {
                if (Directory.Exists(anchorPath))
                {
                    return anchorPath;
                }

                var parent = Path.GetDirectoryName(anchorPath);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    return parent;
                }
            }

            if (!string.IsNullOrWhiteSpace(LocalCurrentDirectory) && Directory.Exists(LocalCurrentDirectory))
            {
                return LocalCurrentDirectory;
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the configured names without regard to case, so "xyzfile" matches
        /// OutputFormat.XyzFile. Names that fail to parse are dropped without any message, and a
        /// missing or empty list yields an empty result.
        /// </summary>
        private static List<OutputFormat> GetConfiguredFormats(AppConfiguration config)
        {
            if (config.Conversion?.SelectedFormats is null || config.Conversion.SelectedFormats.Count == 0)
            {
                return new List<OutputFormat>();
            }

            var formats = new List<OutputFormat>();
            foreach (var formatName in config.Conversion.SelectedFormats)
            {
                if (Enum.TryParse<OutputFormat>(formatName, true, out var format))
                {
                    formats.Add(format);
                }
            }

            return formats;
        }

        /// <summary>
        /// Delegates to the instrument type's SupportsConversionFormat check.
        /// </summary>
        private static bool IsFormatSupportedForInstrument(InstrumentType instrumentType, string? instrumentTypeName, OutputFormat format)
        {
            return instrumentType.SupportsConversionFormat(format);
        }

        /// <summary>
        /// Sets the status directly on the UI thread; otherwise it runs the assignment there and
        /// awaits it. The conversion path uses it because it may be reached from another thread.
        /// </summary>
        private async Task SetStatusMessageAsync(string message)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                StatusMessage = message;
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = message);
            }
        }

        /// <summary>
        /// Same thread rule as SetStatusMessageAsync, applied to the information dialog.
        /// </summary>
        private async Task ShowInformationDialogAsync(string message, string title)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                await _messageService.ShowInformationAsync(message, title);
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await _messageService.ShowInformationAsync(message, title);
                });
            }
        }

        /// <summary>
        /// Same thread rule, applied to the warning dialog.
        /// </summary>
        private async Task ShowWarningDialogAsync(string message, string title)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                await _messageService.ShowWarningAsync(message, title);
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await _messageService.ShowWarningAsync(message, title);
                });
            }
        }

        /// <summary>
        /// Checks downloaded .lin files when RequiresLinValidation accepts the instrument type.
        /// Folder items are searched recursively; a file item counts only if its extension is .lin,
        /// ignoring case, and it exists. A warning appears only when some file has issues and the
        /// summary text is not blank.
        /// </summary>
        private async Task ValidateDownloadedLinFilesAsync(IReadOnlyCollection<Tuple<string, string, bool>> downloadItems, string? instrumentType)
        {
            if (downloadItems is null || downloadItems.Count == 0)
            {
                return;
            }

            if (!RequiresLinValidation(instrumentType))
            {
                return;
            }

            // The set ignores case, so a file reached both directly and through its folder is
            // validated once.
            var candidateFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in downloadItems)
            {
                if (item is null)
                {
                    continue;
                }

                var localPath = item.Item2;
                var isDirectory = item.Item3;

                if (string.IsNullOrWhiteSpace(localPath))
                {
                    continue;
                }

                if (isDirectory)
                {
                    if (Directory.Exists(localPath))
                    {
                        // AllDirectories includes nested subfolders. An exception during
                        // enumeration propagates to the catch block of ExecuteDownloadAsync.
                        foreach (var file in Directory.EnumerateFiles(localPath, "*.lin", SearchOption.AllDirectories))
                        {
                            candidateFiles.Add(file);
                        }
                    }

                    continue;
                }

                // A missing file is skipped silently, as is a missing folder above.
                if (string.Equals(Path.GetExtension(localPath), ".lin", StringComparison.OrdinalIgnoreCase) && File.Exists(localPath))
                {
                    candidateFiles.Add(localPath);
                }
            }

            if (candidateFiles.Count == 0)
            {
                return;
            }

            // The helper returns a report whose FilesWithIssues list decides whether anything is
            // shown.
            var report = LinFileValidationHelper.ValidateLinFiles(candidateFiles);
            if (report.FilesWithIssues.Count == 0)
            {
                return;
            }

            var summary = LinFileValidationHelper.BuildIssueSummary(report);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                await _messageService.ShowWarningAsync(summary, "LIN Validation Results");
            }
        }

        /// <summary>
        /// A blank type never requires validation. TTEM and tTEM are matched by text first; any
        /// other type goes through the classifier and qualifies only as TEM2Go or dTEM.
        /// </summary>
        private static bool RequiresLinValidation(string? instrumentType)
        {
            if (string.IsNullOrWhiteSpace(instrumentType))
            {
                return false;
            }

            // Validation applies to tTEM, TEM2Go and dTEM instruments.
            if (instrumentType.Equals("TTEM", StringComparison.OrdinalIgnoreCase) ||
                instrumentType.Equals("tTEM", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var classification = InstrumentArchitectureClassifier.Classify(instrumentType).ProductType;
            return classification is InstrumentType.TEM2Go
                or InstrumentType.dTEM;
        }

        /// <summary>
        /// Cleans the remote support ID returned by the network service. Terminal colour codes are
        /// removed first, because their own digits could otherwise win; then the longest run of
        /// digits is returned. Because OrderByDescending is stable, the first run wins a tie.
        /// Example: ESC[0;90m12 3456ESC[0m gives 3456. With no digits, a leading label is removed
        /// and the rest is returned; blank input gives an empty string.
        /// </summary>
        private static string? SanitizeTeamViewerId(string? rawId)
        {
            if (string.IsNullOrWhiteSpace(rawId))
            {
                return string.Empty;
            }

            // Remove ANSI escape sequences (e.g., [0m, [0;90m, etc.)
            var sanitized = System.Text.RegularExpressions.Regex.Replace(rawId, @"\u001B\[[0-9;]*[A-Za-z]", string.Empty);

            // Strip any remaining escape characters
            sanitized = sanitized.Replace("\u001B", string.Empty).Replace("\u001B", string.Empty).Trim();

            // Pick the longest run of digits
            var digitMatch = System.Text.RegularExpressions.Regex
                .Matches(sanitized, @"\d+")
                .OrderByDescending(match => match.Value.Length)
                .FirstOrDefault();

            // A run from \d+ always has at least one digit, so any match found is returned.
            if (digitMatch is not null && digitMatch.Value.Length > 0)
            {
                return digitMatch.Value;
            }

            // Fallback: remove prefix labels and extra text
            return System.Text.RegularExpressions.Regex.Replace(sanitized, @"(?i)teamviewer id:\s*", string.Empty).Trim();
        }

        /// <summary>
        /// A thin wrapper over the classifier, used by download-and-open.
        /// </summary>
        private static bool IsDistributedInstrument(string? instrumentType)
        {
            return InstrumentArchitectureClassifier.IsDistributedInstrumentType(instrumentType);
        }

        /// <summary>
        /// Uploads the selected local items into the current remote directory. The queue is built
        /// inside the callback, so it uses the selection and remote directory at the moment the
        /// progress dialog starts the work. As with downloads, failures are thrown out of the
        /// callback for the dialog while the result is kept for reporting. Every outcome with a
        /// result reloads the remote pane, and only non-cancel failures open a warning dialog.
        /// </summary>
        private async Task ExecuteUploadAsync(object? parameter)
        {
            if (SelectedLocalFiles.Count == 0)
            {
                StatusMessage = "No files selected for upload";
                return;
            }

            try
            {
                StatusMessage = "Starting upload...";

                UploadResult? uploadResult = null;

                var progressResult = await _progressService.ShowUploadProgressAsync(async (progress, cancellationToken) =>
                {
                    var uploadQueue = new Queue<Tuple<string, string, bool>>();

                    foreach (var file in SelectedLocalFiles)
                    {
                        // Remote paths are built with forward slashes; see CombineRemotePath.
                        var remotePath = CombineRemotePath(RemoteCurrentDirectory, file.Name);
                        uploadQueue.Enqueue(new Tuple<string, string, bool>(file.FullPath, remotePath, file.IsDirectory));
                    }

                    uploadResult = await _uploadService.UploadAsync(uploadQueue, progress, cancellationToken);

                    if (uploadResult is not null && !uploadResult.Succeeded && uploadResult.FailureKind == UploadFailureKind.Cancelled)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    if (uploadResult is not null && !uploadResult.Succeeded)
                    {
                        throw new InvalidOperationException(uploadResult.FailureMessage);
                    }
                });

                // Without a result nothing reached the pane for certain, so no refresh is done.
                if (uploadResult is null)
                {
                    StatusMessage = progressResult ? "Upload did not complete." : "Upload did not complete. See the error for details.";
                    return;
                }

                // Example: 3 attempted and 3 uploaded gives "Uploaded 3 of 3 files successfully".
                if (uploadResult.Succeeded)
                {
                    StatusMessage = $"Uploaded {uploadResult.FilesUploaded} of {uploadResult.FilesAttempted} files successfully";
                    await RefreshRemoteFilesAsync();
                }
                else if (uploadResult.FailureKind == UploadFailureKind.Cancelled)
                {
                    // Progress made before a cancel is reported, and the pane reloads to show the
                    // items that did arrive.
                    StatusMessage = uploadResult.FilesUploaded > 0
                        ? $"Upload cancelled after {uploadResult.FilesUploaded} file(s)"
                        : "Upload was cancelled";
                    await RefreshRemoteFilesAsync();
                }
                else
                {
                    // Example: 5 attempted, 3 uploaded and 2 failures give "Uploaded 3 of 5 files,
                    // 2 not uploaded".
                    StatusMessage = $"Uploaded {uploadResult.FilesUploaded} of {uploadResult.FilesAttempted} files, {uploadResult.ItemFailures.Count} not uploaded";
                    await RefreshRemoteFilesAsync();

                    // The failure message goes first, followed by the service's warnings, all in
                    // one dialog.
                    var warningMessages = new List<string>(uploadResult.Warnings);
                    if (!string.IsNullOrWhiteSpace(uploadResult.FailureMessage))
                    {
                        warningMessages.Insert(0, uploadResult.FailureMessage);
                    }

                    if (warningMessages.Count > 0)
                    {
                        await _messageService.ShowWarningAsync(
                            string.Join($"{Environment.NewLine}{Environment.NewLine}", warningMessages),
                            "Upload Warning");
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Upload error: {ex.Message}";
            }
        }

        /// <summary>
        /// The update commands share one shape: set busy, call the update service, then report
        /// completion or "not completed". A false result produces no dialog, errors go only to the
        /// status bar, and IsBusy is cleared in every case.
        /// </summary>
        private async Task ExecuteUpdateCalibrationAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Opening calibration update...";

                if (await _updateInstrumentService.UpdateCalibrationAsync())
                {
                    StatusMessage = "Calibration update completed";
                    await _messageService.ShowInformationAsync("Calibration update completed!", "Success");
                }
                else
                {
                    StatusMessage = "Calibration update not completed";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Calibration update error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteUpdateSapiAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Updating SAPI...";

                if (await _updateInstrumentService.UpdateSapiAsync())
                {
                    StatusMessage = "SAPI update completed";
                    await _messageService.ShowInformationAsync("SAPI update completed!", "Success");
                }
                else
                {
                    StatusMessage = "SAPI update not completed";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"SAPI update error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteUpdateFirmwareAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Updating firmware...";

                if (await _updateInstrumentService.UpdateFirmwareAsync())
                {
                    StatusMessage = "Firmware update completed";
                    await _messageService.ShowInformationAsync("Firmware update completed!", "Success");
                }
                else
                {
                    StatusMessage = "Firmware update not completed";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Firmware update error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// License updates report success only in the status bar, without an information dialog.
        /// </summary>
        private async Task ExecuteUpdateLicenseAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Updating license...";

                if (await _updateInstrumentService.UpdateLicenseAsync())
                {
                    StatusMessage = "License update completed";
                }
                else
                {
                    StatusMessage = "License update not completed";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"License update error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteUploadProtocolAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Opening protocol upload...";

                if (await _updateInstrumentService.UploadProtocolAsync())
                {
                    StatusMessage = "Protocol upload completed";
                    await _messageService.ShowInformationAsync("Protocol uploaded successfully!", "Success");
                }
                else
                {
                    StatusMessage = "Protocol upload not completed";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Protocol upload error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A false result covers both a failed attempt and a case where the feature is unavailable,
        /// and both show the same text.
        /// </summary>
        private async Task ExecuteConnectInternetAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Initiating WiFi connection...";

                if (await _networkService.ConnectToInternetAsync())
                {
                    StatusMessage = "WiFi connection successful";
                }
                else
                {
                    StatusMessage = "WiFi connection failed or feature not available";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"WiFi connection error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The service call returns nothing, so on success the status simply returns to Ready.
        /// Errors appear both in the status bar and in an error dialog.
        /// </summary>
        private async Task ExecuteSetupRemoteAccessAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Setting up remote access...";

                await _remoteAccessService.SetupRemoteAccessAsync();
                StatusMessage = "Ready";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Remote access error: {ex.Message}";
                await _messageService.ShowErrorAsync(ex.Message, "Remote Access");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteGetRemoteIdAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Getting the remote ID...";

                await _remoteAccessService.ShowRemoteIdAsync();
                StatusMessage = "Ready";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Remote ID error: {ex.Message}";
                await _messageService.ShowErrorAsync(ex.Message, "Remote Access");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The cleaned ID goes into the status bar and an information dialog.
        /// </summary>
        private async Task ExecuteGetTeamViewerIdAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Retrieving TeamViewer ID...";
                var rawTeamViewerId = await _networkService.GetTeamviewerIDAsync();
                var sanitizedTeamViewerId = SanitizeTeamViewerId(rawTeamViewerId);

                if (!string.IsNullOrEmpty(sanitizedTeamViewerId))
                {
                    StatusMessage = sanitizedTeamViewerId;
                    await _messageService.ShowInformationAsync($"TeamViewer ID: {sanitizedTeamViewerId}\n\nYou can use this ID to allow remote support access to your instrument.", "TeamViewer ID");
                }
                else
                {
                    // When cleaning leaves nothing but the raw text was not blank, the trimmed raw
                    // text is shown in the status bar instead.
                    StatusMessage = string.IsNullOrWhiteSpace(rawTeamViewerId)
                        ? "Failed to retrieve TeamViewer ID"
                        : rawTeamViewerId.Trim();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"TeamViewer ID error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// async void because it is wired to a synchronous RelayCommand. Every exception is caught
        /// inside, so none leaves the method. The dialog's bool result tells a saved dialog from a
        /// cancelled one.
        /// </summary>
        private async void ExecuteSettings(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Opening settings...";

                // Use the dialog service to show the settings dialog
                if (_dialogService is not null)
                {
                    var settingsSaved = await _dialogService.ShowSettingsDialogAsync();
                    if (settingsSaved)
                    {
                        StatusMessage = "Settings saved successfully";
                    }
                    else
                    {
                        StatusMessage = "Settings dialog cancelled";
                    }
                }
                else
                {
                    StatusMessage = "Error: Dialog service not available";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Settings error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes either the remote or the local selection, never both; remote wins whenever
        /// anything is selected there. Each item is deleted separately. Protected items are
        /// collected for one warning, while any other exception ends the loop in the outer catch.
        /// Afterwards the affected pane reloads, deleted xTEM folders may be removed from the
        /// receiver as well, and the receiver and protected-item warnings are shown.
        /// </summary>
        private async Task ExecuteDeleteAsync(object? parameter)
        {
            // Determine which collection has the selected items
            bool deletingRemote = SelectedRemoteFiles.Count > 0;
            // ToList copies the selection, so selection changes during the awaits below do not
            // alter the loop.
            var filesToDelete = deletingRemote
                ? SelectedRemoteFiles.ToList()
                : SelectedLocalFiles.Count > 0
                    ? SelectedLocalFiles.ToList()
                    : new List<FileItem>();

            if (filesToDelete.Count == 0)
            {
                StatusMessage = "No files selected for deletion";
                return;
            }

            // Example: one folder named P1 gives "the folder 'P1'", while three items give "these
            // 3 items".
            var targetDescription = filesToDelete.Count == 1
                ? $"the {(filesToDelete[0].IsDirectory ? "folder" : "file")} '{filesToDelete[0].Name}'"
                : $"these {filesToDelete.Count} items";

            var location = deletingRemote ? "from the instrument" : "from the local computer";
            // Confirmation comes before busy state is set, so cancelling leaves IsBusy untouched.
            var confirmed = await _messageService.ShowConfirmationAsync($"Are you sure you want to delete {targetDescription} {location}?", "Confirm Delete");

            if (!confirmed)
            {
                StatusMessage = "Delete cancelled";
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = $"Deleting {filesToDelete.Count} item(s)...";

                var protectedPaths = new List<string>();
                var receiverIssues = new List<string>();
                var deletedRemoteFolders = new List<FileItem>();
                // The service reports its last receiver-side problem through this property. It is
                // cleared before the loop and after each read, so no issue is collected twice or
                // carried over from an earlier operation.
                _fileManagementService.LastReceiverDeleteIssue = null;
                int successfulDeletes = 0;
                int totalItems = filesToDelete.Count;

                foreach (var file in filesToDelete)
                {
                    try
                    {
                        bool deleted;
                        if (deletingRemote)
                        {
                            // Only a successful delete reads the receiver issue; a false result
                            // counts as a plain failure.
                            deleted = await _fileManagementService.DeleteRemoteFileAsync(file.FullPath);
                        }
                        else
                        {
                            deleted = await _fileManagementService.DeleteLocalFileAsync(file.FullPath);
                        }

                        if (deleted)
                        {
                            successfulDeletes++;

                            if (deletingRemote && file.IsDirectory)
                            {
                                deletedRemoteFolders.Add(file);
                            }

                            // The remembered folders feed the optional receiver cleanup after the
                            // pane reloads.
                            var receiverIssue = _fileManagementService.LastReceiverDeleteIssue;
                            if (receiverIssue is not null)
                            {
                                receiverIssues.Add(receiverIssue);
                                _fileManagementService.LastReceiverDeleteIssue = null;
                            }
                        }
                    }
                    catch (DirectoryServiceException)
                    {
                        // Protected items do not stop the loop; the remaining selected items are
                        // still attempted.
                        protectedPaths.Add(file.FullPath);
                    }
                }

                // Failures include both false results and protected items. Example: 5 selected and
                // 3 deleted gives "Deleted 3/5 item(s); 2 could not be removed."
                int failedDeletes = totalItems - successfulDeletes;

                if (successfulDeletes == totalItems)
                {
                    StatusMessage = $"Deleted {totalItems} item(s) successfully";
                }
                else if (successfulDeletes == 0)
                {
                    StatusMessage = "Delete operation skipped all selected items.";
                }
                else
                {
                    StatusMessage = $"Deleted {successfulDeletes}/{totalItems} item(s); {failedDeletes} could not be removed.";
                }

                // Only the pane that was changed is reloaded.
                if (deletingRemote)
                {
                    await RefreshRemoteFilesAsync();
                }
                else
                {
                    await RefreshLocalFilesAsync();
                }

                // Reads IsXTemInstrumentConnected after the deletes, so the receiver step uses the
                // type connected at that point.
                if (deletingRemote && IsXTemInstrumentConnected && deletedRemoteFolders.Count > 0)
                {
                    await MaybeRemoveXTemProjectsFromReceiverAsync(deletedRemoteFolders);
                }

                if (receiverIssues.Count > 0)
                {
                    // Receiver issues are joined with blank lines and followed by a note that the
                    // data still occupies space on the receiver.
                    var receiverMessage =
                        string.Join($"{Environment.NewLine}{Environment.NewLine}", receiverIssues) +
                        Environment.NewLine + Environment.NewLine +
                        "The data is still on the receiver and will take up space there.";

                    await _messageService.ShowWarningAsync(receiverMessage, "Not Removed From Receiver");
                }

                // Protected items are listed one per bullet with their full paths.
                if (protectedPaths.Count > 0)
                {
                    // Surface skipped selections so the user understands why they were ignored.
                    var bullets = string.Join(Environment.NewLine, protectedPaths.Select(path => $"• {path}"));
                    var protectedMessage =
                        "Instrument system folders are protected and cannot be removed." + Environment.NewLine + Environment.NewLine +
                        "The following selections were skipped:" + Environment.NewLine + Environment.NewLine +
                        bullets + Environment.NewLine + Environment.NewLine +
                        "Only sub folders deletion allowed withign maps and projects folders.";
                    await _messageService.ShowWarningAsync(protectedMessage, "Delete Not Allowed");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Delete error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// For each deleted xTEM folder the user is asked separately, and only on yes is the
        /// download service's interactive receiver delete called with the folder name. The status
        /// shows the outcome for the last folder handled, and an unlisted status value keeps the
        /// current message.
        /// </summary>
        private async Task MaybeRemoveXTemProjectsFromReceiverAsync(IReadOnlyList<FileItem> deletedRemoteFolders)
        {
            foreach (var folder in deletedRemoteFolders)
            {
                var removeFromReceiver = await _messageService.ShowConfirmationAsync(
                    $"'{folder.Name}' was removed from the instrument (Tx).{Environment.NewLine}{Environment.NewLine}" +
                    "Do you also want to remove it from the Receiver (Rx) unit?",
                    "Remove from Receiver?");

                if (!removeFromReceiver)
                {
                    continue;
                }

                var result = await _downloadService.DeleteXTemReceiverProjectInteractiveAsync(folder.Name);
                // For Deleted, the file name of the returned ProjectPath is shown; for example,
                // /data/P1 shows P1.
                StatusMessage = result.Status switch
                {
                    XTemReceiverDeleteStatus.Deleted =>
                        $"Removed '{Path.GetFileName(result.ProjectPath)}' from the Receiver.",
                    XTemReceiverDeleteStatus.Cancelled =>
                        "Receiver removal cancelled.",
                    XTemReceiverDeleteStatus.NoRemoteProjects =>
                        "No projects found on the Receiver.",
                    XTemReceiverDeleteStatus.ReceiverUnavailable =>
                        "Receiver not available; nothing removed from it.",
                    XTemReceiverDeleteStatus.Failed =>
                        "Failed to remove the project from the Receiver.",
                    _ => StatusMessage
                };
            }
        }

        /// <summary>
        /// Success only means the call returned; the status text says the command was sent rather
        /// than that the instrument is off.
        /// </summary>
        private async Task ExecutePowerOffAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Powering off instrument...";

                await _connectionService.PowerOffInstrumentAsync();

                StatusMessage = "Instrument power off command sent";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Power off error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same flow as creating a remote folder, against the local directory; on success only the
        /// local pane is reloaded.
        /// </summary>
        private async Task ExecuteCreateLocalFolderAsync(object? parameter)
        {
            try
            {
                var folderName = await _messageService.ShowInputDialogAsync(
                    "Enter the name for the new folder:",
                    "Create Local Folder",
                    "NewFolder");

                if (string.IsNullOrWhiteSpace(folderName))
                {
                    StatusMessage = "Folder creation cancelled";
                    return;
                }

                IsBusy = true;
                StatusMessage = "Creating local folder...";

                if (await _fileManagementService.CreateLocalDirectoryAsync(folderName))
                {
                    StatusMessage = $"Local folder '{folderName}' created successfully";
                    await RefreshLocalFilesAsync();
                }
                else
                {
                    StatusMessage = "Failed to create local folder";
                    await _messageService.ShowErrorAsync($"Failed to create local folder '{folderName}'. Please check the name and try again.", "Create Folder Error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error creating local folder: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error creating local folder: {ex.Message}", "Create Folder Error");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens the current local folder in the system file browser through the service; errors go
        /// only to the status bar.
        /// </summary>
        private void ExecuteOpenSystemFolder(object? parameter)
        {
            try
            {
                StatusMessage = "Opening system folder...";
                _fileManagementService.OpenInSystemExplorer(LocalCurrentDirectory);
                StatusMessage = "System folder opened";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error opening system folder: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens a local file with the system's default handler through shell execution. Folders
        /// and parameters that are not FileItem do nothing.
        /// </summary>
        private void ExecuteOpenFile(object? parameter)
        {
            if (parameter is FileItem fileItem && !fileItem.IsDirectory)
            {
                try
                {
                    StatusMessage = $"Opening {fileItem.Name}...";

                    // Use the system's default file handler
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileItem.FullPath)
                    {
                        UseShellExecute = true,
                        Verb = "open"
                    });

                    StatusMessage = $"Opened {fileItem.Name}";
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Unable to open file: {ex.Message}";
                    // This method is synchronous, so the error dialog is started and discarded
                    // instead of awaited.
                    _ = _messageService.ShowErrorAsync($"Unable to open file '{fileItem.Name}': {ex.Message}", "File Open Error");
                }
            }
        }

        /// <summary>
        /// Opens the manual conversion dialog. Its project folder is seeded with the current local
        /// folder unless that is blank, and its summary line is built from the connection text,
        /// with a fixed label when that text is blank.
        /// </summary>
        private async Task ExecuteShowConvertDataDialogAsync(object? parameter)
        {
            try
            {
                StatusMessage = "Opening convert data dialog...";

                // Both values are captured before the call, so the initializer sees the state from
                // the moment the command ran.
                var localDirectorySnapshot = LocalCurrentDirectory;
                var instrumentSummary = string.IsNullOrWhiteSpace(ConnectedInstrumentInfo)
                    ? "tTEM"
                    : ConnectedInstrumentInfo;

                // Show the convert data dialog with current context
                await _dialogService.ShowConvertDataDialogAsync(viewModel =>
                {
                    if (!string.IsNullOrWhiteSpace(localDirectorySnapshot))
                    {
                        viewModel.ProjectFolder = localDirectorySnapshot;
                    }

                    viewModel.InstrumentDataTypeSummary = $"Current Instrument/Data Type: {instrumentSummary}";
                });

                StatusMessage = "Convert data dialog closed";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Convert data dialog error: {ex.Message}";
            }
        }

        /// <summary>
        /// Downloads one remote file to the system temp folder and opens it. Distributed
        /// instruments are refused up front because they transfer whole projects. The temp path is
        /// built from the file name alone, so files with the same name from different remote
        /// folders map to the same temp path.
        /// </summary>
        private async Task ExecuteDownloadAndOpenFileAsync(object? parameter)
        {
            if (parameter is FileItem fileItem && !fileItem.IsDirectory)
            {
                try
                {
                    if (IsDistributedInstrument(_connectionService.ConnectedInstrumentType))
                    {
                        StatusMessage = "Distributed download-and-open is not supported";
                        await _messageService.ShowWarningAsync(
                            "Distributed download-and-open is not available. Please transfer the full project folder instead.",
                            "Project Folder Required");
                        return;
                    }

                    IsBusy = true;
                    StatusMessage = $"Downloading {fileItem.Name}...";

                    // Create a temporary file path
                    var tempPath = Path.Combine(Path.GetTempPath(), fileItem.Name);

                    // Download the file using the download service for consistency
                    var downloadQueue = new Queue<Tuple<string, string, bool>>();
                    // A single-item queue with the folder flag false, so the ordinary download
                    // service handles the transfer.
                    downloadQueue.Enqueue(new Tuple<string, string, bool>(fileItem.FullPath, tempPath, false));

                    // Called without a progress reporter, so no progress dialog is shown for this
                    // transfer.
                    var downloadResult = await _downloadService.DownloadAsync(downloadQueue, progress: null);

                    if (!downloadResult.Succeeded)
                    {
                        StatusMessage = downloadResult.FailureKind == DownloadFailureKind.Cancelled
                            ? $"Cancelled downloading {fileItem.Name}"
                            : $"Failed to download {fileItem.Name}";
                        await _messageService.ShowErrorAsync(
                            string.IsNullOrWhiteSpace(downloadResult.FailureMessage)
                                ? $"Failed to download file '{fileItem.Name}'. Please try again."
                                : downloadResult.FailureMessage,
                            "Download Error");
                        return;
                    }

                    // Besides a successful result, the file must exist at the temp path before it
                    // is opened.
                    if (File.Exists(tempPath))
                    {
                        StatusMessage = $"Opening {fileItem.Name}...";

                        // Open the downloaded file
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath)
                        {
                            UseShellExecute = true,
                            Verb = "open"
                        });

                        StatusMessage = $"Opened {fileItem.Name}";
                    }
                    else
                    {
                        StatusMessage = $"Failed to download {fileItem.Name}";
                        await _messageService.ShowErrorAsync($"Failed to download file '{fileItem.Name}'. Please try again.", "Download Error");
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Error downloading and opening file: {ex.Message}";
                    await _messageService.ShowErrorAsync($"Error downloading and opening file '{fileItem.Name}': {ex.Message}", "File Download Error");
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Picks a folder with the system dialog, records it, and moves the service there. On
        /// success the pane is also reloaded from here; a failed move or an exception shows an
        /// error dialog.
        /// </summary>
        private async Task ExecuteSelectLocalFolderAsync(object? parameter)
        {
            try
            {
                StatusMessage = "Selecting folder...";

                var selectedFolder = await _fileDialogService.OpenFolderDialogAsync("Select Local Folder");

                if (!string.IsNullOrEmpty(selectedFolder))
                {
                    _initialLocalDirectory = selectedFolder;
                    if (await _fileManagementService.NavigateToLocalDirectoryAsync(selectedFolder))
                    {
                        StatusMessage = $"Selected folder: {selectedFolder}";
                        await RefreshLocalFilesAsync();
                    }
                    else
                    {
                        StatusMessage = "Failed to navigate to selected folder";
                        await _messageService.ShowErrorAsync("Failed to navigate to the selected folder. Please check the folder path and try again.", "Folder Selection Error");
                    }
                }
                else
                {
                    StatusMessage = "Folder selection cancelled";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error selecting folder: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error selecting folder: {ex.Message}", "Folder Selection Error");
            }
        }

        /// <summary>
        /// Only FileItem folders trigger navigation; other parameters do nothing. This method does
        /// not reload the listing itself.
        /// </summary>
        private async Task ExecuteNavigateToRemoteFolderAsync(object? parameter)
        {
            try
            {
                if (parameter is FileItem fileItem && fileItem.IsDirectory)
                {
                    StatusMessage = $"Navigating to {fileItem.Name}...";

                    if (await _fileManagementService.NavigateToRemoteDirectoryAsync(fileItem.FullPath))
                    {
                        StatusMessage = $"Navigated to {fileItem.Name}";
                    }
                    else
                    {
                        StatusMessage = $"Failed to navigate to {fileItem.Name}";
                        await _messageService.ShowErrorAsync($"Failed to navigate to folder '{fileItem.Name}'. Please check the folder path and try again.", "Navigation Error");
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error navigating to folder: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error navigating to folder: {ex.Message}", "Navigation Error");
            }
        }

        /// <summary>
        /// Local counterpart of ExecuteNavigateToRemoteFolderAsync, with the same rules for
        /// parameters and errors.
        /// </summary>
        private async Task ExecuteNavigateToLocalFolderAsync(object? parameter)
        {
            try
            {
                if (parameter is FileItem fileItem && fileItem.IsDirectory)
                {
                    StatusMessage = $"Navigating to {fileItem.Name}...";

                    if (await _fileManagementService.NavigateToLocalDirectoryAsync(fileItem.FullPath))
                    {
                        StatusMessage = $"Navigated to {fileItem.Name}";
                    }
                    else
                    {
                        StatusMessage = $"Failed to navigate to {fileItem.Name}";
                        await _messageService.ShowErrorAsync($"Failed to navigate to folder '{fileItem.Name}'. Please check the folder path and try again.", "Navigation Error");
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error navigating to folder: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error navigating to folder: {ex.Message}", "Navigation Error");
            }
        }
        #endregion

        #region Command Execution Checks
        /// <summary>
        /// Connect is available only while disconnected and no attempt is running; unlike the other
        /// checks it ignores IsBusy.
        /// </summary>
        private bool CanExecuteConnect(object? parameter)
        {
            return !IsConnected && !_isConnectionInProgress;
        }

        private bool CanExecuteDisconnect(object? parameter)
        {
            return IsConnected && !IsBusy;
        }

        /// <summary>
        /// Opens the auxiliary device terminal synchronously and returns a completed task to fit
        /// AsyncRelayCommand.
        /// </summary>
        private Task ExecuteSetupAuxDevicesAsync(object? parameter)
        {
            _dialogService.ShowAuxDevicesTerminal();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The shared gate for most instrument commands: connected and not busy.
        /// </summary>
        private bool CanExecuteWhenConnected(object? parameter)
        {
            return IsConnected && !IsBusy;
        }

        private bool CanExecuteDownload(object? parameter)
        {
            return IsConnected && !IsBusy && SelectedRemoteFiles.Count > 0;
        }

        private bool CanExecuteUpload(object? parameter)
        {
            return IsConnected && !IsBusy && SelectedLocalFiles.Count > 0;
        }

        /// <summary>
        /// Delete needs no connection, since local items can be deleted offline, but it still waits
        /// for a running busy operation.
        /// </summary>
        private bool CanExecuteDelete(object? parameter)
        {
            return !IsBusy && (SelectedRemoteFiles.Count > 0 || SelectedLocalFiles.Count > 0);
        }
        #endregion

        #region Async Refresh Methods

        /// <summary>
        /// Reloads the local pane. If the current folder is invalid, or listing throws, it tries to
        /// move the service to the user's Downloads folder, and a successful move returns without
        /// listing here. Only when that move is not possible does the user see an error dialog.
        /// </summary>
        private async Task RefreshLocalFilesAsync()
        {
            try
            {
                // Validity is decided by the service, so this check also covers folders that exist
                // but cannot be read, if the service treats them as invalid.
                if (!_fileManagementService.IsValidDirectory(LocalCurrentDirectory))
                {
                    if (TrySwitchToDefaultDownloads("Local folder unavailable."))
                    {
                        return;
                    }

                    StatusMessage = "Local folder unavailable and default Downloads folder could not be accessed.";
                    await _messageService.ShowErrorAsync("We couldn't access the selected local folder or the default Downloads folder. Please choose a different folder from the Local PC panel.", "Local Folder Unavailable");
                    return;
                }

                var files = await _fileManagementService.ListLocalDirectoryAsync(LocalCurrentDirectory);

                // Update the collection on the UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    LocalFiles.Clear();
                    foreach (var file in files)
                    {
                        LocalFiles.Add(file);
                    }
                    // Items arrive in the service's order, so the remembered sort is applied
                    // inside the same UI-thread call, before the view renders the new list.
                    ReapplyLocalSort();
                });

                // The count covers every entry the service returned, including any parent link.
                StatusMessage = $"Loaded {files.Count} items from {LocalCurrentDirectory}";
            }
            catch (Exception ex)
            {
                // An exception gets the same Downloads fallback as an invalid folder, and the
                // dialog is shown only when that fallback fails.
                if (TrySwitchToDefaultDownloads("Encountered an error accessing the local folder."))
                {
                    return;
                }

                StatusMessage = $"Error refreshing local files: {ex.Message}";
                await _messageService.ShowErrorAsync($"Error refreshing local files: {ex.Message}", "File List Error");
            }
        }

        /// <summary>
        /// Returns true only when it actually moves the service to Downloads. The folder is created
        /// if missing. It returns false when the path is blank, invalid, already the service's
        /// current folder, or when any step throws. In the already-current case it only syncs
        /// LocalCurrentDirectory, so a failing Downloads folder leads the caller to its error
        /// dialog instead of another switch.
        /// </summary>
        private bool TrySwitchToDefaultDownloads(string reason)
        {
            try
            {
                var downloadsPath = GetDefaultDownloadsDirectory();
                if (string.IsNullOrWhiteSpace(downloadsPath))
                {
                    return false;
                }

                if (!Directory.Exists(downloadsPath))
                {
                    Directory.CreateDirectory(downloadsPath);
                }

                if (!_fileManagementService.IsValidDirectory(downloadsPath))
                {
                    return false;
                }

                // Compared without regard to case, so a Downloads path that differs only in letter
                // case counts as the same folder.
                if (string.Equals(_fileManagementService.LocalCurrentDirectory, downloadsPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(LocalCurrentDirectory, downloadsPath, StringComparison.OrdinalIgnoreCase))
                    {
                        LocalCurrentDirectory = downloadsPath;
                    }

                    return false;
                }

                StatusMessage = $"{reason} Switched to {downloadsPath}.";
                _fileManagementService.LocalCurrentDirectory = downloadsPath;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the Downloads path from the user profile without checking that it exists; for
        /// example, /home/user gives /home/user/Downloads. It returns an empty string when the
        /// profile path is blank or cannot be read.
        /// </summary>
        private static string GetDefaultDownloadsDirectory()
        {
            try
            {
                var profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(profilePath))
                {
                    return Path.Combine(profilePath, "Downloads");
                }
            }
            catch (Exception)
            {
                // ignored - fall back below
            }

            return string.Empty;
        }

        /// <summary>
        /// Public so other code can ask for a requery. It raises CanExecuteChanged on the UI
        /// thread: immediately when already there, otherwise posted without waiting.
        /// </summary>
        public void RefreshCanExecuteStates()
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                RefreshCanExecuteStatesOnUiThread();
                return;
            }

            Dispatcher.UIThread.Post(RefreshCanExecuteStatesOnUiThread);
        }

        /// <summary>
        /// Requeries the connection-related commands and the selection-based upload, download and
        /// delete. The local navigation commands and Settings are not requeried by this method.
        /// </summary>
        private void RefreshCanExecuteStatesOnUiThread()
        {
            RaiseCanExecuteChanged(ConnectCommand);
            RaiseCanExecuteChanged(DisconnectCommand);
            RaiseCanExecuteChanged(ShowInstrumentInfoCommand);
            RaiseCanExecuteChanged(RefreshRemoteCommand);
            RaiseCanExecuteChanged(NavigateRemoteUpCommand);
            RaiseCanExecuteChanged(CreateRemoteFolderCommand);
            RaiseCanExecuteChanged(DownloadCommand);
            RaiseCanExecuteChanged(UploadCommand);
            RaiseCanExecuteChanged(DeleteCommand);
            RaiseCanExecuteChanged(PowerOffCommand);
            RaiseCanExecuteChanged(UpdateCalibrationCommand);
            RaiseCanExecuteChanged(UpdateSapiCommand);
            RaiseCanExecuteChanged(UpdateFirmwareCommand);
            RaiseCanExecuteChanged(UpdateLicenseCommand);
            RaiseCanExecuteChanged(UploadProtocolCommand);
            RaiseCanExecuteChanged(ConnectInternetCommand);
            RaiseCanExecuteChanged(GetTeamViewerIdCommand);
            RaiseCanExecuteChanged(SetupRemoteAccessCommand);
            RaiseCanExecuteChanged(GetRemoteIdCommand);
            RaiseCanExecuteChanged(SetupAuxDevicesCommand);
        }

        /// <summary>
        /// Only the two command types built in this class expose RaiseCanExecuteChanged; any other
        /// ICommand, and null, are skipped.
        /// </summary>
        private static void RaiseCanExecuteChanged(ICommand? command)
        {
            switch (command)
            {
                case AsyncRelayCommand asyncCommand:
                    asyncCommand.RaiseCanExecuteChanged();
                    break;
                case RelayCommand relayCommand:
                    relayCommand.RaiseCanExecuteChanged();
                    break;
            }
        }

        /// <summary>
        /// Records the column and direction chosen in the view, then sorts the live collection. A
        /// blank member name is ignored and keeps the previous sort.
        /// </summary>
        public void ApplyLocalSort(string sortMemberPath, ListSortDirection direction)
        {
            if (string.IsNullOrWhiteSpace(sortMemberPath))
            {
                return;
            }

            _localSortMember = sortMemberPath;
            _localSortDirection = direction;
            SortFileCollection(LocalFiles, sortMemberPath, direction);
        }

        public void ApplyRemoteSort(string sortMemberPath, ListSortDirection direction)
        {
            if (string.IsNullOrWhiteSpace(sortMemberPath))
            {
                return;
            }

            _remoteSortMember = sortMemberPath;
            _remoteSortDirection = direction;
            SortFileCollection(RemoteFiles, sortMemberPath, direction);
        }

        public void ReapplyLocalSort()
        {
            SortFileCollection(LocalFiles, _localSortMember, _localSortDirection);
        }

        public void ReapplyRemoteSort()
        {
            SortFileCollection(RemoteFiles, _remoteSortMember, _remoteSortDirection);
        }

        /// <summary>
        /// Re-sorts in place by clearing and refilling, with parent-link rows kept at the top in
        /// their original order. The refill happens only if sorting returned every regular item, so
        /// rows are never dropped.
        /// </summary>
        private static void SortFileCollection(ObservableCollection<FileItem> collection, string sortMemberPath, ListSortDirection direction)
        {
            if (collection.Count == 0 || string.IsNullOrWhiteSpace(sortMemberPath))
            {
                return;
            }

            // Parent links are taken out before sorting so they never mix into the sorted rows.
            var parentLinks = collection.Where(item => item.IsParentLink).ToList();
            var regularItems = collection.Where(item => !item.IsParentLink).ToList();
            var sortedItems = SortItems(regularItems, sortMemberPath, direction);

            if (sortedItems.Count == regularItems.Count)
            {
                collection.Clear();
                foreach (var parent in parentLinks)
                {
                    collection.Add(parent);
                }

                foreach (var item in sortedItems)
                {
                    collection.Add(item);
                }
            }
        }

        /// <summary>
        /// Folders always come first, in either direction; then the chosen key, with the name as a
        /// tiebreaker that follows the same direction. For Size, folders get 0 ascending and
        /// long.MaxValue descending inside their group. An unknown member sorts by DateModified,
        /// like the default. Example: ascending Name gives folders A and b, then files a.txt and
        /// B.lin, with names compared without regard to case.
        /// </summary>
        private static List<FileItem> SortItems(IEnumerable<FileItem> items, string sortMemberPath, ListSortDirection direction)
        {
            // Rank 0 for folders and 1 for files puts folders first under OrderBy in both
            // directions.
            static int DirectoryRank(FileItem file) => file.IsDirectory ? 0 : 1;
            StringComparer nameComparer = StringComparer.OrdinalIgnoreCase;

            return sortMemberPath switch
            {
                nameof(FileItem.Name) => direction == ListSortDirection.Ascending
                    ? items.OrderBy(DirectoryRank).ThenBy(f => f.Name, nameComparer).ToList()
                    : items.OrderBy(DirectoryRank).ThenByDescending(f => f.Name, nameComparer).ToList(),
                nameof(FileItem.Size) => direction == ListSortDirection.Ascending
                    ? items.OrderBy(DirectoryRank).ThenBy(f => f.IsDirectory ? 0 : f.Size).ThenBy(f => f.Name, nameComparer).ToList()
                    : items.OrderBy(DirectoryRank).ThenByDescending(f => f.IsDirectory ? long.MaxValue : f.Size).ThenByDescending(f => f.Name, nameComparer).ToList(),
                nameof(FileItem.DateModified) => direction == ListSortDirection.Ascending
                    ? items.OrderBy(DirectoryRank).ThenBy(f => f.DateModified).ThenBy(f => f.Name, nameComparer).ToList()
                    : items.OrderBy(DirectoryRank).ThenByDescending(f => f.DateModified).ThenByDescending(f => f.Name, nameComparer).ToList(),
                _ => direction == ListSortDirection.Ascending
                    ? items.OrderBy(DirectoryRank).ThenBy(f => f.DateModified).ThenBy(f => f.Name, nameComparer).ToList()
                    : items.OrderBy(DirectoryRank).ThenByDescending(f => f.DateModified).ThenByDescending(f => f.Name, nameComparer).ToList()
            };
        }

        /// <summary>
        /// Does nothing while disconnected. Listing errors go only to the status bar, with no
        /// dialog and no fallback, and the existing list stays as it was because the exception
        /// occurs before the UI update.
        /// </summary>
        private async Task RefreshRemoteFilesAsync()
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                // Lists the directory held in RemoteCurrentDirectory, which the directory-change
                // handler keeps in step with the service.
                var files = await _fileManagementService.ListRemoteDirectoryAsync(RemoteCurrentDirectory);

                // Update the collection on the UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    RemoteFiles.Clear();
                    foreach (var file in files)
                    {
                        RemoteFiles.Add(file);
                    }
                    ReapplyRemoteSort();
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error refreshing remote files: {ex.Message}";
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Turns backslashes into forward slashes and adds a trailing slash when it is missing. For
        /// example, data\P1 and data/P1/ both give data/P1/f.lin for f.lin. The file name is
        /// appended unchanged.
        /// </summary>
        private string CombineRemotePath(string basePath, string fileName)
        {
            var normalizedBasePath = basePath.Replace('\\', '/');
            if (!normalizedBasePath.EndsWith("/"))
                normalizedBasePath += "/";

            return normalizedBasePath + fileName;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Detaches the three handlers attached in SubscribeToEvents, so the services no longer
        /// call into this instance.
        /// </summary>
        public void Dispose()
        {
            // Clean up event subscriptions
            _connectionService.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _fileManagementService.LocalDirectoryChanged -= OnLocalDirectoryChanged;
            _fileManagementService.RemoteDirectoryChanged -= OnRemoteDirectoryChanged;
        }
        #endregion
    }
}
