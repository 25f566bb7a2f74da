using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using DranoRen.App.Models;
using DranoRen.App.Native;

namespace DranoRen.App.Services;

/// <summary>
/// GDI screen grabs in physical pixels; the process is per-monitor DPI aware, so screen bounds
/// and BitBlt coordinates are both unscaled desktop pixels. Public because the public
/// ScrollCaptureWindow constructor takes it.
/// </summary>
public sealed class ScreenCaptureService
{
    /// <summary>
    /// One frozen image per monitor, so overlays on other threads or monitors can share them.
    /// </summary>
    internal IReadOnlyList<CapturedScreen> CaptureAllMonitors() =>
        System.Windows.Forms.Screen.AllScreens
            .Select(screen => screen.Bounds)
            .Select(bounds =>
            {
                // The image carries its monitor's DPI, so at 150% it is 2/3 as many DIPs wide as
                // pixels and an unstretched Image shows one image pixel per screen pixel.
                if (NativeMethods.GetDpiForMonitor(NativeMethods.MonitorFromPoint(bounds.Location, 2), 0, out var dpiX, out var dpiY) != 0)
                    dpiX = dpiY = 96;
                var image = BitmapSource.Create(bounds.Width, bounds.Height, dpiX, dpiY, System.Windows.Media.PixelFormats.Bgra32, null, CaptureRegionBgra32(bounds), bounds.Width * 4);
                image.Freeze();
                return new CapturedScreen(image, bounds);
            })
            .ToArray();

    /// <summary>
    /// Top-down BGRA rows, width * height * 4 bytes, fully opaque. Safe to call off the UI thread.
    /// </summary>
    internal byte[] CaptureRegionBgra32(Rectangle bounds)
    {
        // GDI+ marks pixels copied in through a device context as opaque in a 32bppArgb bitmap,
        // and locking that format gives rows with a stride of exactly width * 4.
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
        var data = bitmap.LockBits(new Rectangle(0, 0, bounds.Width, bounds.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var pixels = new byte[checked(bounds.Width * bounds.Height * 4)];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return pixels;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
