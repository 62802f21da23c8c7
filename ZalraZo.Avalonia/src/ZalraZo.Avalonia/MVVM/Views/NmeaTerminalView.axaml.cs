using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views;

/// <summary>
/// Serial / NMEA diagnostic terminal. Popup with auto-scroll when the user is
/// at the bottom; if the user scrolls up to read, auto-scroll pauses until
/// they come back to the bottom.
/// </summary>
public partial class NmeaTerminalView : Window
{
    private NmeaTerminalViewModel? _viewModel;
    private ListBox? _linesList;
    private ScrollViewer? _scrollViewer;
    private bool _autoScroll = true;

    public NmeaTerminalView()
    {
        InitializeComponent();
    }

    public NmeaTerminalView(NmeaTerminalViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.Lines.CollectionChanged += OnLinesChanged;

        _linesList = this.FindControl<ListBox>("LinesList");
        if (_linesList != null)
            _linesList.Loaded += OnLinesListLoaded;
    }

    private void OnLinesListLoaded(object? sender, RoutedEventArgs e)
    {
        // The ScrollViewer is in the visual tree by Loaded time; hook it once.
        _scrollViewer ??= _linesList?.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (_scrollViewer != null)
        {
            // Unhook before hooking so a repeated Loaded event never leaves two ScrollChanged
            // handlers attached.
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer.ScrollChanged += OnScrollChanged;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_scrollViewer == null) return;
        // Consider the user "at bottom" when within a few pixels of the end.
        double maxOffset = _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height;
        // Allow 8 pixels of slack; with extent 1000 and viewport 400, maxOffset is 600, so any
        // offset from 592 up counts as at bottom.
        _autoScroll = _scrollViewer.Offset.Y >= maxOffset - 8;
    }

    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!_autoScroll || _viewModel == null || _viewModel.Lines.Count == 0 || _linesList == null)
            return;

        // The index is taken now, and the scroll is posted at Background priority so it runs after
        // the list has laid out the new item.
        var last = _viewModel.Lines.Count - 1;
        Dispatcher.UIThread.Post(() => _linesList.ScrollIntoView(last),
            DispatcherPriority.Background);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (_viewModel != null)
        {
            // Detach so later collection changes no longer reach this closed window.
            _viewModel.Lines.CollectionChanged -= OnLinesChanged;
            _viewModel.StopStreaming();
        }
        if (_scrollViewer != null)
            _scrollViewer.ScrollChanged -= OnScrollChanged;
        if (_linesList != null)
            _linesList.Loaded -= OnLinesListLoaded;
        base.OnClosing(e);
    }
}
