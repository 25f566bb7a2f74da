/*
 * Holds an editable screen capture: the source bitmap, a crop rectangle, and an ordered list of
 * annotations (rectangles, arrows, text, mosaic patches), each of which may carry an erasure mask.
 * Edits run as gestures. Begin snapshots the crop and the items, and mutations such as Put,
 * Remove, SetCrop and Erase then change the live state directly. Commit pushes the snapshot onto
 * the undo stack only if something differs, while Cancel restores it. Drawings for annotations are
 * built lazily and cached per id against the exact item instance, so replacing an item rebuilds
 * its drawing. Preview gives a live drawing for display, Render flattens a region into a bitmap,
 * and Mosaic pixelates a region of that render.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DranoRen.App.Models;

sealed class CaptureDocument
{
    /// <summary>
    /// Undo snapshots, oldest first; Commit trims this list to 100 entries.
    /// </summary>
    readonly List<State> _undo = [];
    /// <summary>
    /// Redo snapshots; cleared whenever Commit records a new change.
    /// </summary>
    readonly List<State> _redo = [];
    /// <summary>
    /// Annotations in paint order: later items draw over earlier ones, and HitTest checks them
    /// first.
    /// </summary>
    readonly List<CaptureAnnotation> _items = [];
    /// <summary>
    /// Built drawings per annotation id, paired with the item instance they came from so Visual can
    /// detect a replaced item by reference.
    /// </summary>
    readonly Dictionary<Guid, (CaptureAnnotation Item, AnnotationVisual Visual)> _visuals = [];
    /// <summary>
    /// Masks being edited by the current erase gesture, keyed by item id; Commit seals those still
    /// attached, Cancel and Restore drop them.
    /// </summary>
    readonly Dictionary<Guid, ErasureMask> _activeMasks = [];
    /// <summary>
    /// Snapshot taken by Begin; non-null exactly while a gesture is open.
    /// </summary>
    State? _pending;

    public BitmapSource Original { get; }
    public Int32Rect Crop { get; private set; }
    public Rect Bounds => new(0, 0, Original.PixelWidth, Original.PixelHeight);
    public IReadOnlyList<CaptureAnnotation> Items => _items;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool InGesture => _pending is not null;

    public CaptureDocument(BitmapSource original, Int32Rect crop)
    {
        Original = original;
        Crop = crop;
    }

    /// <summary>
    /// Copying into a new array keeps later adds, removals and index replacements on _items from
    /// altering the snapshot; the annotation objects themselves are shared.
    /// </summary>
    State Snapshot() => new(Crop, [.. _items]);

    /// <summary>
    /// Every cached drawing and active mask is discarded first, so drawings are rebuilt from the
    /// restored items on next use.
    /// </summary>
    void Restore(State state)
    {
        _visuals.Clear();
        _activeMasks.Clear();
        Crop = state.Crop;
        _items.Clear();
        _items.AddRange(state.Items);
    }

    /// <summary>
    /// The ??= keeps the first snapshot if Begin is called again before Commit or Cancel, so
    /// repeated Begins fold into one undo step.
    /// </summary>
    public void Begin() => _pending ??= Snapshot();

    public void Commit()
    {
        // Only masks that are still their item's current erasure are sealed; a mask whose item was
        // removed or replaced since Erase is simply dropped.
        foreach (var (id, mask) in _activeMasks)
        {
            var item = Find(id);
            if (item?.Erasure == mask)
            {
                mask.Seal();
            }
        }
        _activeMasks.Clear();
        if (_pending is not { } pending)
        {
            return;
        }
        _pending = null;
        // A gesture that leaves the crop and an element-wise equal item list adds no undo step and
        // leaves redo intact.
        if (pending.Crop == Crop && pending.Items.SequenceEqual(_items))
        {
            return;
        }
        _undo.Add(pending);
        // The 101st stored step evicts the oldest, so at most 100 undos are available.
        if (_undo.Count > 100)
        {
            _undo.RemoveAt(0);
        }
        // Recording a new change makes the redo history unreachable.
        _redo.Clear();
    }

    public void Cancel()
    {
        if (_pending is not null)
        {
            Restore(_pending);
        }
        _activeMasks.Clear();
        _pending = null;
    }

    public void Undo()
    {
        // Any open gesture is rolled back first, so the step being undone is never mixed with
        // half-finished edits.
        Cancel();
        if (!CanUndo)
        {
            return;
        }
        // The current state moves to redo so Redo can return to it; Redo mirrors this in the other
        // direction.
        _redo.Add(Snapshot());
        Restore(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
    }

    public void Redo()
    {
        Cancel();
        if (!CanRedo)
        {
            return;
        }
        _undo.Add(Snapshot());
        Restore(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
    }

    public void SetCrop(Int32Rect crop)
    {
        // The crop must be at least 4x4 and lie inside the bitmap; on a 100x100 image, X = 98 with
        // Width = 4 throws because 98 + 4 > 100. Undo recording depends on the caller wrapping
        // this in Begin and Commit.
        if (crop.Width < 4 || crop.Height < 4 || crop.X < 0 || crop.Y < 0
            || crop.X + crop.Width > Original.PixelWidth || crop.Y + crop.Height > Original.PixelHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(crop));
        }
        Crop = crop;
    }

    /// <summary>
    /// Inserts at the end or replaces the item with the same Id, keeping its paint position; the
    /// cached drawing still points at the old instance, so Visual rebuilds it.
    /// </summary>
    public void Put(CaptureAnnotation item)
    {
        var index = _items.FindIndex(candidate => candidate.Id == item.Id);
        if (index < 0)
        {
            _items.Add(item);
            return;
        }
        _items[index] = item;
    }

    public void Remove(Guid id)
    {
        // Removes every item with this id together with its cached drawing.
        _items.RemoveAll(item => item.Id == id);
        _visuals.Remove(id);
    }

    /// <summary>
    /// A null id never matches, because no item's Id equals null.
    /// </summary>
    public CaptureAnnotation? Find(Guid? id) => _items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Text wraps at item.TextWidth; the final argument sets one pixel per device-independent unit.
    /// </summary>
    public static FormattedText FormatText(CaptureAnnotation item) => new(
        item.Text,
        CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        new Typeface("Microsoft YaHei UI"),
        item.FontSize,
        new SolidColorBrush(item.Color),
        1)
    { MaxTextWidth = item.TextWidth };

    /// <summary>
    /// Produces the same bounds BuildVisual stores, without building a drawing: text uses its
    /// measured size, at least 1x1; arrows use their geometry bounds; other tools use the Start–End
    /// rectangle.
    /// </summary>
    public static Rect ItemBounds(CaptureAnnotation item)
    {
        if (item.Tool == CaptureTool.Text)
        {
            var text = FormatText(item);
            return new Rect(item.Start, new Size(Math.Max(1, text.WidthIncludingTrailingWhitespace), Math.Max(1, text.Height)));
        }
        var bounds = new Rect(item.Start, item.End);
        if (item.Tool == CaptureTool.Arrow)
        {
            bounds = ShapeGeometry(item).Bounds;
        }
        return bounds;
    }

    /// <summary>
    /// Rectangle items get their rectangle; every other tool gets an arrow from Start to End.
    /// </summary>
    internal static Geometry ShapeGeometry(CaptureAnnotation item)
    {
        if (item.Tool == CaptureTool.Rectangle)
        {
            return new RectangleGeometry(new Rect(item.Start, item.End));
        }
        var direction = item.End - item.Start;
        var length = direction.Length;
        var geometry = new StreamGeometry();
        // A near-zero shaft yields an empty geometry and avoids normalizing a zero vector.
        if (length < 0.01)
        {
            return geometry;
        }
        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X);
        // The head is 18 units long but at most 45% of the shaft; a 20-unit arrow gets a 9-unit
        // head whose barbs sit 4.05 units to each side of a base point 11 units from Start.
        var head = Math.Min(18, length * 0.45);
        var basePoint = item.End - direction * head;
        using (var builder = geometry.Open())
        {
            // Two open, unfilled figures: the shaft, then the head as one polyline from one barb
            // through the tip to the other.
            builder.BeginFigure(item.Start, false, false);
            builder.LineTo(item.End, true, false);
            builder.BeginFigure(basePoint + normal * head * 0.45, false, false);
            builder.LineTo(item.End, true, false);
            builder.LineTo(basePoint - normal * head * 0.45, true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The extra width widens the stroke; HitTest passes twice its tolerance, so hits reach
    /// tolerance beyond each side of the visible stroke.
    /// </summary>
    static Pen MakePen(CaptureAnnotation item, double extra = 0) => new(new SolidColorBrush(item.Color), item.StrokeWidth + extra)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round,
    };

    /// <summary>
    /// Searches topmost first. A point inside an item's erased area skips that item so the click
    /// falls through to items below. Rectangles and arrows hit only near their outline, while text
    /// and mosaic hit anywhere in their inflated bounds.
    /// </summary>
    public CaptureAnnotation? HitTest(Point point, double tolerance)
    {
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            var item = _items[i];
            if (item.Erasure?.Contains(point) == true)
            {
                continue;
            }
            if (item.Tool is CaptureTool.Rectangle or CaptureTool.Arrow)
            {
                // Shape is set for these two tools by BuildVisual, so the null-forgiving access
                // holds.
                if (Visual(item).Shape!.StrokeContains(MakePen(item, tolerance * 2), point))
                {
                    return item;
                }
                continue;
            }
            var bounds = Visual(item).Bounds;
            bounds.Inflate(tolerance, tolerance);
            if (bounds.Contains(point))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks every item whose padded bounds overlap the eraser square of side 2 × radius. On its
    /// first touch in a gesture, an item gets a mask forked from its existing erasure or a new one
    /// over those bounds, and later points reuse it until Commit or Cancel. Returns whether any
    /// mask reported a change.
    /// </summary>
    public bool Erase(Point point, double radius)
    {
        var eraser = new Rect(point.X - radius, point.Y - radius, radius * 2, radius * 2);
        var changed = false;
        for (var index = 0; index < _items.Count; index++)
        {
            var item = _items[index];
            var bounds = Visual(item).Bounds;
            // This padding matches the raster padding in BuildVisual, so the eraser reaches
            // strokes that extend past the geometric bounds.
            bounds.Inflate(item.StrokeWidth + 2, item.StrokeWidth + 2);
            if (!bounds.IntersectsWith(eraser))
            {
                continue;
            }
            if (!_activeMasks.TryGetValue(item.Id, out var mask))
            {
                mask = item.Erasure?.Fork(bounds) ?? new ErasureMask(bounds);
                _activeMasks[item.Id] = mask;
            }
            if (!mask.Erase(point, radius))
            {
                continue;
            }
            // The item is swapped for a copy that carries the mask only once, when the mask first
            // differs from its current erasure; later strokes edit the same mask in place.
            if (item.Erasure != mask)
            {
                _items[index] = item with { Erasure = mask };
            }
            changed = true;
        }
        return changed;
    }

    AnnotationVisual Visual(CaptureAnnotation item)
    {
        // A cache hit requires the very same instance; an equal but distinct item still takes the
        // rebuild path.
        if (_visuals.TryGetValue(item.Id, out var cached) && ReferenceEquals(cached.Item, item))
        {
            return cached.Visual;
        }
        // When the cached item differs only in Erasure, its raster's source is handed to
        // BuildVisual as reusable. With no cache entry, cached.Item is null and nothing is reused.
        var reusable = cached.Item is not null && cached.Item with { Erasure = null } == item with { Erasure = null }
            ? cached.Visual.Raster?.Original : null;
        var visual = BuildVisual(item, reusable);
        _visuals[item.Id] = (item, visual);
        return visual;
    }

    /// <summary>
    /// Draws the item as text, as its mosaic patch stretched to Start–End, or as a stroked shape.
    /// Without erasure the group is frozen as is. With erasure the drawing goes to
    /// ErasedAnnotationRaster over padded bounds and is replaced by a group that draws the raster's
    /// image. The stored bounds stay unpadded.
    /// </summary>
    AnnotationVisual BuildVisual(CaptureAnnotation item, ErasedAnnotationRaster.Source? reusable)
    {
        var group = new DrawingGroup();
        var shape = item.Tool is CaptureTool.Rectangle or CaptureTool.Arrow ? ShapeGeometry(item) : null;
        var text = item.Tool == CaptureTool.Text ? FormatText(item) : null;
        var bounds = text is not null ? new Rect(item.Start, new Size(Math.Max(1, text.WidthIncludingTrailingWhitespace), Math.Max(1, text.Height)))
            : item.Tool == CaptureTool.Arrow ? shape!.Bounds : new Rect(item.Start, item.End);
        using (var context = group.Open())
        {
            if (text is not null)
            {
                context.DrawText(text, item.Start);
            }
            else if (item.Tool == CaptureTool.Mosaic)
            {
                // Mosaic items are expected to carry a Patch, as the ones made by Mosaic do.
                context.DrawImage(item.Patch!, new Rect(item.Start, item.End));
            }
            else
            {
                context.DrawGeometry(null, MakePen(item), shape!);
            }
        }
        ErasedAnnotationRaster? maskedRaster = null;
        if (item.Erasure is not null)
        {
            var paddedBounds = bounds;
            paddedBounds.Inflate(item.StrokeWidth + 2, item.StrokeWidth + 2);
            maskedRaster = new ErasedAnnotationRaster(group, paddedBounds, item.Erasure, reusable);
            group = new DrawingGroup();
            using var context = group.Open();
            context.DrawImage(maskedRaster.Image, maskedRaster.Original.Bounds);
        }
        else
        {
            group.Freeze();
        }
        return new AnnotationVisual(group, bounds, shape, maskedRaster);
    }

    void Draw(DrawingContext context, Guid? omitted = null)
    {
        // The original is drawn at full pixel size, so annotation coordinates are pixel positions
        // on the original; omitted skips one item.
        context.DrawImage(Original, Bounds);
        DrawAnnotations(context, omitted);
    }

    void DrawAnnotations(DrawingContext context, Guid? omitted = null)
    {
        foreach (var item in _items)
        {
            if (item.Id == omitted)
            {
                continue;
            }
            var visual = Visual(item);
            // Each erased item's raster is synchronized before its drawing is emitted, on every
            // draw pass.
            visual.Raster?.Synchronize();
            context.DrawDrawing(visual.Drawing);
        }
    }

    public DrawingImage Preview(Guid? omitted = null)
    {
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            // Clip then translate: the whole original is drawn, shifted so the crop's corner sits
            // at the origin, and only the crop-sized area shows. The two Pops undo the transform,
            // then the clip.
            context.PushClip(new RectangleGeometry(new Rect(0, 0, Crop.Width, Crop.Height)));
            context.PushTransform(new TranslateTransform(-Crop.X, -Crop.Y));
            Draw(context, omitted);
            context.Pop();
            context.Pop();
        }
        return new DrawingImage(group);
    }

    public BitmapSource Render(Int32Rect? region = null)
    {
        // Defaults to the crop; with no annotations the cropped original is returned as is.
        var source = region ?? Crop;
        var cropped = new CroppedBitmap(Original, source);
        cropped.Freeze();
        if (_items.Count == 0)
        {
            return cropped;
        }
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Only the annotations go onto the transparent 96-DPI target; they are composited over
            // the cropped pixels below.
            context.PushTransform(new TranslateTransform(-source.X, -source.Y));
            DrawAnnotations(context);
            context.Pop();
        }
        var target = new RenderTargetBitmap(source.Width, source.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // The checked arithmetic throws instead of wrapping when a very large region overflows the
        // stride or buffer size.
        var stride = checked(source.Width * 4);
        var baseImage = new byte[checked(stride * source.Height)];
        new FormatConvertedBitmap(cropped, PixelFormats.Pbgra32, null, 0).CopyPixels(baseImage, stride, 0);
        var overlay = new byte[baseImage.Length];
        target.CopyPixels(overlay, stride, 0);
        for (var index = 0; index < baseImage.Length; index += 4)
        {
            var overlayAlpha = overlay[index + 3];
            if (overlayAlpha == 0)
            {
                continue;
            }
            for (var channel = 0; channel < 4; channel++)
            {
                // Premultiplied source-over with rounding: overlay alpha 128, overlay channel 128
                // over base 200 gives 128 + (200 × 127 + 127) / 255 = 128 + 100 = 228.
                baseImage[index + channel] = (byte)Math.Min(255, overlay[index + channel] + (baseImage[index + channel] * (255 - overlayAlpha) + 127) / 255);
            }
        }
        var rendered = BitmapSource.Create(source.Width, source.Height, 96, 96, PixelFormats.Pbgra32, null, baseImage, stride);
        rendered.Freeze();
        return rendered;
    }

    public CaptureAnnotation? Mosaic(Point start, Point end)
    {
        // The region is snapped outward to whole pixels and clamped to the crop; anything under 4
        // pixels on a side yields null.
        var region = PixelRect(start, end, new Rect(Crop.X, Crop.Y, Crop.Width, Crop.Height));
        if (region.Width < 4 || region.Height < 4)
        {
            return null;
        }
        // The pixelation samples the rendered region, so annotations already under it are blurred
        // in as well.
        var converted = new FormatConvertedBitmap(Render(region), PixelFormats.Bgra32, null, 0);
        var stride = region.Width * 4;
        var pixels = new byte[stride * region.Height];
        converted.CopyPixels(pixels, stride, 0);
        // The region is split into 10x10 blocks, with smaller blocks at the right and bottom
        // edges; a width of 25 gives blocks of 10, 10 and 5 columns.
        for (var y = 0; y < region.Height; y += 10)
        {
            for (var x = 0; x < region.Width; x += 10)
            {
                var ex = Math.Min(x + 10, region.Width);
                var ey = Math.Min(y + 10, region.Height);
                var sums = new long[4];
                for (var row = y; row < ey; row++)
                {
                    for (var column = x; column < ex; column++)
                    {
                        for (var channel = 0; channel < 4; channel++)
                        {
                            sums[channel] += pixels[row * stride + column * 4 + channel];
                        }
                    }
                }
                var count = (ex - x) * (ey - y);
                for (var row = y; row < ey; row++)
                {
                    for (var column = x; column < ex; column++)
                    {
                        for (var channel = 0; channel < 4; channel++)
                        {
                            // Every pixel in a block takes the per-channel average, truncated by
                            // integer division.
                            pixels[row * stride + column * 4 + channel] = (byte)(sums[channel] / count);
                        }
                    }
                }
            }
        }
        var patch = BitmapSource.Create(region.Width, region.Height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        patch.Freeze();
        // The annotation is only returned; the caller still has to Put it into the document.
        return new CaptureAnnotation
        {
            Tool = CaptureTool.Mosaic,
            Start = new Point(region.X, region.Y),
            End = new Point(region.X + region.Width, region.Y + region.Height),
            Patch = patch,
        };
    }

    /// <summary>
    /// Floors the minimum corner and ceilings the maximum, so every partly covered pixel is
    /// included, then clamps into limit; right and bottom never fall below left and top. Points
    /// (10.4, 5.6) and (3.2, 20.1) within 0..100 give X 3, Y 5, width 8, height 16.
    /// </summary>
    public static Int32Rect PixelRect(Point first, Point second, Rect limit)
    {
        var left = Math.Clamp((int)Math.Floor(Math.Min(first.X, second.X)), (int)limit.Left, (int)limit.Right);
        var top = Math.Clamp((int)Math.Floor(Math.Min(first.Y, second.Y)), (int)limit.Top, (int)limit.Bottom);
        var right = Math.Clamp((int)Math.Ceiling(Math.Max(first.X, second.X)), left, (int)limit.Right);
        var bottom = Math.Clamp((int)Math.Ceiling(Math.Max(first.Y, second.Y)), top, (int)limit.Bottom);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    public static Int32Rect AdjustCrop(Int32Rect original, CaptureHandle handle, Vector delta, int width, int height)
    {
        // The pointer delta is rounded to whole pixels.
        var dx = (int)Math.Round(delta.X);
        var dy = (int)Math.Round(delta.Y);
        var left = original.X;
        var top = original.Y;
        var right = original.X + original.Width;
        var bottom = original.Y + original.Height;
        // Move keeps the size and clamps the position so the crop stays inside width × height.
        if (handle == CaptureHandle.Move)
        {
            return new(
                Math.Clamp(left + dx, 0, width - original.Width),
                Math.Clamp(top + dy, 0, height - original.Height),
                original.Width,
                original.Height);
        }
        // Edge handles move only their own edges, keeping each side at least 4 pixels. With X 10
        // and Width 50, an East drag of −60 clamps right to 14, giving width 4.
        if (handle is CaptureHandle.NorthWest or CaptureHandle.West or CaptureHandle.SouthWest)
        {
            left = Math.Clamp(left + dx, 0, right - 4);
        }
        if (handle is CaptureHandle.NorthEast or CaptureHandle.East or CaptureHandle.SouthEast)
        {
            right = Math.Clamp(right + dx, left + 4, width);
        }
        if (handle is CaptureHandle.NorthWest or CaptureHandle.North or CaptureHandle.NorthEast)
        {
            top = Math.Clamp(top + dy, 0, bottom - 4);
        }
        if (handle is CaptureHandle.SouthWest or CaptureHandle.South or CaptureHandle.SouthEast)
        {
            bottom = Math.Clamp(bottom + dy, top + 4, height);
        }
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// A snapshot of crop and items used by the undo, redo and gesture stacks.
    /// </summary>
    sealed record State(Int32Rect Crop, CaptureAnnotation[] Items);
    /// <summary>
    /// Bounds are unpadded; Shape exists only for rectangles and arrows, and Raster only for erased
    /// items.
    /// </summary>
    sealed record AnnotationVisual(DrawingGroup Drawing, Rect Bounds, Geometry? Shape, ErasedAnnotationRaster? Raster);
}
