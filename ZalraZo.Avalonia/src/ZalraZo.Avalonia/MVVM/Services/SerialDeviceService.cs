using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services;

public interface ISerialDeviceService
{
    /// <summary>
    /// SSHes into the connected instrument and parses the output of
    /// <c>sapi Com:scan</c> into a list of candidate serial devices.
    /// Returns an empty list when no device is detected (or scan returns no
    /// parsable rows); the caller is responsible for surfacing the failure.
    /// </summary>
    Task<IReadOnlyList<RemoteSerialDevice>> ScanAsync(CancellationToken ct);

    /// <summary>
    /// Runs <c>sapi Com:create &lt;ctor&gt; &lt;comNumber&gt;</c> on the instrument
    /// to bind the detected device to a numbered COM port.
    /// Returns any non-empty stdout the sapi command printed (callers typically
    /// log this verbatim and show it to the user).
    /// </summary>
    Task<string> AssignComPortAsync(RemoteSerialDevice device, int comNumber, CancellationToken ct);

    /// <summary>
    /// Runs <c>sapi Com:delete &lt;comNumber&gt;</c> to remove a previously
    /// assigned COM port. Treats the absence of output as a successful no-op
    /// (sapi returns no stdout for a successful delete).
    /// </summary>
    Task RemoveComPortAsync(int comNumber, CancellationToken ct);

    /// <summary>
    /// Configures a serial port as an Aux device on the instrument.
    /// Executes: sapi Com:modify PortName /dev/ttyXX IVPortAssign Aux:N Baud BR
    /// </summary>
    Task SetAuxPortAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct);

    /// <summary>
    /// Verifies that an Aux port assignment was saved correctly by reading
    /// back the port properties via <c>sapi Com:get</c>.
    /// </summary>
    Task<AuxSetupVerification> VerifyAuxSetupAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct);

    /// <summary>
    /// Lists all available Aux ports with their current device assignment
    /// by running <c>sapi Com:get Aux / IVPortAssign / Description</c>.
    /// </summary>
    Task<IReadOnlyList<AuxPortEntry>> GetAuxPortsAsync(CancellationToken ct);

    /// <summary>
    /// Checks if the sapi daemon is currently running on the instrument.
    /// Executes: sapi Exit:check
    /// </summary>
    Task<bool> IsSapiRunningAsync(CancellationToken ct);

    /// <summary>
    /// Stops the sapi daemon on the instrument.
    /// Executes: sapi Exit:stop
    /// </summary>
    Task StopSapiAsync(CancellationToken ct);

    /// <summary>
    /// Restarts the sapi daemon on the instrument and reports whether it succeeded.
    /// </summary>
    Task<bool> RestartSapiAsync(CancellationToken ct);

    /// <summary>
    /// Configures the RP2040 serial port to the specified baud rate.
    /// The RP2040 runs its own OS and has a CDC serial port from the STM32 — NOT the STM32 ADC port.
    /// </summary>
    Task ConfigurePortAsync(string devicePath, int baudRate, CancellationToken ct);

    /// <summary>
    /// Streams lines from the device's RX line indefinitely until the cancellation token fires.
    /// </summary>
    IAsyncEnumerable<string> StreamLinesAsync(string devicePath, CancellationToken ct);
}

/// <summary>
/// Serial (aux) device set-up on the connected Linux instrument over the connection's SSH client:
/// scanning and COM mapping through the instrument's <c>sapi Com:*</c> commands, SAPI control through
/// <c>sapi Exit:*</c>, the Aux port table from Sapi.ini [AuxDevices], and reading a device with stty/cat.
/// </summary>
public class SshSerialDeviceService : ISerialDeviceService
{
    /// <summary>
    /// This fixed path is read over SFTP, not through a shell command.
    /// </summary>
    private const string SapiIniPath = "/media/tem/teminstrument/Sapi/Sapi.ini";

    // USB vendor ids of the supported adapters: FTDI and STMicroelectronics.
    private static readonly Dictionary<string, string> SupportedVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0403"] = "FTDI",
        ["0483"] = "STMicroelectronics"
    };

    /// <summary>
    /// This 2-minute limit applies to every command run by this service and replaces the 10-minute
    /// shared default.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);

    private readonly IConnectionService _connectionService;

    public SshSerialDeviceService(IConnectionService connectionService)
    {
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
    }

    public async Task<IReadOnlyList<RemoteSerialDevice>> ScanAsync(CancellationToken ct)
    {
        var output = await RunCheckedAsync("sapi Com:scan", "Scanning for serial devices", ct).ConfigureAwait(false);
        // Records without a device path are dropped, so unparsable scan output gives an empty
        // list.
        return ParseRecords(output)
            .Select(ToDevice)
            .Where(d => d != null)
            .Select(d => d!)
            .ToList();
    }

    public async Task<string> AssignComPortAsync(RemoteSerialDevice device, int comNumber, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (comNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(comNumber), "The COM number must be positive.");
        }

        // The device is named by what survives a replug: its serial number, else its USB vendor:product id.
        var identity = !string.IsNullOrWhiteSpace(device.Serial) ? device.Serial
            : !string.IsNullOrWhiteSpace(device.VendorId) && !string.IsNullOrWhiteSpace(device.ProductId) ? $"{device.VendorId}:{device.ProductId}"
            : throw new InvalidOperationException($"{device.DisplayName} has no serial number or VID/PID, so it cannot get a stable COM name.");

        // The identity is quoted because a serial number can hold shell characters. comNumber is
        // an int and needs no quoting.
        var output = await RunCheckedAsync(
            $"sapi Com:create {RemoteUpdateCommands.QuoteLinux(identity)} {comNumber}",
            $"Mapping {device.DisplayName} to COM{comNumber}",
            ct).ConfigureAwait(false);
        return output.Trim();
    }

    public Task RemoveComPortAsync(int comNumber, CancellationToken ct)
    {
        return RunCheckedAsync($"sapi Com:delete {comNumber}", $"Removing COM{comNumber}", ct);
    }

    public Task SetAuxPortAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct)
    {
        return RunCheckedAsync(
            $"sapi Com:modify PortName {RemoteUpdateCommands.QuoteLinux(comPath)} IVPortAssign Aux:{auxPortNumber} Baud {baudRate}",
            $"Setting Aux Port {auxPortNumber} to {comPath}",
            ct);
    }

    public async Task<AuxSetupVerification> VerifyAuxSetupAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct)
    {
        // test -e follows symlinks, and && skips readlink when the path is missing. A non-zero
        // exit status is read as "COM path absent".
        var link = await RunAsync($"test -e {RemoteUpdateCommands.QuoteLinux(comPath)} && readlink -f {RemoteUpdateCommands.QuoteLinux(comPath)}", ct)
            .ConfigureAwait(false);
        var comExists = link.ExitStatus == 0;
        var resolved = comExists && !string.IsNullOrWhiteSpace(link.Output) ? link.Output.Trim() : comPath;

        var entry = (await GetAuxPortsAsync(ct).ConfigureAwait(false)).FirstOrDefault(e => e.PortNumber == auxPortNumber);
        // The ini value is compared with the requested path as given, not the resolved one. Baud
        // is compared as text, so "9600" matches 9600 but "09600" does not.
        var iniMatches = entry != null &&
                         string.Equals(entry.Path, comPath, StringComparison.Ordinal) &&
                         string.Equals(entry.Baud, baudRate.ToString(), StringComparison.Ordinal);

        var sapiActive = await IsSapiRunningAsync(ct).ConfigureAwait(false);
        // When the port has no entry, Path and Baud are passed as null.
        return new AuxSetupVerification(comExists, resolved, iniMatches, entry?.Path!, entry?.Baud!, sapiActive);
    }

    public async Task<IReadOnlyList<AuxPortEntry>> GetAuxPortsAsync(CancellationToken ct)
    {
        var sftp = _connectionService.SftpClient;
        // This needs the SFTP client connected, which is checked separately from the SSH client.
        if (sftp is not { IsConnected: true })
        {
            throw new InvalidOperationException("SSH connection lost: the instrument is not connected.");
        }

        // DownloadFile blocks, so it runs on the thread pool. The token only stops the download
        // from starting.
        var text = await Task.Run(() =>
        {
            using var stream = new MemoryStream();
            sftp.DownloadFile(SapiIniPath, stream);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }, ct).ConfigureAwait(false);

        // [AuxDevices] holds PortN = /dev/… and BaudrateN = … pairs.
        var values = ReadIniSection(text, "AuxDevices");
        var entries = new List<AuxPortEntry>();
        // Keys like Port3 with an empty value are skipped. A missing Baudrate3 gives an empty
        // baud. Sorting by number puts Port10 after Port2.
        foreach (var (key, value) in values)
        {
            var match = Regex.Match(key, @"^Port(\d+)$", RegexOptions.IgnoreCase);
            if (match.Success && value.Length > 0)
            {
                var number = int.Parse(match.Groups[1].Value);
                entries.Add(new AuxPortEntry(number, value, values.TryGetValue($"Baudrate{number}", out var baud) ? baud : string.Empty));
            }
        }

        return entries.OrderBy(e => e.PortNumber).ToList();
    }

    public async Task<bool> IsSapiRunningAsync(CancellationToken ct)
    {
        var result = await RunAsync("sapi Exit:check", ct).ConfigureAwait(false);
        var text = $"{result.Output} {result.Error}";
        // Running means exit 0 and none of these words standing alone. "sapi is not running" gives
        // false, while "another" does not match "not".
        return result.ExitStatus == 0 &&
               !Regex.IsMatch(text, @"\b(not|no|stopped|inactive|false)\b", RegexOptions.IgnoreCase);
    }

    public Task StopSapiAsync(CancellationToken ct)
    {
        return RunCheckedAsync("sapi Exit:stop", "Stopping SAPI", ct);
    }

    public async Task<bool> RestartSapiAsync(CancellationToken ct)
    {
        // The restart goes through systemd rather than sapi Exit:*.
        await RunCheckedAsync("systemctl restart sapi", "Restarting SAPI", ct).ConfigureAwait(false);

        // systemd reports "activating" for a moment after the restart.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // This polls up to 10 times, one second apart.
            var state = await RunAsync("systemctl is-active sapi", ct).ConfigureAwait(false);
            if (state.Output.Trim() == "active")
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        // If systemd never reports active in time, sapi's own check decides the result.
        return await IsSapiRunningAsync(ct).ConfigureAwait(false);
    }

    public Task ConfigurePortAsync(string devicePath, int baudRate, CancellationToken ct)
    {
        // raw turns off input processing, and the echo flags keep the tty from sending received
        // data back to the device.
        return RunCheckedAsync(
            $"stty -F {RemoteUpdateCommands.QuoteLinux(devicePath)} {baudRate} raw -echo -echoe -echok -echoctl -echoke",
            $"Configuring {devicePath} at {baudRate} baud",
            ct);
    }

    public async IAsyncEnumerable<string> StreamLinesAsync(string devicePath, [EnumeratorCancellation] CancellationToken ct)
    {
        var ssh = RequireSshClient();
        // This command bypasses SshRemoteShell, so it has no timeout. It ends only when cat exits
        // or the token fires.
        using var command = ssh.CreateCommand($"cat {RemoteUpdateCommands.QuoteLinux(devicePath)}");
        // The command is started before reading so its output stream fills while lines are
        // consumed.
        var execution = command.ExecuteAsync(ct);
        using var reader = new StreamReader(command.OutputStream);

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            // Stripping CR makes CRLF devices yield the same lines as LF ones. Empty lines are
            // never yielded.
            line = line.TrimEnd('\r');
            if (line.Length > 0)
            {
                yield return line;
            }
        }

        // This is awaited after the stream ends so ExitStatus is set. Cancellation is then
        // rethrown rather than treated as normal end.
        await execution.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (command.ExitStatus is int code && code != 0)
        {
            throw new InvalidOperationException($"Reading {devicePath} failed: {command.Error?.Trim()}");
        }
    }

    private SshClient RequireSshClient()
    {
        var ssh = _connectionService.SshClient;
        return ssh is { IsConnected: true }
            ? ssh
            : throw new InvalidOperationException("SSH connection lost: the instrument is not connected.");
    }

    private Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct)
    {
        return new SshRemoteShell(RequireSshClient()).RunAsync(command, CommandTimeout, ct);
    }

    private Task<string> RunCheckedAsync(string command, string operation, CancellationToken ct)
    {
        return RemoteUpdateCommands.ExecuteAsync(new SshRemoteShell(RequireSshClient()), command, operation, CommandTimeout, ct);
    }

    /// <summary>
    /// Splits scanner output into one field table per device. Accepts a JSON array (or an object holding one)
    /// or udev-style KEY=VALUE / Key: value lines, with a blank line or a repeated key starting the next device.
    /// </summary>
    private static List<Dictionary<string, string>> ParseRecords(string output)
    {
        var records = new List<Dictionary<string, string>>();
        // Null output is treated as empty and yields no records.
        var text = output?.Trim() ?? string.Empty;

        // JSON is tried first. A parse error falls back to line parsing and discards any records
        // already built.
        if (text.StartsWith('[') || text.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                // For an object root, the arrays in all properties are joined. Non-array
                // properties are ignored.
                var items = document.RootElement.ValueKind == JsonValueKind.Array
                    ? document.RootElement.EnumerateArray().ToList()
                    : document.RootElement.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Array)
                        .SelectMany(p => p.Value.EnumerateArray()).ToList();
                foreach (var item in items.Where(i => i.ValueKind == JsonValueKind.Object))
                {
                    // Non-string values keep their raw JSON text. For example, 1234 becomes "1234"
                    // and true becomes "true".
                    records.Add(item.EnumerateObject().ToDictionary(
                        p => p.Name,
                        p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? string.Empty : p.Value.GetRawText(),
                        StringComparer.OrdinalIgnoreCase));
                }

                return records;
            }
            catch (JsonException)
            {
                records.Clear();
            }
        }

        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            // The first '=' or ':' splits the line. A line with no separator, or one that starts
            // with it, ends the current record just like a blank line.
            var separator = line.IndexOfAny(new[] { '=', ':' });
            if (line.Length == 0 || separator <= 0)
            {
                if (current.Count > 0)
                {
                    records.Add(current);
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                continue;
            }

            var key = line[..separator].Trim();
            // A repeated key starts a new device. For example, two DEVNAME lines with no blank
            // between them give two records.
            if (current.ContainsKey(key))
            {
                records.Add(current);
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            current[key] = line[(separator + 1)..].Trim().Trim('"');
        }

        if (current.Count > 0)
        {
            records.Add(current);
        }

        return records;
    }

    private static RemoteSerialDevice? ToDevice(Dictionary<string, string> fields)
    {
        // The aliases are tried in order, and the first non-empty value wins.
        string Field(params string[] names) =>
            names.Select(n => fields.TryGetValue(n, out var v) ? v.Trim() : string.Empty).FirstOrDefault(v => v.Length > 0) ?? string.Empty;

        var path = Field("Path", "DevPath", "DEVNAME", "Device", "Node");
        if (path.Length == 0)
        {
            return null;
        }

        var comName = Field("ComName", "Com", "Symlink", "Link");
        // For example, "/dev/ttyCOM3" becomes "ttyCOM3".
        comName = comName.StartsWith("/dev/", StringComparison.Ordinal) ? comName["/dev/".Length..] : comName;
        var vendorId = Field("VendorId", "ID_VENDOR_ID", "Vid");
        var productId = Field("ProductId", "ID_MODEL_ID", "Pid");
        var vendorLabel = Field("VendorLabel", "Vendor", "ID_VENDOR", "Manufacturer");
        if (vendorLabel.Length == 0 && SupportedVendors.TryGetValue(vendorId, out var knownVendor))
        {
            vendorLabel = knownVendor;
        }

        var model = Field("DisplayName", "Model", "ID_MODEL", "Product");
        // Distinct avoids repeating a vendor that equals the model. For example, this gives "FTDI
        // FT232R (/dev/ttyUSB0)".
        var displayName = string.Join(" ", new[] { vendorLabel, model }.Where(p => p.Length > 0).Distinct());
        displayName = displayName.Length == 0 ? path : $"{displayName} ({path})";

        return new RemoteSerialDevice(
            path,
            comName.Length == 0 ? null! : comName,
            vendorId,
            productId,
            Field("Serial", "ID_SERIAL_SHORT", "SerialNumber"),
            Field("InterfaceNum", "ID_USB_INTERFACE_NUM", "Interface"),
            Field("IdPath", "ID_PATH"),
            vendorLabel,
            displayName,
            SupportedVendors.ContainsKey(vendorId));
    }

    private static Dictionary<string, string> ReadIniSection(string contents, string section)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inSection = false;
        foreach (var rawLine in contents.Split('\n'))
        {
            var line = rawLine.Trim();
            // Later duplicate keys overwrite earlier ones. Repeated sections with the same name
            // are merged.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inSection = string.Equals(line[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var separator = line.IndexOf('=');
            if (inSection && separator > 0)
            {
                values[line[..separator].Trim()] = line[(separator + 1)..].Trim().Trim('"');
            }
        }

        return values;
    }
}
