using System.Drawing;
using System.Runtime.InteropServices;

namespace DranoRen.App.Native;

/// <summary>
/// Window queries and the low-level mouse hook used while recording and while snapping to windows.
/// </summary>
internal static class RecordingNative
{
    internal delegate IntPtr HookCallback(int code, IntPtr message, IntPtr data);
    internal delegate bool EnumWindowsCallback(nint window, nint data);

    internal const int WhMouseLL = 14;
    // nint constants so the hook's IntPtr message can be compared and pattern-matched directly.
    internal const nint WmMouseMove = 0x0200;
    internal const nint WmLButtonDown = 0x0201;
    internal const nint WmLButtonUp = 0x0202;
    internal const nint WmRButtonDown = 0x0204;
    internal const nint WmRButtonUp = 0x0205;
    internal const nint WmMButtonDown = 0x0207;
    internal const nint WmMButtonUp = 0x0208;
    internal const nint WmMouseWheel = 0x020A;
    internal const nint WmXButtonDown = 0x020B;
    internal const nint WmXButtonUp = 0x020C;
    internal const nint WmMouseHWheel = 0x020E;
    internal const uint DwmwaExtendedFrameBounds = 9;
    internal const uint DwmwaCloaked = 14;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int hookId, HookCallback callback, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    internal static extern nint WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool EnumWindows(EnumWindowsCallback callback, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint window, uint attribute, out NativeRect value, int size);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint window, uint attribute, out int value, int size);

    /// <summary>
    /// Wraps an IDXGIDevice pointer as the WinRT IDirect3DDevice that Windows.Graphics.Capture
    /// takes; the returned IInspectable pointer carries one reference for the caller.
    /// </summary>
    [DllImport("d3d11.dll")]
    internal static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}

/// <summary>
/// MSLLHOOKSTRUCT: the low-level mouse hook's data; Position is in physical desktop pixels.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MouseHookData
{
    public Point Position;
    /// <summary>
    /// The high word holds the signed wheel delta or the X button number.
    /// </summary>
    public uint MouseData;
    public uint Flags;
    public uint Time;
    public nint ExtraInfo;
}

/// <summary>
/// The Win32 RECT: edges, not a size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    internal readonly Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
}
