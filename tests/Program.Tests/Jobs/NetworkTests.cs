/*
 * Tests Wi-Fi joining, TeamViewer lookup, remote access, serial-device mapping and NMEA streaming
 * through the program's services, plus the InternetCheck parsing and retry rules they rely on.
 * Choose answers the Wi-Fi dialog and keeps the list it was offered. Recorded captures every
 * message shown, so tests can assert on both the offered networks and the exact text reported.
 * KeepingAsync snapshots the named instrument files before a job and afterwards rewrites or
 * deletes them.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using ZalraZo.Avalonia.MVVM.Services;

namespace Program.Tests.Jobs;

/// <summary>
/// The network and device jobs of the main window (instrument Wi-Fi, TeamViewer ID, remote access, aux devices and
/// the NMEA terminal) through the program's own services, joined as App.ConfigureServices joins them, against the
/// instrument stand-in. The tests put back the stand-in's Wi-Fi state, COM mapping and Sapi.ini as they found them.
/// </summary>
public class NetworkTests : StandIn
{
    private static readonly string[] WiFiState = { "/run/standin/state/wifi", "/run/standin/state/wifi-profiles" };
    private const string SapiIni = "/media/tem/teminstrument/Sapi/Sapi.ini";
    /// <summary>
    /// A new recorder exists for each test instance, so Assert.Single on Shown counts only the
    /// messages from the current test.
    /// </summary>
    private readonly Recorded _messages = new();

    /// <summary>The Wi-Fi dialog answered with the test's choice; the networks it was offered are kept.</summary>
    private sealed class Choose(string network, string password) : IWiFiConnectionService
    {
        public IList<string> Offered { get; private set; } = new List<string>();
        public string ServiceName => "Test Wi-Fi choice";
        public Task<WiFiConnectionResult> ShowConnectionDialogAsync(IList<string> availableNetworks)
        {
            Offered = availableNetworks;
            return Task.FromResult(new WiFiConnectionResult { SelectedNetwork = network, Password = password });
        }
    }

    /// <summary>Closes every dialog as SilentMessages does, and keeps the texts it was shown.</summary>
    private sealed class Recorded : IMessageService
    {
        private readonly SilentMessages _silent = new();
        public List<string> Shown { get; } = new();
        public string ServiceName => "Recorded messages";
        public Task ShowInformationAsync(string message, string title = "Information") { Shown.Add(message); return Task.CompletedTask; }
        public Task ShowErrorAsync(string message, string title = "Error") { Shown.Add(message); return Task.CompletedTask; }
        public Task ShowWarningAsync(string message, string title = "Warning") { Shown.Add(message); return Task.CompletedTask; }
        /// <summary>
        /// Only informational, error, warning and copy messages are recorded; confirmations and
        /// input requests are passed to SilentMessages and are not added to Shown.
        /// </summary>
        public Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation") => _silent.ShowConfirmationAsync(message, title);
        public Task ShowMessageWithCopyAsync(string message, string title = "Information", bool compact = false, string? copyText = null) { Shown.Add(message); return Task.CompletedTask; }
        public Task<string?> ShowInputDialogAsync(string prompt, string title = "Input", string defaultValue = "") => _silent.ShowInputDialogAsync(prompt, title, defaultValue);
        public Task<string?> ShowSelectionDialogAsync(string prompt, IReadOnlyList<string> options, string title = "Select") => _silent.ShowSelectionDialogAsync(prompt, options, title);
    }

    private static IProgressService Progress() => new ProgressService(new DialogService(new ServiceCollection().BuildServiceProvider()));
    private NetworkService Network(IWiFiConnectionService wifi) => new(Connection, wifi, Progress(), _messages);
    private SshSerialDeviceService Serial() => new(Connection);

    private async Task KeepingAsync(string[] files, Func<Task> job)
    {
        var sftp = Connection.SftpClient!;
        // A file that does not exist is stored as null; the finally block then deletes that file
        // if the job created it, and writes back the saved text for every file that existed.
        var saved = files.ToDictionary(f => f, f => sftp.Exists(f) ? sftp.ReadAllText(f) : null);
        try { await job(); }
        finally
        {
            foreach (var (file, text) in saved)
                if (text is not null) sftp.WriteAllText(file, text);
                else if (sftp.Exists(file)) sftp.DeleteFile(file);
        }
    }

    [AvaloniaFact]
    public async Task WiFiListsTheInstrumentsNetworksJoinsTheChosenOneAndTellsItsInternet()
    {
        var choice = new Choose("StandIn-Lab", "standin123");
        await KeepingAsync(WiFiState, async () =>
        {
            Assert.True(await Network(choice).ConnectToInternetAsync());
            // Splitting on spaces and joining with single spaces removes nmcli's column padding,
            // so the expected fragment matches however wide the columns are.
            Assert.Contains("wlan1 wifi connected StandIn-Lab", string.Join(" ", Connection.SshClient!.RunCommand("nmcli device status").Result.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        });
        // Offered is checked after KeepingAsync returns: the dialog must have been given all four
        // networks in this order.
        Assert.Equal(new[] { "tem-hotspot", "StandIn-Lab", "Field-Office", "Dead-Spot" }, choice.Offered);
        // Exactly one message is expected, with a blank line between the connection result and the
        // internet state.
        Assert.Equal($"Connected to StandIn-Lab.{Environment.NewLine}{Environment.NewLine}Internet: available.", Assert.Single(_messages.Shown));
    }

    [Fact]
    public async Task WiFiWithoutThePasswordOfASecuredNetworkIsNotJoined()
    {
        await KeepingAsync(WiFiState, async () =>
        {
            var network = new NetworkService(Connection, new Choose("StandIn-Lab", ""), new MaintenanceTests.RunningProgress(), _messages);
            Assert.False(await network.ConnectToInternetAsync());
            Assert.DoesNotContain("StandIn-Lab", Connection.SshClient!.RunCommand("nmcli device status").Result);
        });
        Assert.Equal("Failed to connect to StandIn-Lab.", Assert.Single(_messages.Shown));
    }

    [AvaloniaFact]
    public async Task TeamViewerIdIsReadFromTheInstrument()
    {
        // The expected ID is whatever follows the last " = " in the config file, trimmed; for a
        // line such as "ClientID = 42" that is "42".
        var id = Connection.SftpClient!.ReadAllText("/run/standin/teamviewer.conf").Split(" = ")[^1].Trim();
        Assert.Equal(id, await Network(new Choose("", "")).GetTeamviewerIDAsync());
    }

    [Fact]
    public async Task RemoteAccessOfALinuxInstrumentPointsToTeamViewer()
    {
        var remote = new RemoteAccessService(Connection, Progress(), _messages, new FileDialogService());
        await remote.SetupRemoteAccessAsync();
        await remote.ShowRemoteIdAsync();
        // Both calls must report, and each of the two messages must say that Linux instruments use
        // TeamViewer.
        Assert.All(_messages.Shown, m => Assert.Contains("Linux instruments use TeamViewer", m));
        Assert.Equal(2, _messages.Shown.Count);
    }

    [Fact]
    public async Task AuxDeviceIsMappedToAComPortSetAsAuxPortVerifiedAfterASapiRestartAndUnmapped()
    {
        var serial = Serial();
        await KeepingAsync(new[] { SapiIni }, async () =>
        {
            var devices = await serial.ScanAsync(default);
            Assert.Equal(new[] { "/dev/ttyUSB0", "/dev/ttyACM0" }, devices.Select(d => d.Path));
            Assert.Equal(new[] { "FTDI", "STMicroelectronics" }, devices.Select(d => d.VendorLabel));
            Assert.All(devices, d => Assert.True(d.IsSupported));
            try
            {
                // Mapping the first scanned device to COM number 1 must make the next scan report
                // its ComName as ttycom1.
                await serial.AssignComPortAsync(devices[0], 1, default);
                Assert.Equal("ttycom1", (await serial.ScanAsync(default))[0].ComName);
                await serial.SetAuxPortAsync("/dev/ttycom1", 1, 57600, default);
                // SAPI is restarted so that it reads the aux settings just written to Sapi.ini;
                // the verification below runs against the restarted service.
                Assert.True(await serial.RestartSapiAsync(default));
                var verified = await serial.VerifyAuxSetupAsync("/dev/ttycom1", 1, 57600, default);
                Assert.True(verified.AllOk);
                Assert.Equal("/dev/ttyUSB0", verified.ResolvedComPath);
            }
            finally
            {
                // The mapping is removed in finally, and the enclosing KeepingAsync then restores
                // Sapi.ini, so the next test starts with no mapping and the original aux settings.
                await serial.RemoveComPortAsync(1, default);
            }
            Assert.Null((await serial.ScanAsync(default))[0].ComName);
            Assert.False((await serial.VerifyAuxSetupAsync("/dev/ttycom1", 1, 57600, default)).ComExists);
        });
    }

    [Fact]
    public async Task NmeaTerminalStreamsTheLinesOfASerialDeviceUntilStopped()
    {
        var serial = Serial();
        var device = (await serial.ScanAsync(default)).Single(d => d.VendorLabel == "STMicroelectronics");
        await serial.ConfigurePortAsync(device.Path, 9600, default);
        // The 30-second timeout cancels the stream anyway if the device sends too few lines, so
        // the test cannot hang.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var lines = new List<string>();
        // The loop keeps the first three lines and cancels on the fourth, so the stream must end
        // with an OperationCanceledException rather than return normally.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var line in serial.StreamLinesAsync(device.Path, stop.Token))
                if (lines.Count < 3) lines.Add(line); else stop.Cancel();
        });
        // Both sides are sorted before comparing, so the order in which the device sends its lines
        // does not matter.
        Assert.Equal(new[] { "$SDDBT,11.5,f,3.5,M,1.9,F*3D", "$SDMTW,8.4,C*38", "$SDDBT,11.8,f,3.6,M,2.0,F*39" }.Order(), lines.Order());
    }

    // The rules the jobs rest on.

    [Theory]
    [InlineData("StandIn-Lab", "standin123", "Online")]
    [InlineData("Field-Office", "field2025", "SignInRequired")]
    [InlineData("Dead-Spot", "deadspot1", "NoDns")]
    [InlineData("tem-hotspot", "standin-hotspot", "Offline")]
    public async Task InternetCheckTellsTheStateOfTheJoinedNetwork(string ssid, string password, string expected)
    {
        await KeepingAsync(WiFiState, () =>
        {
            var ssh = Connection.SshClient!;
            // The network is joined directly with nmcli, not through NetworkService, so the test
            // only checks how InternetCheck parses the instrument's answer for each network.
            Assert.Equal(0, ssh.RunCommand($"nmcli device wifi connect '{ssid}' password '{password}' ifname wlan1").ExitStatus);
            Assert.Equal(expected, InternetCheck.Parse(ssh.RunCommand(InternetCheck.BuildLinuxCommand()).Result).ToString());
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task InternetCheckRetriesOnlyWhileItHasNoAnswerOrNoDns()
    {
        // The queue is read in order: "garbled" and NO_DNS trigger retries, and SIGN_IN is final,
        // so the result is SignInRequired after three calls.
        var answers = new Queue<string>(new[] { "garbled", "INTERNET=NO_DNS", "INTERNET=SIGN_IN", "INTERNET=ONLINE" });
        Assert.Equal(InternetStatus.SignInRequired, await InternetCheck.RunWithRetriesAsync(() => Task.FromResult(answers.Dequeue()), 4, TimeSpan.Zero));
        // One answer (ONLINE) is left in the queue, which proves the retries stopped at SIGN_IN
        // and the fourth attempt was never made.
        Assert.Single(answers);
        Assert.Equal(InternetStatus.NoDns, await InternetCheck.RunWithRetriesAsync(() => Task.FromResult("INTERNET=NO_DNS"), 2, TimeSpan.Zero));
        // When every attempt throws, the result is Unknown and no exception comes out of the
        // method.
        Assert.Equal(InternetStatus.Unknown, await InternetCheck.RunWithRetriesAsync(() => throw new InvalidOperationException(), 2, TimeSpan.Zero));
    }
}
