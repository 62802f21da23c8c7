using ZalraZo.Avalonia.MVVM.Services;
using Program.Tests.App;

namespace Program.Tests.Jobs;

/// <summary>
/// The program's settings and connection services (joined as App.ConfigureServices joins them) connected to the
/// instrument stand-in (stubs/instrument, started by .ci/run) at 127.0.0.1 as admin/admin.
/// </summary>
public class StandIn : SettingsFolder, IAsyncLifetime
{
    /// <summary>
    /// These settings are the program's own settings, kept in the SettingsFolder base.
    /// </summary>
    public ConfigurationService Configuration { get; } = new(new SecurityService());
    public SilentMessages Messages { get; } = new();
    public ConnectionService Connection { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The settings are loaded before the IP is set, and the connection is built after it, so
        // it connects to 127.0.0.1.
        await Configuration.LoadConfigurationAsync();
        await Configuration.UpdateSettingAsync("Connection.InstrumentIPAddress", "127.0.0.1");
        Connection = new ConnectionService(Configuration, Messages);
        Assert.True(await Connection.ConnectAsync(isUserInitiated: true), "the instrument stand-in must run: bash stubs/instrument/start.sh");
    }

    /// <summary>
    /// The connection is disconnected after each test, since xUnit makes a new instance per test.
    /// </summary>
    public async Task DisposeAsync() => await Connection.DisconnectAsync();

    /// <summary>The process id of the stand-in's SAPI; a restart changes it.</summary>
    protected string SapiPid() => Connection.SshClient!.RunCommand("cat /run/standin/state/sapi.pid").Result;
}
