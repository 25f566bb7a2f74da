using System.Drawing;

namespace DranoRen.App.Models;

// The overlay rectangle in physical pixels in the screen coordinate space,
// paired with the owning monitor so capture never guesses from logical points.
public sealed record GifCaptureRegion(Rectangle AbsolutePixelBounds, Rectangle MonitorPixelBounds)
{
    /// <summary>
    /// Native window handle; zero unless an initializer sets it.
    /// </summary>
    public nint WindowHandle { get; init; }
}
