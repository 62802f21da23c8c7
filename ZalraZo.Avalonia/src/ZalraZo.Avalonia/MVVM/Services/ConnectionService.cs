using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Renci.SshNet;
using SAPI_Lib.Message;
using SAPI_Lib.Network;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.Instrument;
using ProductType = ZalraZo.Avalonia.MVVM.Services.DataConversion.Models.InstrumentType;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for managing instrument connections.
/// </summary>
public interface IConnectionService : IService
{
    // Properties
    bool IsConnected { get; }
    string ConnectedInstrumentType { get; }
    string ConnectedInstrumentId { get; }
    string SapiVersion { get; }
    string SapiVersion_Rx { get; }
    string FpgaVersion { get; }
    string FpgaVersion_Rx { get; }
    string NodeVersion { get; }
    string LicenseExpiration { get; }
    string LicenseExpiration_Rx { get; }
    string ConnectedWifiName { get; }
    string GatewayIp { get; }
    bool IsLinuxOs { get; }
    bool IsEmbedLinuxOs { get; }
    bool IsTtemInstrument { get; }
    bool OldSapiVersion { get; }
    bool AllowedUploadProtocols { get; }
    bool IsReceiverAvailable { get; }
    string? RxSourceHost { get; }
    string? RxSourceHostFallbackReason { get; }
    string? TxSourceHost { get; }

    // Events
    event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

    // Connection Management
    /// <summary>
    /// Connect to a TEM instrument.
    /// </summary>
    /// <param name="isUserInitiated">True if this connection attempt was initiated by a user action (not auto-reconnect)</param>
    /// <param name="preResolvedHost">Optional pre-resolved host from HostResolutionService to avoid duplicate resolution</param>
    Task<bool> ConnectAsync(bool isUserInitiated = false, HostResolutionResult? preResolvedHost = null);

    /// <summary>
    /// Disconnect from a TEM instrument.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Ping a specific host to check if it's reachable.
    /// </summary>
    Task<bool> PingHostAsync(string host, int timeout = 5000);

    /// <summary>
    /// Power off the connected TEM instrument.
    /// </summary>
    Task PowerOffInstrumentAsync();

    // Retrieving Information
    Task GetAllApiVersionInfoAsync();

    // SSH and SFTP
    SftpClient? SftpClient { get; }
    SshClient? SshClient { get; }

    /// <summary>
    /// Determines the host address for connection by checking both WiFi and ethernet methods.
    /// </summary>
    /// <param name="validateWifi">Whether to validate WiFi connection status before checking host reachability</param>
    /// <returns>Host resolution result containing the IP address and metadata, or null if no host credentials</returns>
    Task<HostResolutionResult?> DetermineHostAsync(bool validateWifi);

    /// <summary>
    /// Validates the current connection by performing a lightweight SSH stat check.
    /// Attempts reconnection if the session is stale or no longer active.
    /// </summary>
    /// <returns>True if the connection is valid or was successfully re-established; false otherwise.</returns>
    Task<bool> ValidateConnectionAsync();

    /// <summary>
    /// Starts health-check monitoring that runs independently of file transfers.
    /// Checks the SSH connection every 5 seconds and attempts reconnection if lost.
    /// </summary>
    void StartConnectionMonitoring();

    /// <summary>
    /// Stops the health-check monitoring timer.
    /// </summary>
    void StopConnectionMonitoring();
}

/// <summary>
/// Opens and watches the SSH/SFTP link to the instrument. The host is the manual address from the
/// settings or, for "Automatic", the gateway of this computer's Wi-Fi. After connecting it reads the
/// instrument's OS, its Sapi.ini topology (Tx/Rx hosts and SAPI ports) and asks each node's SAPI
/// service for its Status (versions, instrument type and id, licence expiry, which is only reported).
/// </summary>
public class ConnectionService : IConnectionService
{
    private const int SshPort = 22;
    private const string AutomaticHost = "Automatic";
    private const string LinuxInstrumentDirectory = "/media/tem/teminstrument/";
    private const string WindowsInstrumentDirectory = "/C:/sTEM/";
    private const string LinuxNodeAppDirectory = "/home/admin/Node_Js/";
    private const string WindowsNodeAppDirectory = "/C:/Node_Js/";
    private const string RequestingText = "Requesting...";
    private const string NotAvailableText = "Information not available";

    private static readonly string[] NodeAppNames = { "ttem", "stem", "xtem", "dtem", "tem2go" };
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SapiReplyTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RemoteCommandTimeout = TimeSpan.FromSeconds(15);

    private readonly IConfigurationService _configurationService;
    private readonly IMessageService _messageService;
    private readonly ProcessRunner _processRunner = new();
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private readonly object _monitorLock = new();

    private Timer? _monitorTimer;
    private int _monitorBusy;
    private HostResolutionResult? _connectedHost;
    private SapiIniTopology _topology = SapiIniTopology.Empty;
    private bool _lastReportedConnected;

    // Receiver host read at an earlier connect, used when Sapi.ini cannot be read at a reconnect to the same host.
    private string? _previousRxHost;
    private string? _previousRxHostOwner;

    public ConnectionService(IConfigurationService configurationService, IMessageService messageService)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
    }

    public string ServiceName => "Connection Service";

    public bool IsConnected => SshClient?.IsConnected == true && SftpClient?.IsConnected == true;
    public string ConnectedInstrumentType { get; private set; } = string.Empty;
    public string ConnectedInstrumentId { get; private set; } = string.Empty;
    public string SapiVersion { get; private set; } = string.Empty;
    public string SapiVersion_Rx { get; private set; } = string.Empty;
    public string FpgaVersion { get; private set; } = string.Empty;
    public string FpgaVersion_Rx { get; private set; } = string.Empty;
    public string NodeVersion { get; private set; } = string.Empty;
    public string LicenseExpiration { get; private set; } = string.Empty;
    public string LicenseExpiration_Rx { get; private set; } = string.Empty;
    public string ConnectedWifiName { get; private set; } = string.Empty;
    public string GatewayIp { get; private set; } = string.Empty;
    public bool IsLinuxOs { get; private set; }
    public bool IsEmbedLinuxOs { get; private set; }
    public bool IsTtemInstrument => InstrumentArchitectureClassifier.FromHeader(ConnectedInstrumentType) == ProductType.TTEM;
    public bool OldSapiVersion { get; private set; }
    public bool AllowedUploadProtocols { get; private set; }
    public bool IsReceiverAvailable { get; private set; } = true;
    public string? RxSourceHost { get; private set; }
    public string? RxSourceHostFallbackReason { get; private set; }
    public string? TxSourceHost { get; private set; }

    public SftpClient? SftpClient { get; private set; }
    public SshClient? SshClient { get; private set; }

    public event EventHandler<ConnectionStatusEventArgs>? ConnectionStatusChanged;

    public async Task<HostResolutionResult?> DetermineHostAsync(bool validateWifi)
    {
        var configuredHost = _configurationService.GetSetting<string>("Connection.InstrumentIPAddress", AutomaticHost)?.Trim() ?? string.Empty;
        var username = _configurationService.GetSetting<string>("Connection.Username", string.Empty);
        if (string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        var wifi = await FindComputerWifiAsync();
        ConnectedWifiName = wifi?.Name ?? string.Empty;
        GatewayIp = wifi?.Gateway ?? string.Empty;

        if (configuredHost.Length > 0 && !string.Equals(configuredHost, AutomaticHost, StringComparison.OrdinalIgnoreCase))
        {
            // A manual address is used as given; when asked, it counts as valid only if it answers.
            var reachable = !validateWifi || await PingHostAsync(configuredHost);
            return new HostResolutionResult(reachable, configuredHost, ConnectedWifiName);
        }

        if (wifi is { } network)
        {
            var valid = !validateWifi || await PingHostAsync(network.Gateway);
            return new HostResolutionResult(valid, network.Gateway, network.Name);
        }

        // No Wi-Fi with a gateway: the address the user gave before, or ask for one when the user started the connect.
        var userProvided = _configurationService.GetSetting<string>("Connection.UserProvidedIPAddress", string.Empty)?.Trim() ?? string.Empty;
        if (!validateWifi)
        {
            return new HostResolutionResult(false, userProvided, string.Empty);
        }

        var entered = (await _messageService.ShowInputDialogAsync(
            "No Wi-Fi connection to an instrument was found on this computer.\n\nEnter the instrument's IP address to connect over another network:",
            "Instrument Address",
            userProvided))?.Trim() ?? string.Empty;

        if (entered.Length > 0 && Uri.CheckHostName(entered) == UriHostNameType.Unknown)
        {
            await _messageService.ShowErrorAsync($"'{entered}' is not an IP address or host name.", "Instrument Address");
            entered = string.Empty;
        }

        if (entered.Length > 0 && !string.Equals(entered, userProvided, StringComparison.OrdinalIgnoreCase))
        {
            await _configurationService.UpdateSettingAsync("Connection.UserProvidedIPAddress", entered);
        }

        return new HostResolutionResult(false, entered, string.Empty);
    }

    public async Task<bool> ConnectAsync(bool isUserInitiated = false, HostResolutionResult? preResolvedHost = null)
    {
        // Connects and disconnects run one at a time. The semaphore is not re-entrant, so nothing
        // called while it is held may call ConnectAsync or DisconnectAsync.
        await _connectLock.WaitAsync();
        try
        {
            // A pre-resolved host skips resolution. A reconnect passes the earlier host, so it
            // neither prompts nor looks for another address.
            var resolution = preResolvedHost ?? await DetermineHostAsync(isUserInitiated);
            if (resolution is null || string.IsNullOrWhiteSpace(resolution.HostIp))
            {
                // Null means no user name is set. A blank host with a non-null result means no
                // address was found; that fails without a message.
                if (isUserInitiated && resolution is null)
                {
                    await _messageService.ShowErrorAsync("No user name is set for the instrument. Enter it in Settings.", "Connection Failed");
                }

                return false;
            }

            // A reconnect started from a monitor tick disposes the timer that is running it.
            // Monitoring restarts only when the connect succeeds, so after a failed connect
            // nothing reconnects on its own.
            StopConnectionMonitoring();
            // Old clients and instrument values are cleared first, so nothing from a previous
            // instrument survives a failed connect.
            await Task.Run(CloseClients);
            ResetInstrumentState();

            var host = resolution.HostIp.Trim();
            var username = _configurationService.GetSetting<string>("Connection.Username", "admin");
            var password = _configurationService.GetSetting<string>("Connection.Password", "admin") ?? string.Empty;
            var timeoutSeconds = _configurationService.GetSetting<int>("Connection.ConnectionTimeoutSeconds", PlatformConfigurationHelper.GetDefaultTimeoutMs() / 1000);
            // A setting of zero or less falls back to the platform default. The whole-second
            // division turns a 2500 ms default into 2 s.
            var timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : PlatformConfigurationHelper.GetDefaultTimeoutMs() / 1000);
            var attempts = Math.Max(1, _configurationService.GetSetting<int>("Connection.RetryAttempts", 3));

            Exception? lastError = null;
            // At least one attempt is made. The loop stops as soon as both clients are connected.
            for (var attempt = 1; attempt <= attempts && !IsConnected; attempt++)
            {
                try
                {
                    await Task.Run(() => OpenClients(host, username, password, timeout));
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // One client may have connected before the other failed. IsConnected needs
                    // both, so the pair is closed before the next try.
                    await Task.Run(CloseClients);
                    if (ex is Renci.SshNet.Common.SshAuthenticationException)
                    {
                        // Wrong credentials would fail again on every retry.
                        break;
                    }
                }
            }

            if (!IsConnected)
            {
                RaiseStatus(false, $"Connection to {host} failed");
                if (isUserInitiated)
                {
                    await _messageService.ShowErrorAsync(
                        $"Could not connect to the instrument at {host}.\n\n{lastError?.Message}",
                        "Connection Failed");
                }

                return false;
            }

            // Set only after a successful connect. GetAllApiVersionInfoAsync and
            // ValidateConnectionAsync need it, and the copy holds the trimmed host.
            _connectedHost = resolution with { HostIp = host };
            // This must run before the status request, because Sapi.ini supplies the SAPI ports
            // and the receiver host. Without a port no status is asked for.
            await Task.Run(() => ReadInstrumentDetails(host));

            try
            {
                // This sets the instrument type. ReadNodeVersion and
                // UpdateReceiverAvailabilityAsync below depend on it, and the receiver check also
                // uses SapiVersion_Rx.
                await GetAllApiVersionInfoAsync();
            }
            catch (InvalidOperationException)
            {
                // The link dropped while reading; the monitor below reports it.
            }

            NodeVersion = await Task.Run(ReadNodeVersion);
            await UpdateReceiverAvailabilityAsync();

            RaiseStatus(true, $"Connected to {host}");
            StartConnectionMonitoring();
            return true;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            StopConnectionMonitoring();
            // "Disconnected" is raised only when something was open, so repeated calls send no
            // repeated events.
            var hadClients = SshClient != null || SftpClient != null;
            // Cleared before closing, so a check already under way returns false instead of
            // reconnecting.
            _connectedHost = null;
            await Task.Run(CloseClients);
            ResetInstrumentState();
            if (hadClients)
            {
                RaiseStatus(false, "Disconnected");
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task<bool> PingHostAsync(string host, int timeout = 5000)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host.Trim(), timeout);
            return reply.Status == IPStatus.Success;
        }
        catch (Exception ex) when (ex is PingException or SocketException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    public async Task PowerOffInstrumentAsync()
    {
        var ssh = SshClient;
        if (ssh is not { IsConnected: true })
        {
            throw new InvalidOperationException("The instrument is not connected.");
        }

        // On Linux, "sudo -n" fails rather than asking for a password, and systemctl is tried
        // next.
        var command = IsLinuxOs ? "sudo -n poweroff || systemctl poweroff" : "shutdown /s /t 0";
        // The link drops during shutdown. A running monitor would treat that as a loss and
        // reconnect.
        StopConnectionMonitoring();

        var (exitStatus, error) = await Task.Run(() =>
        {
            try
            {
                using var sshCommand = ssh.CreateCommand(command);
                sshCommand.CommandTimeout = RemoteCommandTimeout;
                sshCommand.Execute();
                return (sshCommand.ExitStatus, sshCommand.Error ?? string.Empty);
            }
            catch (Renci.SshNet.Common.SshConnectionException)
            {
                // The instrument closed the link while shutting down.
                return ((int?)null, string.Empty);
            }
        });

        // A null status means the link closed during shutdown and counts as success. Only a
        // non-zero code counts as failure, and that restores monitoring.
        if (exitStatus is int code && code != 0)
        {
            StartConnectionMonitoring();
            throw new InvalidOperationException($"The instrument did not power off (exit code {code}): {error.Trim()}");
        }

        await DisconnectAsync();
    }

    public async Task GetAllApiVersionInfoAsync()
    {
        var connectedHost = _connectedHost?.HostIp;
        if (!IsConnected || connectedHost is null)
        {
            throw new InvalidOperationException("The instrument is not connected.");
        }

        // Placeholders are shown while the requests wait, up to several seconds each.
        SapiVersion = FpgaVersion = LicenseExpiration = RequestingText;
        SapiVersion_Rx = FpgaVersion_Rx = LicenseExpiration_Rx = RequestingText;

        var instrumentPort = _topology.Instrument.SapiServicePort;
        // The Sapi.ini host is tried first, then the host SSH reached. Blank and repeated entries
        // are skipped.
        var transmitter = await RequestSapiStatusAsync(new[] { _topology.Instrument.HostIp, connectedHost }, instrumentPort);
        ApplyStatus(transmitter, isReceiver: false);

        var receiver = string.IsNullOrWhiteSpace(RxSourceHost)
            ? null
            : await RequestSapiStatusAsync(new[] { RxSourceHost }, _topology.Remote.SapiServicePort ?? instrumentPort);
        // A null receiver status sets the Rx fields to "Information not available". Only the
        // transmitter status affects OldSapiVersion, type and id.
        ApplyStatus(receiver, isReceiver: true);
    }

    public async Task<bool> ValidateConnectionAsync()
    {
        var host = _connectedHost;
        if (host is null || SshClient is null || SftpClient is null)
        {
            return false;
        }

        if (await Task.Run(IsSessionAlive))
        {
            // A status is raised only on a change, so the 5 s checks do not repeat events.
            if (!_lastReportedConnected)
            {
                RaiseStatus(true, $"Connected to {host.HostIp}");
            }

            return true;
        }

        if (_lastReportedConnected)
        {
            RaiseStatus(false, "Connection lost. Reconnecting...");
        }

        // This is not user-initiated, so a failed reconnect shows no dialogs.
        return await ConnectAsync(false, host);
    }

    public void StartConnectionMonitoring()
    {
        lock (_monitorLock)
        {
            // Created only once while running. The tick's task is discarded, so MonitorTickAsync
            // must catch its own errors; an unobserved failure would otherwise be lost.
            _monitorTimer ??= new Timer(_ => _ = MonitorTickAsync(), null, MonitorInterval, MonitorInterval);
        }
    }

    public void StopConnectionMonitoring()
    {
        lock (_monitorLock)
        {
            _monitorTimer?.Dispose();
            _monitorTimer = null;
        }
    }

    private async Task MonitorTickAsync()
    {
        // A reconnect inside a tick can last several connect timeouts, far longer than the 5 s
        // interval. Later ticks return at once until it finishes, so checks never overlap.
        if (Interlocked.Exchange(ref _monitorBusy, 1) == 1)
        {
            return;
        }

        try
        {
            await ValidateConnectionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseStatus(false, $"Connection check failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _monitorBusy, 0);
        }
    }

    private void OpenClients(string host, string username, string password, TimeSpan timeout)
    {
        ConnectionInfo CreateConnectionInfo()
        {
            // Every keyboard-interactive prompt is answered with the password, for servers that do
            // not offer plain password login.
            var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(username);
            keyboardInteractive.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    prompt.Response = password;
                }
            };

            return new ConnectionInfo(host, SshPort, username,
                new PasswordAuthenticationMethod(username, password),
                keyboardInteractive)
            {
                Timeout = timeout
            };
        }

        // Each client gets its own ConnectionInfo built from the same values.
        var ssh = new SshClient(CreateConnectionInfo()) { KeepAliveInterval = TimeSpan.FromSeconds(15) };
        var sftp = new SftpClient(CreateConnectionInfo()) { KeepAliveInterval = TimeSpan.FromSeconds(15), OperationTimeout = timeout };
        // Stored before Connect, so that when Connect throws, CloseClients can still dispose both
        // clients.
        SshClient = ssh;
        SftpClient = sftp;
        ssh.Connect();
        sftp.Connect();
    }

    private void CloseClients()
    {
        // SFTP is closed before SSH. A failing Disconnect is ignored, and Dispose always runs.
        foreach (var client in new BaseClient?[] { SftpClient, SshClient })
        {
            try
            {
                if (client?.IsConnected == true)
                {
                    client.Disconnect();
                }
            }
            catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The link is already gone.
            }

            client?.Dispose();
        }

        SftpClient = null;
        SshClient = null;
    }

    private void ResetInstrumentState()
    {
        _topology = SapiIniTopology.Empty;
        ConnectedInstrumentType = ConnectedInstrumentId = string.Empty;
        SapiVersion = SapiVersion_Rx = FpgaVersion = FpgaVersion_Rx = string.Empty;
        LicenseExpiration = LicenseExpiration_Rx = NodeVersion = string.Empty;
        IsLinuxOs = IsEmbedLinuxOs = OldSapiVersion = AllowedUploadProtocols = false;
        IsReceiverAvailable = true;
        RxSourceHost = RxSourceHostFallbackReason = TxSourceHost = null;
    }

    private bool IsSessionAlive()
    {
        try
        {
            var sftp = SftpClient;
            // IsConnected can stay true on a dead link. The stat call is a real round trip that
            // proves the session answers.
            return SshClient?.IsConnected == true && sftp?.IsConnected == true &&
                   sftp.GetAttributes(sftp.WorkingDirectory) != null;
        }
        catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or SocketException or ObjectDisposedException or InvalidOperationException or TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Reads the instrument's OS, its host name, its Sapi.ini topology and whether it has a protocol folder.</summary>
    private void ReadInstrumentDetails(string host)
    {
        // RunRemote returns empty on failure, so the uname array may be empty. The working
        // directory is then the only Linux evidence.
        var uname = RunRemote("uname -sm").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var workingDirectory = SftpClient?.WorkingDirectory ?? string.Empty;
        IsLinuxOs = (uname.Length > 0 && uname[0].Equals("Linux", StringComparison.OrdinalIgnoreCase))
                    || workingDirectory.Contains("/home") || workingDirectory.Contains("/root");
        // Embedded means Linux on an ARM or aarch64 machine.
        IsEmbedLinuxOs = IsLinuxOs && uname.Length > 1 &&
                         (uname[1].StartsWith("arm", StringComparison.OrdinalIgnoreCase) ||
                          uname[1].StartsWith("aarch64", StringComparison.OrdinalIgnoreCase));
        // A provisional id; a non-blank BoxID from the SAPI status replaces it.
        ConnectedInstrumentId = RunRemote("hostname");

        var instrumentDirectory = IsLinuxOs ? LinuxInstrumentDirectory : WindowsInstrumentDirectory;
        try
        {
            _topology = SapiIniTopologyReader.Read(SftpClient!, instrumentDirectory + "Sapi/Sapi.ini");
            TxSourceHost = string.IsNullOrWhiteSpace(_topology.Instrument.HostIp) ? null : _topology.Instrument.HostIp.Trim();
            RxSourceHost = string.IsNullOrWhiteSpace(_topology.Remote.HostIp) ? null : _topology.Remote.HostIp.Trim();
            RxSourceHostFallbackReason = null;
            // Remembered with its host, so the fallback below is used only when reconnecting to
            // the same address.
            _previousRxHost = RxSourceHost;
            _previousRxHostOwner = host;
        }
        catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or IOException or InvalidOperationException)
        {
            _topology = SapiIniTopology.Empty;
            // For any other host, RxSourceHost stays null after the reset, and TxSourceHost stays
            // null in either case.
            if (!string.IsNullOrWhiteSpace(_previousRxHost) && string.Equals(_previousRxHostOwner, host, StringComparison.OrdinalIgnoreCase))
            {
                RxSourceHost = _previousRxHost;
                RxSourceHostFallbackReason = $"Sapi.ini could not be read when the instrument connected ({ex.Message.TrimEnd('.')}), " +
                                             "so the receiver IP from the previous connection is used.";
            }
        }

        AllowedUploadProtocols = SafeExists(instrumentDirectory + "Protocols");
    }

    /// <summary>Reads the Node app's <c>const version =</c> line, trying the connected instrument type's app first.</summary>
    private string ReadNodeVersion()
    {
        var sftp = SftpClient;
        if (sftp is null)
        {
            return string.Empty;
        }

        // The lowercased display name, with a trailing 'p' removed, is matched against
        // NodeAppNames. OrderBy is stable, so with no match the list order stays as written.
        var ownApp = InstrumentArchitectureClassifier.Classify(ConnectedInstrumentType).DisplayName.ToLowerInvariant().TrimEnd('p');
        var directory = IsLinuxOs ? LinuxNodeAppDirectory : WindowsNodeAppDirectory;
        foreach (var app in NodeAppNames.OrderBy(name => name == ownApp ? 0 : 1))
        {
            var path = directory + app + "_app.js";
            if (!SafeExists(path))
            {
                continue;
            }

            try
            {
                using var stream = new MemoryStream();
                sftp.DownloadFile(path, stream);
                var line = System.Text.Encoding.UTF8.GetString(stream.ToArray())
                    .Split('\n')
                    .FirstOrDefault(l => l.Contains("const version ="));
                var parts = line?.Split('=');
                // Only a line with a single '=' is used. For example, const version = "1.2.3";
                // gives 1.2.3.
                if (parts is { Length: 2 })
                {
                    return parts[1].Trim().Trim(';').Trim('"');
                }
            }
            catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or IOException)
            {
                // A read error ends the search; the remaining apps are not tried.
                return NotAvailableText;
            }
        }

        return NotAvailableText;
    }

    private async Task UpdateReceiverAvailabilityAsync()
    {
        if (!InstrumentArchitectureClassifier.IsDistributedInstrumentType(ConnectedInstrumentType))
        {
            IsReceiverAvailable = true;
            return;
        }

        var rxHost = RxSourceHost;
        if (string.IsNullOrWhiteSpace(rxHost))
        {
            IsReceiverAvailable = false;
            return;
        }

        // A receiver that answered the status request needs no ping.
        if (!string.IsNullOrWhiteSpace(SapiVersion_Rx) && SapiVersion_Rx != NotAvailableText)
        {
            IsReceiverAvailable = true;
            return;
        }

        // Asked from the instrument, which can reach its own receiver.
        var output = await Task.Run(() => IsLinuxOs
            ? RunRemote($"ping -c 1 -W 2 {RemoteUpdateCommands.QuoteLinux(rxHost)}")
            : RunRemote($"ping -n 1 -w 2000 {rxHost}"));
        // A reply is recognised by the "received" count lines or a "TTL=" reply line. Any other
        // output, including empty output from a failed command, counts as unavailable.
        IsReceiverAvailable = output.Contains("1 received") || output.Contains("1 packets received") || output.Contains("TTL=");
    }

    private void ApplyStatus(SapiStatus? status, bool isReceiver)
    {
        string Text(string? value) => string.IsNullOrWhiteSpace(value) ? NotAvailableText : value.Trim();

        var sapiVersion = Text(status?.SapiVersion);
        var fpgaVersion = Text(status?.FirmwareVersion);
        var licence = Text(FormatLicenseExpiration(status?.LicenseExpiration));

        if (isReceiver)
        {
            SapiVersion_Rx = sapiVersion;
            FpgaVersion_Rx = fpgaVersion;
            LicenseExpiration_Rx = licence;
            return;
        }

        SapiVersion = sapiVersion;
        FpgaVersion = fpgaVersion;
        LicenseExpiration = licence;

        // A SAPI that answers the status request with an error, or without its version, predates the version report.
        OldSapiVersion = status != null && (!status.Answered || string.IsNullOrWhiteSpace(status.SapiVersion));

        // Only non-blank values overwrite, so the host name stays as the id when BoxID is absent.
        if (!string.IsNullOrWhiteSpace(status?.InstrumentType))
        {
            ConnectedInstrumentType = status.InstrumentType.Trim();
        }

        if (!string.IsNullOrWhiteSpace(status?.BoxId))
        {
            ConnectedInstrumentId = status.BoxId.Trim();
        }
    }

    /// <summary>The expiry as SAPI reports it, shortened to its date; non-dates (e.g. "NA") pass unchanged.</summary>
    private static string? FormatLicenseExpiration(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Dates are written as yyyy-MM-dd, dropping any time of day. Text that does not parse is
        // kept as reported.
        return DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value.Trim();
    }

    private void RaiseStatus(bool connected, string status)
    {
        // Recorded even with no subscribers, so ValidateConnectionAsync still sees the true last
        // state.
        _lastReportedConnected = connected;
        var handler = ConnectionStatusChanged;
        if (handler is null)
        {
            return;
        }

        var args = new ConnectionStatusEventArgs
        {
            IsConnected = connected,
            Status = status,
            InstrumentId = ConnectedInstrumentId,
            InstrumentType = ConnectedInstrumentType,
            IsReceiverAvailable = IsReceiverAvailable
        };

        // Subscribers are always called on the UI thread: directly when already on it, otherwise
        // posted.
        if (Dispatcher.UIThread.CheckAccess())
        {
            handler(this, args);
        }
        else
        {
            Dispatcher.UIThread.Post(() => handler(this, args));
        }
    }

    /// <summary>Runs a short command on the instrument; its trimmed output, or empty when it fails.</summary>
    private string RunRemote(string command)
    {
        var ssh = SshClient;
        if (ssh is not { IsConnected: true })
        {
            return string.Empty;
        }

        try
        {
            using var sshCommand = ssh.CreateCommand(command);
            sshCommand.CommandTimeout = RemoteCommandTimeout;
            var output = sshCommand.Execute();
            // A non-zero exit gives empty output, the same as a failure.
            return sshCommand.ExitStatus == 0 ? output.Trim() : string.Empty;
        }
        catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or SocketException or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    private bool SafeExists(string path)
    {
        try
        {
            return SftpClient?.Exists(path) == true;
        }
        catch (Exception ex) when (ex is Renci.SshNet.Common.SshException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The first up Wi-Fi interface of this computer with an IPv4 gateway: its network name and gateway.</summary>
    private async Task<(string Name, string Gateway)?> FindComputerWifiAsync()
    {
        var networkNames = await ReadWifiNetworkNamesAsync();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            return null;
        }

        foreach (var nic in interfaces)
        {
            // An interface counts if it is typed as wireless or if nmcli/netsh named a Wi-Fi
            // network for it.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 && !networkNames.ContainsKey(nic.Name)))
            {
                continue;
            }

            IPAddress? gateway;
            try
            {
                gateway = nic.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(a));
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
            {
                continue;
            }

            if (gateway != null)
            {
                // Falls back to the interface name when no network name was read.
                return (networkNames.TryGetValue(nic.Name, out var name) ? name : nic.Name, gateway.ToString());
            }
        }

        return null;
    }

    /// <summary>
    /// Connected Wi-Fi network per interface name: from nmcli on Linux and netsh on Windows, which .NET does not report.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadWifiNetworkNamesAsync()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // On other systems no names are read, and only the interface type picks the Wi-Fi.
        var (program, arguments) = OperatingSystem.IsLinux() ? ("nmcli", "-t -f DEVICE,TYPE,STATE,CONNECTION device status")
            : OperatingSystem.IsWindows() ? ("netsh", "wlan show interfaces")
            : (string.Empty, string.Empty);
        if (program.Length == 0)
        {
            return names;
        }

        string output;
        try
        {
            // A hung tool is cancelled after 5 s, leaving no names.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await _processRunner.RunAsync(program, arguments, timeout.Token);
            output = result.IsSuccess ? result.StandardOutput : string.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or IOException)
        {
            return names;
        }

        var currentInterface = string.Empty;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            if (OperatingSystem.IsLinux())
            {
                // nmcli terse output escapes ':' inside values as "\:".
                var fields = line.Replace("\\:", "\u0001").Split(':').Select(f => f.Replace('\u0001', ':')).ToArray();
                // StartsWith also accepts states whose text begins with "connected".
                if (fields.Length >= 4 && fields[1] == "wifi" && fields[2].StartsWith("connected", StringComparison.Ordinal) && fields[3].Length > 0)
                {
                    names[fields[0]] = fields[3];
                }

                continue;
            }

            // Only the first colon splits, so values that contain colons stay whole.
            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                currentInterface = value;
            }
            else if (key.Equals("SSID", StringComparison.OrdinalIgnoreCase) && currentInterface.Length > 0)
            {
                names[currentInterface] = value;
            }
        }

        return names;
    }

    /// <summary>
    /// Answered is false for an Error reply or a reply that cannot be parsed; all text fields are
    /// then empty.
    /// </summary>
    private sealed record SapiStatus(bool Answered, string InstrumentType, string BoxId, string SapiVersion, string FirmwareVersion, string LicenseExpiration);

    /// <summary>Asks the SAPI service at each candidate host in turn, at the port Sapi.ini names, for its Status.</summary>
    private static async Task<SapiStatus?> RequestSapiStatusAsync(IEnumerable<string?> hosts, int? port)
    {
        // Without a port in Sapi.ini, no request is made.
        if (port is not int sapiPort || sapiPort <= 0)
        {
            return null;
        }

        foreach (var host in hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IPAddress? address = null;
            try
            {
                address = IPAddress.TryParse(host, out var parsed)
                    ? parsed
                    : (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                address = null;
            }

            var status = address is null ? null : await RequestSapiStatusAsync(address, sapiPort);
            if (status != null)
            {
                return status;
            }
        }

        return null;
    }

    private static async Task<SapiStatus?> RequestSapiStatusAsync(IPAddress address, int port)
    {
        using var client = new SapiClient();
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reply = new TaskCompletionSource<MessageEventArgs?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Connected += (_, _) => connected.TrySetResult(true);
        client.Disconnected += (_, _) =>
        {
            connected.TrySetResult(false);
            reply.TrySetResult(null);
        };
        client.Received += (_, args) =>
        {
            // Only Status or Error replies complete the wait; other messages are ignored.
            if (args.MsgType == CommandType.Status || args.MsgType == CommandType.Error)
            {
                reply.TrySetResult(args);
            }
        };

        client.Connect(address, port);
        // The client's own connect timeout plus one second of grace. A Disconnected event ends the
        // wait early with false.
        var connectWait = Task.Delay(client.ConnectTimeoutMs + 1000);
        if (await Task.WhenAny(connected.Task, connectWait) != connected.Task || !connected.Task.Result)
        {
            return null;
        }

        try
        {
            client.SendCommand(CommandType.StatusRequest);
        }
        catch (SocketException)
        {
            return null;
        }

        // Null after 5 s, or when the link closes first.
        var answer = await Task.WhenAny(reply.Task, Task.Delay(SapiReplyTimeout)) == reply.Task ? reply.Task.Result : null;
        client.Disconnect();
        return answer is null ? null : ParseStatus(answer);
    }

    private static SapiStatus ParseStatus(MessageEventArgs message)
    {
        // An Error reply still counts as an answer but marks the SAPI as old through Answered =
        // false.
        if (message.MsgType == CommandType.Error)
        {
            return new SapiStatus(false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        try
        {
            using var document = JsonDocument.Parse(message.JsonString);
            var status = document.RootElement.EnumerateObject()
                .FirstOrDefault(p => p.Name.Equals("Status", StringComparison.OrdinalIgnoreCase)).Value;

            string Field(string name)
            {
                if (status.ValueKind != JsonValueKind.Object)
                {
                    return string.Empty;
                }

                var property = status.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    JsonValueKind.Number => property.Value.GetRawText(),
                    _ => string.Empty
                };
            }

            return new SapiStatus(true, Field("InstrumentType"), Field("BoxID"), Field("SAPIVersion"), Field("FirmwareVersion"), Field("LicenseExpiration"));
        }
        catch (JsonException)
        {
            // SapiLib's decoder could not read it either (its MsgObject is null then).
            return new SapiStatus(false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }
}
