using System.Windows;
using DranoRen.App.Models;

namespace DranoRen.App;

/// <summary>
/// A press on an overlay selects the window under it; dragging past a few DIPs switches to the
/// rectangle between the press and the pointer for the rest of the gesture.
/// </summary>
internal sealed class RegionSelectionGesture(Point press, Int32Rect snappedWindow)
{
    private const double DragThreshold = 4;
    private bool _dragging;

    /// <summary>
    /// Points are in DIPs and the result in image pixels, clamped to the image. With scale 1.5, a
    /// drag from (10, 10) to (110, 60) gives X 15, Y 15, 150×75.
    /// </summary>
    internal Int32Rect Update(Point pointer, double scaleX, double scaleY, int pixelWidth, int pixelHeight)
    {
        _dragging |= Math.Abs(pointer.X - press.X) >= DragThreshold || Math.Abs(pointer.Y - press.Y) >= DragThreshold;
        if (!_dragging && snappedWindow.Width > 0 && snappedWindow.Height > 0) return snappedWindow;
        return CaptureDocument.PixelRect(new Point(press.X * scaleX, press.Y * scaleY),
            new Point(pointer.X * scaleX, pointer.Y * scaleY), new Rect(0, 0, pixelWidth, pixelHeight));
    }
}
