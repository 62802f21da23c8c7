/*
 * Builds a read-only table that pairs each protocol file in a remote directory with the
 * calibration values it refers to. ExecuteRefreshDataAsync drives the work inside a progress
 * dialog. First GetAllProtocolsAsync lists the .sts files over SFTP and reads each one's
 * Calibration_ID through FetchCalibrationIDFromRemoteFile. Then LoadCalibrationsAsync downloads
 * InstConfig.ini and ParseInstConfig turns its [Calibration_n] sections into Calibration objects.
 * Both downloads run on the thread pool, and the pairing step runs on the UI thread because it
 * rewrites the bound CalibrationDataList.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
    /// ViewModel for showing all calibration data
    /// </summary>
    public class ShowAllCalibrationViewModel : ViewModelBase
    {
        private readonly SshClient _sshClient;
        /// <summary>
        /// Every remote read in this class goes through this client; both loaders return an empty
        /// list when it reports not connected.
        /// </summary>
        private readonly SftpClient _sftpClient;
        /// <summary>
        /// Joined to "/InstConfig.ini" by plain concatenation, so a value of /opt/sapi yields
        /// /opt/sapi/InstConfig.ini.
        /// </summary>
        private readonly string _sapiDir;
        /// <summary>
        /// Only the immediate entries of this directory are scanned for .sts files; subdirectories
        /// are not descended into.
        /// </summary>
        private readonly string _protocolDir;
        private readonly IProgressService _progressService;
        private readonly IMessageService _messageService;

        /// <summary>
        /// The constructor does not run this command, so CalibrationDataList stays empty until the
        /// command executes.
        /// </summary>
        public ICommand RefreshDataCommand { get; }
        public ICommand CloseDialogCommand { get; }

        /// <summary>
        /// Cleared and refilled on each refresh, and only touched on the UI thread.
        /// </summary>
        public ObservableCollection<CalibrationData> CalibrationDataList { get; } = new ObservableCollection<CalibrationData>();

        public ShowAllCalibrationViewModel(
            SshClient sshClient,
            SftpClient sftpClient,
            string sapiDir,
            string protocolDir,
            IProgressService progressService,
            IMessageService messageService)
        {
            _sshClient = sshClient ?? throw new ArgumentNullException(nameof(sshClient));
            _sftpClient = sftpClient ?? throw new ArgumentNullException(nameof(sftpClient));
            _sapiDir = sapiDir ?? throw new ArgumentNullException(nameof(sapiDir));
            _protocolDir = protocolDir ?? throw new ArgumentNullException(nameof(protocolDir));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));

            RefreshDataCommand = new AsyncRelayCommand(ExecuteRefreshDataAsync);
            CloseDialogCommand = new RelayCommand(ExecuteCloseDialog);
        }

        /// <summary>
        /// Runs the refresh in three reported steps, with the progress tuple (message, current
        /// step, total steps, percent) going 0/3 at 0, 1/3 at 33, 2/3 at 66 and 3/3 at 100. An
        /// exception escaping the work, such as a failed InstConfig.ini download, ends the refresh
        /// and is shown as an error. If that happens before the UI step, the previous rows stay in
        /// place.
        /// </summary>
        private async Task ExecuteRefreshDataAsync(object parameter)
        {
            try
            {
                await _progressService.ShowProgressDialogAsync<(string message, int current, int total, double progressPercent)>("Loading calibration data...", async (progress, cancellationToken) =>
                    {
                        // Report initial progress
                        progress.Report(("Retrieving protocols...", 0, 3, 0));

                        // Step 1: Retrieve protocols and fetch their CalibrationIDs directly from .sts files
                        List<Protocol> protocols = await GetAllProtocolsAsync();

                        // Step 2: Retrieve all calibrations from InstConfig.ini
                        progress.Report(("Loading calibration settings...", 1, 3, 33));
                        // Loaded only after all protocol files have been read, so a failure here
                        // discards that scan.
                        List<Calibration> calibrations = await LoadCalibrationsAsync();

                        progress.Report(("Processing calibration data...", 2, 3, 66));

                        // Switch to UI thread to update the observable collection
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Clear the collection before updating the data
                            CalibrationDataList.Clear();

                            // Step 3: Pair protocols with their calibrations
                            foreach (var protocol in protocols)
                            {
                                // Each protocol gets its own try block, so one bad ID produces a
                                // placeholder row instead of stopping the rest of the list.
                                try
                                {
                                    if (!string.IsNullOrEmpty(protocol.CalibrationID))
                                    {
                                        // int.Parse runs inside the predicate, so it throws
                                        // FormatException for an ID such as "A1", which the catch
                                        // below turns into a 9999 row. OverflowException from a
                                        // very long number falls to the general catch. If
                                        // calibrations is empty the predicate never runs, so even
                                        // a non-numeric ID lands in the not-found branch. When
                                        // several sections share an ID, the first parsed one wins.
                                        var calibration = calibrations.FirstOrDefault(c => c.CalibrationID == int.Parse(protocol.CalibrationID));

                                        if (calibration != null)
                                        {
                                            CalibrationDataList.Add(new CalibrationData(
                                                protocol.FileName,
                                                protocol.CalibrationID,
                                                calibration.LM_GateTimeShift,
                                                calibration.HM_GateTimeShift,
                                                calibration.LM_DataFactor,
                                                calibration.HM_DataFactor));
                                        }
                                        else
                                        {
                                            // If calibration not found for the ID, add with default values
                                            CalibrationDataList.Add(new CalibrationData(protocol.FileName, protocol.CalibrationID, 9999, 9999, 9999, 9999));
                                        }
                                    }
                                    else
                                    {
                                        // If protocol has no calibration ID, add with default values
                                        CalibrationDataList.Add(new CalibrationData(protocol.FileName, "N/A", 9999, 9999, 9999, 9999));
                                    }
                                }
                                catch (FormatException)
                                {
                                    CalibrationDataList.Add(new CalibrationData(protocol.FileName, protocol.CalibrationID, 9999, 9999, 9999, 9999));
                                }
                                catch (Exception)
                                {
                                    // Handles failures other than FormatException; the ID column
                                    // falls back to "Error" only when the ID is null.
                                    CalibrationDataList.Add(new CalibrationData(protocol.FileName, protocol.CalibrationID ?? "Error", 9999, 9999, 9999, 9999));
                                }
                            }
                        });

                        // Report completion
                        progress.Report(("Calibration data loaded successfully.", 3, 3, 100));
                    }, true);
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync($"Failed to load calibration data: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Runs on a thread pool thread and downloads every matching file in turn, so cost grows
        /// with the number of protocol files. Listing errors propagate to ExecuteRefreshDataAsync.
        /// The third Protocol argument is always an empty string here.
        /// </summary>
        private async Task<List<Protocol>> GetAllProtocolsAsync()
        {
            return await Task.Run(() =>
            {
                List<Protocol> protocols = new List<Protocol>();

                if (_sftpClient.IsConnected)
                {
                    try
                    {
                        foreach (var entry in _sftpClient.ListDirectory(_protocolDir))
                        {
                            // Directories and symbolic links are skipped even when their names end
                            // in .sts. The extension check ignores case, so PROTO.STS is included.
                            if (!entry.IsDirectory && !entry.IsSymbolicLink && entry.Name.EndsWith(".sts", StringComparison.OrdinalIgnoreCase))
                            {
                                string fileName = entry.Name;
                                // An unreadable file or one without the key gives an empty string,
                                // which the pairing step shows as "N/A".
                                string calibrationId = FetchCalibrationIDFromRemoteFile(entry.FullName);
                                protocols.Add(new Protocol(fileName, calibrationId, ""));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                return protocols;
            });
        }

        /// <summary>
        /// Downloads the whole file into memory, decodes it as UTF-8 and looks for the first line
        /// whose trimmed text starts with Calibration_ID in any case. For "Calibration_ID = 12" it
        /// returns "12". If that first matching line has no '=' or more than one, the search stops
        /// with an empty result rather than trying later lines. Any download or decoding error also
        /// yields an empty string.
        /// </summary>
        private string FetchCalibrationIDFromRemoteFile(string remoteFileName)
        {
            try
            {
                // Download file content into memory
                string fileContent;
                using (var memoryStream = new MemoryStream())
                {
                    _sftpClient.DownloadFile(remoteFileName, memoryStream);
                    fileContent = Encoding.UTF8.GetString(memoryStream.ToArray());
                }

                // An empty file skips parsing. The split below uses both '\r' and '\n' with
                // RemoveEmptyEntries, so CRLF and LF files give the same lines.
                if (!string.IsNullOrEmpty(fileContent))
                {
                    // Split content into lines
                    string[] lines = fileContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string line in lines)
                    {
                        if (line.Trim().StartsWith("Calibration_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = line.Split('=');
                            if (parts.Length == 2)
                            {
                                return parts[1].Trim();
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Downloads InstConfig.ini on a thread pool thread and parses it, returning an empty list
        /// when not connected. Download errors propagate, so the refresh reports them to the user.
        /// </summary>
        private async Task<List<Calibration>> LoadCalibrationsAsync()
        {
            return await Task.Run(() =>
            {
                List<Calibration> calibrations = new List<Calibration>();

                try
                {
                    if (_sftpClient.IsConnected)
                    {
                        string configFilePath = _sapiDir + "/InstConfig.ini";
                        string configContent;

                        // Download file content into memory
                        using (var memoryStream = new MemoryStream())
                        {
                            _sftpClient.DownloadFile(configFilePath, memoryStream);
                            configContent = Encoding.UTF8.GetString(memoryStream.ToArray());
                        }

                        // Only the sections are needed for display, so the header text is
                        // discarded.
                        calibrations = ParseInstConfig(configContent, out _);
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                return calibrations;
            });
        }

        /// <summary>
        /// Reads the lines in a single pass, with tempCalibration holding the section being filled.
        /// A "[Calibration_n]" line stores the previous section and opens a new one. Inside a
        /// section, LM_/HM_ key lines set the matching value when it parses as an invariant-culture
        /// double, and other lines are ignored. Lines before the first section go into header, each
        /// followed by "\n". Any exception ends parsing and returns the sections gathered so far.
        /// </summary>
        private List<Calibration> ParseInstConfig(string configContent, out string header)
        {
            List<Calibration> parsedCalibrations = new List<Calibration>();
            header = string.Empty;

            try
            {
                bool isWithinCalibrationSection = false;
                Calibration tempCalibration = null!;

                // Blank lines are removed by the split, so they do not reach the header either.
                string[] lines = configContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();

                    // Capture the header (everything before the first [Calibration_n]).
                    if (!isWithinCalibrationSection && !trimmedLine.StartsWith("[Calibration_"))
                    {
                        // The untrimmed line is kept, so the header preserves indentation but its
                        // line endings become "\n".
                        header += line + "\n";
                        continue;
                    }

                    // Start of a new calibration section
                    if (trimmedLine.StartsWith("[Calibration_"))
                    {
                        // Save the previous calibration if it exists
                        if (tempCalibration != null)
                        {
                            parsedCalibrations.Add(tempCalibration);
                        }

                        isWithinCalibrationSection = true;

                        // Extract CalibrationID from the section header
                        int calibrationID;
                        // "[Calibration_" is 13 characters and the closing ']' adds one more. For
                        // "[Calibration_7]" (length 15) this takes Substring(13, 1), which is "7".
                        bool isValidID = int.TryParse(trimmedLine.Substring(13, trimmedLine.Length - 14), out calibrationID);

                        if (isValidID)
                        {
                            tempCalibration = new Calibration { CalibrationID = calibrationID };
                        }
                        continue;
                    }
                    else if (tempCalibration != null & isWithinCalibrationSection)
                    {
                        // Parse the values within the calibration section
                        if (trimmedLine.StartsWith("LM_GateTimeShift"))
                        {
                            string[] valueParts = trimmedLine.Split('=');
                            // Only the text after the '=' is parsed, so "LM_GateTimeShift=1.5e-6"
                            // gives 1.5e-6. NumberStyles.Float accepts exponents, and the
                            // invariant culture requires '.' as the decimal point.
                            if (double.TryParse(valueParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                            {
                                tempCalibration.LM_GateTimeShift = val;
                            }
                        }
                        else if (trimmedLine.StartsWith("LM_DataFactor"))
                        {
                            string[] valueParts = trimmedLine.Split('=');
                            if (double.TryParse(valueParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                            {
                                tempCalibration.LM_DataFactor = val;
                            }
                        }
                        else if (trimmedLine.StartsWith("HM_GateTimeShift"))
                        {
                            string[] valueParts = trimmedLine.Split('=');
                            if (double.TryParse(valueParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                            {
                                tempCalibration.HM_GateTimeShift = val;
                            }
                        }
                        else if (trimmedLine.StartsWith("HM_DataFactor"))
                        {
                            string[] valueParts = trimmedLine.Split('=');
                            if (double.TryParse(valueParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                            {
                                tempCalibration.HM_DataFactor = val;
                            }
                        }
                    }
                }

                // Add the last calibration if it's not null
                if (tempCalibration != null)
                {
                    // Only a new section header stores the previous section, so the final section
                    // is added here after the loop.
                    parsedCalibrations.Add(tempCalibration);
                }
            }
            catch (Exception)
            {
            }

            return parsedCalibrations;
        }

        private void ExecuteCloseDialog(object parameter)
        {
        }
    }
}
