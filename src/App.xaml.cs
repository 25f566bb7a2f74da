/*
 * Runs the tray program. At startup it loads settings, applies theme and language, prepares the
 * temporary folder and the shelf workspace, registers global shortcuts on a hidden message window,
 * builds the tray menu and shows the dock. Shortcut presses arrive as window messages and are
 * dispatched to capture, recording or pin. Screenshots are written as PNG files into the temporary
 * session folder and added to the current shelf through AddToShelf, which other windows also use.
 * Items is the single collection of every shelf's items, and the workspace and the dock both work
 * on it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DranoRen.App.Models;
using DranoRen.App.Services;
using Forms = System.Windows.Forms;

namespace DranoRen.App;

public partial class App : Application
{
    /// <summary>
    /// Shelves allowed with an authorized recording licence; without one only the default shelf.
    /// </summary>
    internal const int LicensedShelfLimit = 10;
    private const int WmHotKey = 0x0312;

    /// <summary>
    /// Typed access to the running instance; the cast holds because this class is the application
    /// object.
    /// </summary>
    internal static new App Current => (App)Application.Current;
    internal SettingsService SettingsService { get; } = new();
    internal AppSettings Settings { get; private set; } = new();
    internal TemporaryStorageService Storage { get; } = new();
    internal ObservableCollection<ShelfItem> Items { get; } = [];
    /// <summary>
    /// Assigned in OnStartup. The dock's constructor reads it, so the dock must be created after
    /// it.
    /// </summary>
    internal ShelfWorkspaceService Workspace { get; private set; } = null!;
    internal MainWindow Dock { get; private set; } = null!;

    private HwndSource? _messageWindow;
    private HotKeyService? _hotKeys;
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Pairs each tray item with its text key so RefreshTray can translate the menu again after a
    /// language change.
    /// </summary>
    private readonly List<(Forms.ToolStripItem Item, string Key)> _trayTexts = [];
    private Forms.ToolStripMenuItem? _recordItem;
    private Forms.ToolStripMenuItem? _gifItem;
    /// <summary>
    /// The recording's progress text while one runs, else null; _recordingGif tells which kind
    /// runs. RefreshTray shows both.
    /// </summary>
    private string? _recordingStatus;
    private bool _recordingGif;
    private SettingsWindow? _settingsWindow;
    private bool _capturing;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Settings must load first, because theme, language, storage root, shelves and shortcuts
        // below all read them.
        Settings = SettingsService.Load();
        ThemeService.Apply(Settings.Theme);
        ThemeService.StartWatching();
        LocalizationService.Apply(Settings);
        // Initialize returns true only when the configured root can't be used and the default root
        // was taken instead, which is the one case that warns.
        if (Storage.Initialize(Settings.TemporaryStorageRoot))
            ShowMessage(LocalizationService.T("临时文件夹不可用，已改用系统临时文件夹。"));

        // The limit is a delegate, so the licence is checked again each time the workspace asks
        // rather than once here. The second delegate writes any shelf change straight into the
        // settings file.
        Workspace = new ShelfWorkspaceService(Items, Settings.Shelves, Settings.ActiveShelfId,
            () => RecordingLicenseService.TryGetCurrent()?.IsAuthorized == true ? LicensedShelfLimit : 1,
            (shelves, active) => { Settings.Shelves = shelves; Settings.ActiveShelfId = active; SettingsService.Save(Settings); });

        // A hidden message-only window lives as long as the program and receives WM_HOTKEY.
        _messageWindow = new HwndSource(new HwndSourceParameters("TuckDock") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _messageWindow.AddHook(OnWindowMessage);
        // The service registers shortcuts against this window's handle, so the window has to exist
        // first.
        _hotKeys = new HotKeyService(_messageWindow.Handle);
        // The commit action is empty because these shortcuts are already the saved ones. A failure
        // only warns, and startup goes on.
        if (!ApplyHotKeys(Settings.CaptureShortcut, Settings.GifShortcut, Settings.PinShortcut, () => { }, out var error))
            ShowMessage(error);

        CreateTray();
        // The dock comes last because its constructor reads Workspace and Settings and subscribes
        // to Items.
        Dock = new MainWindow();
        Dock.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Hot keys are released before the window they were registered on is destroyed.
        _hotKeys?.Dispose();
        _messageWindow?.Dispose();
        _tray?.Dispose();
        OcrService.Shared.Dispose();
        Storage.Dispose();
        ThemeService.StopWatching();
        base.OnExit(e);
    }

    private void CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        // Kept in fields so RefreshTray can switch either one's text to the stop text while its
        // recording runs.
        _recordItem = TrayItem("录制视频", ToggleRecording);
        _gifItem = TrayItem("录制 GIF", ToggleGifRecording);
        menu.Items.AddRange([
            TrayItem("截图", Capture), _recordItem, _gifItem, new Forms.ToolStripSeparator(),
            TrayItem("显示收纳架", ShowDock), TrayItem("设置", ShowSettings), TrayItem("授权", ShowLicense),
            new Forms.ToolStripSeparator(), TrayItem("退出", Shutdown)]);
        TrayMenuPresentation.Attach(menu);
        // The placeholder icon is a blank 16×16 image; the tray still shows the tooltip and menu.
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(16, 16).GetHicon()),
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowDock();
        // LocalizationService.Apply raises this after a language or shortcut change.
        LocalizationService.Instance.PropertyChanged += (_, _) => RefreshTray();
        RefreshTray();
    }

    private Forms.ToolStripMenuItem TrayItem(string key, Action action)
    {
        // The key doubles as the first text until RefreshTray replaces it with the translation.
        var item = new Forms.ToolStripMenuItem(key, null, (_, _) => action());
        _trayTexts.Add((item, key));
        return item;
    }

    /// <summary>
    /// NotifyIcon refuses a tooltip of 128 characters or more, so a long one is cut.
    /// </summary>
    private void RefreshTray()
    {
        if (_tray is null) return;
        foreach (var (item, key) in _trayTexts) item.Text = LocalizationService.T(key);
        // This runs after the loop, so the stop text wins over the translated default for the
        // running recording's item.
        if (_recordingStatus is not null) (_recordingGif ? _gifItem! : _recordItem!).Text = LocalizationService.T("停止录制");
        // Tooltip order: the recording status while one runs, else the Shortcut.Help resource,
        // else the program name. A 200-character status is shown as its first 127 characters.
        var text = _recordingStatus ?? Resources["Shortcut.Help"] as string ?? "TuckDock";
        _tray.Text = text.Length < 128 ? text : text[..127];
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages, and ids the service doesn't know, are left unhandled for default
        // processing.
        if (message != WmHotKey || _hotKeys is null || !_hotKeys.TryResolve(wParam.ToInt32(), out var action, out var gesture)) return IntPtr.Zero;
        handled = true;
        // While the settings window is waiting for a new shortcut it takes the gesture, and the
        // bound action doesn't run.
        if (_settingsWindow?.TakeShortcut(gesture) == true) return IntPtr.Zero;
        switch (action)
        {
            case HotKeyAction.Capture: Capture(); break;
            case HotKeyAction.Gif: ToggleRecording(); break;
            case HotKeyAction.Pin: Pin(); break;
        }
        return IntPtr.Zero;
    }

    internal bool ApplyHotKeys(string capture, string gif, string pin, Action commit, out string error) =>
        _hotKeys!.TryApply(capture, gif, pin, commit, out error);

    internal static void ShowMessage(string text) =>
        MessageBox.Show(text, "TuckDock", MessageBoxButton.OK, MessageBoxImage.Information);

    internal void ShowDock()
    {
        Dock.Show();
        if (Dock.WindowState == WindowState.Minimized) Dock.WindowState = WindowState.Normal;
        Dock.Activate();
    }

    internal void ShowSettings()
    {
        // Only one settings window exists at a time. Clearing the field on close lets the next
        // call make a new window, since a closed WPF window can't be shown again.
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    /// <summary>
    /// Modal: this blocks until the licence window closes.
    /// </summary>
    internal void ShowLicense() => new LicenseWindow(Settings, SettingsService).ShowDialog();

    /// <summary>
    /// A shelf that refuses items (a paid shelf without a licence) hands them to the default
    /// shelf.
    /// </summary>
    internal void AddToShelf(ShelfItem item)
    {
        item.ShelfId = Workspace.CanWrite(Workspace.CurrentId) ? Workspace.CurrentId : "default";
        Items.Add(item);
    }

    internal static void DeleteTemporaryFiles(IEnumerable<ShelfItem> items)
    {
        foreach (var item in items)
        {
            // Children are handled first and regardless of the parent's own flag, so a stack's
            // temporary files are deleted even when the stack itself isn't temporary.
            DeleteTemporaryFiles(item.Children);
            if (!item.IsTemporary) continue;
            // Storage errors are swallowed so one undeletable file doesn't stop the rest; any
            // other exception still propagates.
            try { File.Delete(item.SourcePath); }
            catch (Exception exception) when (TemporaryStorageService.IsStorageError(exception)) { }
        }
    }

    /// <summary>
    /// One capture at a time: the shortcut pressed again while the overlays are open does
    /// nothing.
    /// </summary>
    internal async void Capture()
    {
        if (_capturing) return;
        _capturing = true;
        try
        {
            var capture = new ScreenCaptureService();
            // Any other result, such as a cancelled selection, ends the capture without adding
            // anything.
            if (await MonitorSelectionSession.ShowAsync(capture, recording: false) is not CaptureOverlayWindow overlay) return;
            var image = overlay.ResultImage;
            // A scroll region replaces the overlay's image with the scrolling window's result. A
            // null result adds nothing.
            if (overlay.ScrollCaptureRegion is { } region)
            {
                var scrolling = new ScrollCaptureWindow(capture, region);
                scrolling.Show();
                image = await scrolling.ResultTask;
            }
            if (image is not null) AddScreenshot(image);
        }
        catch (Exception exception)
        {
            // In an async void method an exception would otherwise reach the dispatcher, so it is
            // shown as a message instead.
            ShowMessage(exception.Message);
        }
        finally
        {
            // Reset in finally so a failed or cancelled capture never leaves the shortcut blocked.
            _capturing = false;
        }
    }

    private void AddScreenshot(BitmapSource image)
    {
        // Milliseconds in the name keep two quick captures from overwriting each other.
        var path = Path.Combine(Storage.CurrentDirectory, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
        // The file is closed before the item is added, so the shelf never points at a half-written
        // file.
        using (var file = File.Create(path))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(file);
        }
        AddToShelf(new ShelfItem { SourcePath = path, Kind = ShelfItemKind.Image, IsTemporary = true });
        // Only the exact Add + Copy setting also puts the image on the clipboard.
        if (Settings.ScreenshotAction == "Add + Copy") Clipboard.SetImage(image);
    }

    /// <summary>
    /// Pins the clipboard image, or else the newest image on the current shelf.
    /// </summary>
    private void Pin()
    {
        BitmapSource? image = null;
        try
        {
            image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
            // Only Image items count, so Gif items are skipped; AddedAt picks the newest.
            if (image is null && Workspace.CurrentItems.Where(item => item.Kind == ShelfItemKind.Image).MaxBy(item => item.AddedAt) is { } newest)
                image = ViewModels.ShelfFileService.LoadImage(newest.SourcePath);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A busy clipboard or an unreadable file leaves nothing to pin.
        }
        if (image is not null) new PinWindow(image).Show();
    }
}
