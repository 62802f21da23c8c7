/*
 * A dialog window that closes itself with true once its view model reports DialogResult as true,
 * and with false from the close button. It keeps the current view model so that its
 * PropertyChanged handler can be moved when DataContext changes.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class UpdateCalibrationView : Window
    {
        private UpdateCalibrationViewModel? _viewModel;

        public UpdateCalibrationView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);

            // The handler is unhooked from the previous model first, so an old model can't close
            // this window and doesn't keep a reference to it.
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = DataContext as UpdateCalibrationViewModel;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A DialogResult of false or null leaves the window open.
            if (e.PropertyName == nameof(UpdateCalibrationViewModel.DialogResult) && _viewModel?.DialogResult == true)
            {
                Close(true);
            }
        }

        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
