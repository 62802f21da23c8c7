/*
 * Puts the converters and two file item templates into the main window's resource dictionary
 * before the markup loads, so the markup finds these keys when it resolves them. Both file lists
 * get their own template from the same factory. Each template lays a file entry out as a
 * four-column grid of icon, name, size and modified time, bound by property name to whatever item
 * it is given.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ZalraZo;
using Avalonia.Data.Converters;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ConvertersCS;
using Renci.SshNet;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

public partial class MainFormView : Window
{
    /// <summary>
    /// The order matters: the resources must be in place before the generated overload on the next
    /// line loads the markup that refers to their keys.
    /// </summary>
    private void InitializeComponent()
    {
      AddLayoutResources();
      InitializeComponent(loadXaml: true);
    }

    private void AddLayoutResources()
    {
        Resources["ConnectionStatusToColorConverter"] = new ConnectionStatusToColorConverter();
        Resources["ConnectButtonTextConverter"] = new ConnectButtonTextConverter();
        Resources["ConnectButtonBackgroundConverter"] = new ConnectButtonBackgroundConverter();
        Resources["ConnectButtonForegroundConverter"] = new ConnectButtonForegroundConverter();
        Resources["FileSizeConverter"] = new FileSizeConverter();
        // Each call to the factory makes a new template, so the two lists don't share one template
        // object.
        Resources["LocalFileItemTemplate"] = CreateFileItemTemplate();
        Resources["RemoteFileItemTemplate"] = CreateFileItemTemplate();
    }

    private static FuncDataTemplate<object> CreateFileItemTemplate()
    {
        // The bindings use names and no types, so the item type is object; an item that lacks
        // Icon, Name, SizeText or ModifiedText leaves that cell empty.
        return new FuncDataTemplate<object>((item, scope) =>
        {
            // Column widths are the icon sized to its content, the name taking the remaining
            // width, then fixed widths of 120 and 180 for the size and the date.
            var grid = new Grid
            {
                Margin = new Thickness(5, 5, 5, 5),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,120,180")
            };

            var icon = new Image
            {
                [!Image.SourceProperty] = new Binding("Icon"),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var name = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            // The foreground is bound to a dynamic resource through the ! indexer, so it follows a
            // change of the theme brush at run time.
            var size = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SizeText"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ThemeForegroundLowBrush"),
                FontSize = 12,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(size, 2);
            grid.Children.Add(size);

            var modified = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ModifiedText"),
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ThemeForegroundLowBrush"),
                FontSize = 12
            };
            Grid.SetColumn(modified, 3);
            grid.Children.Add(modified);

            return grid;
        });
    }
}
