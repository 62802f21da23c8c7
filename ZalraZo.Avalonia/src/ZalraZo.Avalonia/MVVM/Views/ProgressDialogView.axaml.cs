/*
 * Provides the progress dialog window, which loads its markup in both constructors and can pass a
 * view model and an optional dialog service to ProgressDialogWindowBase.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class ProgressDialogView : ProgressDialogWindowBase
    {
        public ProgressDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The base constructor receives the view model and dialog service before
        /// InitializeComponent loads the markup.
        /// </summary>
        public ProgressDialogView(ProgressDialogViewModel viewModel, IDialogService? dialogService = null)
            : base(viewModel, dialogService)
        {
            InitializeComponent();
        }
    }
}
