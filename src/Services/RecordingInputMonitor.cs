/*
 * Turns global mouse input into on-screen hints for a recording. When click highlighting is
 * enabled, a low-level mouse hook is installed. Its callback tracks pressed buttons across events,
 * maps each relevant event to coordinates normalized against the capture region, and forwards it
 * to RecordingEffects. Dispose removes the hook and clears the effects state.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using DranoRen.App.Models;
using DranoRen.App.Native;
using Rectangle = System.Drawing.Rectangle;

namespace DranoRen.App.Services;

internal sealed class RecordingInputMonitor : IDisposable
{
    private readonly GifCaptureRegion _region;
    private readonly RecordingEffects _effects;
    /// <summary>
    /// Bitmask of held buttons: 1 left, 2 right, 4 middle, 8 side.
    /// </summary>
    private uint _mouseButtons;
    /// <summary>
    /// Kept in a field so the delegate stays alive while native code holds the hook pointer.
    /// </summary>
    private readonly RecordingNative.HookCallback _mouseCallback;
    private IntPtr _mouseHook;

    internal RecordingInputMonitor(GifCaptureRegion region, AppSettings settings, RecordingEffects effects)
    {
        _region = region; _effects = effects;
        _mouseCallback = MouseHookProc;
        try
        {
            var instance = RecordingNative.GetModuleHandle(null);
            if (settings.HighlightClicks)
                _mouseHook = RecordingNative.SetWindowsHookEx(RecordingNative.WhMouseLL, _mouseCallback, instance, 0);
            // A zero handle means the hook failed; the catch unhooks and clears state before
            // rethrowing.
            if (settings.HighlightClicks && _mouseHook == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), LocalizationService.T("无法启用鼠标提示，请关闭鼠标操作提示后重试。"));
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Follows the target window's current bounds when one is set, otherwise the fixed pixel
    /// region.
    /// </summary>
    private Rectangle Bounds => _region.WindowHandle != 0 ? RecordingTargets.Bounds(_region.WindowHandle) : _region.AbsolutePixelBounds;

    /// <summary>
    /// When several buttons are down, the label goes to left first, then right, then middle,
    /// otherwise side.
    /// </summary>
    internal static string MouseButtonLabel(uint buttons)
        => LocalizationService.T((buttons & 1) != 0 ? "鼠标左键" : (buttons & 2) != 0 ? "鼠标右键" : (buttons & 4) != 0 ? "鼠标中键" : "鼠标侧键");

    private IntPtr MouseHookProc(int code, IntPtr message, IntPtr data)
    {
        try
        {
            if (code >= 0)
            {
                var info = Marshal.PtrToStructure<MouseHookData>(data);
                var p = info.Position;
                var down = message == RecordingNative.WmLButtonDown ? 1u : message == RecordingNative.WmRButtonDown ? 2u : message == RecordingNative.WmMButtonDown ? 4u : message == RecordingNative.WmXButtonDown ? 8u : 0u;
                var up = message == RecordingNative.WmLButtonUp ? 1u : message == RecordingNative.WmRButtonUp ? 2u : message == RecordingNative.WmMButtonUp ? 4u : message == RecordingNative.WmXButtonUp ? 8u : 0u;
                // Adds buttons just pressed and removes buttons just released.
                _mouseButtons = (_mouseButtons | down) & ~up;
                // Releasing the last button starts the pointer fade.
                if (up != 0 && _mouseButtons == 0) _effects.EndPointer();
                // Plain moves with no button held need no work and are passed straight on.
                if (message == RecordingNative.WmMouseMove && _mouseButtons == 0)
                    return RecordingNative.CallNextHookEx(_mouseHook, code, message, data);
                var bounds = Bounds;
                // Resolves the root window under the cursor, so events over this process or other
                // windows can be filtered out.
                var root = RecordingNative.GetAncestor(RecordingNative.WindowFromPoint(p), 2);
                RecordingNative.GetWindowThreadProcessId(root, out var pid);
                if (bounds.Width > 0 && bounds.Height > 0 && bounds.Contains(p.X, p.Y) && pid != Environment.ProcessId
                    && (_region.WindowHandle == 0 || root == _region.WindowHandle))
                {
                    // For bounds starting at X=100 with width 800, a cursor at 500 maps to 0.5.
                    var x = (float)(p.X - bounds.X) / bounds.Width;
                    var y = (float)(p.Y - bounds.Y) / bounds.Height;
                    if (down != 0)
                    {
                        _effects.Click(x, y);
                        _effects.Pointer(x, y, MouseButtonLabel(down), true);
                    }
                    else if (message == RecordingNative.WmMouseMove && _mouseButtons != 0)
                        _effects.Pointer(x, y, LocalizationService.F("{0}拖动", MouseButtonLabel(_mouseButtons)), true);
                    else if (message is RecordingNative.WmMouseWheel or RecordingNative.WmMouseHWheel)
                    {
                        // The high word of MouseData is the signed wheel delta; a positive value
                        // means up, or right for the horizontal wheel.
                        var wheelPositive = (short)(info.MouseData >> 16) > 0;
                        _effects.Pointer(x, y, LocalizationService.T(message == RecordingNative.WmMouseWheel ? wheelPositive ? "滚轮向上" : "滚轮向下" : wheelPositive ? "滚轮向右" : "滚轮向左"), false);
                    }
                }
                else if (_mouseButtons != 0) _effects.EndPointer(true);
            }
        }
        catch { }
        // Every event is chained on, even after an exception has been swallowed.
        return RecordingNative.CallNextHookEx(_mouseHook, code, message, data);
    }

    public void Dispose()
    {
        // Zeroing the handle makes a repeated Dispose skip unhooking.
        if (_mouseHook != 0) RecordingNative.UnhookWindowsHookEx(_mouseHook);
        _mouseHook = 0;
        _effects.ClearMouse();
    }
}
