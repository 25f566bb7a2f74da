/*
 * Stores per-pixel erase strength in 64-pixel square tiles on a grid anchored at the tile-aligned
 * Bounds origin, allocating a tile on its first write. Erase raises coverage inside a soft-edged
 * circle and bumps Revision, while Coverage returns 0 outside Bounds or for absent tiles. Fork and
 * Move build masks over the same tile arrays: a fork clones a tile before its first write to it,
 * and a moved copy rejects Erase.
 */
using System.Windows;

namespace DranoRen.App.Models;

// Sparse per-edit alpha mask. Coverage ranges from erased (255) to unaffected (0).
// Tiles are allocated lazily and are shared between immutable annotation snapshots;
// a live edit clones only the tiles it modifies.
internal sealed class ErasureMask
{
    private const int TileSize = 64;
    /// <summary>
    /// Keys are tile column and row counted from Bounds' top-left; each array holds 64*64 coverage
    /// bytes in row-major order.
    /// </summary>
    private readonly Dictionary<(int X, int Y), byte[]> _tiles;
    /// <summary>
    /// Tiles this instance allocated or cloned itself, the only ones it writes in place.
    /// </summary>
    private readonly HashSet<(int X, int Y)> _owned = [];
    private readonly HashSet<(int X, int Y)> _dirty = [];
    private bool _sealed;

    public Rect Bounds { get; }
    internal int TileCount => _tiles.Count;
    internal int Revision { get; private set; }

    public ErasureMask(Rect bounds)
    {
        // Snaps outward to the tile grid with at least one tile per side: left 70 and right 200
        // give left 64 and width 192.
        double left = Math.Floor(bounds.Left / TileSize) * TileSize;
        double top = Math.Floor(bounds.Top / TileSize) * TileSize;
        Bounds = new Rect(left, top, Math.Max(TileSize, Math.Ceiling(bounds.Right / TileSize) * TileSize - left),
            Math.Max(TileSize, Math.Ceiling(bounds.Bottom / TileSize) * TileSize - top));
        _tiles = [];
    }

    private ErasureMask(ErasureMask source, Vector offset, bool editable)
    {
        Bounds = new Rect(source.Bounds.TopLeft + offset, source.Bounds.Size);
        // The editable copy gets its own dictionary holding the same tile arrays; the sealed copy
        // shares the dictionary itself.
        _tiles = editable ? new(source._tiles) : source._tiles;
        _sealed = !editable;
        Revision = source.Revision;
    }

    // A mask does not clip strokes; it only needs its own origin aligned to the
    // current coordinate system. Growing keeps tile-aligned existing content.
    public ErasureMask Fork(Rect bounds)
    {
        if (Bounds.Contains(bounds)) return new(this, default, true);
        // Grows only outward and by whole tiles so old tiles stay on the grid: Bounds.Left 64 and
        // a request at 10 give floor(-54/64) = -1, so left becomes 0.
        double left = Bounds.Left + Math.Min(0, Math.Floor((bounds.Left - Bounds.Left) / TileSize)) * TileSize;
        double top = Bounds.Top + Math.Min(0, Math.Floor((bounds.Top - Bounds.Top) / TileSize)) * TileSize;
        double right = Bounds.Left + Math.Ceiling((Math.Max(bounds.Right, Bounds.Right) - Bounds.Left) / TileSize) * TileSize;
        double bottom = Bounds.Top + Math.Ceiling((Math.Max(bounds.Bottom, Bounds.Bottom) - Bounds.Top) / TileSize) * TileSize;
        ErasureMask result = new(new(left, top, right - left, bottom - top), true);
        // Counts the tiles added on the left and top; existing keys shift by them so their content
        // keeps its position.
        int dx = (int)((Bounds.Left - left) / TileSize), dy = (int)((Bounds.Top - top) / TileSize);
        foreach ((var key, var tile) in _tiles) result._tiles[(key.X + dx, key.Y + dy)] = tile;
        return result;
    }

    // Uses the given bounds as they are; Fork has already aligned them to tiles.
    private ErasureMask(Rect bounds, bool _) { Bounds = bounds; _tiles = []; }

    public ErasureMask Move(Vector delta) => delta.LengthSquared == 0 ? this : new(this, delta, false);
    public bool Contains(Point point) => Coverage(point) >= 128;

    public byte Coverage(Point point)
    {
        int x = (int)Math.Floor(point.X - Bounds.X), y = (int)Math.Floor(point.Y - Bounds.Y);
        return x < 0 || y < 0 || x >= Bounds.Width || y >= Bounds.Height
            || !_tiles.TryGetValue((x / TileSize, y / TileSize), out byte[]? tile) ? (byte)0 : tile[(y % TileSize) * TileSize + (x % TileSize)];
    }

    public bool Erase(Point center, double radius)
    {
        if (_sealed) throw new InvalidOperationException("Cannot mutate an eraser history snapshot.");
        double cx = center.X - Bounds.X, cy = center.Y - Bounds.Y;
        int left = Math.Max(0, (int)Math.Floor(cx - radius - .5)), top = Math.Max(0, (int)Math.Floor(cy - radius - .5));
        int right = Math.Min((int)Bounds.Width, (int)Math.Ceiling(cx + radius + .5));
        int bottom = Math.Min((int)Bounds.Height, (int)Math.Ceiling(cy + radius + .5));
        bool changed = false;
        // The bottom > top and right > left checks end the loops when the clamped box is empty,
        // since (0 - 1) / 64 truncates to 0.
        for (int tileY = top / TileSize; tileY <= (bottom - 1) / TileSize && bottom > top; tileY++)
        for (int tileX = left / TileSize; tileX <= (right - 1) / TileSize && right > left; tileX++)
        {
            var key = (tileX, tileY);
            _tiles.TryGetValue(key, out byte[]? tile);
            int x0 = Math.Max(left, tileX * TileSize), x1 = Math.Min(right, tileX * TileSize + TileSize);
            int y0 = Math.Max(top, tileY * TileSize), y1 = Math.Min(bottom, tileY * TileSize + TileSize);
            for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
            {
                int offset = (py % TileSize) * TileSize + (px % TileSize);
                if (tile?[offset] == byte.MaxValue) continue;
                double dx = px + .5 - cx, dy = py + .5 - cy, distance2 = dx * dx + dy * dy;
                if (distance2 >= (radius + .5) * (radius + .5)) continue;
                // Coverage falls from 255 to 0 across a one-pixel band at the radius, measured
                // from pixel centres: radius 2 at distance 2 gives 0.5 * 255, truncated to 127.
                byte value = (byte)Math.Clamp((radius + .5 - Math.Sqrt(distance2)) * byte.MaxValue, 0, byte.MaxValue);
                // Coverage only grows, so overlapping strokes keep the maximum.
                if (value <= (tile == null ? 0 : tile[offset])) continue;
                // Copy-on-write: the first write here allocates or clones the tile, so masks
                // sharing the old array keep their values.
                if (_owned.Add(key)) { tile = tile is null ? new byte[TileSize * TileSize] : (byte[])tile.Clone(); _tiles[key] = tile; }
                tile![offset] = value;
                _dirty.Add(key);
                changed = true;
            }
        }
        if (changed) Revision++;
        return changed;
    }

    private Rect TileBounds((int X, int Y) key) => new(Bounds.X + key.X * TileSize, Bounds.Y + key.Y * TileSize, TileSize, TileSize);
    public IEnumerable<Rect> AllTileBounds() => _tiles.Keys.Select(TileBounds);
    public IEnumerable<Rect> DirtyTileBounds() => _dirty.Select(TileBounds);
    public void ClearDirtyTiles() => _dirty.Clear();
    /// <summary>
    /// With ownership cleared and the mask sealed, any later Erase throws instead of writing.
    /// </summary>
    public void Seal() { _owned.Clear(); _sealed = true; }
}
