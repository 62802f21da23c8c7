/*
 * Window whose markup bindings resolve against a ProgressDialogViewModel passed in at
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views.DataTransfer;

public partial class UploadProgressView : Window
{
    public UploadProgressView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup before DataContext is set.
    /// </summary>
    public UploadProgressView(ProgressDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
