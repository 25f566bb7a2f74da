using DranoRen.App.Models;
using DranoRen.App.Native;
using DranoRen.App.Services;
using Forms = System.Windows.Forms;

namespace DranoRen.App;

public partial class App
{
    /// <summary>
    /// Set while a recording runs (until its file is saved); completing it stops the recording.
    /// </summary>
    private TaskCompletionSource? _recordingStop;

    /// <summary>
    /// Raised with a short progress text while recording and with null when the recording ends.
    /// </summary>
    internal event Action<string?>? RecordingStatusChanged;

    internal void ToggleRecording() => Record(gif: false);

    internal void ToggleGifRecording() => Record(gif: true);

    /// <summary>
    /// While a recording runs, either toggle stops it. Licence, target and countdown hold
    /// _capturing, so a second start then, or a screenshot, is ignored instead of opening a
    /// second set of overlays.
    /// </summary>
    private async void Record(bool gif)
    {
        if (_recordingStop is not null) { _recordingStop.TrySetResult(); return; }
        if (_capturing) return;
        GifRecordingResult result;
        try
        {
            GifCaptureRegion? region;
            _capturing = true;
            try { region = await PrepareRecordingAsync(); }
            finally { _capturing = false; }
            if (region is null) return;
            // The GIF service awaits the signal; asynchronous continuations keep its capture loop
            // and encoding off the UI thread that completes it.
            var stop = _recordingStop = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _recordingGif = gif;
            try { result = await RecordAsync(gif, region, stop); }
            finally { _recordingStop = null; ShowRecordingStatus(null); }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) { ShowMessage(exception.Message); return; }
        AddToShelf(new ShelfItem { SourcePath = result.FilePath, Kind = gif ? ShelfItemKind.Gif : ShelfItemKind.Video, IsTemporary = true, Thumbnail = result.Preview });
        if (result.EndReason is { } reason) ShowMessage(reason);
        if (result.LimitReached) ShowMessage(LocalizationService.T("GIF 帧缓存已达 512 MB 上限，录制已自动停止。"));
    }

    /// <summary>
    /// The licence gate, the target and the countdown that both kinds share; null when the gate
    /// or the user stopped.
    /// </summary>
    private async Task<GifCaptureRegion?> PrepareRecordingAsync()
    {
        // Read before the licence window can take the foreground.
        var foreground = RecordingNative.GetForegroundWindow();
        var licenses = RecordingLicenseService.TryGetCurrent();
        if (licenses is null) { ShowMessage(LocalizationService.T("RecordingLicense.Storage")); return null; }
        if (!await licenses.CanRecordAsync() && new LicenseWindow(Settings, SettingsService, resumeRecording: true).ShowDialog() != true) return null;
        GifCaptureRegion? region;
        RecordingNative.GetWindowThreadProcessId(foreground, out var process);
        switch (Settings.RecordingMode)
        {
            case "Screen":
                var screen = Forms.Screen.FromPoint(Forms.Cursor.Position).Bounds;
                region = new(screen, screen);
                break;
            // From the tray menu or the dock the foreground window is ours, so the picker opens
            // instead; its window snapping still lets the user take a window's area.
            case "Window" when foreground != 0 && process != Environment.ProcessId:
                region = new(RecordingTargets.Bounds(foreground), Forms.Screen.FromHandle(foreground).Bounds) { WindowHandle = foreground };
                break;
            default:
                region = (await MonitorSelectionSession.ShowAsync(new ScreenCaptureService(), recording: true) as GifRegionSelectionWindow)?.ResultRegion;
                break;
        }
        if (region is null) return null;
        // The trial starts with the first recording, not with a picker that was cancelled.
        licenses.StartTrialIfNeeded();
        await CountdownWindow.RunAsync(region.AbsolutePixelBounds, Settings.GifCountdownSeconds);
        return region;
    }

    private async Task<GifRecordingResult> RecordAsync(bool gif, GifCaptureRegion region, TaskCompletionSource stop)
    {
        // Reports already queued when the recording ends must not bring the status back.
        var progress = new Progress<GifRecordingProgress>(report =>
        {
            if (_recordingStop == stop) ShowRecordingStatus(Status(report, gif));
        });
        ShowRecordingStatus(Status(new(TimeSpan.Zero, 0, 0), gif));
        if (gif)
            return await new GifRecordingService().RecordAsync(region, new GifRecordingOptions(Settings.VideoFramesPerSecond, Settings.VideoMaxDimension, 30, true, "Balanced"), Storage.CurrentDirectory, stop.Task, progress, CancellationToken.None);
        var effects = new RecordingEffects(Settings.HighlightClicks, Settings.ClickHighlightColor);
        using var monitor = new RecordingInputMonitor(region, Settings, effects);
        return await new VideoRecordingService().RecordAsync(region, new VideoRecordingOptions(Settings.VideoFramesPerSecond, Settings.VideoMaxDimension, true), Storage.CurrentDirectory, stop.Task, progress, CancellationToken.None, effects);
    }

    /// <summary>
    /// "1:05 · 1950 帧" while recording; while saving, a GIF also counts its encoded frames.
    /// </summary>
    private static string Status(GifRecordingProgress report, bool gif) => report.Phase switch
    {
        GifRecordingPhase.Encoding when gif => LocalizationService.F("正在保存 GIF… {0}/{1} 帧", report.ProcessedFrames, report.CapturedFrames),
        GifRecordingPhase.Encoding => LocalizationService.T("正在保存视频…"),
        _ => LocalizationService.F("{0} · {1} 帧", $"{(int)report.Elapsed.TotalMinutes}:{report.Elapsed.Seconds:00}", report.CapturedFrames)
    };

    private void ShowRecordingStatus(string? status)
    {
        _recordingStatus = status;
        RefreshTray();
        RecordingStatusChanged?.Invoke(status);
    }
}
