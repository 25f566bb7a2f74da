/*
 * Builds one selection overlay per monitor from a fresh screen capture and window snapshot, shows
 * them as one set, and returns the window whose selection was accepted, or null. The first
 * ShowAsync creates either snapshot overlays or recording region windows and passes them to the
 * second, which wires their callbacks and resolves one TaskCompletionSource through EndAll. Any
 * ending (a finished selection, one overlay closing, a display change or cancellation) closes
 * every overlay. The ended and locked locals are shared by all handlers, and the dispatcher
 * captured at the start is where posted endings and the final cleanup run.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DranoRen.App.Services;

/// <summary>Shows snapshotting overlays on every monitor and ends the complete set together.</summary>
internal static class MonitorSelectionSession
{
    internal static Task<Window?> ShowAsync(
        ScreenCaptureService capture,
        bool recording,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();

        var snapWindows = WindowSnapSelection.Snapshot();
        var screens = capture.CaptureAllMonitors();
        var cursor = System.Windows.Forms.Cursor.Position;
        // A bool key sorts false before true, so the screen under the cursor goes last; with three
        // screens and the cursor on the second, the order is first, third, second, and that screen
        // is shown last and activated at the end.
        var orderedScreens = screens
            .OrderBy(screen => screen.PixelBounds.Contains(cursor))
            .ToArray();
        var windowsToShow = new List<Window>();
        try
        {
            foreach (var screen in orderedScreens)
            {
                windowsToShow.Add(recording
                    ? new GifRegionSelectionWindow(screen, snapWindows)
                    : new CaptureOverlayWindow(screen, snapWindows));
            }
            return ShowAsync(windowsToShow, cancellation);
        }
        catch
        {
            // If building a later overlay throws, the ones already built are closed before the
            // exception is rethrown.
            foreach (var window in windowsToShow) window.Close();
            throw;
        }
    }

    internal static async Task<Window?> ShowAsync(
        IReadOnlyList<Window> windows,
        CancellationToken cancellation = default)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        // Asynchronous continuations keep the awaiting caller from running inline inside EndAll
        // while windows are still closing.
        var completion = new TaskCompletionSource<Window?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = false;
        Window? locked = null;

        void EndAll(Window? winner, bool accepted)
        {
            // Closing the windows below raises Closed, which re-enters EndAll through
            // OnChildClosed; this flag makes those nested calls return at once.
            if (ended) return;
            ended = true;
            // A failure reported by the ending window faults the task instead of returning a
            // result.
            var failure = (winner as CaptureOverlayWindow)?.Failure
                ?? (winner as GifRegionSelectionWindow)?.Failure;
            // Close every overlay before resolving.
            foreach (var window in windows) window.Close();
            if (failure is not null) completion.TrySetException(failure);
            else completion.TrySetResult(accepted ? winner : null);
        }

        void LockTo(Window selected)
        {
            // Only the first SelectionStarted locks the set; later starts are ignored.
            if (ended || locked is not null) return;
            locked = selected;
            // Once one monitor starts a selection, input has one owner per gesture.
            foreach (var window in windows)
                if (!ReferenceEquals(window, selected)) window.Hide();
            selected.Activate();
        }

        // Closing an overlay must end them all instead of leaving siblings stranded.
        void OnChildClosed(object? sender, EventArgs e) => EndAll(sender as Window, accepted: false);
        // The monitor under the pointer takes focus until a selection starts.
        void OnEntered(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!ended && locked is null && sender is Window window)
            {
                window.Activate();
                window.Focus();
            }
        }

        // The handler only posts EndAll to the captured dispatcher, so the windows are closed on
        // their own thread.
        void OnDisplaySettingsChanged(object? sender, EventArgs e) => dispatcher.BeginInvoke(
            () => EndAll(null, accepted: false));
        try
        {
            cancellation.ThrowIfCancellationRequested();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            foreach (var window in windows)
            {
                if (window is CaptureOverlayWindow overlay)
                {
                    overlay.SelectionStarted = () => LockTo(overlay);
                    overlay.SelectionCompleted = accepted => EndAll(overlay, accepted);
                }
                else if (window is GifRegionSelectionWindow recordingOverlay)
                {
                    recordingOverlay.SelectionStarted = () => LockTo(recordingOverlay);
                    recordingOverlay.SelectionCompleted = accepted => EndAll(recordingOverlay, accepted);
                }
                window.Closed += OnChildClosed;
                window.MouseEnter += OnEntered;
                // Showing each overlay without activation stops focus from jumping from monitor to
                // monitor during startup.
                window.ShowActivated = false;
            }
            // Cancellation is posted to the dispatcher like a display change; the registration is
            // disposed when the method exits.
            using var registration = cancellation.Register(() => dispatcher.BeginInvoke(
                () => EndAll(null, accepted: false)));
            foreach (var window in windows)
            {
                // If an earlier window's focus callback (or a callback triggered by a
                // display event during startup) already ended the session, do not
                // show the rest of the monitor set over a cancelled capture.
                if (ended) break;
                window.Show();
            }
            if (!ended) windows.LastOrDefault()?.Activate();
            // With no windows nothing would ever complete the task, so the session ends at once
            // with null.
            if (windows.Count == 0) EndAll(null, accepted: false);
            return await completion.Task;
        }
        finally
        {
            // Setting ended here makes any EndAll still queued on the dispatcher do nothing, and
            // clearing the callbacks stops the overlays from reaching this session afterwards.
            await dispatcher.InvokeAsync(() =>
            {
                ended = true;
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                foreach (var window in windows)
                {
                    window.Closed -= OnChildClosed;
                    window.MouseEnter -= OnEntered;
                    if (window is CaptureOverlayWindow captureOverlay)
                    {
                        captureOverlay.SelectionStarted = null;
                        captureOverlay.SelectionCompleted = null;
                    }
                    if (window is GifRegionSelectionWindow recordingOverlay)
                    {
                        recordingOverlay.SelectionStarted = null;
                        recordingOverlay.SelectionCompleted = null;
                    }
                    window.Close();
                }
            });
        }
    }
}
