/*
 * Avalonia window whose XAML bindings read from the ProgressDialogViewModel handed to the second
 * constructor.
 */
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views.DataTransfer;

public partial class DownloadProgressView : Window
{
    public DownloadProgressView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the XAML loads before DataContext is assigned.
    /// </summary>
    public DownloadProgressView(ProgressDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
