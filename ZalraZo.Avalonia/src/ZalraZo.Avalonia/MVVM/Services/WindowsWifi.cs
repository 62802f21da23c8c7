using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>One network the instrument's own radio can see.</summary>
internal sealed record WindowsWifiNetwork(string Ssid, string Authentication);

/// <summary>What a scan of the instrument's radio found, and the name of that radio.</summary>
internal sealed record WindowsWifiScan(string InterfaceName, IReadOnlyList<WindowsWifiNetwork> Networks);

/// <summary>
/// Scans for, saves and joins Wi-Fi networks on the instrument's Windows host through a remote shell.
/// The password travels inside a base64-encoded profile.
/// </summary>
internal static class WindowsWifi
{
    /// <summary>Windows interface metric given to the Wi-Fi adapter once it is connected.</summary>
    internal const int InterfaceMetric = 10;

    private const int ConnectTimeoutSeconds = 30;

    /// <summary>
    /// Defines <c>Invoke-Netsh</c>, which runs netsh.exe, reads its whole output before waiting
    /// for it to exit, and returns the exit code and that output.
    /// </summary>
    private const string NetshFunction =
        "function Invoke-Netsh([string]$arguments) { " +
            "$psi = New-Object System.Diagnostics.ProcessStartInfo; " +
            "$psi.FileName = 'netsh.exe'; " +
            "$psi.Arguments = $arguments; " +
            "$psi.UseShellExecute = $false; " +
            "$psi.RedirectStandardOutput = $true; " +
            "$psi.RedirectStandardError = $true; " +
            "$psi.CreateNoWindow = $true; " +
            "$process = [System.Diagnostics.Process]::Start($psi); " +
            "$output = $process.StandardOutput.ReadToEnd(); " +
            "$process.WaitForExit(); " +
            "[pscustomobject]@{ ExitCode = $process.ExitCode; Output = $output } " +
        "}; ";

    /// <summary>
    /// Finds the one Wi-Fi adapter. <c>NdisPhysicalMedium 9</c> is Wireless LAN.
    /// </summary>
    private const string FindAdapter =
        "$adapter = @(Get-NetAdapter | Where-Object { $_.NdisPhysicalMedium -eq 9 -and $_.Status -ne 'Disabled' }) | Select-Object -First 1; " +
        "if (!$adapter) { throw 'This instrument has no enabled Wi-Fi adapter.' }; ";

    /// <summary>
    /// Builds the scan script.
    /// </summary>
    /// <remarks>
    /// The throw's message is parenthesised so PowerShell reads it as one expression.
    /// </remarks>
    internal static string BuildScanScript() =>
        NetshFunction +
        FindAdapter +
        // "INTERFACE=" first, so the caller learns the adapter's name.
        "'INTERFACE=' + $adapter.Name; " +
        "$scan = Invoke-Netsh 'wlan show networks mode=bssid'; " +
        "if ($scan.ExitCode -ne 0) { throw ('The Wi-Fi scan failed: ' + $scan.Output.Trim()) }; " +
        "$scan.Output";

    /// <summary>
    /// Parses <c>netsh wlan show networks mode=bssid</c> output, preceded by the <c>INTERFACE=</c> line.
    /// </summary>
    internal static WindowsWifiScan ParseScan(string output)
    {
        var interfaceName = string.Empty;
        var networks = new List<WindowsWifiNetwork>();
        string? ssid = null;
        var authentication = string.Empty;

        void Keep()
        {
            if (!string.IsNullOrEmpty(ssid) && networks.All(n => n.Ssid != ssid))
            {
                networks.Add(new WindowsWifiNetwork(ssid, authentication));
            }
        }

        foreach (var line in (output ?? string.Empty).Split('\n'))
        {
            var text = line.TrimEnd('\r');
            if (text.StartsWith("INTERFACE=", StringComparison.Ordinal))
            {
                interfaceName = text["INTERFACE=".Length..].Trim();
                continue;
            }

            // "SSID 1 : Lab Wi-Fi", but "BSSID 1" and the summary's "SSID count" are
            // different words on the same kinds of line, and only take a number directly after it.
            var header = Regex.Match(text, @"^\s*SSID\s+\d+\s*:\s?(.*)$");
            if (header.Success)
            {
                Keep();
                ssid = header.Groups[1].Value.Trim();
                authentication = string.Empty;
                continue;
            }

            if (ssid is null || authentication.Length > 0)
            {
                continue;
            }

            // "Authentication         : WPA2-Personal". Only the first value counts: a network
            // that runs two generations at once lists more than one.
            var colon = text.IndexOf(':');
            if (colon > 0)
            {
                authentication = MapAuthentication(text[(colon + 1)..].Trim());
            }
        }

        Keep();
        return new WindowsWifiScan(interfaceName, networks);
    }

    /// <summary>Maps Windows' word for an authentication method onto the word a Wi-Fi profile needs.</summary>
    internal static string MapAuthentication(string shown)
    {
        if (shown.Contains("Enterprise", StringComparison.OrdinalIgnoreCase))
        {
            return "enterprise";
        }

        if (shown.StartsWith("WPA3-Personal", StringComparison.OrdinalIgnoreCase))
        {
            return "WPA3SAE";
        }

        if (shown.StartsWith("WPA2-Personal", StringComparison.OrdinalIgnoreCase))
        {
            return "WPA2PSK";
        }

        if (shown.StartsWith("WPA-Personal", StringComparison.OrdinalIgnoreCase))
        {
            return "WPAPSK";
        }

        if (shown.Equals("Open", StringComparison.OrdinalIgnoreCase))
        {
            return "open";
        }

        return string.Empty;
    }

    /// <summary>
    /// What the instrument will be made to use for this network.
    /// A network already known by name keeps whatever authentication it was scanned with; a new
    /// one is a best guess from whether a password was given at all.
    /// </summary>
    internal static string ResolveAuthentication(WindowsWifiNetwork network, string password)
    {
        if (network.Authentication.Length > 0)
        {
            return network.Authentication;
        }

        return string.IsNullOrEmpty(password) ? "open" : "WPA2PSK";
    }

    /// <summary>
    /// The reason this network cannot be joined with what the operator can do at a touchscreen,
    /// or <c>null</c> if it can. Said before anything is sent, in words the operator is meant to read.
    /// </summary>
    internal static string? Validate(WindowsWifiNetwork network, string password)
    {
        // The netsh command line cannot quote an SSID that contains a double quote.
        if (network.Ssid.Contains('"'))
        {
            return "Windows cannot join a network whose name contains a double quote from the command line.";
        }

        var authentication = ResolveAuthentication(network, password);
        if (authentication == "enterprise")
        {
            return $"'{network.Ssid}' uses enterprise (802.1X) sign-in, which needs a user name and certificate rather than a password. Connect to it on the instrument itself.";
        }

        if (authentication != "open" && (password is null || password.Length < 8 || password.Length > 63))
        {
            return $"'{network.Ssid}' needs a password of 8 to 63 characters.";
        }

        return null;
    }

    /// <summary>
    /// The document <c>netsh wlan add profile</c> is fed, in the WLAN profile
    /// schema, version 1.
    /// Encryption is AES for every secured network and none for an open one.
    /// </summary>
    internal static string BuildProfileXml(WindowsWifiNetwork network, string password)
    {
        XNamespace ns = "http://www.microsoft.com/networking/WLAN/profile/v1";
        var authentication = ResolveAuthentication(network, password);
        var open = authentication == "open";

        var authEncryption = new XElement(ns + "authEncryption",
            new XElement(ns + "authentication", authentication),
            new XElement(ns + "encryption", open ? "none" : "AES"),
            new XElement(ns + "useOneX", "false"));

        var security = new XElement(ns + "security", authEncryption);
        if (!open)
        {
            security.Add(new XElement(ns + "sharedKey",
                new XElement(ns + "keyType", "passPhrase"),
                new XElement(ns + "protected", "false"),
                new XElement(ns + "keyMaterial", password)));
        }

        var profile = new XElement(ns + "WLANProfile",
            new XElement(ns + "name", network.Ssid),
            new XElement(ns + "SSIDConfig",
                new XElement(ns + "SSID",
                    new XElement(ns + "hex", Convert.ToHexString(Encoding.UTF8.GetBytes(network.Ssid))),
                    new XElement(ns + "name", network.Ssid))),
            new XElement(ns + "connectionType", "ESS"),
            new XElement(ns + "connectionMode", "auto"),
            new XElement(ns + "MSM", security));

        return new XDocument(new XDeclaration("1.0", "utf-8", null), profile).Declaration + Environment.NewLine + profile;
    }

    /// <summary>
    /// Builds the save-only script. The profile arrives as base64 rather than escaped inline,
    /// because its password may contain anything the operator typed, and the script reports whether
    /// Windows already knew the profile so a failed join can remove a profile it added.
    /// </summary>
    internal static string BuildSaveProfileScript(string interfaceName, WindowsWifiNetwork network, string password)
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(BuildProfileXml(network, password)));
        var existed = $"(Invoke-Netsh {RemoteUpdateCommands.QuotePowerShell($"wlan show profile name=\"{network.Ssid}\"")}).ExitCode -eq 0";
        return NetshFunction +
               $"$existed = {existed}; " +
               $"$xml = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{payload}')); " +
               "$file = Join-Path $env:TEMP ('tdm-wlan-' + [Guid]::NewGuid().ToString('N') + '.xml'); " +
               "try { " +
                   "[IO.File]::WriteAllText($file, $xml, (New-Object System.Text.UTF8Encoding $false)); " +
                   "$add = Invoke-Netsh ('wlan add profile filename=\"' + $file + '\" ' + " +
                       $"{RemoteUpdateCommands.QuotePowerShell($"interface=\"{interfaceName}\" user=all")}); " +
                   "if ($add.ExitCode -ne 0) { throw ('Windows did not accept the Wi-Fi settings: ' + $add.Output.Trim()) } " +
               "} finally { Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue }; " +
               "'EXISTED=' + $existed";
    }

    /// <summary>Builds the connect script: start the join, then wait up to the timeout for the join and an address.</summary>
    internal static string BuildConnectScript(string interfaceName, WindowsWifiNetwork network, bool profileExisted)
    {
        var ssid = network.Ssid;
        var discardForgotten = profileExisted
            ? string.Empty
            : "$null = Invoke-Netsh " + RemoteUpdateCommands.QuotePowerShell($"wlan delete profile name=\"{ssid}\"") + "; ";
        return NetshFunction +
               $"$ssid = {RemoteUpdateCommands.QuotePowerShell(ssid)}; " +
               $"$iface = {RemoteUpdateCommands.QuotePowerShell(interfaceName)}; " +
               "$connect = Invoke-Netsh " + RemoteUpdateCommands.QuotePowerShell($"wlan connect name=\"{ssid}\" ssid=\"{ssid}\" interface=\"{interfaceName}\"") + "; " +
               $"if ($connect.ExitCode -ne 0) {{ {discardForgotten}throw ('Windows could not start connecting: ' + $connect.Output.Trim()) }}; " +
               "$address = $null; " +
               $"for ($attempt = 0; $attempt -lt {ConnectTimeoutSeconds}; $attempt++) {{ " +
                   "$joined = (Invoke-Netsh 'wlan show interfaces').Output -match ('(?m)^\\s*SSID\\s*:\\s*' + [regex]::Escape($ssid) + '\\s*$'); " +
                   "$up = (Get-NetAdapter -Name $iface).Status -eq 'Up'; " +
                   "$address = Get-NetIPAddress -InterfaceAlias $iface -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress -notlike '169.254.*' } | Select-Object -First 1; " +
                   "if ($joined -and $up -and $address) { break }; $address = $null; Start-Sleep -Seconds 1 }; " +
               $"if (!$address) {{ {discardForgotten}throw ({RemoteUpdateCommands.QuotePowerShell($"The instrument could not connect to '{ssid}' within {ConnectTimeoutSeconds} seconds. Check the password and that the network is in range.")}) }}; " +
               $"Set-NetIPInterface -InterfaceAlias $iface -AddressFamily IPv4 -InterfaceMetric {InterfaceMetric}; " +
               "'CONNECTED=' + $address.IPAddress";
    }

    /// <summary>Scans for nearby networks.</summary>
    internal static async Task<WindowsWifiScan> ScanAsync(IRemoteShell shell)
    {
        var output = await RemoteUpdateCommands
            .ExecuteWindowsScriptAsync(shell, BuildScanScript(), "Scanning for Wi-Fi networks")
            .ConfigureAwait(false);
        return ParseScan(output);
    }

    /// <summary>
    /// Saves and joins an already-validated network, returning the address it came up on.
    /// Saving and joining are separate scripts so the join knows whether the profile was new.
    /// </summary>
    internal static async Task<string> ConnectAsync(IRemoteShell shell, string interfaceName, WindowsWifiNetwork network, string password)
    {
        var refusal = Validate(network, password);
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }

        var create = await RemoteUpdateCommands
            .ExecuteWindowsScriptAsync(shell, BuildSaveProfileScript(interfaceName, network, password), $"Saving the settings for '{network.Ssid}'")
            .ConfigureAwait(false);
        var existed = RustDeskRemoteAccess.ParseKeyValues(create).TryGetValue("EXISTED", out var e)
            && e.Equals("True", StringComparison.OrdinalIgnoreCase);

        var connect = await RemoteUpdateCommands
            .ExecuteWindowsScriptAsync(shell, BuildConnectScript(interfaceName, network, existed), $"Connecting to '{network.Ssid}'")
            .ConfigureAwait(false);
        return RustDeskRemoteAccess.ParseKeyValues(connect).TryGetValue("CONNECTED", out var address) ? address : string.Empty;
    }
}
