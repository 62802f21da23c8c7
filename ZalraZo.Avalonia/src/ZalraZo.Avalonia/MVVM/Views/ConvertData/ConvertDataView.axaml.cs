/*
 * Window for a ConvertDataViewModel that closes itself when the view model raises CloseRequested,
 * and on closing detaches that handler and starts saving the conversion directory without waiting.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views.ConvertData;

public partial class ConvertDataView : Window
{
    public ConvertDataView()
    {
        InitializeComponent();
    }

    public ConvertDataView(ConvertDataViewModel viewModel) : this()
    {
        DataContext = viewModel;
        HookViewModel(viewModel);
    }

    private void HookViewModel(ConvertDataViewModel viewModel)
    {
        viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is ConvertDataViewModel viewModel)
        {
            // Detached first so the view model stops calling back into this closing window.
            viewModel.CloseRequested -= OnCloseRequested;
            _ = viewModel.PersistConversionDirectoryAsync().ContinueWith(task =>
            {
                // Reading Exception marks a failed save as observed, so the error is discarded
                // rather than reported as an unobserved task exception.
                _ = task.Exception;
            }, TaskScheduler.Default);
        }

        base.OnClosing(e);
    }
}
