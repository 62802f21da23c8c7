using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// One auxiliary port entry — port number plus path and baud.
/// </summary>
public record AuxPortEntry(int PortNumber, string Path, string Baud);

/// <summary>
/// Result of the auxiliary setup verification. AllOk is true when every check passed.
/// </summary>
public record AuxSetupVerification(
    bool ComExists,
    string ResolvedComPath,
    bool IniMatches,
    string IniPort,
    string IniBaud,
    bool SapiActive)
{
    /// <summary>
    /// All three checks must pass; a COM path that exists but does not match the INI port or baud
    /// still leaves this false.
    /// </summary>
    public bool AllOk => ComExists && IniMatches && SapiActive;
}

/// <summary>
/// A serial device found on a remote host.
/// </summary>
public record RemoteSerialDevice(
    string Path,
    string ComName,
    string VendorId,
    string ProductId,
    string Serial,
    string InterfaceNum,
    string IdPath,
    string VendorLabel,
    string DisplayName,
    bool IsSupported
);
