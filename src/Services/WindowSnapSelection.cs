using System.Drawing;
using System.Windows;
using DranoRen.App.Native;
using Point = System.Windows.Point;

namespace DranoRen.App.Services;

/// <summary>
/// Snapping a selection to the window under the pointer, from a list taken before the overlays
/// open so they never find themselves.
/// </summary>
internal static class WindowSnapSelection
{
    /// <summary>
    /// Visible top-level windows' bounds in desktop pixels, topmost first (EnumWindows walks the
    /// z-order from the top). This process's windows, cloaked ones (other virtual desktops,
    /// suspended store apps) and minimized or empty ones are left out.
    /// </summary>
    internal static IReadOnlyList<Rectangle> Snapshot()
    {
        var windows = new List<Rectangle>();
        var ownProcess = (uint)Environment.ProcessId;
        RecordingNative.EnumWindows((window, _) =>
        {
            if (!RecordingNative.IsWindowVisible(window) || RecordingNative.IsIconic(window))
                return true;
            RecordingNative.GetWindowThreadProcessId(window, out var process);
            if (process == ownProcess)
                return true;
            if (RecordingNative.DwmGetWindowAttribute(window, RecordingNative.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            var bounds = RecordingTargets.Bounds(window);
            if (bounds.Width > 0 && bounds.Height > 0)
                windows.Add(bounds);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>
    /// The topmost window containing pixel (a point in the screen's image, in physical pixels),
    /// relative to the screen and clipped to it; Int32Rect.Empty when none does. A point at
    /// (10.7, 5.2) on a screen at (1920, 0) tests desktop pixel (1930, 5).
    /// </summary>
    internal static Int32Rect HitTest(IReadOnlyList<Rectangle> windows, Rectangle screenPixelBounds, Point pixel)
    {
        int x = screenPixelBounds.X + (int)Math.Floor(pixel.X), y = screenPixelBounds.Y + (int)Math.Floor(pixel.Y);
        foreach (var window in windows)
        {
            if (!window.Contains(x, y))
                continue;
            var visible = Rectangle.Intersect(window, screenPixelBounds);
            return visible.IsEmpty
                ? Int32Rect.Empty
                : new Int32Rect(visible.X - screenPixelBounds.X, visible.Y - screenPixelBounds.Y, visible.Width, visible.Height);
        }
        return Int32Rect.Empty;
    }
}
