/*
 * Protocol dialog window: a protocol button sets the view model's selected protocol, and every way
 * of closing goes through one path so the caller gets a boolean result, true only when the view
 * model reports uploaded protocols.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

public partial class UploadProtocolView : Window
{
    /// <summary>
    /// Set before closing so the next OnClosing pass goes through instead of being cancelled again.
    /// </summary>
    private bool _resultSet;

    public UploadProtocolView()
    {
        InitializeComponent();
    }

    public UploadProtocolView(UploadProtocolViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void OnProtocolSelected(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        // A protocol button's DataContext is its bound item, so this yields the Protocol to
        // select.
        if (button.DataContext is not Protocol protocol)
            return;

        if (DataContext is not UploadProtocolViewModel viewModel)
            return;

        viewModel.SelectedProtocol = protocol;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        CloseWithResult();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_resultSet)
        {
            // User clicked the X button instead of a button
            e.Cancel = true;
            // Cancel the close that carried no result and close again through CloseWithResult, so
            // a result is still returned.
            CloseWithResult();
            return;
        }

        base.OnClosing(e);
    }

    private void CloseWithResult()
    {
        _resultSet = true;
        // False when no UploadProtocolViewModel is attached.
        var upload = DataContext is UploadProtocolViewModel vm && vm.HasUploadedProtocols;
        Close(upload);
    }
}
