/*
 * Builds a progress dialog window from its markup; one constructor also passes a view model and an
 * optional dialog service to the base window first.
 */
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

public partial class FileTransferProgressView : ProgressDialogWindowBase
{
    public FileTransferProgressView()
    {
        InitializeComponent();
    }

    public FileTransferProgressView(ProgressDialogViewModel viewModel, IDialogService? dialogService = null)
        : base(viewModel, dialogService)
    {
        InitializeComponent();
    }
}
