using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public class ProgressDialogView : ProgressDialogWindowBase
    {
        public ProgressDialogView()
        {
            InitializeComponent();
        }

        public ProgressDialogView(ProgressDialogViewModel viewModel, IDialogService? dialogService = null)
            : base(viewModel, dialogService)
        {
            InitializeComponent();
        }

        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
