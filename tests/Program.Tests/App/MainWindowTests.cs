/*
 * Headless UI tests. One builds the main window from the app's own service provider, then checks
 * its starting state and a few named controls. The other opens the message box and runs its copy
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;

namespace Program.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public void TheMainWindowOpensWithItsViewModelFromTheProgramsServices()
    {
        // The services as App.ConfigureServices (the composition root) joined them when the app initialized.
        var services = (IServiceProvider)typeof(ZalraZo.Avalonia.App)
            .GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Application.Current)!;
        // The provider comes from a private field of the running App, read by reflection, so
        // renaming that field breaks this test.
        var viewModel = services.GetRequiredService<MainFormViewModel>();

        var window = new MainFormView(viewModel);
        // Runs the queued dispatcher work, so the window's startup jobs finish before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.False(viewModel.IsConnected);
        Assert.NotNull(window.FindControl<ListBox>("RemoteFilesListBox"));
        Assert.Equal("Name", window.FindControl<Button>("LocalNameHeaderButton")!.Content);
        window.Close();
    }

    [AvaloniaFact]
    public void CopyInfoShowsWhetherTheCopyWorked()
    {
        var model = new CustomMessageBoxViewModel("Instrument Info", "Info: Connected instrument type: tTEM");
        var box = new CustomMessageBoxView(model);
        box.Show();
        model.CopyCommand.Execute(null);
        // The result text of the copy command only shows after the queued UI work has run.
        Dispatcher.UIThread.RunJobs();

        // the headless test app has no main window, so no clipboard; the line has room to show it
        Assert.Contains(box.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Bounds.Height > 0 && t.Text == "Clipboard not available");
        box.Close();
    }
}
