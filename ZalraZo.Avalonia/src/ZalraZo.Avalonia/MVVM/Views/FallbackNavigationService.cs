/*
 * Implements the navigation service contract as no-ops: navigating changes nothing, and going back
 * is never possible.
 */
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public class FallbackNavigationService : INavigationService
    {
        public string ServiceName => "FallbackNavigationService";
        public void NavigateTo<T>() where T : ViewModelBase { }
        public void NavigateTo<T>(object parameter) where T : ViewModelBase { }
        public void GoBack() { }
        /// <summary>
        /// Constant false, which matches GoBack doing nothing.
        /// </summary>
        public bool CanGoBack => false;
    }
}
