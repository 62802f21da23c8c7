global using Xunit;

// The app tests point XDG_DATA_HOME (the settings folder) at a temporary folder; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Program.Tests.App.TestApp))]
