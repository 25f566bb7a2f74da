/*
 * Stores compressed frames as numbered PNG files in a unique subdirectory of the session folder,
 * with a total byte budget that defaults to 512 MiB. Dispose deletes that directory and everything
 * in it.
 */
using System.IO;

namespace DranoRen.App.Services;

internal sealed record CachedGifFrame(string Path, TimeSpan Timestamp, int Width, int Height);

internal sealed class GifFrameCache : IDisposable
{
    private readonly string _directory;
    private readonly long _maximumBytes;
    private long _bytes;

    internal List<CachedGifFrame> Frames { get; } = [];

    /// <summary>
    /// The GUID-named folder keeps caches that share a session directory from overwriting each
    /// other's files.
    /// </summary>
    internal GifFrameCache(string sessionDirectory, long maximumBytes = 512L * 1024 * 1024)
    {
        _maximumBytes = maximumBytes;
        _directory = Path.Combine(Path.GetFullPath(sessionDirectory),
            $"frames_{Guid.NewGuid():N}");
        Directory.CreateDirectory(_directory);
    }
    internal bool TryAdd(CompressedGifFrame frame)
    {
        // Rejects the frame without writing anything once it would push the total past the budget.
        if (_bytes + frame.PngBytes.Length > _maximumBytes)
            return false;
        // Zero-padded index names such as 000012.png keep the files in capture order when sorted
        // by name.
        var path = Path.Combine(_directory, $"{Frames.Count:D6}.png");
        File.WriteAllBytes(path, frame.PngBytes);
        Frames.Add(new CachedGifFrame(path, frame.Timestamp, frame.Width, frame.Height));
        _bytes += frame.PngBytes.Length;
        return true;
    }

    public void Dispose()
    {
        try
        {
            // Cleanup is best effort; a missing, locked or inaccessible directory is left as is.
            Directory.Delete(_directory, true);
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
