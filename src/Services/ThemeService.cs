/*
 * Holds the app-wide theme choice and writes matching brushes into the WPF application resource
 * dictionary. Apply normalizes the mode, decides dark or light, and replaces every brush key with
 * a new SolidColorBrush. For "System" it reads the Windows per-user setting. IsDark is also read
 * by other code, such as the tray menu renderer. StartWatching subscribes to system preference
 * changes, which are marshalled to the UI dispatcher and re-apply the theme only while the mode is
 * "System".
 */
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace DranoRen.App.Services;

public static class ThemeService
{
    private static string _mode = "System";
    private static bool _watching;
    /// <summary>
    /// IsDark reports true until the first Apply.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    public static void StartWatching()
    {
        // The guard prevents subscribing twice to the static SystemEvents event. StopWatching is
        // what detaches it.
        if (_watching) return;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        _watching = true;
    }

    public static void StopWatching()
    {
        if (!_watching) return;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _watching = false;
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The event can arrive off the UI thread, so the refresh is queued on the dispatcher. It
        // is skipped when there is no application or it is shutting down.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(RefreshSystemTheme);
    }

    internal static void RefreshSystemTheme()
    {
        if (_mode == "System") Apply(_mode);
    }

    /// <summary>
    /// "Dark" gives dark and "Light" gives light. Otherwise the result is dark only when the
    /// registry value is the int 0, so 1, a missing value or a non-int value all give light.
    /// </summary>
    internal static bool ResolveIsDark(string theme, object? appsUseLightTheme)
        => theme == "Dark"
            || theme != "Light" && appsUseLightTheme is int currentColorMode && currentColorMode == 0;

    private static object? ReadSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Returns null if the key or value is absent. Access errors also give null, through
            // the catch below.
            return key?.GetValue("AppsUseLightTheme");
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        { return null; }
    }

    public static void Apply(string theme)
    {
        // The comparison is case-sensitive: "dark" or any unknown string becomes "System".
        _mode = theme is "Dark" or "Light" ? theme : "System";
        IsDark = ResolveIsDark(_mode, _mode == "System" ? ReadSystemTheme() : null);
        // Each key is assigned a new brush object. Elements using DynamicResource pick it up,
        // while StaticResource references keep the old brush.
        var resources = Application.Current.Resources;
        Set(resources, "AppBackgroundBrush", IsDark ? "#101113" : "#F6F7F9");
        Set(resources, "PanelBackground", IsDark ? "#181A1D" : "#FFFFFF");
        Set(resources, "CardBackground", IsDark ? "#202226" : "#F0F1F4");
        Set(resources, "ElevatedBackgroundBrush", IsDark ? "#252830" : "#E8E9ED");
        // Eight-digit values are #AARRGGBB, e.g. #14FFFFFF is white at alpha 0x14 = 20/255, about
        // 8% opacity.
        Set(resources, "BorderBrush", IsDark ? "#14FFFFFF" : "#E6E7EB");
        Set(resources, "BorderHoverBrush", IsDark ? "#24FFFFFF" : "#D1D5DB");
        Set(resources, "ButtonHoverBorderBrush", IsDark ? "#38FFFFFF" : "#BFC5CF");
        Set(resources, "SubtleDividerBrush", IsDark ? "#0DFFFFFF" : "#EFF0F4");
        Set(resources, "SurfaceHighlightBrush", IsDark ? "#0DFFFFFF" : "#CCFFFFFF");
        Set(resources, "KbdBackgroundBrush", IsDark ? "#202226" : "#F0F1F4");
        Set(resources, "KbdBorderBrush", IsDark ? "#24FFFFFF" : "#D5D7DE");
        // The accent colors are identical in both modes, and only their translucent variants
        // differ.
        Set(resources, "AccentBrush", "#6C7CFF");
        Set(resources, "AccentActionBrush", "#6C7CFF");
        Set(resources, "AccentActionHoverBrush", "#7988FF");
        Set(resources, "AccentActionPressedBrush", "#6170E6");
        Set(resources, "AccentFocusBrush", "#6C7CFF");
        Set(resources, "AccentTextBrush", "#6C7CFF");
        Set(resources, "AccentDimBrush", IsDark ? "#1F6C7CFF" : "#1A6C7CFF");
        Set(resources, "AccentBorderBrush", IsDark ? "#806C7CFF" : "#666C7CFF");
        Set(resources, "SidebarBackgroundBrush", IsDark ? "#101113" : "#F0F1F4");
        Set(resources, "ScrollThumbBrush", IsDark ? "#1AFFFFFF" : "#33000000");
        Set(resources, "ScrollThumbHoverBrush", IsDark ? "#33FFFFFF" : "#55000000");
        Set(resources, "MenuBackgroundBrush", IsDark ? "#1C1E22" : "#FFFFFF");
        Set(resources, "PreviewBackgroundBrush", IsDark ? "#0A0B0D" : "#F0F1F4");
        Set(resources, "PrimaryTextBrush", IsDark ? "#E8EAED" : "#17181A");
        Set(resources, "SecondaryTextBrush", IsDark ? "#A6AAB4" : "#52525B");
        Set(resources, "MutedTextBrush", IsDark ? "#71717A" : "#A1A1AA");
        Set(resources, "DangerBrush", IsDark ? "#F87171" : "#EF4444");
        Set(resources, "DangerDimBrush", IsDark ? "#1AF87171" : "#14EF4444");
        Set(resources, "DangerHoverBrush", IsDark ? "#2BF87171" : "#24EF4444");
        Set(resources, "DangerBorderBrush", IsDark ? "#4DF87171" : "#4DEF4444");
        Set(resources, "SuccessBrush", IsDark ? "#4ADE80" : "#22C55E");
        Set(resources, "SuccessDimBrush", IsDark ? "#1F4ADE80" : "#1A22C55E");
        Set(resources, "SuccessBorderBrush", IsDark ? "#4D4ADE80" : "#4D22C55E");
    }

    private static void Set(ResourceDictionary resources, string key, string color)
    {
        // ColorConverter parses the hex string, and an unparsable string throws.
        resources[key] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)!);
    }
}
