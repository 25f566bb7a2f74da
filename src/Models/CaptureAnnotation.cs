using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DranoRen.App.Models;

/// <summary>
/// One annotation in image pixels. CaptureDocument keeps these immutable: an edit is a copy made
/// with `with`, and the undo history compares them by value.
/// </summary>
internal sealed record CaptureAnnotation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public CaptureTool Tool { get; init; }
    public Point Start { get; init; }
    public Point End { get; init; }
    public Color Color { get; init; }
    public double StrokeWidth { get; init; }
    public double FontSize { get; init; }
    public double TextWidth { get; init; }
    public string Text { get; init; } = string.Empty;
    public BitmapSource? Patch { get; init; }
    public ErasureMask? Erasure { get; init; }

    /// <summary>
    /// The erased pixels travel with the annotation.
    /// </summary>
    public CaptureAnnotation Move(Vector delta) =>
        this with { Start = Start + delta, End = End + delta, Erasure = Erasure?.Move(delta) };
}
