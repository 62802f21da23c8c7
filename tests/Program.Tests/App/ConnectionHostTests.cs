/*
 * Tests how ConnectionService picks the host to dial from the saved settings. Each test runs in a
 * fresh settings folder and with dialogs answered silently.
 */
using ZalraZo.Avalonia.MVVM.Services;

namespace Program.Tests.App;

/// <summary>ConnectionService.DetermineHostAsync: "Automatic" and missing credentials.</summary>
public class ConnectionHostTests : SettingsFolder
{
    [Fact]
    public async Task AutomaticTakesTheWifiGatewayOrElseTheAddressTheUserGave()
    {
        var configuration = await LoadedConfigurationAsync();
        await configuration.UpdateSettingAsync("Connection.InstrumentIPAddress", "Automatic");
        await configuration.UpdateSettingAsync("Connection.UserProvidedIPAddress", "127.0.0.9");
        var connection = new ConnectionService(configuration, new SilentMessages());

        var host = await connection.DetermineHostAsync(validateWifi: false);

        // The expected host depends on the machine. When no gateway is found, Automatic falls back
        // to the address the user gave, and IsWifiValid is then false.
        Assert.Equal(string.IsNullOrEmpty(connection.GatewayIp) ? "127.0.0.9" : connection.GatewayIp, host!.HostIp);
        Assert.Equal(!string.IsNullOrEmpty(connection.GatewayIp), host.IsWifiValid);
    }

    [Fact]
    public async Task WithoutAUserNameThereIsNoHost()
    {
        var configuration = await LoadedConfigurationAsync();
        // Only the user name is blanked and every other setting keeps its loaded value, so the
        // null host comes from the empty name alone.
        await configuration.UpdateSettingAsync("Connection.Username", string.Empty);

        Assert.Null(await new ConnectionService(configuration, new SilentMessages()).DetermineHostAsync(validateWifi: false));
    }
}
