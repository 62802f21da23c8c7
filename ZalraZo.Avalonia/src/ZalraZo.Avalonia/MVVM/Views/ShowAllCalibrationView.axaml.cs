/*
 * Window whose opening triggers a data refresh through its view model's RefreshDataCommand,
 * provided the DataContext is that view model and the command allows running; the close handler
 * simply closes the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

public partial class ShowAllCalibrationView : Window
{
    public ShowAllCalibrationView()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    public ShowAllCalibrationView(ShowAllCalibrationViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is ShowAllCalibrationViewModel vm)
        {
            // A missing command yields null, which fails the true comparison, so refresh is
            // skipped.
            if (vm.RefreshDataCommand?.CanExecute(null) == true)
            {
                vm.RefreshDataCommand.Execute(null);
            }
        }
    }
}
