/*
 * Runs an interactive scroll capture of a fixed screen region: a small topmost panel sits beside
 * the region while timers repeatedly grab its pixels and feed them to a stitching engine that
 * grows one tall image. A 50 ms poll timer drives CaptureOnceAsync, which captures and stitches on
 * a worker thread and then applies the status, preview and hints on the UI thread. An optional
 * auto-scroll timer sends synthetic wheel input, and it stops when the cursor leaves the region,
 * when captures stop changing, or when the engine reports its limit. Every exit route goes through
 * Finish, which stops both timers, builds the final image under the same engine lock and completes
 * ResultTask exactly once.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DranoRen.App.Services;
using DranoRen.App.Native;

namespace DranoRen.App;

public partial class ScrollCaptureWindow : Window
{
    private const int PollIntervalMs = 50;
    private const int AutoScrollIntervalMs = 160;
    private const int AutoScrollWheelDelta = -120;
    private const int MaxUnchangedAutoTicks = 24;
    /// <summary>
    /// A preview is rebuilt for Appended or AppendedTop frames only when this many milliseconds
    /// have passed since the last one, because building it under the engine lock costs time on each
    /// poll.
    /// </summary>
    private const int PreviewThrottleMs = 110;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting ResultTask does not run inline inside
    /// Finish before the window has closed.
    /// </summary>
    private readonly TaskCompletionSource<BitmapSource?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ScreenCaptureService _captureService;
    private readonly ScrollCaptureRegion _region;
    private readonly ScrollStitchEngine _engine;
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _autoScrollTimer;
    private bool _captureBusy;
    private bool _autoScrolling;
    private bool _finished;
    private int _unchangedAutoTicks;
    /// <summary>
    /// Starts at zero, so the first Appended frame always gets a preview, because
    /// Environment.TickCount64 counts up from system start.
    /// </summary>
    private long _lastPreviewTickMs;

    public ScrollCaptureWindow(ScreenCaptureService captureService, ScrollCaptureRegion region)
    {
        InitializeComponent();
        _captureService = captureService;
        _region = region;
        _engine = new ScrollStitchEngine(region.AbsolutePixelBounds.Width, region.AbsolutePixelBounds.Height, 20000);
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PollIntervalMs) };
        _pollTimer.Tick += PollTimer_Tick;
        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoScrollIntervalMs) };
        _autoScrollTimer.Tick += AutoScrollTimer_Tick;
        SourceInitialized += Window_SourceInitialized;
        Loaded += Window_Loaded;
        // Closing the window by any route yields null unless Done already finished. Finish ignores
        // repeat calls, and runs on Closed because it closes a still-visible window itself.
        Closed += (_, _) => Finish(accepted: false);
    }

    public Task<BitmapSource?> ResultTask => _completion.Task;

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Excludes this panel from screen capture, so its pixels never appear in the captured
        // frames even when it overlaps the region.
        NativeMethods.SetWindowDisplayAffinity(handle, NativeMethods.WdaExcludeFromCapture);
        PositionWindow(handle);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The first frame is awaited before polling starts, and polling is skipped if the user
        // already finished during that capture.
        await CaptureOnceAsync();
        if (!_finished)
        {
            _pollTimer.Start();
        }
    }

    private void PositionWindow(nint handle)
    {
        var monitor = _region.MonitorPixelBounds;
        var region = _region.AbsolutePixelBounds;
        var source = PresentationSource.FromVisual(this);
        var dpi = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        // Width and Height are in device-independent units; the device transform turns them into
        // pixels, so at 150% scaling a width of 260 becomes 390.
        var widthPx = (int)Math.Round(Width * dpi.M11);
        var heightPx = (int)Math.Round(Height * dpi.M22);
        int x;
        // Prefers the right side of the region with a 12 px gap and an 8 px monitor margin, then
        // the left side, then a position clamped near the monitor's right edge. For example, with
        // a monitor spanning 0 to 1920, a region from 400 to 1800 and a width of 300, the right
        // side needs 2112 and fails, while the left side gives 88.
        if (region.Right + 12 + widthPx <= monitor.Right - 8)
        {
            x = region.Right + 12;
        }
        else if (region.Left - 12 - widthPx >= monitor.Left + 8)
        {
            x = region.Left - 12 - widthPx;
        }
        else
        {
            // The Math.Max keeps the clamp's upper bound at or above its lower bound when the
            // panel is wider than the monitor, since Math.Clamp throws if min exceeds max.
            x = Math.Clamp(monitor.Right - widthPx - 16, monitor.Left + 8, Math.Max(monitor.Left + 8, monitor.Right - widthPx - 8));
        }
        var y = Math.Clamp(region.Top, monitor.Top + 12, Math.Max(monitor.Top + 12, monitor.Bottom - heightPx - 12));
        // SwpNoActivate leaves focus with the target window, so manual and synthetic wheel input
        // keep reaching it.
        NativeMethods.SetWindowPos(handle, NativeMethods.HwndTopmost, x, y, widthPx, heightPx, NativeMethods.SwpNoActivate | NativeMethods.SwpShowWindow);
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        await CaptureOnceAsync();
    }

    private void AutoScrollTimer_Tick(object? sender, EventArgs e)
    {
        // A tick can already be queued when Finish or a pause stops the timer, so the flags are
        // checked again.
        if (_finished || !_autoScrolling)
        {
            return;
        }

        var cursor = System.Windows.Forms.Cursor.Position;
        // Moving the cursor out of the region pauses auto-scroll, because wheel input would
        // otherwise go to whatever window lies under the cursor.
        if (!_region.AbsolutePixelBounds.Contains(cursor))
        {
            SetAutoScrolling(false, LocalizationService.T("已暂停自动滚动，可继续手动滚动或点击完成"));
            return;
        }

        NativeMethods.SendMouseWheel(AutoScrollWheelDelta);
    }

    private async Task CaptureOnceAsync()
    {
        // Both flags are read and written only on the UI thread. _captureBusy drops ticks that
        // arrive while an earlier capture is still running on the worker thread.
        if (_finished || _captureBusy)
        {
            return;
        }

        _captureBusy = true;
        try
        {
            var bounds = _region.AbsolutePixelBounds;
            var now = Environment.TickCount64;
            // Computed on the UI thread before the work starts. Initialized and LimitReached
            // frames bypass this throttle below.
            var allowPreview = now - _lastPreviewTickMs >= PreviewThrottleMs;
            var (update, preview) = await Task.Run(() =>
            {
                var bgra = _captureService.CaptureRegionBgra32(bounds);
                // Finish may build the final image meanwhile, so the engine is used by one side at a time.
                lock (_engine)
                {
                    var u = _engine.AddFrame(bgra);
                    BitmapSource? p = null;
                    if (u.Status is ScrollStitchStatus.Initialized or ScrollStitchStatus.LimitReached
                                       || (allowPreview && u.Status is ScrollStitchStatus.Appended or ScrollStitchStatus.AppendedTop))
                    {
                        p = _engine.BuildPreviewImage(maxWidth: 210, maxHeight: 1600);
                    }

                    return (u, p);
                }
            });

            if (preview is not null)
            {
                _lastPreviewTickMs = Environment.TickCount64;
            }

            // Finish may have run while the worker was busy; the UI is then left untouched.
            if (_finished)
            {
                return;
            }

            ApplyStitchUpdate(update, preview);
        }
        catch
        {
            // Polling is best-effort: ignore transient capture hiccups.
        }
        finally
        {
            _captureBusy = false;
        }
    }

    private void ApplyStitchUpdate(ScrollStitchUpdate update, BitmapSource? preview)
    {
        DimensionText.Text = $"{update.TotalWidth} × {update.TotalHeight}";
        FrameBadgeText.Text = LocalizationService.F("{0} 帧", update.FrameCount);

        if (preview is not null)
        {
            PreviewImage.Source = preview;
            // AppendedTop means content was added above, so the preview shows its top rather than
            // its end.
            if (update.Status == ScrollStitchStatus.AppendedTop)
            {
                PreviewScroll.ScrollToTop();
            }
            else
            {
                PreviewScroll.ScrollToEnd();
            }
        }

        switch (update.Status)
        {
            case ScrollStitchStatus.Initialized:
                HintText.Text = LocalizationService.T("上下滚动目标窗口，或点击自动滚动");
                HintText.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
                break;

            case ScrollStitchStatus.Appended:
            case ScrollStitchStatus.AppendedTop:
                _unchangedAutoTicks = 0;
                HintText.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
                HintText.Text = _autoScrolling
                    ? LocalizationService.T("正在自动滚动拼接… 移出区域或点击暂停可停止")
                    : LocalizationService.T("正在拼接长图… 完成后点击「完成」");
                break;

            // Unchanged frames count only during auto-scroll, and any appended frame resets the
            // count. At the 50 ms poll interval, 24 unchanged polls in a row take about 1.2 s, or
            // longer when captures are slow.
            case ScrollStitchStatus.Unchanged when _autoScrolling:
                _unchangedAutoTicks++;
                if (_unchangedAutoTicks >= MaxUnchangedAutoTicks)
                {
                    SetAutoScrolling(false, LocalizationService.T("已到达底部，点击「完成」保存长截图"));
                }
                break;

            case ScrollStitchStatus.LimitReached:
                SetAutoScrolling(false, LocalizationService.T("已达到最大高度上限，点击「完成」保存"));
                break;
        }
    }

    private void SetAutoScrolling(bool enabled, string? hint = null)
    {
        _autoScrolling = enabled;
        // Resets the count on both start and stop, so a resumed auto-scroll does not inherit
        // earlier unchanged polls.
        _unchangedAutoTicks = 0;
        if (enabled)
        {
            // Keep the cursor over the region so wheel input targets the scrolled window.
            var center = new System.Drawing.Point(
                _region.AbsolutePixelBounds.X + _region.AbsolutePixelBounds.Width / 2,
                _region.AbsolutePixelBounds.Y + _region.AbsolutePixelBounds.Height / 2);
            NativeMethods.SetCursorPos(center.X, center.Y);

            AutoScrollButton.Content = LocalizationService.T("暂停滚动");
            AutoScrollButton.Background = new SolidColorBrush(Color.FromArgb(0x3C, 108, 124, 255));
            AutoScrollButton.BorderBrush = new SolidColorBrush(Color.FromRgb(108, 124, 255));
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153));
            HintText.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
            HintText.Text = hint ?? LocalizationService.T("正在自动滚动拼接… 移出区域或点击暂停可停止");
            _autoScrollTimer.Start();
            // Sends one wheel step at once, so the first scroll does not wait 160 ms for the
            // timer.
            NativeMethods.SendMouseWheel(AutoScrollWheelDelta);
        }
        else
        {
            _autoScrollTimer.Stop();
            AutoScrollButton.Content = LocalizationService.T("自动滚动");
            AutoScrollButton.Background = new SolidColorBrush(Color.FromArgb(0x1F, 255, 255, 255));
            AutoScrollButton.BorderBrush = new SolidColorBrush(Color.FromArgb(0x24, 255, 255, 255));
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(108, 124, 255));
            // Pausing without a hint keeps the current hint text.
            if (hint is not null)
            {
                HintText.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
                HintText.Text = hint;
            }
        }
    }

    private void AutoScroll_Click(object sender, RoutedEventArgs e)
    {
        // After the engine reports its limit, the button cannot start auto-scroll again.
        if (_finished || _engine.IsLimitReached)
        {
            return;
        }

        SetAutoScrolling(!_autoScrolling);
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Finish(accepted: true);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(accepted: false);

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is called only while the left button is still pressed, because WPF throws
            // otherwise.
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Finish(accepted: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            Finish(accepted: true);
            e.Handled = true;
        }
    }

    private void Finish(bool accepted)
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        _pollTimer.Stop();
        _autoScrollTimer.Stop();

        BitmapSource? result = null;
        // Produces null on cancel or when no frame was ever stitched. A failure while building the
        // image also yields null rather than throwing out of a click or Closed handler.
        if (accepted && _engine.FrameCount > 0)
        {
            try
            {
                // A worker-thread capture may still be inside AddFrame or BuildPreviewImage, so
                // the lock waits for it.
                lock (_engine) result = _engine.BuildImage();
            }
            catch
            {
                result = null;
            }
        }

        _completion.TrySetResult(result);
        // When Finish runs from the Closed event the window is no longer visible, so it does not
        // try to close it again.
        if (IsVisible)
        {
            Close();
        }
    }
}
