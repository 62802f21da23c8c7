/*
 * Runs a window with two file lists, remote and local, turning double-taps, Enter and Backspace
 * into view-model commands that navigate, download or open items, and it also handles
 * column-header sorting and a custom title bar. When navigation starts from the keyboard, a flag
 * is set. The next change to that pane's file collection then posts a background callback that
 * selects a row and refocuses the list. Selecting rows in one pane clears the other pane's
 * selection. Startup work runs once, on whichever of Opened or DataContextChanged first finds a
 * MainFormViewModel: it subscribes to both file collections, reapplies both sorts, labels the
 * header buttons and posts a local refresh.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ZalraZo.Avalonia.MVVM.Models.FileManagement;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Views
{
    public partial class MainFormView : Window
    {
        /// <summary>
        /// Guards EnsureAutoInitialization so the collection subscriptions are added once even
        /// though both Opened and DataContextChanged call it; a second pass would attach duplicate
        /// CollectionChanged handlers.
        /// </summary>
        private bool _initializationQueued;
        /// <summary>
        /// Set while handlers change selections in code, so the SelectionChanged events raised by
        /// those changes skip the single-select and cross-pane clearing logic instead of reacting
        /// to their own edits.
        /// </summary>
        private bool _suppressSelectionSync;
        /// <summary>
        /// Request flags read by the collection-changed handlers: true after keyboard navigation,
        /// false after double-tap navigation, so only keyboard users get focus pulled back into the
        /// list.
        /// </summary>
        private bool _restoreRemoteListFocus;
        private bool _restoreLocalListFocus;
        /// <summary>
        /// Collapse a burst of CollectionChanged events, such as a clear followed by many adds,
        /// into one posted focus restore per pane.
        /// </summary>
        private bool _remoteRestoreQueued;
        private bool _localRestoreQueued;
   
        public MainFormView()
        {
            this.InitializeComponent();
            this.ShowInTaskbar = true;
            this.CanResize = true;
            this.WindowState = WindowState.Normal;
            this.Show();
            this.Activate();

            this.Opened += OnWindowOpened;
            this.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The chained constructor has already attached OnDataContextChanged, so assigning
        /// DataContext here raises it and triggers auto-initialization.
        /// </summary>
        public MainFormView(MainFormViewModel viewModel) : this()
        {
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Acts on the list's current SelectedItem, not the element under the pointer; passing
        /// false clears the remote restore flag so mouse navigation does not steal focus
        /// afterwards.
        /// </summary>
        private void OnRemoteFileDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem is FileItem fileItem)
            {
                ActivateRemoteItem(fileItem, keyboardInitiated: false);
            }
        }

        private void OnLocalFileDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem is FileItem fileItem)
            {
                ActivateLocalItem(fileItem, keyboardInitiated: false);
            }
        }

        /// <summary>
        /// Chooses an action in three ways: the ".." entry goes up, a directory is entered, and
        /// anything else is downloaded and opened. The restore flag is written only in the two
        /// navigation branches, because only those repopulate the list. For example, Enter on a
        /// directory sets the flag to true before the command runs, so the refill that follows
        /// refocuses the list.
        /// </summary>
        private void ActivateRemoteItem(FileItem fileItem, bool keyboardInitiated)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            if (fileItem.Name == "..")
            {
                _restoreRemoteListFocus = keyboardInitiated;
                viewModel.NavigateRemoteUpCommand.Execute(fileItem);
            }
            else if (fileItem.IsDirectory)
            {
                _restoreRemoteListFocus = keyboardInitiated;
                viewModel.NavigateToRemoteFolderCommand.Execute(fileItem);
            }
            else
            {
                viewModel.DownloadAndOpenFileCommand.Execute(fileItem);
            }
        }

        /// <summary>
        /// Mirrors ActivateRemoteItem for the local pane, except that plain files go to
        /// OpenFileCommand with no download step.
        /// </summary>
        private void ActivateLocalItem(FileItem fileItem, bool keyboardInitiated)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            if (fileItem.Name == "..")
            {
                _restoreLocalListFocus = keyboardInitiated;
                viewModel.NavigateLocalUpCommand.Execute(fileItem);
            }
            else if (fileItem.IsDirectory)
            {
                _restoreLocalListFocus = keyboardInitiated;
                viewModel.NavigateToLocalFolderCommand.Execute(fileItem);
            }
            else
            {
                viewModel.OpenFileCommand.Execute(fileItem);
            }
        }

        private void OnRemoteFilesKeyDown(object? sender, KeyEventArgs e)
        {
            HandleFileListKeyDown(sender as ListBox, e, isRemote: true);
        }

        private void OnLocalFilesKeyDown(object? sender, KeyEventArgs e)
        {
            HandleFileListKeyDown(sender as ListBox, e, isRemote: false);
        }

        /// <summary>
        /// Backspace navigates up whatever is selected, passing null as the command parameter.
        /// Enter acts only when the selection is a FileItem; otherwise the key is left unhandled.
        /// Each branch focuses the list first, because the restore handlers return early unless
        /// keyboard focus is inside the list.
        /// </summary>
        private void HandleFileListKeyDown(ListBox? listBox, KeyEventArgs e, bool isRemote)
        {
            if (listBox is null || DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Back:
                    listBox.Focus();
                    if (isRemote)
                    {
                        _restoreRemoteListFocus = true;
                        viewModel.NavigateRemoteUpCommand.Execute(null);
                    }
                    else
                    {
                        _restoreLocalListFocus = true;
                        viewModel.NavigateLocalUpCommand.Execute(null);
                    }
                    e.Handled = true;
                    break;
                case Key.Enter:
                    if (listBox.SelectedItem is FileItem selectedFileEntry)
                    {
                        listBox.Focus();
                        if (isRemote)
                        {
                            ActivateRemoteItem(selectedFileEntry, keyboardInitiated: true);
                        }
                        else
                        {
                            ActivateLocalItem(selectedFileEntry, keyboardInitiated: true);
                        }
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Called on every change to RemoteFiles. It proceeds only when a restore was requested,
        /// none is already pending, and focus is still within the remote list. The flag itself is
        /// not cleared here, so later refills can restore again.
        /// </summary>
        private void OnRemoteFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_restoreRemoteListFocus || _remoteRestoreQueued || RemoteFilesListBox?.IsKeyboardFocusWithin != true)
            {
                return;
            }

            _remoteRestoreQueued = true;
            // Background priority lets the rest of the collection changes and layout finish before
            // a row is selected, so the selection lands on the refreshed items.
            Dispatcher.UIThread.Post(() =>
            {
                _remoteRestoreQueued = false;
                RestoreListFocus(RemoteFilesListBox);
            }, DispatcherPriority.Background);
        }

        private void OnLocalFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_restoreLocalListFocus || _localRestoreQueued || LocalFilesListBox?.IsKeyboardFocusWithin != true)
            {
                return;
            }

            _localRestoreQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _localRestoreQueued = false;
                RestoreListFocus(LocalFilesListBox);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// After a folder change with five items and nothing selected (SelectedIndex -1), this
        /// selects index 0 and scrolls to it before focusing. If the ListBox refuses focus, the
        /// realized container of the selected row is focused instead; when no container exists yet,
        /// nothing is focused.
        /// </summary>
        private static void RestoreListFocus(ListBox? listBox)
        {
            if (listBox is null)
            {
                return;
            }

            if (listBox.ItemCount > 0 && listBox.SelectedIndex < 0)
            {
                listBox.SelectedIndex = 0;
                listBox.ScrollIntoView(0);
            }

            if (listBox.Focus())
            {
                return;
            }

            if (listBox.SelectedIndex >= 0 &&
                listBox.ContainerFromIndex(listBox.SelectedIndex) is { } selectedContainer)
            {
                selectedContainer.Focus();
            }
        }

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts the window move drag, so other buttons on the title
            // bar do nothing here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
        {
            ToggleMaximize();
        }

        private void OnMinimizeClicked(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnMaximizeRestoreClicked(object? sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            // Maximized goes to Normal; every other state, including Minimized, goes to Maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnRemoteSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            // While the instrument flag is on, the remote pane is forced to single selection, and
            // the status message tells the user why extra rows vanished.
            if (viewModel.IsXTemInstrumentConnected)
            {
                    // Single select only: keep the newest selected row and clear any
                    // leftovers from an older selection state.
                    if (!_suppressSelectionSync
                        && sender is ListBox sourceList
                        && sourceList.SelectedItems is { } sourceSelectedItems
                        && sourceSelectedItems.Count > 1)
                    {
                        try
                        {
                            _suppressSelectionSync = true;

                            // Keeps the most recently added row. For example, with A selected, a
                            // ctrl-click on B gives two selected items and AddedItems [B], so B
                            // alone survives. If the event added nothing, the list's SelectedItem
                            // is used.
                            var selectedEntry = e.AddedItems is { Count: > 0 }
                                ? e.AddedItems[^1]
                                : sourceList.SelectedItem;

                            // Both the control's SelectedItems and the view model's
                            // SelectedRemoteFiles are reset and refilled together, so they hold
                            // the same single item afterwards.
                            sourceSelectedItems.Clear();
                            viewModel.SelectedRemoteFiles.Clear();

                            if (selectedEntry is FileItem selectedRemoteFileEntry)
                            {
                                sourceSelectedItems.Add(selectedRemoteFileEntry);
                                viewModel.SelectedRemoteFiles.Add(selectedRemoteFileEntry);
                                sourceList.SelectedItem = selectedRemoteFileEntry;
                            }

                            viewModel.StatusMessage = "xTEM data transfer supports one project at a time";
                        }
                        finally
                        {
                            _suppressSelectionSync = false;
                        }
                    }
            }
         
            // Only additions trigger this, so a plain deselection in the remote pane leaves the
            // local selection alone. The suppress flag stops the local handler, fired by the
            // clear, from clearing the remote pane in return.
            if (!_suppressSelectionSync && e.AddedItems is { Count: > 0 } && viewModel.SelectedLocalFiles.Count > 0)
            {
                try
                {
                    _suppressSelectionSync = true;
                    viewModel.SelectedLocalFiles.Clear();
                    LocalFilesListBox?.SelectedItems?.Clear();
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
            }

            // Runs on every path, including the nested events raised while suppressed, so command
            // availability follows the final selection state.
            viewModel.RefreshCanExecuteStates();
        }

        private void OnLocalSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            if (!_suppressSelectionSync && e.AddedItems is { Count: > 0 } && viewModel.SelectedRemoteFiles.Count > 0)
            {
                try
                {
                    _suppressSelectionSync = true;
                    viewModel.SelectedRemoteFiles.Clear();
                    RemoteFilesListBox?.SelectedItems?.Clear();
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
            }

            viewModel.RefreshCanExecuteStates();
        }

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            EnsureAutoInitialization();
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            EnsureAutoInitialization();
        }

        private void EnsureAutoInitialization()
        {
            if (_initializationQueued)
            {
                return;
            }

            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            // Set before any work, so a second call made while this one runs cannot subscribe
            // again.
            _initializationQueued = true;

            viewModel.RemoteFiles.CollectionChanged += OnRemoteFilesCollectionChanged;
            viewModel.LocalFiles.CollectionChanged += OnLocalFilesCollectionChanged;

            // Sorts are reapplied before the header labels are built, so the labels read the view
            // model's current member and direction.
            viewModel.ReapplyLocalSort();
            viewModel.ReapplyRemoteSort();
            UpdateLocalHeaderButtons(viewModel.LocalSortMember, viewModel.LocalSortDirection);
            UpdateRemoteHeaderButtons(viewModel.RemoteSortMember, viewModel.RemoteSortDirection);

            // Posted at Background priority so the first local listing runs after the window
            // finishes its pending work instead of inside the Opened or DataContextChanged
            // handler.
            Dispatcher.UIThread.Post(() =>
            {
                viewModel.RefreshLocalCommand.Execute(null);
                viewModel.RefreshCanExecuteStates();
            }, DispatcherPriority.Background);
        }

        private void OnRemoteNameHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyRemoteSort(nameof(FileItem.Name));
        }

        private void OnRemoteSizeHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyRemoteSort(nameof(FileItem.Size));
        }

        private void OnRemoteModifiedHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyRemoteSort(nameof(FileItem.DateModified));
        }

        private void OnLocalNameHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyLocalSort(nameof(FileItem.Name));
        }

        private void OnLocalSizeHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyLocalSort(nameof(FileItem.Size));
        }

        private void OnLocalModifiedHeaderClicked(object? sender, RoutedEventArgs e)
        {
            ApplyLocalSort(nameof(FileItem.DateModified));
        }

        private void ApplyRemoteSort(string sortMemberPath)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            var nextDirection = GetNextDirection(viewModel.RemoteSortMember, viewModel.RemoteSortDirection, sortMemberPath);
            viewModel.ApplyRemoteSort(sortMemberPath, nextDirection);
            // Labels are built from the view model's stored sort state after the call, not from
            // nextDirection, so they show whatever the view model actually applied.
            UpdateRemoteHeaderButtons(viewModel.RemoteSortMember, viewModel.RemoteSortDirection);
        }

        private void ApplyLocalSort(string sortMemberPath)
        {
            if (DataContext is not MainFormViewModel viewModel)
            {
                return;
            }

            var nextDirection = GetNextDirection(viewModel.LocalSortMember, viewModel.LocalSortDirection, sortMemberPath);
            viewModel.ApplyLocalSort(sortMemberPath, nextDirection);
            UpdateLocalHeaderButtons(viewModel.LocalSortMember, viewModel.LocalSortDirection);
        }

        /// <summary>
        /// A new column always starts Descending, and clicking the same column flips the direction.
        /// For example, Name descending followed by a Name click gives ascending, then a Size click
        /// gives Size descending. The comparison is ordinal, so member names must match the nameof
        /// strings exactly.
        /// </summary>
        private static ListSortDirection GetNextDirection(string currentMember, ListSortDirection currentDirection, string targetMember)
        {
            if (!string.Equals(currentMember, targetMember, StringComparison.Ordinal))
            {
                return ListSortDirection.Descending;
            }

            return currentDirection == ListSortDirection.Descending
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }

        /// <summary>
        /// Exactly one button is marked when activeMember equals one of the three nameof values;
        /// any other member leaves all three unmarked.
        /// </summary>
        private void UpdateRemoteHeaderButtons(string activeMember, ListSortDirection direction)
        {
            UpdateHeaderButton(RemoteNameHeaderButton, "Name", string.Equals(activeMember, nameof(FileItem.Name), StringComparison.Ordinal), direction);
            UpdateHeaderButton(RemoteSizeHeaderButton, "Size", string.Equals(activeMember, nameof(FileItem.Size), StringComparison.Ordinal), direction);
            UpdateHeaderButton(RemoteModifiedHeaderButton, "Modified", string.Equals(activeMember, nameof(FileItem.DateModified), StringComparison.Ordinal), direction);
        }

        private void UpdateLocalHeaderButtons(string activeMember, ListSortDirection direction)
        {
            UpdateHeaderButton(LocalNameHeaderButton, "Name", string.Equals(activeMember, nameof(FileItem.Name), StringComparison.Ordinal), direction);
            UpdateHeaderButton(LocalSizeHeaderButton, "Size", string.Equals(activeMember, nameof(FileItem.Size), StringComparison.Ordinal), direction);
            UpdateHeaderButton(LocalModifiedHeaderButton, "Modified", string.Equals(activeMember, nameof(FileItem.DateModified), StringComparison.Ordinal), direction);
        }

        /// <summary>
        /// An active header shows its label plus the arrow for the direction: ▲ for ascending and ▼
        /// for anything else. An inactive header shows the bare label, and a null button is
        /// skipped.
        /// </summary>
        private static void UpdateHeaderButton(Button? button, string label, bool isActive, ListSortDirection direction)
        {
            if (button is null)
            {
                return;
            }

            var indicator = direction == ListSortDirection.Ascending ? " ▲" : " ▼";
            button.Content = isActive ? $"{label}{indicator}" : label;
        }

    }
}
