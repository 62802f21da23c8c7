/*
 * Saves connection settings through SettingsViewModel and then loads the configuration afresh, as
 * on a new start, to check what it holds. SaveAsync is the shared path: it sets the view model's
 * fields, runs SaveCommand and waits for SettingsSaved. Each test then reads the saved settings
 * back, and one also asks a fresh ConnectionService for the host and scans the settings.json found
 * under Folder.
 */
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace Program.Tests.App;

public class SettingsTests : SettingsFolder
{
    private static async Task SaveAsync(bool manual, string ip, string user, string password)
    {
        var configuration = await LoadedConfigurationAsync();
        var settings = new SettingsViewModel(configuration, new ConnectionService(configuration, new SilentMessages()))
        {
            UseManualIPAddress = manual,
            ManualInstrumentIPAddress = ip,
            Username = user,
            Password = password,
        };
        // The handler is attached before SaveCommand runs so that a synchronous save cannot raise
        // SettingsSaved unseen; TrySetResult also tolerates the event being raised twice.
        var saved = new TaskCompletionSource();
        settings.SettingsSaved += (_, _) => saved.TrySetResult();
        settings.SaveCommand.Execute(null);
        // If SettingsSaved never comes, WaitAsync throws a TimeoutException after 60 seconds,
        // which fails the test instead of letting it hang.
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task SavedSettingsHoldOnTheNextStartAndConnectDialsTheManualIp()
    {
        await SaveAsync(manual: true, "127.0.0.1", "crew", "secret-pw");

        var configuration = await LoadedConfigurationAsync();
        Assert.Equal("crew", configuration.GetSetting<string>("Connection.Username", ""));
        Assert.Equal("secret-pw", configuration.GetSetting<string>("Connection.Password", ""));
        var host = await new ConnectionService(configuration, new SilentMessages()).DetermineHostAsync(validateWifi: false);
        Assert.Equal("127.0.0.1", host!.HostIp);
        var stored = File.ReadAllText(Directory.GetFiles(Folder, "settings.json", SearchOption.AllDirectories).Single());
        // The password must come back from the loaded configuration yet appear in the file neither
        // in plain text nor as plain Base64 of its UTF-8 bytes.
        Assert.DoesNotContain("secret-pw", stored);
        Assert.DoesNotContain(Convert.ToBase64String("secret-pw"u8.ToArray()), stored);
    }

    [Fact]
    public async Task ManualModeWithoutAnIpFallsBackToAutomatic()
    {
        await SaveAsync(manual: true, "", "admin", "admin");

        var configuration = await LoadedConfigurationAsync();
        // An empty IP address with manual mode on is saved as "Automatic", not as an empty manual
        // address.
        Assert.Equal("Automatic", configuration.GetSetting<string>("Connection.InstrumentIPAddress", ""));
    }
}
