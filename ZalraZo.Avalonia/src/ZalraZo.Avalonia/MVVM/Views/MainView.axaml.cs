/*
 * Builds the main window, binds it to a view model using a fallback navigation service, then shows
 * and focuses it as a normal, resizable taskbar window.
 */
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            
            // Manual DataContext setup with fallback navigation service
            var fallbackNavigation = new FallbackNavigationService();
            DataContext = new MainViewModel(fallbackNavigation);
            
            ShowInTaskbar = true;
            CanResize = true;
            WindowState = WindowState.Normal;
            // The window displays and takes focus as soon as it is constructed.
            Show();
            Activate();
        }
    }
}
