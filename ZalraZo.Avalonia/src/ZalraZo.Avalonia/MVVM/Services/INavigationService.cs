/*
 * Declares navigation keyed by view-model type, with an overload that passes a parameter, and a
 * back operation that callers can check with CanGoBack first.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.ViewModels;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for handling navigation between views.
/// </summary>
public interface INavigationService : IService
{
    void NavigateTo<T>() where T : ViewModelBase;
    void NavigateTo<T>(object parameter) where T : ViewModelBase;
    void GoBack();
    bool CanGoBack { get; }

}
