/*
 * Connects an instrument reached over SSH to an external Wi-Fi network, and reads the instrument's
 * TeamViewer ID. On Linux instruments it makes sure SSH is connected, logs nmcli and system
 * diagnostics, picks a USB Wi-Fi interface, scans SSIDs, shows a selection dialog, and then runs
 * nmcli commands to join, re-activate and test internet access. On other instruments it hands
 * scanning, passphrase checks, joining and the internet test to WindowsWifi and InternetCheck
 * through an SshRemoteShell. Remote commands on the Linux path go through ExecuteCommand, which
 * returns an empty string on any failure and can append the command, its exit status and its
 * output to a diagnostics log. Each step runs inside a progress dialog, and fields carry the
 * chosen interface, the scan result and the internet status from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalraZo.Avalonia.Configuration;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services
{
    public class NetworkService : INetworkService, IService
    {
        private readonly IConnectionService _connectionService;
        private readonly IWiFiConnectionService _wifiConnectionService;
        /// <summary>
        /// Set during the Linux scan and read after the progress dialog closes; null or blank means
        /// no interface could be chosen.
        /// </summary>
        private string? _usbWifiInterface;
        /// <summary>
        /// Written by ConnectToSelectedNetworkAsync after a join and read by ShowNetworksAsync to
        /// choose an information or a warning message; it keeps the previous run's value until it
        /// is overwritten.
        /// </summary>
        private InternetStatus _lastInternetStatus;
        private readonly IMessageService _messageService;
        /// <summary>
        /// Null when the log directory could not be prepared, in which case LogDiagnostic writes
        /// nothing for the life of this instance.
        /// </summary>
        private readonly string? _wifiDiagnosticsLogPath;
        private readonly IProgressService _progressService;
        /// <summary>
        /// Static, so appends from every NetworkService instance in the process are serialised on
        /// the same lock.
        /// </summary>
        private static readonly object DiagnosticsLogLock = new();

        public string ServiceName => "Network Service";

        /// <summary>
        /// Replaced, not appended to, by each Linux scan; a second workflow started before the
        /// first finishes would overwrite it.
        /// </summary>
        private List<string> _networks = new List<string>();

        public NetworkService(
            IConnectionService connectionService,
            IWiFiConnectionService wifiConnectionService,
            IProgressService progressService,
            IMessageService messageService)
        {
            // Each dependency is checked once here, so the rest of the class uses these fields
            // without null checks.
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _wifiConnectionService = wifiConnectionService ?? throw new ArgumentNullException(nameof(wifiConnectionService));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
            // A failure here is swallowed and only disables logging; it never stops construction.
            _wifiDiagnosticsLogPath = InitializeDiagnosticsLog();
        }

        /// <summary>
        /// Returns true only when the user picks a network and the join reports success; a failed
        /// SSH connect, a missing interface, an empty scan, a cancelled dialog or a caught
        /// exception all give false after a log entry.
        /// </summary>
        public async Task<bool> ConnectToInternetAsync()
        {
            LogDiagnostic("External Wi-Fi workflow started.");

            // Delegate to the platform-appropriate path.
            if (!_connectionService.IsLinuxOs)
            {
                return await ConnectWindowsInstrumentToWifiAsync();
            }

            // SSH is connected only when needed, so an existing session is reused for the scan.
            if (!_connectionService.SshClient.IsConnected)
            {
                LogDiagnostic("SSH is not connected; attempting to connect before scanning.");
                if (!await ConnectToSSHWithProgress())
                {
                    LogDiagnostic("External Wi-Fi workflow stopped: SSH connection could not be established.");
                    return false;
                }
            }

            LogDiagnostic(
                $"SSH connected to '{_connectionService.SshClient.ConnectionInfo.Host}'. Collecting instrument network state.");

            try
            {
                // The progress tuple is (status text, current step, total steps, percent). Whether
                // the exception thrown inside comes back as a false result or reaches the catch
                // below depends on the progress service; both paths return false.
                var progressSuccess = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                    "Scanning Wi-Fi networks...",
                    async (progress, cancellationToken) =>
                    {
                        progress.Report(("Scanning for available networks...", 0, 2, 0));

                        // General diagnostics run before interface selection, so the log holds
                        // device, radio, rfkill, address and USB state even when no interface is
                        // found.
                        await Task.Run(() => CollectInstrumentNetworkDiagnostics(_connectionService.SshClient));

                        // Get the USB Wi-Fi interface
                        string? usbWifiInterface = await Task.Run(() => GetUsbWifiInterface(_connectionService.SshClient));
                        // Copied to the field because the value has to outlive this lambda for
                        // DisplayNetworksAsync below.
                        _usbWifiInterface = usbWifiInterface;
                        if (string.IsNullOrWhiteSpace(usbWifiInterface))
                        {
                            LogDiagnostic("No external Wi-Fi interface was selected from the NetworkManager device list.");
                            throw new Exception("No suitable Wi-Fi interface found.");
                        }

                        LogDiagnostic($"Selected '{usbWifiInterface}' for the external Wi-Fi scan.");

                        // These diagnostics need the interface name, so they can only run after
                        // selection.
                        await Task.Run(() => CollectSelectedInterfaceDiagnostics(
                            _connectionService.SshClient,
                            usbWifiInterface));

                        progress.Report(("Fetching network list...", 1, 2, 50));

                        // An empty list is not an error here; DisplayNetworksAsync later returns
                        // false without opening a dialog.
                        _networks = await FetchAvailableNetworks(usbWifiInterface);
                        LogDiagnostic(_networks.Count == 0
                            ? $"Scan on '{usbWifiInterface}' returned no SSIDs. See the preceding nmcli exit status and stderr."
                            : $"Scan on '{usbWifiInterface}' found {_networks.Count} SSID(s): {string.Join(", ", _networks.Select(FormatLogValue))}");

                        progress.Report(("Networks scanned successfully.", 2, 2, 100));
                    }
                );

                if (progressSuccess)
                {
                    // The empty fallback is used only if the field is null; after a successful
                    // scan it holds the non-blank interface checked above.
                    return await DisplayNetworksAsync(_networks, _usbWifiInterface ?? string.Empty); // Network selection
                }

                LogDiagnostic("External Wi-Fi scan progress dialog reported failure or cancellation.");
                return false;
            }
            catch (Exception ex)
            {
                LogDiagnostic($"External Wi-Fi workflow failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Runs the Windows sequence: ensure SSH, scan, let the user choose, validate the
        /// passphrase, connect, test internet, report. Unlike the Linux path it has no surrounding
        /// try/catch, so exceptions thrown outside the progress dialogs reach the caller.
        /// </summary>
        private async Task<bool> ConnectWindowsInstrumentToWifiAsync()
        {
            LogDiagnostic("External Wi-Fi workflow started for a Windows instrument.");

            // The property pattern also matches a null client, so a missing client and a
            // disconnected one both lead to a connect attempt.
            if (_connectionService.SshClient is not { IsConnected: true }
                && !await ConnectToSSHWithProgress())
            {
                LogDiagnostic("External Wi-Fi workflow stopped: SSH connection could not be established.");
                return false;
            }

            // The null-forgiving operator rests on the check above, which leaves a connected
            // client here.
            var shell = new SshRemoteShell(_connectionService.SshClient!);

            // Assigned inside the dialog callback; if it is still null afterwards, the scan never
            // completed.
            WindowsWifiScan? scan = null;
            bool scanned = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                "Scanning Wi-Fi networks...",
                async (progress, cancellationToken) =>
                {
                    progress.Report(("Scanning for available networks...", 0, 1, 0));
                    scan = await WindowsWifi.ScanAsync(shell);
                    progress.Report(("Networks scanned successfully.", 1, 1, 100));
                });

            if (!scanned || scan == null)
            {
                LogDiagnostic("Windows Wi-Fi scan failed or was cancelled.");
                return false;
            }

            LogDiagnostic(
                $"Windows Wi-Fi scan on '{scan.InterfaceName}' found {scan.Networks.Count} network(s): " +
                string.Join(", ", scan.Networks.Select(n => $"{FormatLogValue(n.Ssid)} [{n.Authentication}]")));

            if (scan.Networks.Count == 0)
            {
                await _messageService.ShowErrorAsync(
                    "The instrument could not see any Wi-Fi networks.",
                    "Wi-Fi");
                return false;
            }

            // The dialog receives only SSID strings, so the full network record, including its
            // authentication type, is recovered by matching the chosen name back.
            var choice = await _wifiConnectionService.ShowConnectionDialogAsync(
                scan.Networks.Select(n => n.Ssid).ToList());

            // FirstOrDefault means duplicate SSIDs resolve to the first scanned entry; a null
            // choice or a name that matches nothing counts as cancellation.
            var network = choice is null
                ? null
                : scan.Networks.FirstOrDefault(n => n.Ssid == choice.SelectedNetwork);

            if (network == null)
            {
                LogDiagnostic("Windows Wi-Fi workflow cancelled at network selection.");
                return false;
            }

            // A non-null result is a user-facing message, shown before any connect attempt so a
            // bad passphrase never reaches the instrument.
            string? passphraseProblem = WindowsWifi.Validate(network, choice.Password);
            if (passphraseProblem != null)
            {
                await _messageService.ShowErrorAsync(passphraseProblem, "Wi-Fi");
                return false;
            }

            // Captured by the connect callback; they stay empty and Unknown if the callback stops
            // before assigning them.
            string address = string.Empty;
            var internet = InternetStatus.Unknown;

            bool connected = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                "Connecting to Wi-Fi...",
                async (progress, cancellationToken) =>
                {
                    progress.Report(("Connecting to " + network.Ssid + "...", 0, 2, 0));
                    address = await WindowsWifi.ConnectAsync(
                        shell, scan.InterfaceName, network, choice.Password);

                    progress.Report(("Checking internet access...", 1, 2, 70));
                    internet = await InternetCheck.CheckWindowsAsync(shell);

                    progress.Report(("Wi-Fi connection established.", 2, 2, 100));
                });

            // The outcome is logged whether or not the join succeeded; the address and internet
            // status appear only in the success entry.
            LogDiagnostic(connected
                ? $"Windows instrument joined {FormatLogValue(network.Ssid)} with address {address}; internet {internet}."
                : $"Windows instrument failed to join {FormatLogValue(network.Ssid)}.");

            if (connected)
            {
                await ShowConnectedAsync(network.Ssid, address, internet);
            }

            return connected;
        }

        private Task ShowConnectedAsync(string ssid, string? address, InternetStatus internet)
        {
            string message =
                $"Connected to {ssid}." + Environment.NewLine + Environment.NewLine +
                (string.IsNullOrEmpty(address) ? string.Empty : $"Address on that network: {address}{Environment.NewLine}") +
                InternetCheck.Describe(internet);

            return internet == InternetStatus.Online
                ? _messageService.ShowInformationAsync(message, "Wi-Fi Connected")
                : _messageService.ShowWarningAsync(message, "Wi-Fi Connected");
        }

        /// <summary>
        /// Returns "Feature not available" on non-Linux instruments, an empty string when the
        /// dialog fails or an exception is caught, "Unknown" when no ID line is found, and
        /// otherwise the parsed ID.
        /// </summary>
        public async Task<string> GetTeamviewerIDAsync()
        {
            if (!_connectionService.IsLinuxOs)
                return "Feature not available";

            try
            {
                bool success = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                    "Fetching TeamViewer ID...",
                    async (progress, cancellationToken) =>
                    {
                        progress.Report(("Connecting to instrument...", 0, 2, 0));

                        // Ensure connection first
                        if (!_connectionService.SshClient.IsConnected && _connectionService.SshClient is not null)
                        {
                            bool connected = await Task.Run(() =>
                            {
                                try
                                {
                                    _connectionService.SshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
                                    _connectionService.SshClient.Connect();
                                    return _connectionService.SshClient.IsConnected;
                                }
                                catch (Exception)
                                {
                                    return false;
                                }
                            });

                            if (!connected)
                            {
                                throw new Exception("Failed to connect to instrument.");
                            }
                        }

                        progress.Report(("Retrieving TeamViewer ID...", 1, 2, 50));

                        // Get TeamViewer ID
                        await Task.Run(() => ExecuteCommand(_connectionService.SshClient ?? throw new InvalidOperationException("SSH client is not available"), "teamviewer info"));

                        progress.Report(("TeamViewer ID retrieved.", 2, 2, 100));
                    }
                );

                if (success)
                {
                    // ExecuteCommand returns an empty string on failure, which ParseTeamViewerID
                    // turns into "Unknown".
                    string teamViewerInfo = await Task.Run(() => ExecuteCommand(_connectionService.SshClient, "teamviewer info"));
                    return ParseTeamViewerID(teamViewerInfo);
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Uses a 30-second timeout, unlike the 10 seconds in GetTeamviewerIDAsync. Connect
        /// exceptions are caught and turned into false.
        /// </summary>
        private async Task<bool> ConnectToSSHWithProgress()
        {
            try
            {
                bool success = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                    "Connecting to SSH...",
                    async (progress, cancellationToken) =>
                    {
                        progress.Report(("Establishing SSH connection...", 0, 1, 0));

                        if (!_connectionService.SshClient.IsConnected)
                        {
                            await Task.Run(() =>
                            {
                                _connectionService.SshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                                _connectionService.SshClient.Connect();
                            });
                        }

                        progress.Report(("SSH connection established.", 1, 1, 100));
                    }
                );

                // The connection is re-checked because dialog success alone does not show that the
                // client is still connected.
                return success && _connectionService.SshClient.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Terse output has colon-separated fields and awk keeps the second, so "*:HomeNet" gives
        /// "HomeNet" and ":Guest" gives "Guest". Blank SSIDs become empty lines, which
        /// ParseNetworks drops.
        /// </summary>
        private async Task<List<string>> FetchAvailableNetworks(string usbWifiInterface)
        {
            string listSSIDsCommand = $"nmcli --terse --fields IN-USE,SSID device wifi list ifname {usbWifiInterface.Trim()} | awk -F: '{{print $2}}'";
            string networkOutput = await Task.Run(() => ExecuteCommand(_connectionService.SshClient, listSSIDsCommand, listSSIDsCommand));
            return ParseNetworks(networkOutput);
        }

        /// <summary>
        /// With an empty list no dialog opens, and the method returns false without a message to
        /// the user.
        /// </summary>
        private async Task<bool> DisplayNetworksAsync(List<string> networks, string usbWifiInterface)
        {
            if (networks.Any())
            {
                return await ShowNetworksAsync(networks, usbWifiInterface);
            }

            LogDiagnostic(
                $"No network-selection dialog was opened because '{usbWifiInterface}' returned an empty SSID list.");
            return false;
        }

        /// <summary>
        /// Picks the scan interface from "nmcli device status" lines, ignoring wifi-p2p. "wlan1
        /// wifi connected Office" is chosen because column four lacks "tem-hotspot", and so is
        /// "wlan2 wifi disconnected --"; lines with fewer than four columns are skipped. Only the
        /// first word of a connection name containing spaces is tested. Null results when there are
        /// no lines, which includes a failed SSH command.
        /// </summary>
        private string? GetUsbWifiInterface(SshClient client)
        {
            // Get all wireless interfaces from nmcli
            string interfaceList = ExecuteCommand(client, "nmcli device status | grep wifi", "nmcli device status | grep wifi");
            var wifiLines = interfaceList
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Contains("wifi") && !line.Contains("wifi-p2p"))
                .ToArray();

            LogDiagnostic(
                wifiLines.Length == 0
                    ? "NetworkManager reported no Wi-Fi interface lines."
                    : $"NetworkManager Wi-Fi candidates ({wifiLines.Length}):{Environment.NewLine}{string.Join(Environment.NewLine, wifiLines.Select(line => "  " + line.Trim()))}");

            // Prefer an interface whose connection is not the hotspot; otherwise fall
            // back to the first Wi-Fi interface listed.
            foreach (var line in wifiLines)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 &&
                    !parts[3].Contains("tem-hotspot", StringComparison.OrdinalIgnoreCase))
                {
                    LogDiagnostic(
                        $"Selected candidate '{parts[0]}' because connection column '{parts[3]}' does not contain 'tem-hotspot'.");
                    return parts[0];
                }

                LogDiagnostic(parts.Length >= 4
                    ? $"Skipped candidate '{parts[0]}' because connection column '{parts[3]}' contains 'tem-hotspot'."
                    : $"Skipped malformed NetworkManager line: {FormatLogValue(line)}");
            }

            // Reached only when every line was skipped, so the fallback can be the hotspot
            // interface or a short line's first column.
            if (wifiLines.Length != 0)
            {
                var fallback = wifiLines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fallback.Length != 0)
                {
                    LogDiagnostic($"No preferred candidate was found; falling back to first Wi-Fi interface '{fallback[0]}'.");
                    return fallback[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Trims each line and drops blank ones; duplicate SSIDs, such as one network seen through
        /// several access points, are kept.
        /// </summary>
        private List<string> ParseNetworks(string networkOutput)
        {
            return networkOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                .Select(ssid => ssid.Trim())
                                .Where(ssid => !string.IsNullOrEmpty(ssid))
                                .ToList();
        }

        /// <summary>
        /// Uses the first line containing "TeamViewer ID:": "TeamViewer ID: 123456789" splits on
        /// ':' into " 123456789", which trims to "123456789". Any text after a second colon on that
        /// line is dropped.
        /// </summary>
        private string ParseTeamViewerID(string teamViewerOutput)
        {
            var lines = teamViewerOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Contains("TeamViewer ID:"))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            return "Unknown";
        }

        /// <summary>
        /// Returns stdout only on exit status 0; a null or disconnected client, a non-zero exit or
        /// an exception all return an empty string, so callers cannot tell failure from empty
        /// output. Logging happens only when commandTextForLog is given, which lets callers log a
        /// redacted form instead of the real command.
        /// </summary>
        private string ExecuteCommand(SshClient? client, string commandText, string? commandTextForLog = null)
        {
            if (client is not { IsConnected: true })
            {
                if (commandTextForLog is not null)
                {
                    LogDiagnostic(
                        "SSH command was not run because the SSH client is unavailable or disconnected: " +
                        commandTextForLog);
                }

                return string.Empty;
            }

            try
            {
                var command = client.CreateCommand(commandText);
                string output = command.Execute();
                if (commandTextForLog is not null)
                {
                    LogDiagnostic(
                        $"SSH command: {commandTextForLog}{Environment.NewLine}" +
                        $"Exit status: {command.ExitStatus}{Environment.NewLine}" +
                        $"stdout:{Environment.NewLine}{FormatCommandOutput(output)}{Environment.NewLine}" +
                        $"stderr:{Environment.NewLine}{FormatCommandOutput(command.Error)}");
                }

                // Output from a non-zero exit is still written to the log above but never
                // returned.
                return command.ExitStatus == 0 ? output : string.Empty;
            }
            catch (Exception ex)
            {
                if (commandTextForLog is not null)
                {
                    LogDiagnostic(
                        $"SSH command threw an exception: {commandTextForLog}{Environment.NewLine}{ex}");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Results are discarded; these commands run only for their log entries, and each runs even
        /// if the one before it failed.
        /// </summary>
        private void CollectInstrumentNetworkDiagnostics(SshClient client)
        {
            ExecuteCommand(
                client,
                "nmcli -f DEVICE,TYPE,STATE,CONNECTION device status",
                "nmcli -f DEVICE,TYPE,STATE,CONNECTION device status");
            ExecuteCommand(client, "nmcli radio wifi", "nmcli radio wifi");
            ExecuteCommand(client, "rfkill list", "rfkill list");
            ExecuteCommand(client, "ip -brief address show", "ip -brief address show");
            ExecuteCommand(client, "lsusb", "lsusb");
        }

        /// <summary>
        /// Logs NetworkManager details and driver information for the chosen interface; the output
        /// is not used by the workflow.
        /// </summary>
        private void CollectSelectedInterfaceDiagnostics(SshClient client, string interfaceName)
        {
            string detailsCommand =
                $"nmcli -f GENERAL.DEVICE,GENERAL.TYPE,GENERAL.STATE,GENERAL.CONNECTION,GENERAL.DRIVER device show {interfaceName}";
            ExecuteCommand(client, detailsCommand, detailsCommand);

            string driverCommand = $"ethtool -i {interfaceName}";
            ExecuteCommand(client, driverCommand, driverCommand);
        }

        /// <summary>
        /// Creates the log directory up front; the log file itself appears on the first append.
        /// </summary>
        private string? InitializeDiagnosticsLog()
        {
            try
            {
                string logDirectory = PlatformConfigurationHelper.GetLogDirectory("ZalraZo");
                Directory.CreateDirectory(logDirectory);
                return Path.Combine(logDirectory, "wifi-diagnostics.log");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void LogDiagnostic(string message)
        {
            // The timestamp includes milliseconds and the UTC offset, so entries written in quick
            // succession can be ordered.
            string entry = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}";

            if (string.IsNullOrWhiteSpace(_wifiDiagnosticsLogPath))
            {
                return;
            }

            try
            {
                // The lock stops concurrent appends from interleaving within this process.
                lock (DiagnosticsLogLock)
                {
                    File.AppendAllText(
                        _wifiDiagnosticsLogPath,
                        entry + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Diagnostic logging must not change the Wi-Fi workflow result.
            }
        }

        /// <summary>
        /// Null or whitespace-only output becomes an explicit "&lt;empty&gt;" marker; trailing
        /// newlines are trimmed so log entries stay compact.
        /// </summary>
        private static string FormatCommandOutput(string? output)
        {
            return string.IsNullOrWhiteSpace(output)
                ? "  <empty>"
                : output.TrimEnd();
        }

        /// <summary>
        /// Used only in log text: O'Brien becomes 'O''Brien', so an SSID's bounds stay visible even
        /// when it has spaces.
        /// </summary>
        private static string FormatLogValue(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Uses POSIX single-quote escaping, where each quote becomes close, escaped quote, reopen:
        /// Joe's gives 'Joe'\''s', and null gives ''. The shell then passes the value as one
        /// literal argument.
        /// </summary>
        private static string QuoteForShell(string? value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        // Shows a dialog to allow the user to select a network and enter a password
        private async Task<bool> ShowNetworksAsync(List<string> networks, string usbWifiInterface)
        {
            try
            {
                var result = await _wifiConnectionService.ShowConnectionDialogAsync(networks);
                if (result != null && !string.IsNullOrEmpty(result.SelectedNetwork))
                {
                    bool connected = await ConnectToSelectedNetworkAsync(
                        result.SelectedNetwork,
                        result.Password,
                        usbWifiInterface);
                    if (connected)
                    {
                        // The address is null on this path, so no address line appears; the
                        // internet status comes from the connect step just run.
                        await ShowConnectedAsync(result.SelectedNetwork, null, _lastInternetStatus);
                    }
                    else
                    {
                        await _messageService.ShowErrorAsync(
                            $"Failed to connect to {result.SelectedNetwork}.",
                            "Wi-Fi Connection Failed");
                    }
                    return connected;
                }
                else
                {
                    await _messageService.ShowErrorAsync("Wi-Fi connection cancelled or no network selected.", "Wi-Fi Connection Aborted");
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Handles connecting to the selected network
        private async Task<bool> ConnectToSelectedNetworkAsync(string networkSSID, string password, string usbWifiInterface)
        {
            try
            {
                return await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
                    "Connecting to Wi-Fi...",
                    async (progress, cancellationToken) =>
                    {
                        progress.Report(("Connecting to selected network...", 0, 2, 0));

                        // Connect to the selected network
                        string connectCommand = $"nmcli device wifi connect {QuoteForShell(networkSSID)} password {QuoteForShell(password)} ifname {usbWifiInterface}";
                        // Only this redacted form is passed for logging, so the password never
                        // reaches the diagnostics file.
                        string redactedConnectCommand = $"nmcli device wifi connect {QuoteForShell(networkSSID)} password \"<redacted>\" ifname {usbWifiInterface}";
                        await Task.Run(() => ExecuteCommand(_connectionService.SshClient, connectCommand, redactedConnectCommand));

                        // Set the route metric for the connection
                        string setMetricCommand = $"nmcli connection modify {QuoteForShell(networkSSID)} ipv4.route-metric 10";
                        await Task.Run(() => ExecuteCommand(_connectionService.SshClient, setMetricCommand, setMetricCommand));

                        // Bring the connection down
                        string connectionDownCommand = $"nmcli connection down {QuoteForShell(networkSSID)}";
                        await Task.Run(() => ExecuteCommand(_connectionService.SshClient, connectionDownCommand, connectionDownCommand));

                        // Bring the connection back up
                        string connectionUpCommand = $"nmcli connection up {QuoteForShell(networkSSID)}";
                        await Task.Run(() => ExecuteCommand(_connectionService.SshClient, connectionUpCommand, connectionUpCommand));

                        // Verify connection
                        progress.Report(("Verifying connection...", 1, 2, 50));
                        // Gives NetworkManager three seconds to settle before the status check.
                        await Task.Delay(3000);
                        string statusCommand = $"nmcli device status | grep {usbWifiInterface}";
                        string status = await Task.Run(() => ExecuteCommand(_connectionService.SshClient, statusCommand, statusCommand));
                        // Passes when the interface's status line contains the SSID text anywhere;
                        // empty output from a failed command fails the check.
                        if (!status.Contains(networkSSID))
                        {
                            throw new Exception($"{usbWifiInterface} did not join {networkSSID}.");
                        }

                        // Check whether the network actually forwards internet. Joining the
                        // network above is not the same as having a route out of it.
                        progress.Report(("Checking internet access...", 2, 3, 80));
                        string internetCommand = InternetCheck.BuildLinuxCommand();
                        // Retries are left to InternetCheck; the log uses the label "internet
                        // check" instead of the command text, and the result is kept in the field
                        // for ShowNetworksAsync.
                        _lastInternetStatus = await InternetCheck.RunWithRetriesAsync(
                            () => Task.Run(() => ExecuteCommand(
                                _connectionService.SshClient,
                                internetCommand,
                                "internet check")));
                        LogDiagnostic(
                            $"Internet after joining '{networkSSID}': {_lastInternetStatus}.");

                        progress.Report(("Wi-Fi connection established.", 3, 3, 100));
                    }
                );
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
