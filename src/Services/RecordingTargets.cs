using System.Drawing;
using System.Runtime.InteropServices;
using DranoRen.App.Native;

namespace DranoRen.App.Services;

internal static class RecordingTargets
{
    /// <summary>
    /// The window's visible bounds in desktop pixels. DWM's extended frame bounds leave out the
    /// invisible resize borders that GetWindowRect includes on Windows 10 and later (about 7 px
    /// each side at 100%). Empty when the window is gone.
    /// </summary>
    internal static Rectangle Bounds(nint window)
    {
        if (RecordingNative.DwmGetWindowAttribute(window, RecordingNative.DwmwaExtendedFrameBounds, out NativeRect frame, Marshal.SizeOf<NativeRect>()) == 0)
            return frame.ToRectangle();
        return RecordingNative.GetWindowRect(window, out NativeRect rect) ? rect.ToRectangle() : Rectangle.Empty;
    }
}
