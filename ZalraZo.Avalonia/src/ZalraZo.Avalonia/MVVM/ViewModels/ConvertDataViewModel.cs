/*
 * Drives the data-conversion dialog. It loads stored settings, detects the instrument type behind
 * the chosen project folder, enables only the output formats that instrument supports, runs the
 * conversion behind a progress dialog and reports the outcome. Loading starts from the constructor
 * without being awaited. While loading runs, the _isLoadingConfiguration flag stops the property
 * setters and the selection handler from writing values back. Detection results come back off the
 * UI thread and are applied through the Avalonia dispatcher. User changes to the folder,
 * auto-conversion and format selection are copied into the cached AppConfiguration and written
 * through the configuration service as they happen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using AvaloniaApp = Avalonia.Application;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// View-model backing the convert data dialog.
    /// </summary>
    public class ConvertDataViewModel : ViewModelBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly IMessageService _messageService;
        private readonly IFileDialogService _fileDialogService;
        private readonly IProgressService _progressService;
        private readonly IConversionOrchestrator _conversionOrchestrator;
        private readonly IInstrumentDetectionService _instrumentDetectionService;
        private readonly IDataDiscoveryService _dataDiscoveryService;
        /// <summary>
        /// Holds the configuration fetched by LoadDefaultsAsync and stays null until then; several
        /// methods skip their in-memory updates or saves while it is null.
        /// </summary>
        private AppConfiguration? _appConfiguration;
        private const string DetectingInstrumentMessage = "Detecting instrument type, please wait...";

        private string _projectFolder = string.Empty;
        private bool _enableAutoConversion;
        private string _instrumentDataTypeSummary = DetectingInstrumentMessage;
        /// <summary>
        /// True for the whole of LoadDefaultsAsync, so values pushed in from the stored
        /// configuration are not saved straight back by the setters or the selection handler.
        /// </summary>
        private bool _isLoadingConfiguration;
        /// <summary>
        /// Set only around ApplySavedFormatSelections, so that its burst of IsSelected changes does
        /// not start one save per option.
        /// </summary>
        private bool _suppressFormatPersistence;
        /// <summary>
        /// Holds the last detection result, Unknown until detection finishes; it goes into each
        /// ConversionRequest together with _instrumentTypeName.
        /// </summary>
        private InstrumentType _instrumentType = InstrumentType.Unknown;
        private string? _instrumentTypeName;
        private string _projectFolderWarning = string.Empty;

        public ConvertDataViewModel(
            IConfigurationService configurationService,
            IMessageService messageService,
            IFileDialogService fileDialogService,
            IProgressService progressService,
            IConversionOrchestrator conversionOrchestrator,
            IInstrumentDetectionService instrumentDetectionService,
            IDataDiscoveryService dataDiscoveryService)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _conversionOrchestrator = conversionOrchestrator ?? throw new ArgumentNullException(nameof(conversionOrchestrator));
            _instrumentDetectionService = instrumentDetectionService ?? throw new ArgumentNullException(nameof(instrumentDetectionService));
            _dataDiscoveryService = dataDiscoveryService ?? throw new ArgumentNullException(nameof(dataDiscoveryService));

            FormatOptions = new ObservableCollection<ConvertDataFormatOptionViewModel>();
            // The options must exist before loading starts, because LoadDefaultsAsync enables them
            // and restores the saved selection onto them.
            InitializeFormatOptions();

            BrowseProjectFolderCommand = new AsyncRelayCommand(BrowseProjectFolderAsync);
            SaveDefaultsCommand = new AsyncRelayCommand(SaveDefaultsAsync);
            ConvertCommand = new AsyncRelayCommand(ExecuteConvertAsync);
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

            // Not awaited, so the constructor returns at once and the dialog shows the detecting
            // message until loading finishes; load failures are reported inside LoadDefaultsAsync.
            _ = LoadDefaultsAsync();
        }

        public ObservableCollection<ConvertDataFormatOptionViewModel> FormatOptions { get; }

        public string ProjectFolder
        {
            get => _projectFolder;
            set
            {
                // A null value is stored as an empty string, and the warning refresh and save run
                // only when the value really changes, so assigning the same path twice saves once.
                if (SetProperty(ref _projectFolder, value ?? string.Empty))
                {
                    UpdateProjectFolderWarning(_projectFolder);

                    // Skipped during loading, because that value was itself read from the stored
                    // configuration.
                    if (!_isLoadingConfiguration)
                    {
                        // Fire and forget - don't block UI
                        _ = PersistProjectFolderAsync(_projectFolder);
                    }
                }
            }
        }

        public string InstrumentDataTypeSummary
        {
            get => _instrumentDataTypeSummary;
            set => SetProperty(ref _instrumentDataTypeSummary, value ?? string.Empty);
        }

        public bool EnableAutoConversion
        {
            get => _enableAutoConversion;
            set
            {
                // Compared by hand instead of through SetProperty, so that the cached
                // configuration and the single dotted setting key are updated in the same step.
                if (_enableAutoConversion != value)
                {
                    _enableAutoConversion = value;
                    OnPropertyChanged(nameof(EnableAutoConversion));

                    if (_appConfiguration != null)
                    {
                        _appConfiguration.Features.EnableAutoConversion = value;
                    }

                    // Fire and forget - don't block UI updates
                    if (!_isLoadingConfiguration)
                    {
                        _ = _configurationService.UpdateSettingAsync("Features.EnableAutoConversion", value);
                    }
                }
            }
        }

        public System.Windows.Input.ICommand BrowseProjectFolderCommand { get; }

        public System.Windows.Input.ICommand SaveDefaultsCommand { get; }

        public System.Windows.Input.ICommand ConvertCommand { get; }

        public System.Windows.Input.ICommand CloseCommand { get; }
        public string ProjectFolderWarning
        {
            get => _projectFolderWarning;
            private set
            {
                if (SetProperty(ref _projectFolderWarning, value))
                {
                    OnPropertyChanged(nameof(HasProjectFolderWarning));
                }
            }
        }

        /// <summary>
        /// Has no backing field; the ProjectFolderWarning setter raises the change notification for
        /// this property.
        /// </summary>
        public bool HasProjectFolderWarning => !string.IsNullOrWhiteSpace(ProjectFolderWarning);


        public event EventHandler? CloseRequested;

        private void InitializeFormatOptions()
        {
            FormatOptions.Clear();

            // All five options start disabled; UpdateFormatOptionsEnabled later switches on the
            // ones the detected instrument supports.
            var options = new List<ConvertDataFormatOptionViewModel>
            {
                new ConvertDataFormatOptionViewModel(OutputFormat.TEMimage, "TEMimage", "No data conversion needed; All instruments", isEnabled: false),
                new ConvertDataFormatOptionViewModel(OutputFormat.AgsWorkbench, "AGS Workbench", "xyz-, gex-, ttp-files; sTEM, xTEM, tTEM, floaTEM, TEM2Go", isEnabled: false),
                new ConvertDataFormatOptionViewModel(OutputFormat.AgsSpiaUsf, "AGS SPIA, USF", "USF-files with station stack data; sTEM, xTEM", isEnabled: false),
                new ConvertDataFormatOptionViewModel(OutputFormat.UsfRaw, "USF-raw", "USF-file with raw stack data; sTEM, xTEM", isEnabled: false),
                new ConvertDataFormatOptionViewModel(OutputFormat.XyzFile, "xyz-file", "Data in a general column format; All instruments", isEnabled: false)
            };

            foreach (var option in options)
            {
                // Subscribing here is what lets user selection changes be saved through
                // OnFormatOptionPropertyChanged.
                option.PropertyChanged += OnFormatOptionPropertyChanged;
                FormatOptions.Add(option);
            }
        }

        /// <summary>
        /// Restores stored format names onto the options. Blank entries are dropped, the rest are
        /// trimmed, and each is matched to an option's enum name without regard to case. Only
        /// enabled options can become selected, so this must run after UpdateFormatOptionsEnabled.
        /// Example: stored [" xyzfile", "UsfRaw"] with only XyzFile and AgsWorkbench enabled
        /// selects XyzFile alone.
        /// </summary>
        private void ApplySavedFormatSelections(AppConfiguration? config)
        {
            if (config?.Conversion == null || FormatOptions.Count == 0)
            {
                return;
            }

            var storedFormats = config.Conversion.SelectedFormats?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _suppressFormatPersistence = true;
            try
            {
                foreach (var option in FormatOptions)
                {
                    var shouldSelect = storedFormats.Contains(option.Format.ToString());
                    option.IsSelected = option.IsEnabled && shouldSelect;
                }

                // The fallback selects the first enabled option in list order, so there is at
                // least one selection whenever any option is enabled; if none is enabled, nothing
                // is selected.
                if (!FormatOptions.Any(option => option.IsSelected && option.IsEnabled))
                {
                    var fallback = FormatOptions.FirstOrDefault(option => option.IsEnabled);
                    if (fallback != null)
                    {
                        fallback.IsSelected = true;
                    }
                }
            }
            finally
            {
                _suppressFormatPersistence = false;
            }

            // Writes the final selection into the cached configuration only; nothing is sent to
            // the configuration service here.
            UpdateSelectedFormatsConfiguration();

        }

        /// <summary>
        /// Copies the current selection into the cached configuration as enum names such as
        /// "XyzFile", without saving it; does nothing before the configuration has loaded.
        /// </summary>
        private void UpdateSelectedFormatsConfiguration()
        {
            if (_appConfiguration?.Conversion == null)
            {
                return;
            }

            var selectedFormats = FormatOptions
                .Where(option => option.IsSelected)
                .Select(option => option.Format.ToString())
                .ToList();

            _appConfiguration.Conversion.SelectedFormats = selectedFormats;
        }

        private void OnFormatOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes are saved; IsEnabled changes made during detection come
            // through the same event and are ignored.
            if (e.PropertyName != nameof(ConvertDataFormatOptionViewModel.IsSelected))
            {
                return;
            }

            if (_isLoadingConfiguration || _suppressFormatPersistence)
            {
                return;
            }

            // Not awaited, so the UI stays responsive; each toggle starts a separate save of the
            // whole current selection.
            _ = PersistSelectedFormatsAsync();
        }

        /// <summary>
        /// Rebuilds the format list from the IsSelected flags and updates the cache. It then sends
        /// the whole Conversion section with the cached project folder, so that saving the formats
        /// does not lose the folder.
        /// </summary>
        private async Task PersistSelectedFormatsAsync()
        {
            if (_appConfiguration?.Conversion == null)
            {
                return;
            }

            try
            {
                var selectedFormats = FormatOptions
                    .Where(option => option.IsSelected)
                    .Select(option => option.Format.ToString())
                    .ToList();

                _appConfiguration.Conversion.SelectedFormats = selectedFormats;

                var conversionSettings = new ConversionSettings
                {
                    ProjectFolder = _appConfiguration.Conversion.ProjectFolder,
                    SelectedFormats = selectedFormats
                };

                await _configurationService
                    .UpdateSettingAsync("Conversion", conversionSettings)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Ignore persistence failures to avoid interrupting the UI flow.
            }


        }

        /// <summary>
        /// Stores the folder both as the conversion project folder and as the last-used conversion
        /// directory in the cache. It then saves the Conversion section with the current selected
        /// formats, or an empty list if there are none. Any failure is swallowed.
        /// </summary>
        private async Task PersistProjectFolderAsync(string? folder)
        {
            if (_appConfiguration == null)
            {
                return;
            }

            try
            {
                var normalized = folder ?? string.Empty;
                _appConfiguration.Conversion.ProjectFolder = normalized;
                _appConfiguration.Directories.LastLocalDataConversionDirectory = normalized;
                UpdateCachedConversionDirectory(normalized);

                var conversionSettings = new ConversionSettings
                {
                    ProjectFolder = normalized,
                    SelectedFormats = _appConfiguration.Conversion.SelectedFormats?.ToList() ?? new System.Collections.Generic.List<string>()
                };

                await _configurationService
                    .UpdateSettingAsync("Conversion", conversionSettings)
                    .ConfigureAwait(false);


            }
            catch (Exception)
            {
                // Ignore persistence failures to avoid interrupting the UI flow.
            }
        }

        /// <summary>
        /// Used while a newly chosen folder is being detected; it changes only IsEnabled and leaves
        /// IsSelected as it was.
        /// </summary>
        private void DisableAllFormatOptions()
        {
            foreach (var option in FormatOptions)
            {
                option.IsEnabled = false;
            }
        }

        /// <summary>
        /// Enables each option the instrument supports and deselects the others. Outside loading,
        /// each deselection raises IsSelected and so starts a save through
        /// OnFormatOptionPropertyChanged.
        /// </summary>
        private void UpdateFormatOptionsEnabled(InstrumentType instrumentType)
        {
            foreach (var option in FormatOptions)
            {
                var isSupported = instrumentType.SupportsConversionFormat(option.Format);
                option.IsEnabled = isSupported;

                if (!isSupported)
                {
                    option.IsSelected = false;
                }
            }

            UpdateSelectedFormatsConfiguration();
        }

        private async Task LoadDefaultsAsync()
        {
            _isLoadingConfiguration = true;
            try
            {
                var config = await _configurationService.GetConfigurationAsync();
                _appConfiguration = config;

                var lastUsed = _appConfiguration.Directories.LastLocalDataConversionDirectory;
                var profileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Uses the last conversion directory only if it is set and still exists on disk;
                // otherwise it falls back to the user profile folder.
                var initialDirectory = (!string.IsNullOrEmpty(lastUsed) && Directory.Exists(lastUsed))
                    ? lastUsed
                    : profileFolder;

                // The folder and the detecting message are shown before detection starts, so the
                // user sees them while detection runs.
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProjectFolder = initialDirectory;
                    EnableAutoConversion = config.Features.EnableAutoConversion;
                    InstrumentDataTypeSummary = DetectingInstrumentMessage;
                });

                // Detection runs only on an existing folder; otherwise a failure result carrying
                // the default unknown text keeps the later steps the same.
                InstrumentDetectionResult detectionResult = Directory.Exists(initialDirectory)
                    ? await _instrumentDetectionService.DetectInstrumentAsync(initialDirectory).ConfigureAwait(false)
                    : InstrumentDetectionResult.Failure("Current Instrument/Data Type: Unknown");

                // ConfigureAwait(false) above can leave this method off the UI thread, so results
                // go through the dispatcher. Options must be enabled first, because
                // ApplySavedFormatSelections selects only enabled options.
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    InstrumentDataTypeSummary = BuildInstrumentSummary(detectionResult);
                    _instrumentType = detectionResult.InstrumentType;
                    _instrumentTypeName = detectionResult.InstrumentTypeName;
                    UpdateFormatOptionsEnabled(_instrumentType);
                    ApplySavedFormatSelections(config);
                });
            }
            catch (Exception ex)
            {
                // Any failure in fetching the configuration, detection or the dispatcher calls
                // ends here as a warning rather than escaping the unawaited task.
                await _messageService.ShowWarningAsync($"Unable to load defaults: {ex.Message}", "Convert Data");
            }
            finally
            {
                // Reset in finally, so a failed load does not leave saving switched off for the
                // rest of the dialog's life.
                _isLoadingConfiguration = false;
            }
        }

        private async Task BrowseProjectFolderAsync()
        {
            try
            {
                var initialDirectory = GetInitialDirectoryForPicker();
                var selectedFolder = await _fileDialogService.OpenFolderDialogAsync(
                    "Select Project Folder",
                    initialDirectory);
                
                // A cancelled folder dialog gives a blank result and leaves every setting as it
                // was.
                if (string.IsNullOrWhiteSpace(selectedFolder))
                {
                    return;
                }

                // Update folder immediately - don't wait for anything
                ProjectFolder = selectedFolder;

                // Reset format options to disabled until detection completes
                DisableAllFormatOptions();
                // Because this is not during loading, setting ProjectFolder above has already
                // refreshed the warning and started saving the folder.
                InstrumentDataTypeSummary = DetectingInstrumentMessage;

                // Run instrument detection asynchronously - don't block the UI
                var detectionResult = await _instrumentDetectionService.DetectInstrumentAsync(selectedFolder).ConfigureAwait(false);

                // Saved selections are not applied again here; only options the new instrument
                // does not support are deselected, so earlier choices carry over where they are
                // still valid.
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    InstrumentDataTypeSummary = BuildInstrumentSummary(detectionResult);
                    _instrumentType = detectionResult.InstrumentType;
                    _instrumentTypeName = detectionResult.InstrumentTypeName;
                    UpdateFormatOptionsEnabled(_instrumentType);
                });
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Folder selection failed: {ex.Message}", "Convert Data");
            }
        }

        /// <summary>
        /// Saves the whole configuration with the current auto-conversion flag, then saves the
        /// conversion directory key separately, and only then confirms to the user.
        /// </summary>
        private async Task SaveDefaultsAsync()
        {
            if (_appConfiguration != null)
            {
                _appConfiguration.Features.EnableAutoConversion = EnableAutoConversion;
                await _configurationService.SaveConfigurationAsync();
            }

            await PersistConversionDirectoryAsync();
            await _messageService.ShowInformationAsync("Conversion defaults saved.", "Convert Data");
        }

        private async Task ExecuteConvertAsync()
        {
            // The formats are taken from IsSelected alone, in FormatOptions order.
            var formats = FormatOptions
                .Where(option => option.IsSelected)
                .Select(option => option.Format)
                .ToList();

            // A missing format is reported before a missing folder, and either check stops before
            // the progress dialog opens.
            if (formats.Count == 0)
            {
                await _messageService.ShowWarningAsync("Please select at least one output format before converting.", "Convert Data");
                return;
            }

            if (string.IsNullOrWhiteSpace(ProjectFolder))
            {
                await _messageService.ShowWarningAsync("Please choose a project folder before converting.", "Convert Data");
                return;
            }

            var request = new ConversionRequest
            {
                ProjectFolder = ProjectFolder,
                InstrumentType = _instrumentType,
                InstrumentTypeName = _instrumentTypeName,
                Formats = formats
            };

            ConversionSummary? summary = null;

            // A false result from the progress dialog counts as cancelled. Exceptions from the
            // orchestrator are caught inside the callback and become a skipped-item entry instead
            // of escaping the dialog.
            var wasCancelled = !await _progressService.ShowProgressDialogAsync<ConversionProgressUpdate>(
                "Converting Data",
                async (progress, cancellationToken) =>
                {
                    try
                    {
                        summary = await _conversionOrchestrator.ConvertAsync(request, progress, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        summary = new ConversionSummary();
                        summary.SkippedItems.Add($"Conversion failed: {ex.Message}");
                    }
                },
                canCancel: true);

            if (wasCancelled)
            {
                await _messageService.ShowWarningAsync("Data conversion was cancelled.", "Convert Data");
                return;
            }

            // Covers a callback that never assigned summary, so an empty summary gives "No
            // conversions were performed."
            summary ??= new ConversionSummary();

            string message;
            // Example: converted formats AgsWorkbench and XyzFile give "Data conversion completed
            // for <display name>: AgsWorkbench, XyzFile."
            if (summary.HasConversions)
            {
                var instrumentDisplayName = request.InstrumentType.ToDisplayName();
                var convertedFormatsDisplay = string.Join(", ", summary.ConvertedFormats);
                message = $"Data conversion completed for {instrumentDisplayName}: {convertedFormatsDisplay}.";
            }
            else
            {
                message = "No conversions were performed.";
            }

            if (summary.SkippedItems.Any())
            {
                // Skipped items are appended one per line under a heading, after a blank line.
                message += $"\n\nSkipped data-file(s):\n{string.Join("\n", summary.SkippedItems)}";
            }

            // Awaited first, so any LIN warning is shown before the completion message.
            await MaybeValidateConvertedLinFilesAsync(request.ProjectFolder, request.InstrumentType);
            await _messageService.ShowInformationAsync(message, "Convert Data");
        }

        /// <summary>
        /// Returns the first candidate that is not blank and exists on disk, checked in this order:
        /// last conversion directory, conversion project folder, last local directory, default
        /// local directory. Returns null if none qualifies or the configuration has not loaded.
        /// </summary>
        private string? ResolvePreferredConversionDirectory()
        {
            if (_appConfiguration == null)
            {
                return null;
            }

            var directories = _appConfiguration.Directories;
            var candidates = new[]
            {
                directories.LastLocalDataConversionDirectory,
                _appConfiguration.Conversion?.ProjectFolder,
                directories.LastLocalDirectory,
                directories.DefaultLocalDirectory
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The picker starts in the current ProjectFolder if it exists, then in the first usable
        /// stored directory, and finally in the user profile folder.
        /// </summary>
        private string? GetInitialDirectoryForPicker()
        {
            if (!string.IsNullOrWhiteSpace(ProjectFolder) && Directory.Exists(ProjectFolder))
            {
                return ProjectFolder;
            }

            var cached = ResolvePreferredConversionDirectory();
            if (!string.IsNullOrWhiteSpace(cached))
            {
                return cached;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        private void UpdateCachedConversionDirectory(string folder)
        {
            if (_appConfiguration != null)
            {
                _appConfiguration.Directories.LastLocalDataConversionDirectory = folder;
            }
        }

        /// <summary>
        /// Asks the discovery service whether the folder is a system folder; an empty warning makes
        /// HasProjectFolderWarning false.
        /// </summary>
        private void UpdateProjectFolderWarning(string folder)
        {
            if (_dataDiscoveryService.TryGetSystemFolderWarning(folder, out var warning))
            {
                ProjectFolderWarning = warning;
                return;
            }

            ProjectFolderWarning = string.Empty;
        }

        /// <summary>
        /// Public and independent of the cached configuration; it saves the single directory key,
        /// with a blank folder stored as an empty string, and swallows failures.
        /// </summary>
        public async Task PersistConversionDirectoryAsync()
        {
            try
            {
                var value = string.IsNullOrWhiteSpace(ProjectFolder) ? string.Empty : ProjectFolder;
                await _configurationService.UpdateSettingAsync(
                    "Directories.LastLocalDataConversionDirectory",
                    value).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Keep UI responsive; failure to persist is non-fatal.
            }
        }

        private static string BuildInstrumentSummary(InstrumentDetectionResult detectionResult)
        {
            // Example: a successful detection with a blank InstrumentTypeName shows the enum's
            // display name; a failed or Unknown result shows the result's message, or the default
            // unknown text if that is null.
            if (detectionResult.Success && detectionResult.InstrumentType != InstrumentType.Unknown)
            {
                var instrumentTypeName = detectionResult.InstrumentTypeName;
                if (string.IsNullOrWhiteSpace(instrumentTypeName))
                {
                    instrumentTypeName = detectionResult.InstrumentType.ToDisplayName();
                }

                return $"Current Instrument/Data Type: {instrumentTypeName}";
            }

            return detectionResult.Message ?? "Current Instrument/Data Type: Unknown";
        }

        
        /// <summary>
        /// Runs only for instrument types that need LIN validation and only for an existing folder.
        /// It searches every subfolder for *.lin files, returns quietly if the search throws or
        /// finds nothing, and shows a warning only when some file has issues and the summary text
        /// is not blank.
        /// </summary>
        private async Task MaybeValidateConvertedLinFilesAsync(string projectFolder, InstrumentType instrumentType)
        {
            if (!instrumentType.RequiresLinFileValidation())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
            {
                return;
            }

            System.Collections.Generic.List<string> linFiles;
            try
            {
                linFiles = Directory
                    .EnumerateFiles(projectFolder, "*.lin", SearchOption.AllDirectories)
                    .ToList();
            }
            catch (Exception)
            {
                return;
            }

            if (linFiles.Count == 0)
            {
                return;
            }

            var report = LinFileValidationHelper.ValidateLinFiles(linFiles);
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
    }
}
