/*
 * Settings are read from and written to a per-user JSON file under local application data, or a
 * given path for the internal constructor. Load and Save both run Normalize, which clamps numbers
 * and resets unknown strings to defaults. With the default constructor, Load takes the
 * start-with-Windows flag from the system state when it can be read, and Save changes the startup
 * registration only when that flag differs from what Load reports. Save writes a temporary file
 * first and moves it into place, undoing the registration change if the move fails.
 */
using System.IO;
using System.Text.Json;
using DranoRen.App.Models;
using Microsoft.Win32;

namespace DranoRen.App.Services;

// Settings are intentionally small, human-readable, and stored per-user.
public sealed class SettingsService
{
    private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "TuckDock";

    private readonly string _settingsPath;
    private readonly bool _updateStartup;

    public SettingsService()
    {
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuckDock",
            "settings.json");
        // Only this constructor reads or changes system startup registration.
        _updateStartup = true;
    }
    
    // Uses a custom settings path and leaves startup registration untouched
    internal SettingsService(string settingsPath)
    {
        _settingsPath = Path.GetFullPath(settingsPath);
        _updateStartup = false; 
    }

    public AppSettings Load()
    {
        try
        {
            // A missing file reads as a JSON document of just null, which deserializes to null, so
            // it falls back to defaults and still takes the system startup state below.
            var json = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : "null";
            // Deserialized values are normalized before use, so callers never see out-of-range
            // values from an edited file.
            var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            Normalize(settings);
            if (_updateStartup)
            {
                // When the startup state can be read, it overrides the stored flag, so the file
                // cannot disagree with the system.
                if (PackageIdentityService.TryReadStartupEnabled() is { } enabled)
                {
                    settings.StartWithWindows = enabled;
                }
            }
            return settings;
        }
        catch (JsonException)
        {
            // A corrupt preference should never prevent the dock from starting.
            return new AppSettings();
        }
        catch (IOException)
        {
            // Locked or unavailable config falls back to defaults.
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }
    
    /// <summary>
    /// Normalizes the caller's object in place, so the caller sees the corrected values too.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Normalize(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // A unique temporary name keeps concurrent saves from writing over each other's partial
        // files.
        var temporaryPath = _settingsPath + $".{Guid.NewGuid():N}.tmp";
        // The comparison baseline comes from Load, which already reflects the system startup state
        // for the default constructor.
        var previousAutostart = Load().StartWithWindows;
        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(temporaryPath, json, new System.Text.UTF8Encoding(false));
            // Registration changes only after the temporary file is written, so a serialization or
            // write failure leaves startup untouched.
            if (_updateStartup && previousAutostart != settings.StartWithWindows)
            {
                UpdateStartupRegistration(settings.StartWithWindows);
            }

            try
            {
                File.Move(temporaryPath, _settingsPath, overwrite: true);
            }
            catch
            {
                // If the move fails, the registration is set back to its previous value before the
                // exception propagates.
                if (_updateStartup && previousAutostart != settings.StartWithWindows)
                {
                    UpdateStartupRegistration(previousAutostart);
                }
                throw;
            }
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // not throw for a missing file.
            try { File.Delete(temporaryPath); }
            catch (IOException) { /* temporary file stays behind */ }
            catch (UnauthorizedAccessException) { /* leave temporary file for later */ }
        }
    }

    /// <summary>
    /// Examples: a GifCountdownSeconds of 8 becomes 5, VideoFramesPerSecond of 60 becomes 30,
    /// VideoMaxDimension of 0 becomes 480, and a Theme of "Blue" becomes "System".
    /// </summary>
    private static void Normalize(AppSettings settings)
    {
        settings.Shelves ??= [new("default", string.Empty)];
        settings.ActiveShelfId ??= "default";
        settings.Theme = settings.Theme is "Light" or "Dark" ? settings.Theme : "System";
        settings.Language = LocalizationService.NormalizeLanguage(settings.Language);
        settings.TemporaryStorageRoot = settings.TemporaryStorageRoot?.Trim() ?? string.Empty;
        // A shortcut that parses is rewritten in its canonical ToString form; one that does not
        // parse gets the default.
        settings.CaptureShortcut = HotKeyGesture.TryParse(settings.CaptureShortcut, out var capture)
            ? capture.ToString() : "Alt + Shift + A";
        settings.GifShortcut = HotKeyGesture.TryParse(settings.GifShortcut, out var gif)
            ? gif.ToString() : "Alt + Shift + G";
        settings.PinShortcut = HotKeyGesture.TryParse(settings.PinShortcut, out var pin)
            ? pin.ToString() : "F3";
        settings.DockPosition = settings.DockPosition == "Left" ? "Left" : "Right";
        settings.DockSize = settings.DockSize == "Compact" ? "Compact" : "Normal";
        settings.ScreenshotAction = settings.ScreenshotAction == "Add" ? "Add" : "Add + Copy";
        // Screenshots are always stored as PNG.
        settings.ScreenshotFormat = "PNG";
        settings.GifCountdownSeconds = Math.Clamp(settings.GifCountdownSeconds, 0, 5);
        settings.VideoFramesPerSecond = Math.Clamp(settings.VideoFramesPerSecond, 10, 30);
        settings.VideoMaxDimension = Math.Clamp(settings.VideoMaxDimension, 480, 3840);
        settings.RecordingMode = settings.RecordingMode is "Screen" or "Window" ? settings.RecordingMode : "Region";
        settings.ClickHighlightColor = RecordingEffects.Colors.Contains(settings.ClickHighlightColor)
            ? settings.ClickHighlightColor : "#6C6CFF";
    }
    
    private static void UpdateStartupRegistration(bool enabled)
    {
        // Packaged installs use the package startup mechanism instead of the Run key.
        if (PackageIdentityService.IsPackaged)
        {
            PackageIdentityService.SetPackagedStartup(enabled);
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(StartupRegistryPath, writable: true);
        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            // Quoting the executable path keeps paths containing spaces intact when Windows runs
            // the entry.
            key.SetValue(StartupValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // Disabling when no entry exists is not an error.
            key.DeleteValue(StartupValueName, throwOnMissingValue: false);
        }
    }
}
