using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for showing dialogs in the application.
/// </summary>
public interface IDialogService : IService
{
    Task<bool> ShowSettingsDialogAsync();
    /// <summary>
    /// The optional callback receives the ConvertDataViewModel, so callers can preset its state.
    /// </summary>
    Task<bool> ShowConvertDataDialogAsync(Action<ConvertDataViewModel>? configure = null);
    /// <summary>
    /// Returns void, so callers cannot await the terminal or learn when it closes.
    /// </summary>
    void ShowAuxDevicesTerminal();
    Task<bool> ShowDialogAsync<TViewModel>(TViewModel viewModel) where TViewModel : ViewModelBase;
    /// <summary>
    /// The result is nullable, so callers must handle a missing value.
    /// </summary>
    Task<TResult?> ShowDialogAsync<TViewModel, TResult>(TViewModel viewModel)
        where TViewModel : ViewModelBase;
    Task<bool> ShowConfirmationDialogAsync(string title, string message);
    Task<string?> ShowRemoteProjectSelectionDialogAsync(string primaryProjectName, System.Collections.Generic.IReadOnlyList<string> remoteProjectPaths);
}
