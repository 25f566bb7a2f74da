/*
 * Shows the current shelf's items through a ShelfBrowser and rebuilds its rows whenever the item
 * collection, the workspace, the language or a filter changes. Creating, renaming, moving and
 * deleting shelves go through the workspace, whose errors arrive as text keys and are shown by
 * Try. Files dropped in from outside become one item, or one stack when several arrive together.
 * Items dragged out are offered as file paths. Item actions open, copy, save a copy or export a
 * video as GIF, with at most one GIF export counted as current.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DranoRen.App.Models;
using DranoRen.App.Services;
using DranoRen.App.ViewModels;
using Microsoft.Win32;

namespace DranoRen.App;

/// <summary>
/// The dock: the current shelf's items with their filters, the shelves, and the item actions.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShelfBrowser _browser = new();
    /// <summary>
    /// Set by EditName so NameOk_Click knows whether the shared name editor renames the current
    /// shelf or creates a new one.
    /// </summary>
    private bool _renaming;
    /// <summary>
    /// True only inside SyncShelf, so the picker changes it makes don't loop back into
    /// Workspace.Select.
    /// </summary>
    private bool _syncingShelf;
    /// <summary>
    /// True while an item of this dock is being dragged out. Drag-over and drop then refuse the
    /// data.
    /// </summary>
    private bool _draggingOut;
    /// <summary>
    /// Where the last press on an item happened. It is null until a press and cleared once a drag
    /// starts, so one press starts at most one drag.
    /// </summary>
    private Point? _pressedAt;
    /// <summary>
    /// The current GIF export's token source, or null. SaveGif_Click compares against it to
    /// recognise an export that has been superseded.
    /// </summary>
    private CancellationTokenSource? _export;

    private static ShelfWorkspaceService Workspace => App.Current.Workspace;

    public MainWindow()
    {
        InitializeComponent();
        ShelfPicker.ItemsSource = Workspace.Shelves;
        ShelfList.ItemsSource = _browser.Rows;
        // Any add or remove anywhere rebuilds the rows, even when the item landed on another
        // shelf.
        App.Current.Items.CollectionChanged += (_, _) => Refresh();
        Workspace.Changed += () => { SyncShelf(); Refresh(); };
        App.Current.RecordingStatusChanged += ShowRecordingStatus;
        // Group titles, stack names and the default shelf's name are made in the current language.
        LocalizationService.Instance.PropertyChanged += (_, _) => { ShelfPicker.Items.Refresh(); SyncShelf(); _browser.Rows.Clear(); Refresh(); };
        // A moved taskbar or a new resolution changes the work area the dock fills.
        SystemParameters.StaticPropertyChanged += (_, e) => { if (e.PropertyName == nameof(SystemParameters.WorkArea)) PlaceOnScreen(); };
        // The active shelf is selected in the picker before the first Refresh.
        SyncShelf();
        KindFilter.SelectedIndex = 0;
        PlaceOnScreen();
    }

    /// <summary>
    /// SystemParameters.WorkArea is the primary screen's work area in DIPs, the unit of Left/Top.
    /// </summary>
    internal void PlaceOnScreen()
    {
        var area = SystemParameters.WorkArea;
        // Compact gives 260 DIPs; any other size gives 340.
        Width = App.Current.Settings.DockSize == "Compact" ? 260 : 340;
        Height = area.Height;
        Top = area.Top;
        // Docked right on a work area from 0 to 1920 with width 340, Left is 1580. Any position
        // other than Left docks right.
        Left = App.Current.Settings.DockPosition == "Left" ? area.Left : area.Right - Width;
    }

    /// <summary>
    /// Closing only hides the dock so the tray can show it again; during Application.Shutdown WPF
    /// ignores the cancel and closes it.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    /// <summary>
    /// A kind filter without a string tag counts as All. The current time is passed in rather than
    /// read by the browser.
    /// </summary>
    private void Refresh() => _browser.Refresh(Workspace.CurrentItems, SearchBox.Text,
        (KindFilter.SelectedItem as ListBoxItem)?.Tag as string ?? "All", ImportantOnly.IsChecked == true, DateTime.Now);

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // The placeholder hint shows only while the search box is empty.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    private void Group_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not ShelfGroup group) return;
        // Flipping the flag alone doesn't change the list; Refresh rebuilds the rows with the
        // group folded or open.
        group.IsCollapsed = !group.IsCollapsed;
        Refresh();
    }

    private void ShowRecordingStatus(string? status)
    {
        // A null status means no recording is running: the status text hides and the idle content
        // shows again.
        RecordStatus.Text = status;
        RecordStatus.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        RecordIdle.Visibility = status is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Capture_Click(object sender, RoutedEventArgs e) => App.Current.Capture();
    private void Record_Click(object sender, RoutedEventArgs e) => App.Current.ToggleRecording();
    private void Settings_Click(object sender, RoutedEventArgs e) => App.Current.ShowSettings();

    /// <summary>
    /// Renaming replaces the selected ShelfDefinition, which clears the picker's selection, so the
    /// picker is set back to CurrentId after every change without selecting again. The closed box
    /// keeps its selection's old name (after a language change) until the selection changes, so it
    /// is cleared first.
    /// </summary>
    private void SyncShelf()
    {
        _syncingShelf = true;
        ShelfPicker.SelectedItem = null;
        ShelfPicker.SelectedValue = Workspace.CurrentId;
        _syncingShelf = false;
    }

    private void ShelfPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A user choice switches the workspace, whose Changed event then syncs the picker and
        // refreshes the rows.
        if (!_syncingShelf && ShelfPicker.SelectedValue is string id) Try(() => Workspace.Select(id));
    }

    /// <summary>
    /// The workspace's exceptions carry a string key as their message, such as Shelves.Duplicate.
    /// </summary>
    private static bool Try(Action action)
    {
        // Only argument and invalid-operation errors are reported, by translating their message
        // key. Any other exception propagates, and true tells the caller the action went through.
        try
        {
            action();
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            App.ShowMessage(LocalizationService.T(exception.Message));
            return false;
        }
    }

    private void NewShelf_Click(object sender, RoutedEventArgs e)
    {
        // The limit is checked before the editor opens, so the user is told at once instead of
        // after typing a name.
        if (!Workspace.CanCreate)
        {
            App.ShowMessage(LocalizationService.T("Shelves.Limit"));
            return;
        }
        // A new shelf starts with empty text.
        EditName(false, string.Empty);
    }

    private void RenameShelf_Click(object sender, RoutedEventArgs e) =>
        EditName(true, Workspace.Shelves.First(shelf => shelf.Id == Workspace.CurrentId).DisplayName);

    private void EditName(bool renaming, string name)
    {
        _renaming = renaming;
        NameBox.Text = name;
        NameEditor.Visibility = Visibility.Visible;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void NameOk_Click(object sender, RoutedEventArgs e)
    {
        // The editor closes only when the action succeeded. On an error it stays open with the
        // text for another try.
        if (Try(() => { if (_renaming) Workspace.Rename(Workspace.CurrentId, NameBox.Text); else Workspace.Create(NameBox.Text); }))
            NameEditor.Visibility = Visibility.Collapsed;
    }

    private void NameCancel_Click(object sender, RoutedEventArgs e) => NameEditor.Visibility = Visibility.Collapsed;

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape act like the OK and Cancel buttons.
        if (e.Key == Key.Enter) NameOk_Click(sender, e);
        else if (e.Key == Key.Escape) NameCancel_Click(sender, e);
    }

    private void DeleteShelf_Click(object sender, RoutedEventArgs e)
    {
        var shelf = Workspace.Shelves.First(definition => definition.Id == Workspace.CurrentId);
        // AddToShelf falls back to the default shelf, so it is never deleted.
        if (shelf.Id == "default")
        {
            App.ShowMessage(LocalizationService.T("Shelves.KeepDefault"));
            return;
        }
        var items = Workspace.CurrentItems.ToArray();
        // The dialog gets the top-level item count, the count of temporary files with stacks
        // flattened, and every other shelf as a destination. For example, a stack of 3 temporary
        // screenshots plus one dropped file gives 2 items and 3 temporary files.
        var window = new DeleteShelfWindow(shelf.DisplayName, items.Length, Flatten(items).Count(item => item.IsTemporary),
            Workspace.Shelves.Where(definition => definition.Id != shelf.Id)) { Owner = this };
        if (window.ShowDialog() == true)
            Try(() => App.DeleteTemporaryFiles(Workspace.Delete(shelf.Id, window.DestinationId)));
    }

    /// <summary>
    /// Only the current shelf's checked items, copied into an array so later collection changes
    /// don't alter it.
    /// </summary>
    private static ShelfItem[] SelectedItems() => Workspace.CurrentItems.Where(item => item.IsSelected).ToArray();

    /// <summary>
    /// A stack counts as its children; they are the files on disk.
    /// </summary>
    private static IEnumerable<ShelfItem> Flatten(IEnumerable<ShelfItem> items) =>
        items.SelectMany(item => item.IsStack ? item.Children : [item]);

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Length == 0) return;
        // One entry per other shelf. The menu opens only when there is at least one entry, so with
        // a single shelf nothing happens.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var shelf in Workspace.Shelves.Where(shelf => shelf.Id != Workspace.CurrentId))
        {
            var entry = new MenuItem { Header = shelf.DisplayName };
            // selected is captured when the menu is built, so the items checked at that moment are
            // the ones moved.
            entry.Click += (_, _) => Try(() => Workspace.Move(selected, shelf.Id));
            menu.Items.Add(entry);
        }
        menu.IsOpen = menu.Items.Count > 0;
    }

    /// <summary>
    /// Both paths ask for confirmation; selectedOnly tells the dialog whether only the selection or
    /// the whole shelf is being removed.
    /// </summary>
    private void RemoveSelected_Click(object sender, RoutedEventArgs e) => Remove(SelectedItems(), true);
    private void ClearAll_Click(object sender, RoutedEventArgs e) => Remove(Workspace.CurrentItems.ToArray(), false);

    private void Remove(ShelfItem[] items, bool selectedOnly)
    {
        if (items.Length == 0) return;
        // Counts use the flattened files, so a stack of 4 counts as 4 files.
        var files = Flatten(items).ToArray();
        var window = new ClearShelfWindow(new ShelfClearSummary(files.Length, files.Count(item => item.IsTemporary)), selectedOnly) { Owner = this };
        if (window.ShowDialog() != true) return;
        // Items leave the collection first. Then their temporary files are deleted, including
        // those of stack children.
        foreach (var item in items) App.Current.Items.Remove(item);
        App.DeleteTemporaryFiles(items);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Copy, never Move: a Move result would let Explorer delete the dropped originals.
        e.Effects = !_draggingOut && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Copy is reported on drop too, for the same reason as in Window_DragOver.
        e.Effects = DragDropEffects.Copy;
        // A drop that came from this dock, or one without file paths, adds nothing.
        if (_draggingOut || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        var items = paths.Select(ToItem).ToArray();
        // One path adds a single item. Several become one stack that takes its first path and
        // holds one item per path, so dropping 3 files adds 1 stack with 3 children.
        App.Current.AddToShelf(items.Length == 1 ? items[0]
            : new ShelfItem { SourcePath = items[0].SourcePath, Kind = ShelfItemKind.Stack, Children = items });
    }

    private static ShelfItem ToItem(string path) => new()
    {
        SourcePath = path,
        Kind = Directory.Exists(path) ? ShelfItemKind.Folder : Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".bmp" => ShelfItemKind.Image,
            ".gif" => ShelfItemKind.Gif,
            ".mp4" or ".m4v" or ".mov" or ".wmv" or ".avi" => ShelfItemKind.Video,
            _ => ShelfItemKind.File
        }
    };

    private static string[] PathsOf(ShelfItem item) =>
        item.IsStack ? item.Children.Select(child => child.SourcePath).ToArray() : [item.SourcePath];

    private void Item_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // This press position is the start point for the drag threshold in Item_MouseMove.
        _pressedAt = e.GetPosition(this);
        if (e.ClickCount == 2 && ((FrameworkElement)sender).DataContext is ShelfItem item) Open(item);
    }

    private void Item_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag needs the left button held and a press recorded on an item.
        if (e.LeftButton != MouseButtonState.Pressed || _pressedAt is not { } start ||
            ((FrameworkElement)sender).DataContext is not ShelfItem item) return;
        var moved = e.GetPosition(this) - start;
        // The drag starts only after the pointer moves at least the system's minimum drag distance
        // on either axis. Smaller moves stay clicks.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _pressedAt = null;
        // The dock ignores its own drag, so dropping back onto it adds no duplicate.
        _draggingOut = true;
        // DoDragDrop returns only when the drag ends, so the flag is cleared after any drop onto
        // this dock has already been refused.
        try { DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DataFormats.FileDrop, PathsOf(item)), DragDropEffects.Copy); }
        finally { _draggingOut = false; }
    }

    /// <summary>
    /// The menu items sit in the row's context menu, which inherits the row's ShelfItem.
    /// </summary>
    private static ShelfItem? ItemOf(object sender) => ((FrameworkElement)sender).DataContext as ShelfItem;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) Open(item);
    }

    private static void Open(ShelfItem item)
    {
        // Shell execute opens the path with its associated program. A failure to start, such as a
        // missing association, is shown as a message.
        try { Process.Start(new ProcessStartInfo(item.SourcePath) { UseShellExecute = true }); }
        catch (Win32Exception exception) { App.ShowMessage(exception.Message); }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        try
        {
            // Images go on the clipboard as pixels. Everything else, including a stack, goes as a
            // file list so it pastes as files.
            if (item.Kind == ShelfItemKind.Image) Clipboard.SetImage(ShelfFileService.LoadImage(item.SourcePath));
            else
            {
                var paths = new System.Collections.Specialized.StringCollection();
                paths.AddRange(PathsOf(item));
                Clipboard.SetFileDropList(paths);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException
                                          or System.Runtime.InteropServices.ExternalException)
        {
            App.ShowMessage(exception.Message);
        }
    }

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        var dialog = ShelfFileService.CreateSaveDialog(item);
        if (dialog.ShowDialog(this) != true) return;
        // SaveCopy throws an IOException for the source itself or for a changed extension, and the
        // message is shown here.
        try { ShelfFileService.SaveCopy(item.SourcePath, dialog.FileName); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { App.ShowMessage(exception.Message); }
    }

    /// <summary>
    /// One export at a time: starting another cancels the running one, whose late progress and
    /// errors are then ignored.
    /// </summary>
    private async void SaveGif_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        var dialog = new SaveFileDialog
        {
            FileName = Path.ChangeExtension(item.Name, ".gif"),
            DefaultExt = ".gif",
            Filter = LocalizationService.T("GIF 动图|*.gif"),
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // The previous token is cancelled before the field is replaced, so only the newest export
        // can match _export.
        _export?.Cancel();
        var export = _export = new CancellationTokenSource();
        var progress = new Progress<int>(percent =>
        {
            // Progress from a superseded export is dropped.
            if (_export == export) StatusText.Text = LocalizationService.F("正在保存 GIF… {0}%", percent);
        });
        try
        {
            await new VideoGifExportService().ExportAsync(item.SourcePath, dialog.FileName, App.Current.Storage.CurrentDirectory, progress, export.Token);
            if (_export == export) StatusText.Text = LocalizationService.T("GIF 已保存。");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Errors from a superseded export are ignored. The current export clears the status
            // and shows the message.
            if (_export != export) return;
            StatusText.Text = string.Empty;
            App.ShowMessage(exception.Message);
        }
        finally
        {
            // The field is cleared only while it still points at this export, so a newer export's
            // source stays in place. This export's own source is always disposed.
            if (_export == export) _export = null;
            export.Dispose();
        }
    }
}
