/*
 * Shows settings in a window whose outcome comes back as a task. The view model's saved and
 * cancelled events complete that task with true or false and close the window. Any other close
 * completes it with the last recorded result.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views.Settings;

public partial class SettingsView : Window
{
    /// <summary>
    /// Null until ShowDialogAsync runs, so save or cancel before then only closes the window.
    /// </summary>
    private TaskCompletionSource<bool>? _dialogCompletion;
    private bool _result;

    public SettingsView()
    {
        InitializeComponent();
    }

    public SettingsView(SettingsViewModel viewModel) : this()
    {
        DataContext = viewModel;
        SetupEventHandlers(viewModel);
    }

    private void SetupEventHandlers(SettingsViewModel viewModel)
    {
        viewModel.SettingsSaved += OnSettingsSaved;
        viewModel.SettingsCancelled += OnSettingsCancelled;
    }

    private void OnSettingsSaved(object? sender, EventArgs e)
    {
        _result = true;
        _dialogCompletion?.SetResult(true);
        Close();
    }

    private void OnSettingsCancelled(object? sender, EventArgs e)
    {
        _result = false;
        _dialogCompletion?.SetResult(false);
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Skipped after a save or cancel handler has completed the task, because their Close()
        // call re-enters here and a second SetResult would throw.
        if (_dialogCompletion?.Task.IsCompleted == false)
        {
            _dialogCompletion.SetResult(_result);
        }
        
        // Detach so the view model no longer references this closed window.
        if (DataContext is SettingsViewModel viewModel)
        {
            viewModel.SettingsSaved -= OnSettingsSaved;
            viewModel.SettingsCancelled -= OnSettingsCancelled;
        }
        
        base.OnClosing(e);
    }

    public Task<bool> ShowDialogAsync(Window? owner = null)
    {
        // Without an owner the window opens modelessly, but the task still completes when it
        // closes.
        _dialogCompletion = new TaskCompletionSource<bool>();
        
        if (owner != null)
        {
            ShowDialog(owner);
        }
        else
        {
            Show();
        }
        
        return _dialogCompletion.Task;
    }
}
