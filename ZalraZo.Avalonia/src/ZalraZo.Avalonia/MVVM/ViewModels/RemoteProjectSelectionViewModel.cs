/*
 * Presents remote project paths as a selectable list and reports the user's choice through one
 * event. Each path becomes an option showing its last path segment, and the first option is
 * preselected. Confirm raises SelectionCompleted with the chosen full path and is enabled only
 * while a project is selected. Cancel raises the same event with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalraZo.Avalonia.MVVM.Commands;

namespace ZalraZo.Avalonia.MVVM.ViewModels;

public class RemoteProjectSelectionViewModel : ViewModelBase
{
    private RemoteProjectOption? _selectedProject;

    public RemoteProjectSelectionViewModel(string primaryProjectName, IReadOnlyList<string> remoteProjectPaths)
    {
        PrimaryProjectName = primaryProjectName ?? string.Empty;
        // The options keep the order of remoteProjectPaths, and a null list makes Select throw.
        RemoteProjects = new ObservableCollection<RemoteProjectOption>(
            remoteProjectPaths.Select(path => new RemoteProjectOption(GetLeafName(path), path)));

        ConfirmSelectionCommand = new RelayCommand(ExecuteConfirmSelection, CanExecuteConfirmSelection);
        CancelCommand = new RelayCommand(ExecuteCancel);
        // Runs after the commands exist, so the setter can refresh Confirm. With no paths this
        // stays null and Confirm stays disabled.
        SelectedProject = RemoteProjects.FirstOrDefault();
    }

    /// <summary>
    /// A null argument means the dialog was cancelled. Otherwise the argument is the selected
    /// option's full path.
    /// </summary>
    public event EventHandler<string?>? SelectionCompleted;

    public string PrimaryProjectName { get; }

    public string InstructionText =>
        $"Choose the receiver project that contains the receiver data for '{PrimaryProjectName}'. Matching and near-matching names are shown first.";

    public ObservableCollection<RemoteProjectOption> RemoteProjects { get; }

    public RemoteProjectOption? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // Confirm's enabled state depends on the selection, so it is re-queried only when the
            // value actually changes.
            if (SetProperty(ref _selectedProject, value))
            {
                (ConfirmSelectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public ICommand ConfirmSelectionCommand { get; }
    public ICommand CancelCommand { get; }

    private void ExecuteConfirmSelection(object? parameter)
    {
        SelectionCompleted?.Invoke(this, SelectedProject?.FullPath);
    }

    private bool CanExecuteConfirmSelection(object? parameter)
    {
        return SelectedProject != null;
    }

    private void ExecuteCancel(object? parameter)
    {
        SelectionCompleted?.Invoke(this, null);
    }

    private static string GetLeafName(string? remotePath)
    {
        if (string.IsNullOrWhiteSpace(remotePath))
        {
            return string.Empty;
        }

        // For example, "C:\data\proj\" becomes "C:/data/proj" and returns "proj". A path with no
        // separator is returned whole.
        var normalized = remotePath.Replace('\\', '/').TrimEnd('/');
        var separatorIndex = normalized.LastIndexOf('/');
        return separatorIndex >= 0 ? normalized[(separatorIndex + 1)..] : normalized;
    }
}

public sealed class RemoteProjectOption
{
    public RemoteProjectOption(string displayName, string fullPath)
    {
        DisplayName = displayName;
        FullPath = fullPath;
    }

    public string DisplayName { get; }

    public string FullPath { get; }
}
