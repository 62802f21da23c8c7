/*
 * Closes this dialog window when its UpdateLicenseViewModel sets DialogResult, passing that value
 * back as the window's result. The window subscribes to PropertyChanged on whichever view model is
 * its current data context.
 */
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class UpdateLicenseView : Window
    {
        private UpdateLicenseViewModel? _viewModel;

        public UpdateLicenseView()
        {
            InitializeComponent();
        }

        public UpdateLicenseView(UpdateLicenseViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Detach from the previous view model first, so a replaced one can no longer close
            // this window.
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            // Any other data context type gives null, leaving nothing subscribed.
            _viewModel = DataContext as UpdateLicenseViewModel;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UpdateLicenseViewModel.DialogResult) && _viewModel != null)
            {
                // The value becomes the result of the ShowDialog call that opened this window.
                Close(_viewModel.DialogResult);
            }
        }
    }
}
