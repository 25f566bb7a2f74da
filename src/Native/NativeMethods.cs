using System.Runtime.InteropServices;

namespace DranoRen.App.Native;

internal static class NativeMethods
{
    internal const nint HwndTopmost = -1;
    internal const uint SwpNoActivate = 0x0010;
    internal const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// Windows 10 2004 and later; older systems reject it and the window stays capturable.
    /// </summary>
    internal const uint WdaExcludeFromCapture = 0x0011;
    private const uint InputMouse = 0;
    private const uint MouseEventFWheel = 0x0800;

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    internal static extern nint MonitorFromPoint(System.Drawing.Point point, uint flags);

    /// <summary>
    /// Type 0 is MDT_EFFECTIVE_DPI: 144 on a monitor scaled to 150%.
    /// </summary>
    [DllImport("shcore.dll")]
    internal static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Returns APPMODEL_ERROR_NO_PACKAGE (15700) when the process has no package identity.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern int GetCurrentPackageFullName(ref uint length, nint fullName);

    /// <summary>
    /// One vertical wheel event at the cursor; -120 is one notch towards the user (scroll down).
    /// </summary>
    internal static void SendMouseWheel(int delta) =>
        SendInput(1, [new Input { Type = InputMouse, Mouse = new MouseInput { MouseData = delta, Flags = MouseEventFWheel } }], Marshal.SizeOf<Input>());

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// INPUT with its largest union member, MOUSEINPUT, nested so the union starts 8-aligned on
    /// x64 (40 bytes there, 28 on x86).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
