using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Linq;
using System.Management;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using ManagedNativeWifi;
using ZalraZo.Avalonia.Configuration;
using System.Runtime.InteropServices;
using ZalraZo.Avalonia.Platform.Utils;

// XML Library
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
