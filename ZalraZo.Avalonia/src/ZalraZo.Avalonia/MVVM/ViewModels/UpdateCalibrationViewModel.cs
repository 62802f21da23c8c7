/*
 * Backs an editor for one calibration entry and writes it to the configuration through
 * IUpdateCalibrationIdService. Each of the five values exists both as a number and as the text the
 * user types. Paired setters keep each number and text in step, with a suppress flag stopping them
 * from re-entering each other and a valid flag that gates SetCalibrationCommand. Saving reloads
 * the configuration, updates or appends the entry, saves it with the original header and then
 * refreshes Calibrations on the UI thread. The constructor starts an initial load in the
 * background.
 */
using Avalonia.Threading;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for updating calibration settings
    /// </summary>
    public class UpdateCalibrationViewModel : ViewModelBase
    {
        private readonly SshClient _sshClient;
        private readonly SftpClient _sftpClient;
        private readonly string _sapiDir;
        private readonly string _protocolDir;
        private readonly IUpdateCalibrationIdService _updateCalibrationIdService;
        private readonly IProgressService _progressService;
        private readonly IMessageService _messageService;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// The numeric defaults match the initial texts below: ID 0, gate shifts 0 (shown as
        /// "0.00e-6") and data factors 1.0 (shown as "1.000").
        /// </summary>
        private int _calibrationID;
        private double _lmGateTimeShift;
        private double _hmGateTimeShift;
        private double _lmDataFactor = 1.0;
        private double _hmDataFactor = 1.0;

        private string _calibrationIdText = "0";
        private string _lmGateTimeShiftText = "0.00e-6";
        private string _hmGateTimeShiftText = "0.00e-6";
        private string _lmDataFactorText = "1.000";
        private string _hmDataFactorText = "1.000";

        /// <summary>
        /// Each flag is cleared when its text fails to parse and set again by a successful parse or
        /// a numeric set. All five must be true for SetCalibrationCommand to run.
        /// </summary>
        private bool _calibrationIdValid = true;
        private bool _lmGateTimeShiftValid = true;
        private bool _hmGateTimeShiftValid = true;
        private bool _lmDataFactorValid = true;
        private bool _hmDataFactorValid = true;

        private bool _dialogResult;
        /// <summary>
        /// While a pair's flag is set, the numeric setter does not rewrite the text and the text
        /// setter stops after storing the value. This keeps a sync step from bouncing back into its
        /// partner.
        /// </summary>
        private bool _suppressCalibrationIdTextSync;
        private bool _suppressLMGateTimeTextSync;
        private bool _suppressHMGateTimeTextSync;
        private bool _suppressLMDataFactorTextSync;
        private bool _suppressHMDataFactorTextSync;

        /// <summary>
        /// Only 0 to 999 counts as valid. A negative value is shown as an empty text, while 1000 is
        /// shown as "1000" but disables saving. The text is written straight to its backing field
        /// with a change notification, so CalibrationIdText's parsing does not run.
        /// </summary>
        public int CalibrationID
        {
            get => _calibrationID;
            set
            {
                if (SetProperty(ref _calibrationID, value))
                {
                    _calibrationIdValid = value >= 0 && value <= 999;
                    if (!_suppressCalibrationIdTextSync)
                    {
                        _suppressCalibrationIdTextSync = true;
                        SetProperty(ref _calibrationIdText, value >= 0 ? value.ToString(CultureInfo.InvariantCulture) : string.Empty, nameof(CalibrationIdText));
                        _suppressCalibrationIdTextSync = false;
                    }
                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Accepts invariant integers from 0 to 999 and rewrites the text in its parsed form, so
        /// "007" or " 7 " sets 7 and the box then shows "7". Any other input, such as "", "1.5" or
        /// "1000", keeps the typed text and the last good CalibrationID but marks the field
        /// invalid.
        /// </summary>
        public string CalibrationIdText
        {
            get => _calibrationIdText;
            set
            {
                if (SetProperty(ref _calibrationIdText, value))
                {
                    // A write that arrives while a sync is in progress is only stored, not parsed.
                    if (_suppressCalibrationIdTextSync) return;

                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed >= 0 && parsed <= 999)
                    {
                        _calibrationIdValid = true;
                        // The flag is set first, so the CalibrationID setter skips its own text
                        // update and the text is normalised on the next line instead. If
                        // CalibrationID already held the parsed value, its setter does nothing,
                        // but the text is still normalised.
                        _suppressCalibrationIdTextSync = true;
                        CalibrationID = parsed;
                        SetProperty(ref _calibrationIdText, parsed.ToString(CultureInfo.InvariantCulture), nameof(CalibrationIdText));
                        _suppressCalibrationIdTextSync = false;
                    }
                    else
                    {
                        _calibrationIdValid = false;
                    }

                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Held in seconds, and any double is accepted. The text shows microseconds to two
        /// decimals, so 1.234e-6 appears as "1.23e-6" while the stored value keeps all its digits.
        /// </summary>
        public double LMGateTimeShift
        {
            get => _lmGateTimeShift;
            set
            {
                if (SetProperty(ref _lmGateTimeShift, value))
                {
                    _lmGateTimeShiftValid = true;
                    if (!_suppressLMGateTimeTextSync)
                    {
                        _suppressLMGateTimeTextSync = true;
                        SetProperty(ref _lmGateTimeShiftText, FormatGateTime(value), nameof(LMGateTimeShiftText));
                        _suppressLMGateTimeTextSync = false;
                    }
                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Unlike the ID text, a successful parse leaves the typed text unchanged, so "1.5e-6" is
        /// not rewritten to "1.50e-6". A failed parse keeps the previous numeric value and marks
        /// the field invalid.
        /// </summary>
        public string LMGateTimeShiftText
        {
            get => _lmGateTimeShiftText;
            set
            {
                if (SetProperty(ref _lmGateTimeShiftText, value))
                {
                    if (_suppressLMGateTimeTextSync) return;

                    if (TryParseGateTime(value, out double parsed))
                    {
                        _lmGateTimeShiftValid = true;
                        _suppressLMGateTimeTextSync = true;
                        LMGateTimeShift = parsed;
                        _suppressLMGateTimeTextSync = false;
                    }
                    else
                    {
                        _lmGateTimeShiftValid = false;
                    }

                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Handled the same way as LMGateTimeShift, with its own flags so the two gate-shift pairs
        /// sync independently.
        /// </summary>
        public double HMGateTimeShift
        {
            get => _hmGateTimeShift;
            set
            {
                if (SetProperty(ref _hmGateTimeShift, value))
                {
                    _hmGateTimeShiftValid = true;
                    if (!_suppressHMGateTimeTextSync)
                    {
                        _suppressHMGateTimeTextSync = true;
                        SetProperty(ref _hmGateTimeShiftText, FormatGateTime(value), nameof(HMGateTimeShiftText));
                        _suppressHMGateTimeTextSync = false;
                    }
                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        public string HMGateTimeShiftText
        {
            get => _hmGateTimeShiftText;
            set
            {
                if (SetProperty(ref _hmGateTimeShiftText, value))
                {
                    if (_suppressHMGateTimeTextSync) return;

                    if (TryParseGateTime(value, out double parsed))
                    {
                        _hmGateTimeShiftValid = true;
                        _suppressHMGateTimeTextSync = true;
                        HMGateTimeShift = parsed;
                        _suppressHMGateTimeTextSync = false;
                    }
                    else
                    {
                        _hmGateTimeShiftValid = false;
                    }

                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Any double is accepted, and the text shows three decimals, so 1.25 appears as "1.250".
        /// </summary>
        public double LMDataFactor
        {
            get => _lmDataFactor;
            set
            {
                if (SetProperty(ref _lmDataFactor, value))
                {
                    _lmDataFactorValid = true;
                    if (!_suppressLMDataFactorTextSync)
                    {
                        _suppressLMDataFactorTextSync = true;
                        SetProperty(ref _lmDataFactorText, FormatNumeric(value), nameof(LMDataFactorText));
                        _suppressLMDataFactorTextSync = false;
                    }
                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Parsed with TryParseInvariant, so only '.' works as the decimal separator; "1,25" fails
        /// and marks the field invalid.
        /// </summary>
        public string LMDataFactorText
        {
            get => _lmDataFactorText;
            set
            {
                if (SetProperty(ref _lmDataFactorText, value))
                {
                    if (_suppressLMDataFactorTextSync) return;

                    if (TryParseInvariant(value, out double parsed))
                    {
                        _lmDataFactorValid = true;
                        _suppressLMDataFactorTextSync = true;
                        LMDataFactor = parsed;
                        _suppressLMDataFactorTextSync = false;
                    }
                    else
                    {
                        _lmDataFactorValid = false;
                    }

                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Mirrors LMDataFactor for the HM value with its own suppress and valid flags.
        /// </summary>
        public double HMDataFactor
        {
            get => _hmDataFactor;
            set
            {
                if (SetProperty(ref _hmDataFactor, value))
                {
                    _hmDataFactorValid = true;
                    if (!_suppressHMDataFactorTextSync)
                    {
                        _suppressHMDataFactorTextSync = true;
                        SetProperty(ref _hmDataFactorText, FormatNumeric(value), nameof(HMDataFactorText));
                        _suppressHMDataFactorTextSync = false;
                    }
                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        public string HMDataFactorText
        {
            get => _hmDataFactorText;
            set
            {
                if (SetProperty(ref _hmDataFactorText, value))
                {
                    if (_suppressHMDataFactorTextSync) return;

                    if (TryParseInvariant(value, out double parsed))
                    {
                        _hmDataFactorValid = true;
                        _suppressHMDataFactorTextSync = true;
                        HMDataFactor = parsed;
                        _suppressHMDataFactorTextSync = false;
                    }
                    else
                    {
                        _hmDataFactorValid = false;
                    }

                    RefreshSetCalibrationCanExecute();
                }
            }
        }

        /// <summary>
        /// Set to true after a successful save and to false by CloseDialogCommand; nothing else in
        /// this class reads it.
        /// </summary>
        public bool DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        // Collections
        public ObservableCollection<Calibration> Calibrations { get; } = new();

        // Commands
        public ICommand SetCalibrationCommand { get; }
        public ICommand ShowAllCalibrationCommand { get; }
        /// <summary>
        /// Replaces Calibrations with freshly loaded entries; the constructor also runs it once.
        /// </summary>
        public ICommand LoadCalibrationDataCommand { get; }
        public ICommand CloseDialogCommand { get; }

        /// <summary>
        /// The initial load runs on the thread pool without being awaited, so the view model is
        /// returned before Calibrations is filled. Load errors are shown through the message
        /// service rather than thrown here.
        /// </summary>
        public UpdateCalibrationViewModel(
            SshClient sshClient,
            SftpClient sftpClient,
            string sapiDir,
            string protocolDir,
            IUpdateCalibrationIdService updateCalibrationIdService,
            IProgressService progressService,
            IMessageService messageService,
            IDialogService dialogService)
        {
            _sshClient = sshClient ?? throw new ArgumentNullException(nameof(sshClient));
            _sftpClient = sftpClient ?? throw new ArgumentNullException(nameof(sftpClient));
            _sapiDir = sapiDir ?? throw new ArgumentNullException(nameof(sapiDir));
            _protocolDir = protocolDir ?? throw new ArgumentNullException(nameof(protocolDir));
            _updateCalibrationIdService = updateCalibrationIdService ?? throw new ArgumentNullException(nameof(updateCalibrationIdService));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // CanExecuteSetCalibration gates this command, which is why each setter calls
            // RefreshSetCalibrationCanExecute after changing a value or its valid flag.
            SetCalibrationCommand = new AsyncRelayCommand(ExecuteSetCalibrationAsync, CanExecuteSetCalibration);
            ShowAllCalibrationCommand = new AsyncRelayCommand(ExecuteShowAllCalibrationAsync);
            LoadCalibrationDataCommand = new AsyncRelayCommand(ExecuteLoadCalibrationDataAsync);
            CloseDialogCommand = new RelayCommand(ExecuteCloseDialog);

            // Load initial calibration data
            _ = Task.Run(async () => await ExecuteLoadCalibrationDataAsync(null));
        }

        /// <summary>
        /// The as-cast makes this a no-op if the command is not an AsyncRelayCommand.
        /// </summary>
        private void RefreshSetCalibrationCanExecute()
        {
            (SetCalibrationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Converts stored seconds to displayed microseconds. 1.5e-6 becomes 1.5 and is shown as
        /// "1.50e-6", and anything smaller in size than 0.005e-6, such as 4e-9, shows as "0.00e-6".
        /// </summary>
        private static string FormatGateTime(double value)
        {
            double displayed = value * 1e6;
            string valueString = displayed.ToString("0.00", CultureInfo.InvariantCulture);
            return valueString + "e-6";
        }

        /// <summary>
        /// The inverse of FormatGateTime. Spaces are removed, and a trailing "e-6" in any case
        /// means the number is in microseconds, so "1.50 e-6" gives 1.5 × 1e-6. Without that suffix
        /// the text is read as seconds, so "0.000002" gives 2e-6 but "1.5" means 1.5 seconds. Null,
        /// empty or blank input fails, as does a bare "e-6".
        /// </summary>
        private static bool TryParseGateTime(string? input, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string s = input.Trim().Replace(" ", string.Empty);

            if (s.EndsWith("e-6", StringComparison.OrdinalIgnoreCase))
            {
                string numberPart = s.Substring(0, s.Length - 3);
                if (double.TryParse(numberPart, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    value = parsed * 1e-6;
                    return true;
                }
                return false;
            }

            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string FormatNumeric(double value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// No spaces are stripped here, although NumberStyles.Float still allows leading and
        /// trailing whitespace. Blank input fails with a value of 0.
        /// </summary>
        private static bool TryParseInvariant(string? input, out double value)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                value = 0.0;
                return false;
            }

            return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The valid flags track the text boxes rather than the numbers, so a bad text disables
        /// saving even though an older valid number is still held.
        /// </summary>
        private bool CanExecuteSetCalibration(object? parameter)
        {
            return _calibrationIdValid &&
                   CalibrationID >= 0 &&
                   _lmGateTimeShiftValid &&
                   _hmGateTimeShiftValid &&
                   _lmDataFactorValid &&
                   _hmDataFactorValid;
        }

        /// <summary>
        /// The order matters. Input validity is checked again, the user confirms before overwriting
        /// an ID already in Calibrations, and the range warnings run. Only then is the
        /// configuration reloaded, so the change is merged into the latest stored data rather than
        /// the copy loaded earlier. The header from LoadAsync is passed back to SaveAsync
        /// unchanged.
        /// </summary>
        private async Task ExecuteSetCalibrationAsync(object? parameter)
        {
            try
            {
                // Validate input values
                if (!CanExecuteSetCalibration(parameter))
                {
                    await _messageService.ShowErrorAsync("One or more calibration values are invalid. Please enter numeric values within the allowed ranges.", "Invalid Input");
                    return;
                }

                // Check if calibration ID already exists
                if (Calibrations.Any(c => c.CalibrationID == CalibrationID))
                {
                    bool overwrite = await _messageService.ShowConfirmationAsync("This calibration ID is already assigned. Do you want to update it?", "Warning");
                    if (!overwrite)
                    {
                        return;
                    }
                }

                // Validate parameters
                if (!await ValidateParametersAsync())
                {
                    return;
                }

                // ConfigureAwait(false) lets the rest of the method continue off the UI thread,
                // which is why the collection and DialogResult are updated through the dispatcher
                // below.
                var (calibrations, header) = await _updateCalibrationIdService.LoadAsync().ConfigureAwait(false);

                var existing = calibrations.FirstOrDefault(c => c.CalibrationID == CalibrationID);
                // An entry with this ID is changed in place; otherwise a new entry is appended to
                // the end of the list.
                if (existing != null)
                {
                    existing.LM_GateTimeShift = LMGateTimeShift;
                    existing.LM_DataFactor = LMDataFactor;
                    existing.HM_GateTimeShift = HMGateTimeShift;
                    existing.HM_DataFactor = HMDataFactor;
                }
                else
                {
                    calibrations.Add(new Calibration
                    {
                        CalibrationID = CalibrationID,
                        LM_GateTimeShift = LMGateTimeShift,
                        LM_DataFactor = LMDataFactor,
                        HM_GateTimeShift = HMGateTimeShift,
                        HM_DataFactor = HMDataFactor
                    });
                }

                await _updateCalibrationIdService.SaveAsync(calibrations, header).ConfigureAwait(false);

                // Reached only if SaveAsync completed without throwing, so DialogResult becomes
                // true only for a stored change.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Calibrations.Clear();
                    foreach (var calibration in calibrations)
                    {
                        Calibrations.Add(calibration);
                    }
                    DialogResult = true;
                });
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Failed to update calibration settings: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// These checks warn rather than block. Each value outside its range asks for confirmation,
        /// in the order LM shift, HM shift, LM factor, HM factor, and the first refusal returns
        /// false. The limits are inclusive, so exactly 2e-6 or 1.5 passes without a prompt, while
        /// 3e-6 or 0.4 prompts.
        /// </summary>
        private async Task<bool> ValidateParametersAsync()
        {
            // Validations based on whether parameters are within acceptable ranges
            if (LMGateTimeShift > 2e-6 || LMGateTimeShift < -2e-6)
            {
                if (!await _messageService.ShowConfirmationAsync("LM Gate Time Shift is out of the acceptable range (-2e-6 to 2e-6). Do you want to continue?", "Warning"))
                {
                    return false;
                }
            }

            if (HMGateTimeShift > 2e-6 || HMGateTimeShift < -2e-6)
            {
                if (!await _messageService.ShowConfirmationAsync("HM Gate Time Shift is out of the acceptable range (-2e-6 to 2e-6). Do you want to continue?", "Warning"))
                {
                    return false;
                }
            }

            if (LMDataFactor > 1.5 || LMDataFactor < 0.5)
            {
                if (!await _messageService.ShowConfirmationAsync("LM Data Factor is out of the acceptable range (0.5 to 1.5). Do you want to continue?", "Warning"))
                {
                    return false;
                }
            }

            if (HMDataFactor > 1.5 || HMDataFactor < 0.5)
            {
                if (!await _messageService.ShowConfirmationAsync("HM Data Factor is out of the acceptable range (0.5 to 1.5). Do you want to continue?", "Warning"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The overview dialog gets a new ShowAllCalibrationViewModel built from this view model's
        /// connection clients, directories, progress service and message service.
        /// </summary>
        private async Task ExecuteShowAllCalibrationAsync(object? parameter)
        {
            try
            {
                if (_dialogService != null)
                {
                    var viewModel = new ShowAllCalibrationViewModel(_sshClient, _sftpClient, _sapiDir, _protocolDir, _progressService, _messageService);
                    await _dialogService.ShowDialogAsync(viewModel);
                }
                else
                {
                    await _messageService.ShowInformationAsync("Calibration data loaded. Use the main interface to view and edit calibrations.", "Calibration Information");
                }
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Failed to show calibration data: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Marks the dialog as cancelled; the configuration is not touched.
        /// </summary>
        private void ExecuteCloseDialog(object? parameter)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Discards the header and replaces Calibrations on the UI thread. If LoadAsync throws, an
        /// error is shown and the collection keeps its previous entries.
        /// </summary>
        private async Task ExecuteLoadCalibrationDataAsync(object? parameter)
        {
            try
            {
                var (calibrations, _) = await _updateCalibrationIdService.LoadAsync().ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Calibrations.Clear();
                    foreach (var calibration in calibrations)
                    {
                        Calibrations.Add(calibration);
                    }
                });
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Error reading InstConfig.ini: {ex.Message}", "Error");
            }
        }
    }
}
