using System.Drawing;

namespace DranoRen.App;

/// <summary>
/// The region to stitch and the monitor holding it, both in desktop pixels.
/// </summary>
public sealed record ScrollCaptureRegion(Rectangle AbsolutePixelBounds, Rectangle MonitorPixelBounds);
