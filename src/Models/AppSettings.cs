/*
 * Holds every persisted user choice, loaded by SettingsService at startup and saved again whenever
 * shelves change. Most choices are option names that other code compares literally, such as Left,
 * Compact or Add + Copy.
 */
namespace DranoRen.App.Models;

/// <summary>
/// The defaults are the fallbacks SettingsService.Normalize gives.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Starts with only the default shelf. Its empty name is filled in the current language when
    /// shown.
    /// </summary>
    public List<ShelfDefinition> Shelves { get; set; } = [new("default", string.Empty)];
    public string ActiveShelfId { get; set; } = "default";
    public string Theme { get; set; } = "System";
    public string Language { get; set; } = "zh-CN";
    public string TemporaryStorageRoot { get; set; } = string.Empty;
    public string CaptureShortcut { get; set; } = "Alt + Shift + A";
    public string GifShortcut { get; set; } = "Alt + Shift + G";
    public string PinShortcut { get; set; } = "F3";
    public string DockPosition { get; set; } = "Right";
    public string DockSize { get; set; } = "Normal";
    public string ScreenshotAction { get; set; } = "Add + Copy";
    public string ScreenshotFormat { get; set; } = "PNG";
    public int GifCountdownSeconds { get; set; } = 3;
    public int VideoFramesPerSecond { get; set; } = 30;
    public int VideoMaxDimension { get; set; } = 1920;
    public string RecordingMode { get; set; } = "Region";
    public string ClickHighlightColor { get; set; } = "#6C6CFF";
    public bool HighlightClicks { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public string? LicenseKey { get; set; }
}
