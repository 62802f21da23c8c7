/*
 * Shows a message in a window and reports a bool result through a TaskCompletionSource. Each
 * constructor runs the parameterless one first, which hooks DataContextChanged, so assigning the
 * view model renders its message. The view model's OkRequested completes the result with true and
 * closes the window; closing any other way completes it with false.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

public partial class CustomMessageBoxView : Window
{
    private readonly IConfigurationService _configurationService;
    public CustomMessageBoxView()
    {
        InitializeComponent();
        // Hooked here because the other constructors run this one first, so their later
        // DataContext assignment fires the render.
        DataContextChanged += (_, _) =>
        {
            RenderMessage();
        };
    }

    private void RenderMessage()
    {
        if (DataContext is CustomMessageBoxViewModel vm)
        {
            LicenseTextDecorator.Apply(MessageTextBlock, vm.Message);
        }
    }

    public void UseCompactLayout()
    {
        Width = 300;
        MinWidth = 260;
        MinHeight = 0;
        // NaN clears the fixed height so SizeToContent.Height can size the window to its content.
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
    }
    private TaskCompletionSource<bool> _dialogCompletionSource = new();
    /// <summary>
    /// Message box şablononu ayarlar.
    /// </summary>
    /// <param name="viewModel">Kullanılacak view model.</param>
    public CustomMessageBoxView(CustomMessageBoxViewModel viewModel) : this()
    {
        DataContext = viewModel;
        _configurationService = null;

        viewModel.OkRequested += (s, e) => OnOkCommand();
    }

    public CustomMessageBoxView(string title, string message, int width = 350, int height = 200, IConfigurationService configurationService = null) : this()
    {
        var viewModel = new CustomMessageBoxViewModel(title, message);
        DataContext = viewModel;
        Width = width;
        Height = height;
        _configurationService = configurationService;
        viewModel.OkRequested += (s, e) => OnOkCommand();
    }
    private void ApplyTheme()
    {
        // A null service gives null, not true, so it falls to the alternative palette.
        if (_configurationService?.IsBRAROVIOThemeEnabled() == true) //BRAROVIO Renk Paleti
        {
            MainGrid.Background = new SolidColorBrush(Color.Parse("#D65A22"));
        }
        else //Alternatif Renk Paleti
        {
            MainGrid.Background = new SolidColorBrush(Color.Parse("#4696AF"));
        }
    }

    public async Task<bool> ShowDialogAsync(Window owner = null)
    {
        _dialogCompletionSource = new TaskCompletionSource<bool>();

        if (owner != null)
        {
            await ShowDialog(owner);
        }
        else
        {
            Show();
        }

        // With an owner, the window has already closed by this point, so the task is done; without
        // one, Show returns at once and this waits for OK or close.
        return await _dialogCompletionSource.Task;  // 'Task<bool>' döndürebiliyorsunuz
    }


    private void OnOkCommand()
    {
        // Set before Close so true stands and the false fallback in OnClosed does nothing.
        _dialogCompletionSource.SetResult(true);
        Close();
    }


    // Pencere kapatıldığında, eğer _dialogCompletionSource hâlâ tamamlanmamışsa,
    // otomatik olarak iptal edildiğini belirtmek için false değeriyle tamamlıyoruz.
    protected override void OnClosed(System.EventArgs e)
    {
        // TrySetResult does not throw when OK already completed the task.
        _dialogCompletionSource?.TrySetResult(false);
        base.OnClosed(e);
    }
}
