using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DranoRen.App.Models;
using DranoRen.App.Services;
using Microsoft.Win32;

namespace DranoRen.App;

/// <summary>
/// Edits App.Current.Settings in place: each change is saved at once and takes effect at once.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly int[] CountdownChoices = [0, 1, 2, 3, 4, 5];
    private static readonly int[] FpsChoices = [10, 15, 20, 24, 25, 30];
    // Longest sides of the common video sizes, for example 1920 for 1080p and 3840 for 4K.
    private static readonly int[] MaxSideChoices = [480, 640, 960, 1280, 1600, 1920, 2560, 3840];

    private readonly AppSettings _settings = App.Current.Settings;
    private string? _downloadUrl;
    /// <summary>
    /// False while the constructor selects the saved values, so those selections are not saved
    /// back.
    /// </summary>
    private bool _ready;

    public SettingsWindow()
    {
        InitializeComponent();
        Select(ThemeList, _settings.Theme);
        Select(LanguageBox, _settings.Language);
        Select(DockPositionList, _settings.DockPosition);
        Select(DockSizeList, _settings.DockSize);
        Select(ScreenshotActionList, _settings.ScreenshotAction);
        Select(RecordingModeList, _settings.RecordingMode);
        Fill(CountdownBox, CountdownChoices, _settings.GifCountdownSeconds);
        Fill(FpsBox, FpsChoices, _settings.VideoFramesPerSecond);
        Fill(MaxSideBox, MaxSideChoices, _settings.VideoMaxDimension);
        HighlightClicksSwitch.IsChecked = _settings.HighlightClicks;
        StartWithWindowsSwitch.IsChecked = _settings.StartWithWindows;
        foreach (var color in RecordingEffects.Colors)
        {
            var swatch = new RadioButton
            {
                Style = (Style)Resources["Swatch"],
                Tag = color,
                ToolTip = color,
                Background = (Brush)new BrushConverter().ConvertFromString(color)!,
                IsChecked = color == _settings.ClickHighlightColor
            };
            swatch.Checked += Swatch_Checked;
            SwatchPanel.Children.Add(swatch);
        }
        ShowShortcuts();
        FolderBox.Text = _settings.TemporaryStorageRoot;
        _ready = true;
    }

    private static void Select(Selector list, string value) =>
        list.SelectedItem = list.Items.OfType<FrameworkElement>().FirstOrDefault(item => (string)item.Tag == value);

    /// <summary>
    /// A saved value between the choices (a hand-edited 12 fps) is added, so the box still shows
    /// it.
    /// </summary>
    private static void Fill(ComboBox box, int[] choices, int value)
    {
        box.ItemsSource = choices.Contains(value) ? choices : choices.Append(value).Order().ToArray();
        box.SelectedItem = value;
    }

    private void Save() => App.Current.SettingsService.Save(_settings);

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Segment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ((ListBox)sender).SelectedItem is not ListBoxItem { Tag: string value }) return;
        if (sender == ThemeList) _settings.Theme = value;
        else if (sender == DockPositionList) _settings.DockPosition = value;
        else if (sender == DockSizeList) _settings.DockSize = value;
        else if (sender == ScreenshotActionList) _settings.ScreenshotAction = value;
        else _settings.RecordingMode = value;
        Save();
        if (sender == ThemeList) ThemeService.Apply(value);
        else if (sender == DockPositionList || sender == DockSizeList) App.Current.Dock.PlaceOnScreen();
    }

    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || LanguageBox.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        _settings.Language = language;
        Save();
        LocalizationService.Apply(_settings);
    }

    private void Number_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ((ComboBox)sender).SelectedItem is not int value) return;
        if (sender == CountdownBox) _settings.GifCountdownSeconds = value;
        else if (sender == FpsBox) _settings.VideoFramesPerSecond = value;
        else _settings.VideoMaxDimension = value;
        Save();
    }

    /// <summary>
    /// Click rather than Checked, so setting the saved state in the constructor saves nothing.
    /// </summary>
    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        if (sender == HighlightClicksSwitch) _settings.HighlightClicks = HighlightClicksSwitch.IsChecked == true;
        else _settings.StartWithWindows = StartWithWindowsSwitch.IsChecked == true;
        Save();
    }

    private void Swatch_Checked(object sender, RoutedEventArgs e)
    {
        _settings.ClickHighlightColor = (string)((RadioButton)sender).Tag;
        Save();
    }

    private void ShowShortcuts()
    {
        CaptureShortcutBox.Text = _settings.CaptureShortcut;
        GifShortcutBox.Text = _settings.GifShortcut;
        PinShortcutBox.Text = _settings.PinShortcut;
    }

    /// <summary>
    /// A box takes the next key press as its shortcut and the three are applied together. A
    /// refused set keeps the old shortcuts registered, and the boxes show them again. Modifier keys
    /// alone wait for the main key, and a bare Tab still moves focus.
    /// </summary>
    private void Shortcut_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, the pressed key arrives as Key.System and the real one in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            || key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            return;
        e.Handled = true;
        if (!HotKeyGesture.TryFromKeyboard(key, Keyboard.Modifiers, out var gesture))
        {
            ShortcutStatus.Text = LocalizationService.T("请使用单独的功能键（F12 除外），或 Ctrl / Alt 组合键。");
            return;
        }

        ApplyShortcut((TextBox)sender, gesture);
    }

    /// <summary>
    /// A shortcut that is already registered never reaches the box as a key press: the program
    /// receives it as a hotkey and hands it here while a shortcut box has the focus.
    /// </summary>
    internal bool TakeShortcut(HotKeyGesture gesture)
    {
        if (new[] { CaptureShortcutBox, GifShortcutBox, PinShortcutBox }.FirstOrDefault(box => box.IsKeyboardFocused) is not { } box) return false;
        ApplyShortcut(box, gesture);
        return true;
    }

    private void ApplyShortcut(TextBox box, HotKeyGesture gesture)
    {
        box.Text = gesture.ToString();
        string capture = CaptureShortcutBox.Text, gif = GifShortcutBox.Text, pin = PinShortcutBox.Text;
        var applied = App.Current.ApplyHotKeys(capture, gif, pin, () =>
        {
            _settings.CaptureShortcut = capture;
            _settings.GifShortcut = gif;
            _settings.PinShortcut = pin;
            Save();
            // Apply rewrites the shortcut hints that other windows and the tray show.
            LocalizationService.Apply(_settings);
        }, out var error);
        if (!applied) ShowShortcuts();
        ShortcutStatus.Text = applied ? LocalizationService.T("Settings.Shortcut.Saved") : error;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        FolderBox.Text = dialog.FolderName;
        ApplyFolder();
    }

    private void ApplyFolder_Click(object sender, RoutedEventArgs e) => ApplyFolder();

    /// <summary>
    /// A blank box means the system temporary folder. A folder that cannot be used is not saved,
    /// and the folder in use stays; the status shows why it was refused.
    /// </summary>
    private void ApplyFolder()
    {
        var root = FolderBox.Text.Trim();
        try
        {
            using (var prepared = App.Current.Storage.Prepare(root)) prepared.Commit();
            _settings.TemporaryStorageRoot = root;
            Save();
            FolderStatus.Text = LocalizationService.T("Settings.Storage.Applied");
        }
        catch (Exception exception) when (TemporaryStorageService.IsStorageError(exception))
        {
            FolderStatus.Text = exception.Message;
        }
    }

    private void License_Click(object sender, RoutedEventArgs e) =>
        new LicenseWindow(_settings, App.Current.SettingsService) { Owner = this }.ShowDialog();

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        DownloadButton.Visibility = Visibility.Collapsed;
        UpdateStatus.Text = LocalizationService.T("Settings.Update.Checking");
        var result = await UpdateCheckService.CheckAsync();
        CheckUpdateButton.IsEnabled = true;
        _downloadUrl = result.HasUpdate ? result.DownloadUrl : null;
        DownloadButton.Visibility = result.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatus.Text = result switch
        {
            { Error: "network" } => LocalizationService.T("Settings.Update.Network"),
            { Error: "unavailable" } => LocalizationService.T("Settings.Update.Unavailable"),
            { Error: not null } => LocalizationService.T("Settings.Update.Invalid"),
            { HasUpdate: true } => LocalizationService.F("Settings.Update.Available", result.LatestVersion, result.CurrentVersion),
            _ => LocalizationService.F("Settings.Update.Latest", result.CurrentVersion)
        };
    }

    /// <summary>
    /// UseShellExecute opens the address in the default browser; without one, the address is shown
    /// instead.
    /// </summary>
    private void Download_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(_downloadUrl!) { UseShellExecute = true }); }
        catch (Win32Exception) { UpdateStatus.Text = _downloadUrl; }
    }
}
