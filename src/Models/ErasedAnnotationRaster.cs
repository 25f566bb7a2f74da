/*
 * Renders a drawing once into premultiplied BGRA pixels over its pixel-aligned bounds, or reuses a
 * given Source, and keeps a WriteableBitmap that shows those pixels faded by an erasure mask.
 * Synchronize compares the mask's Revision with the last one applied and rewrites only the tiles
 * the mask reports, each time recomputing from the untouched original pixels.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DranoRen.App.Models;

// Raster cost is proportional to object bounds, not the monitor grid.
// Snapshots can share the original pixels; only the displayed image is updated.
internal sealed class ErasedAnnotationRaster
{
    internal sealed record Source(Rect Bounds, byte[] Pixels, int Width, int Height);
    public Source Original { get; }
    private readonly ErasureMask _mask;
    public WriteableBitmap Image { get; }
    /// <summary>
    /// Starts at -1 so the first Synchronize applies every tile, because mask revisions start at
    /// zero or above.
    /// </summary>
    private int _revision = -1;

    public ErasedAnnotationRaster(DrawingGroup drawing, Rect bounds, ErasureMask mask, Source? reusable)
    {
        _mask = mask;
        if (reusable is not null) Original = reusable;
        else
        {
            double left = Math.Floor(bounds.Left), top = Math.Floor(bounds.Top);
            // Edges widen to whole pixels: left 10.3 and right 20.7 give left 10 and width 11, and
            // zero-width bounds still get one pixel.
            int width = Math.Max(1, (int)Math.Ceiling(bounds.Right) - (int)left);
            int height = Math.Max(1, (int)Math.Ceiling(bounds.Bottom) - (int)top);
            DrawingVisual visual = new();
            // Shifting by the floored origin puts that origin at pixel 0,0 of the raster.
            using (DrawingContext context = visual.RenderOpen()) { context.PushTransform(new TranslateTransform(-left, -top)); context.DrawDrawing(drawing); context.Pop(); }
            RenderTargetBitmap raster = new(width, height, 96, 96, PixelFormats.Pbgra32);
            raster.Render(visual);
            byte[] pixels = new byte[width * height * 4];
            raster.CopyPixels(pixels, width * 4, 0);
            Original = new(new Rect(left, top, width, height), pixels, width, height);
        }
        Image = new(Original.Width, Original.Height, 96, 96, PixelFormats.Pbgra32, null);
        Image.WritePixels(new Int32Rect(0, 0, Original.Width, Original.Height), Original.Pixels, Original.Width * 4, 0);
        Synchronize();
    }

    public void Synchronize()
    {
        if (_revision == _mask.Revision) return;
        // The first pass applies every existing tile; later passes only the dirty ones.
        var tiles = _revision < 0 ? _mask.AllTileBounds() : _mask.DirtyTileBounds();
        Image.Lock();
        try
        {
            foreach (Rect raw in tiles)
            {
                Rect bounds = Rect.Intersect(raw, Original.Bounds);
                if (bounds.IsEmpty) continue;
                int x0 = Math.Max(0, (int)Math.Floor(bounds.Left - Original.Bounds.Left));
                int y0 = Math.Max(0, (int)Math.Floor(bounds.Top - Original.Bounds.Top));
                int x1 = Math.Min(Original.Width, (int)Math.Ceiling(bounds.Right - Original.Bounds.Left));
                int y1 = Math.Min(Original.Height, (int)Math.Ceiling(bounds.Bottom - Original.Bounds.Top));
                int width = x1 - x0, height = y1 - y0;
                if (width <= 0 || height <= 0) continue;
                byte[] pixels = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Coverage is sampled at each pixel's top-left corner, and every channel is
                    // scaled from Original.Pixels, so repeated passes never compound the fade.
                    int inverse = 255 - _mask.Coverage(new(Original.Bounds.Left + x0 + x, Original.Bounds.Top + y0 + y));
                    int source = ((y0 + y) * Original.Width + x0 + x) * 4, target = (y * width + x) * 4;
                    // All four premultiplied channels are scaled alike with rounding: a value of
                    // 200 under coverage 128 becomes (200*127+127)/255 = 100.
                    for (int i = 0; i < 4; i++) pixels[target + i] = (byte)((Original.Pixels[source + i] * inverse + 127) / 255);
                }
                // Rows are copied one at a time because the back buffer stride can exceed width*4.
                for (int y = 0; y < height; y++) Marshal.Copy(pixels, y * width * 4, Image.BackBuffer + (y0 + y) * Image.BackBufferStride + x0 * 4, width * 4);
                Image.AddDirtyRect(new Int32Rect(x0, y0, width, height));
            }
        }
        finally { Image.Unlock(); }
        _revision = _mask.Revision;
        // The mask's dirty set is emptied only after every reported tile has been written into
        // Image.
        _mask.ClearDirtyTiles();
    }
}
