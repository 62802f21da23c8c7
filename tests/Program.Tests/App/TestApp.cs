/*
 * Scaffolding for the tests: the headless app builder, a settings folder for each test, and two
 * scripted IMessageService users. The builder and SettingsFolder both point XDG_DATA_HOME at a new
 * temporary folder, so the tests don't read or change the real user's data folder. SettingsFolder
 * puts the previous value back in Dispose, which xUnit calls after each test. Tests that derive
 * from it load their settings through LoadedConfigurationAsync.
 */
using Avalonia;
using Avalonia.Headless;
using ZalraZo.Avalonia.MVVM.Services;

namespace Program.Tests.App;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The variable is set before App is configured, so anything the app reads from
        // XDG_DATA_HOME during setup comes from the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        return AppBuilder.Configure<ZalraZo.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>Points the per-user settings folder (XDG_DATA_HOME) at a fresh temporary folder for one test.</summary>
public class SettingsFolder : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the old value is captured before the
    /// constructor replaces it.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public SettingsFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

    /// <summary>
    /// If the variable was unset before, _previous is null, and setting null removes the variable
    /// again.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);

    /// <summary>The program's settings, loaded from that folder as the app loads them at start.</summary>
    protected static async Task<ConfigurationService> LoadedConfigurationAsync()
    {
        // Each call builds and loads a new ConfigurationService, so a test sees what a fresh start
        // would read rather than an object already in memory.
        var configuration = new ConfigurationService(new SecurityService());
        await configuration.LoadConfigurationAsync();
        return configuration;
    }
}

/// <summary>Answers every dialog as a user who closes it.</summary>
public sealed class SilentMessages : IMessageService
{
    public string ServiceName => "Test messages";
    public Task ShowInformationAsync(string message, string title = "Information") => Task.CompletedTask;
    public Task ShowErrorAsync(string message, string title = "Error") => Task.CompletedTask;
    public Task ShowWarningAsync(string message, string title = "Warning") => Task.CompletedTask;
    /// <summary>
    /// Confirmation answers false, and the input and selection dialogs below return null, as they
    /// would for a user who cancels.
    /// </summary>
    public Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation") => Task.FromResult(false);
    public Task ShowMessageWithCopyAsync(string message, string title = "Information", bool compact = false, string? copyText = null) => Task.CompletedTask;
    public Task<string?> ShowInputDialogAsync(string prompt, string title = "Input", string defaultValue = "") => Task.FromResult<string?>(null);
    public Task<string?> ShowSelectionDialogAsync(string prompt, IReadOnlyList<string> options, string title = "Select") => Task.FromResult<string?>(null);
}

/// <summary>A user who answers yes to every question.</summary>
public sealed class Confirming : IMessageService
{
    private readonly SilentMessages _silent = new();
    public string ServiceName => "Test messages";
    public Task ShowInformationAsync(string message, string title = "Information") => Task.CompletedTask;
    /// <summary>
    /// An error or warning throws XunitException with the dialog's message, so a test using this
    /// user fails on an unexpected error dialog.
    /// </summary>
    public Task ShowErrorAsync(string message, string title = "Error") => throw new Xunit.Sdk.XunitException(message);
    public Task ShowWarningAsync(string message, string title = "Warning") => throw new Xunit.Sdk.XunitException(message);
    public Task<bool> ShowConfirmationAsync(string message, string title = "Confirmation") => Task.FromResult(true);
    public Task ShowMessageWithCopyAsync(string message, string title = "Information", bool compact = false, string? copyText = null) => Task.CompletedTask;
    /// <summary>
    /// Input and selection dialogs go to the silent user, so they still return null.
    /// </summary>
    public Task<string?> ShowInputDialogAsync(string prompt, string title = "Input", string defaultValue = "") => _silent.ShowInputDialogAsync(prompt, title, defaultValue);
    public Task<string?> ShowSelectionDialogAsync(string prompt, IReadOnlyList<string> options, string title = "Select") => _silent.ShowSelectionDialogAsync(prompt, options, title);
}
