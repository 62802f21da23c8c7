using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;
using ZalraZo.Avalonia.MVVM.Services;

namespace ZalraZo.Avalonia.MVVM.ViewModels;

/// <summary>
/// View model behind the NMEA terminal.
///
/// Scans the instrument's USB serial devices, offers two optional mappings per device:
/// a persistent udev name (e.g. <c>/dev/ttycom0</c>) and a SAPI Aux port (a <c>PortN</c> +
/// <c>BaudrateN</c> entry in <c>Sapi.ini [AuxDevices]</c>). Both are independent and idempotent;
/// the baud rate is chosen here, and the streaming uses the
/// <see cref="ISerialDeviceService"/> configure/read API. The terminal is multiline
/// (one NMEA sentence per line).
/// </summary>
public sealed class NmeaTerminalViewModel : ViewModelBase
{
/// <summary>
/// The terminal keeps at most this many lines. AppendBatch drops the oldest ones first.
/// </summary>
private const int MaxLines = 5000;
/// <summary>
/// Incoming lines are pushed to the UI in batches at this interval, not one dispatcher post per
/// line.
/// </summary>
private const int FlushIntervalMs = 100;

private readonly ISerialDeviceService _serialDeviceService;
private readonly IDialogService _dialogService;
private readonly IMessageService _messageService;
private CancellationTokenSource? _cts;
private Task? _streamTask;
private Task? _flushTask;
private SerialDeviceRowViewModel? _selectedRow;
private int _selectedBaud = 57600;
private bool _isStreaming;
private string? _statusMessage;
private readonly object _pendingLock = new();
/// <summary>
/// Every read or swap of _pending goes through _pendingLock. FlushPendingToUi replaces the list
/// instead of clearing it.
/// </summary>
private List<string> _pending = new();

public ObservableCollection<SerialDeviceRowViewModel> DeviceRows { get; } = new();
public ObservableCollection<string> Lines { get; } = new();
public IReadOnlyList<int> BaudRates { get; } = new[] { 4800, 9600, 19200, 38400, 57600, 115200 };

private AsyncRelayCommand ScanCommandImpl { get; }
private AsyncRelayCommand StartCommandImpl { get; }
private RelayCommand StopCommandImpl { get; }
private RelayCommand ClearCommandImpl { get; }
private AsyncRelayCommand RestartSapiCommandImpl { get; }

public NmeaTerminalViewModel(
ISerialDeviceService serialDeviceService,
IDialogService dialogService,
IMessageService messageService)
{
_serialDeviceService = serialDeviceService ?? throw new ArgumentNullException(nameof(serialDeviceService));
_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
_messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));

ScanCommandImpl = new AsyncRelayCommand(ScanAsync);
StartCommandImpl = new AsyncRelayCommand(StartAsync, CanStart);
StopCommandImpl = new RelayCommand(_ => Stop(), _ => IsStreaming);
ClearCommandImpl = new RelayCommand(_ => Lines.Clear());
// SAPI cannot be restarted while this terminal may be holding the port.
RestartSapiCommandImpl = new AsyncRelayCommand(RestartSapiAsync, () => !IsStreaming);
}

public SerialDeviceRowViewModel? SelectedRow
{
get => _selectedRow;
set
{
if (SetProperty(ref _selectedRow, value))
{
StartCommandImpl.RaiseCanExecuteChanged();
}
}
}

public int SelectedBaud
{
get => _selectedBaud;
set => SetProperty(ref _selectedBaud, value);
}

public bool IsStreaming
{
get => _isStreaming;
private set
{
// Only a real change re-queries Start, Stop and Restart SAPI, since all three depend on
// IsStreaming.
if (SetProperty(ref _isStreaming, value))
{
StartCommandImpl.RaiseCanExecuteChanged();
StopCommandImpl.RaiseCanExecuteChanged();
RestartSapiCommandImpl.RaiseCanExecuteChanged();
}
}
}

public string? StatusMessage
{
get => _statusMessage;
private set => SetProperty(ref _statusMessage, value);
}

public ICommand ScanCommand => ScanCommandImpl;
public ICommand StartCommand => StartCommandImpl;
public ICommand StopCommand => StopCommandImpl;
public ICommand ClearCommand => ClearCommandImpl;
public ICommand RestartSapiCommand => RestartSapiCommandImpl;

private bool CanStart() => SelectedRow != null && !IsStreaming;

private async Task ScanAsync()
{
try
{
StatusMessage = "Scanning for serial devices…";

var devices = await _serialDeviceService.ScanAsync(CancellationToken.None);

DeviceRows.Clear();
foreach (var device in devices)
{
DeviceRows.Add(new SerialDeviceRowViewModel(device, ApplyRowAsync));
}

// Resolve each row's Aux assignment BY PATH: one read of the instrument's
// Sapi.ini, then match each row's effective path.
await ReflectAuxStateAsync();

if (DeviceRows.Count == 0)
{
StatusMessage = "No USB serial devices found. Plug one in and rescan.";
return;
}

// A selection that already exists is kept. The first row is picked only when nothing is selected.
SelectedRow ??= DeviceRows[0];
var supported = DeviceRows.Count(r => r.IsSupported);
StatusMessage = $"Found {DeviceRows.Count} device(s), {supported} FTDI/STMicroelectronics.";
}
catch (Exception ex)
{
StatusMessage = MapError(ex);
}
}

/// <summary>
/// Reflects each row's CURRENT Aux port, read from the instrument's on-disk SAPI configuration.
/// For a device with a COM mapping, resolves the assignment by /dev/ttycomN; a device with
/// no mapping falls back to its raw kernel path (only possible when it has no persistent
/// identity — see <see cref="SerialDeviceRowViewModel.CanMapCom"/>).
/// </summary>
private async Task ReflectAuxStateAsync()
{
IReadOnlyList<AuxPortEntry> entries;
try
{
entries = await _serialDeviceService.GetAuxPortsAsync(CancellationToken.None);
}
catch
{
// Status refresh must never throw into ScanAsync — a missing/unreadable Sapi.ini
// is treated as "no aux ports assigned".
entries = Array.Empty<AuxPortEntry>();
}

foreach (var row in DeviceRows)
{
// A mapped device matches by /dev/ttycomN. An unmapped device that could be mapped gets no match
// (null). Only a device with no persistent identity matches by its raw kernel path.
var matchPath = row.CurrentComName != null ? "/dev/" + row.CurrentComName : row.CanMapCom ? null : row.Device.Path;
var entry = matchPath != null
? entries.FirstOrDefault(a => string.Equals(a.Path, matchPath, StringComparison.OrdinalIgnoreCase))
: null;
if (entry != null)
{
row.SetScannedAux(entry.PortNumber);
}

var bits = new List<string>();
if (row.CurrentComName != null) bits.Add("Mapped: /dev/" + row.CurrentComName);
if (entry != null)
{
var baudSuffix = string.IsNullOrEmpty(entry.Baud) ? "" : $" @ {entry.Baud}";
var stableBit = row.CanMapCom ? "" : " · raw path (not persistent)";
bits.Add($"SAPI Aux Port {entry.PortNumber}{baudSuffix}{stableBit}");
}
row.AssignStatus = bits.Count > 0
? string.Join("  ·  ", bits)
: (row.CanMapCom ? "Not configured." : "No stable identity — persistent mapping not possible.");
}
}

/// <summary>
/// Applies a row's mapping and/or SAPI Aux port assignment. When both are set, chains
/// them (map → aux → restart → verify → confirm). Both are independent and idempotent.
/// </summary>
private async Task ApplyRowAsync(SerialDeviceRowViewModel row)
{
// Guards against a second apply on the same row while one is still running.
if (row.IsBusy)
{
return;
}

var comTarget = row.SelectedComNumber;
var auxTarget = row.SelectedAuxNumber;

// Confirm before performing anything that changes persistent instrument configuration
// — applying the rule, modifying Sapi.ini and restarting SAPI all happen here, up front,
// with a single message describing exactly what is about to change.
if (!await ConfirmApplyAsync(row, comTarget, auxTarget))
{
row.AssignStatus = "Cancelled.";
return;
}

try
{
row.IsBusy = true;
// The same path rule as ReflectAuxStateAsync. A mappable but unmapped row starts with no path, so
// an Aux assignment needs a mapping first.
var comPath = row.CurrentComName != null ? "/dev/" + row.CurrentComName : (row.CanMapCom ? null : row.Device.Path);

if (comTarget > 0)
{
row.AssignStatus = $"Mapping to COM{comTarget}…";
await _serialDeviceService.AssignComPortAsync(row.Device, comTarget, CancellationToken.None);
row.CurrentComName = $"ttycom{comTarget}";
comPath = $"/dev/ttycom{comTarget}";
row.AssignStatus = "Mapped → " + comPath + "  ✓";
}
else if (row.SelectedComTarget == SerialDeviceRowViewModel.NoneOption && row.CurrentComName != null)
{
// "— None —" selected: remove this device's current mapping if one exists.
row.AssignStatus = "Removing mapping…";
// A name without digits gives 0. In that case the removal call is skipped, but the mapping is
// still cleared locally.
var oldComNum = ParseComNumber(row.CurrentComName);
if (oldComNum > 0)
{
await _serialDeviceService.RemoveComPortAsync(oldComNum, CancellationToken.None);
}
row.CurrentComName = null;
comPath = null;
row.AssignStatus = "Mapping removed.";
}

if (auxTarget > 0)
{
// Null here means no mapping was chosen for a mappable device, or the mapping was just removed
// above.
if (comPath == null)
{
// Aux targets need a stable path for the node, so a mappable COM name
// is required.
row.AssignStatus = "Pick a COM name (Map to) first — Aux ports need a stable /dev/ttycomx path.";
await _messageService.ShowWarningAsync(
"Select a COM name in \"Map to\" first. SAPI Aux ports must point at a stable /dev/ttycomx path, not the volatile kernel node.",
"COM name required");
return;
}

row.AssignStatus = $"Setting Aux Port {auxTarget} = {comPath} @ {SelectedBaud}…";
await _serialDeviceService.SetAuxPortAsync(comPath, auxTarget, SelectedBaud, CancellationToken.None);
row.AssignStatus = "Restarting SAPI…";
await _serialDeviceService.RestartSapiAsync(CancellationToken.None);
// Verification runs after the restart so that it sees the node, the ini entry and the service
// state as they are after SAPI reloads.
var verification = await _serialDeviceService.VerifyAuxSetupAsync(comPath, auxTarget, SelectedBaud, CancellationToken.None);
if (verification.AllOk)
{
row.AssignStatus = $"Applied ✓  {comPath} → Aux Port {auxTarget} @ {SelectedBaud}, SAPI active.";
await _messageService.ShowInformationAsync(
"All operations completed successfully:\n\n"
+ $"• Device node: {comPath} → {verification.ResolvedComPath}\n"
+ $"• Sapi.ini [AuxDevices] Port{auxTarget} = {verification.IniPort}, Baudrate{auxTarget} = {verification.IniBaud}\n"
+ $"• SAPI service is active.",
"Setup successful");
}
else
{
row.AssignStatus = "Completed with problems — see details.";
await _messageService.ShowErrorAsync(
"Some steps did not verify:\n\n" + BuildProblems(verification, comPath, auxTarget, SelectedBaud),
"Setup incomplete");
}
}
else if (comTarget > 0)
{
// Plain mapping with no aux assignment — no SAPI restart is needed; just confirm.
row.AssignStatus = "Mapped → " + comPath + " ✓";
await _messageService.ShowInformationAsync(
"Device mapped to a stable name:\n\n" + comPath,
"Mapping created");
}

// This runs after a successful apply only. Exceptions skip it.
StartCommandImpl.RaiseCanExecuteChanged();
}
catch (Exception ex)
{
row.AssignStatus = MapError(ex);
await _messageService.ShowErrorAsync(MapError(ex), "Apply failed");
}
finally
{
// This also clears the busy flag on the early return when a COM name is missing.
row.IsBusy = false;
}
}

private static string BuildProblems(AuxSetupVerification v, string comPath, int auxPort, int baud)
{
var problems = new List<string>();
if (!v.ComExists)
{
problems.Add("• Device node " + comPath + " was not created — the udev rule did not match. Try replugging the device.");
}
if (!v.IniMatches)
{
problems.Add($"• Sapi.ini Aux Port {auxPort} is not set correctly. Expected Port{auxPort} = {comPath}, " +
$"Baudrate{auxPort} = {baud}; found Port = {v.IniPort ?? "<none>"}, Baudrate = {v.IniBaud ?? "<none>"}.");
}
if (!v.SapiActive)
{
problems.Add("• SAPI service is not active after the restart — check the instrument.");
}
return string.Join("\n", problems);
}

private async Task StartAsync()
{
var row = SelectedRow;
if (row == null || IsStreaming)
{
return;
}

// Only one process can open a serial port at a time — SAPI may be holding this
// instrument's ports, so it has to be stopped before reading the port here.
try
{
// A failure while checking or stopping SAPI is shown and the stream is not started.
if (await _serialDeviceService.IsSapiRunningAsync(CancellationToken.None))
{
var proceed = await _dialogService.ShowConfirmationDialogAsync(
"SAPI service is running",
"The SAPI service is running and holds the instrument's serial ports.\n\n" +
"It must be stopped before this tool can read the port directly. The mobile/tablet " +
"application will disconnect while SAPI is stopped.\n\n" +
"Stop SAPI and continue?");

if (!proceed)
{
StatusMessage = "Cancelled — SAPI is still running.";
return;
}

StatusMessage = "Stopping SAPI…";
await _serialDeviceService.StopSapiAsync(CancellationToken.None);
}
}
catch (Exception ex)
{
StatusMessage = MapError(ex);
return;
}

BeginStream(row);
}

private async Task<bool> ConfirmApplyAsync(SerialDeviceRowViewModel row, int comTarget, int auxTarget)
{
var effectiveComPath = row.CurrentComName != null
? "/dev/" + row.CurrentComName
: (row.HasSerial ? (string?)null : row.Device.Path);

var lines = new List<string>
{
"Device: " + row.DisplayName,
string.Empty
};

// The planned mapping replaces the current path, so the Aux line shows the node that will be
// written.
if (comTarget > 0)
{
effectiveComPath = $"/dev/ttycom{comTarget}";
lines.Add("• Map to a stable name: " + effectiveComPath);
}
else if (row.SelectedComTarget == SerialDeviceRowViewModel.NoneOption && row.CurrentComName != null)
{
lines.Add("• Remove the current mapping (/dev/" + row.CurrentComName + ")");
effectiveComPath = null;
}

if (auxTarget > 0)
{
lines.Add($"• SAPI Aux Port {auxTarget} = {effectiveComPath ?? "(a COM name is required)"}");
lines.Add($"• Baud rate: {SelectedBaud}");
if (!row.CanMapCom)
{
lines.Add(string.Empty);
lines.Add("⚠ This device has no serial number or VID/PID, so a persistent name is not possible.");
lines.Add("The raw device path (" + row.Device.Path + ") is written to Sapi.ini directly — it may");
lines.Add("change after a reboot or replug.");
}
lines.Add(string.Empty);
lines.Add("SAPI will be restarted to apply this — the mobile/tablet application will disconnect.");
}

lines.Add(string.Empty);
lines.Add("Apply these settings now?");

return await _dialogService.ShowConfirmationDialogAsync(
"Apply serial device settings",
string.Join("\n", lines));
}

private void BeginStream(SerialDeviceRowViewModel row)
{
// These values are captured on the UI thread. A later change of SelectedBaud or the selection does
// not affect a running stream.
var path = row.EffectivePath;
var displayName = row.DisplayName;
var baud = SelectedBaud;

// Drop any lines left over from a previous session before a new listener starts.
lock (_pendingLock)
{
_pending.Clear();
}

// Each session gets its own token source. Flush and read loops share the token, so one Cancel
// stops both.
_cts = new CancellationTokenSource();
var ct = _cts.Token;
IsStreaming = true;
StatusMessage = $"Starting {path} @ {baud} baud…";

// Both loops run off the UI thread. UI-bound state is only changed through Post.
_flushTask = Task.Run(() => FlushLoopAsync(ct));
_streamTask = Task.Run(() => RunStreamAsync(path, displayName, baud, ct));
}

private void Stop()
{
_cts?.Cancel();
}

/// <summary>
/// Cancels any in-flight stream without touching UI-bound properties — callable
/// from a window's close event.
/// </summary>
public void StopStreaming()
{
try { _cts?.Cancel(); }
catch { /* best-effort */ }
}

private async Task RestartSapiAsync()
{
try
{
StatusMessage = "Restarting SAPI… (this may take a few seconds)";
var restarted = await _serialDeviceService.RestartSapiAsync(CancellationToken.None);
StatusMessage = restarted
? "SAPI restarted successfully and is active."
: "SAPI restart finished but the service is not active — check the instrument.";
}
catch (Exception ex)
{
StatusMessage = MapError(ex);
}
}

/// <summary>
/// Read loop — configures the port, reads lines and buffers them for the UI via
/// <see cref="FlushLoopAsync"/>.
/// </summary>
private async Task RunStreamAsync(string path, string displayName, int baud, CancellationToken ct)
{
string? errorMessage = null;
try
{
await _serialDeviceService.ConfigurePortAsync(path, baud, ct).ConfigureAwait(false);
Post(() => StatusMessage = $"Streaming {displayName} @ {baud} baud ({path})…");

// With ConfigureAwait(false) the loop stays on pool threads. Lines only go into the locked buffer
// here.
await foreach (var raw in _serialDeviceService.StreamLinesAsync(path, ct).ConfigureAwait(false))
{
lock (_pendingLock)
{
_pending.Add(raw);
}
}

            // Normal end-of-stream (e.g. device unplugged/gone) — leave the stream
            // loop quietly; a user Stop/cancel is handled by the catch below.
        }
        catch (OperationCanceledException)
        {
            // Stop/Leave-tab is normal, not an error.
        }
        catch (Exception ex)
        {
            errorMessage = MapError(ex);
        }
        finally
        {
            // Drain whatever is still pending so it isn't lost — this runs on
            // every exit path of the try/catch above.
            FlushPendingToUi();

            // IsStreaming is reset on the UI thread. The status changes to "Stopped." only if it
            // still shows the streaming text, so other status set in the meantime is kept.
            Post(() =>
            {
                IsStreaming = false;
                if (errorMessage != null)
                {
                    StatusMessage = errorMessage;
                }
                else if (StatusMessage != null && StatusMessage.StartsWith("Streaming", StringComparison.Ordinal))
                {
                    StatusMessage = "Stopped.";
                }
            });
        }
    }

    private async Task FlushLoopAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation ends the delay with OperationCanceledException, which the catch below
            // absorbs.
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(FlushIntervalMs, ct).ConfigureAwait(false);
                FlushPendingToUi();
            }
        }
        catch (OperationCanceledException)
        {
            // The stream loop runs one final FlushPendingToUi itself when it ends.
        }
    }

    private void FlushPendingToUi()
    {
        List<string>? batch = null;
        lock (_pendingLock)
        {
            if (_pending.Count > 0)
            {
                // The list is swapped instead of copied, so the lock is held briefly. The posted
                // action is then the batch's only user.
                batch = _pending;
                _pending = new List<string>();
            }
        }

        if (batch != null)
        {
            Post(() => AppendBatch(batch));
        }
    }

    private void AppendBatch(List<string> batch)
    {
        foreach (var line in batch)
        {
            Lines.Add(line);
        }

        // For example, 4990 lines plus a batch of 30 gives 5020, so the 20 oldest are removed. A
        // negative overflow removes nothing.
        var overflow = Lines.Count - MaxLines;
        for (var i = 0; i < overflow; i++)
        {
            Lines.RemoveAt(0);
        }
    }

    private static void Post(Action action) =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(action);

    /// <summary>
    /// All digits are joined, so "ttycom12" gives 12. Empty input or a name without digits gives 0.
    /// </summary>
    private static int ParseComNumber(string comName)
    {
        if (string.IsNullOrEmpty(comName))
        {
            return 0;
        }
        var digits = new string(comName.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 0;
    }

    /// <summary>
    /// Maps known failure modes to plain-English guidance, keyed on message-text
    /// substring matches; anything else returns the original message.
    /// </summary>
    private static string MapError(Exception ex)
    {
        // The checks run in order and the first match wins. A message with both "Permission
        // denied" and "busy" gets the permission text.
        var message = ex.Message ?? string.Empty;

        if (message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
        {
            return "Permission denied on the device. Add the SSH user to the 'dialout' group on the " +
                   "instrument (sudo usermod -aG dialout <user>) and re-login, then try again.";
        }

        if (message.Contains("a password is required", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("sudo:", StringComparison.OrdinalIgnoreCase))
        {
            return "Writing udev rules needs passwordless sudo on the instrument for the SSH user. " +
                   "Configure sudoers, then try again.";
        }

        if (message.Contains("busy", StringComparison.OrdinalIgnoreCase))
        {
            return "Device is busy. Another process (e.g. gpsd or ModemManager) may hold the port — " +
                   "check with 'fuser <device>' on the instrument, or try a different baud rate.";
        }

        if (message.Contains("disconnect", StringComparison.OrdinalIgnoreCase) ||
            (message.Contains("connection", StringComparison.OrdinalIgnoreCase) &&
             message.Contains("lost", StringComparison.OrdinalIgnoreCase)))
        {
            return "SSH connection lost. Reconnect to the instrument and try again.";
        }

        // An empty message falls back to a generic text, so the status is never blank.
        return string.IsNullOrEmpty(message) ? "Serial operation failed." : message;
    }
}
