// Stand-in for the unserved KGySoft.Drawing.Core package: only what the app calls, handing the work on to ImageSharp.
namespace KGySoft.Drawing.Imaging;

public enum KnownPixelFormat
{
    /// <summary>B, G, R, A bytes per pixel in memory (ARGB read as a little-endian integer).</summary>
    Format32bppArgb
}

public interface IReadableBitmapData : IDisposable;

public interface IReadWriteBitmapData : IReadableBitmapData;

public static class BitmapDataFactory
{
    /// <summary>Wraps the buffer without copying; the caller keeps it alive while the data is used.</summary>
    public static IReadWriteBitmapData CreateBitmapData(byte[] buffer, System.Drawing.Size size, int stride, KnownPixelFormat pixelFormat)
        => new ArrayBitmapData(buffer, size.Width, size.Height, stride);
}

internal sealed record ArrayBitmapData(byte[] Buffer, int Width, int Height, int Stride) : IReadWriteBitmapData
{
    // The buffer is managed memory, so there is nothing to release.
    public void Dispose()
    {
    }
}
