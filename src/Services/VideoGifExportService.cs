/*
 * Converts a video shorter than 30 seconds to GIF on a pool thread. Frames from VideoFrameReader
 * are thinned to at most twelve per second, compressed by GifEncodingService and held in a
 * GifFrameCache limited to 512 MiB, then encoded into a dot-prefixed staging file beside the
 * destination and moved over it. Progress runs 0–45 while sampling, 45–99 while encoding and 100
 * after the move; the staging file is deleted on every exit path.
 */
namespace DranoRen.App.Services;

internal sealed class VideoGifExportService
{
    /// <summary>
    /// Strictly between zero and 30 seconds, so a reported duration of exactly 30 seconds or zero
    /// is refused.
    /// </summary>
    internal static bool CanExport(TimeSpan duration) => duration > TimeSpan.Zero && duration < TimeSpan.FromSeconds(30);

    internal Task ExportAsync(
        string source,
        string destination,
        string cacheRoot,
        IProgress<int> progress,
        CancellationToken token)
        => Task.Run(async () =>
        {
            token.ThrowIfCancellationRequested();
            var fullDestination = Path.GetFullPath(destination);
            // Full paths are compared case-insensitively so a relative or differently cased path
            // to the source is still caught.
            if (string.Equals(Path.GetFullPath(source), fullDestination, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(LocalizationService.T("不能覆盖原始视频。"));
            }
            // Staging in the destination's folder keeps the final move on one volume; the GUID
            // keeps concurrent exports apart.
            var staging = Path.Combine(Path.GetDirectoryName(fullDestination)!, $".tuckdock-{Guid.NewGuid():N}.gif");
            try
            {
                using var reader = new VideoFrameReader(source);
                if (!CanExport(reader.Duration))
                {
                    throw new InvalidOperationException(LocalizationService.T("仅小于 30 秒的视频可以保存为 GIF。"));
                }
                using var cache = new GifFrameCache(cacheRoot, 512L * 1024 * 1024);
                var worker = new GifEncodingService();
                // A frame is kept only once its timestamp reaches one twelfth of a second after
                // the last kept frame: at 30 fps, frames 0, 0.1 and 0.2 seconds are kept and those
                // between are skipped.
                var nextDue = TimeSpan.Zero;
                var interval = TimeSpan.FromSeconds(1.0 / 12);
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var frame = reader.ReadFrame();
                    if (frame is null)
                    {
                        break;
                    }
                    // Actual timestamps are checked too, since the duration check above rests on
                    // the reported duration.
                    if (frame.Timestamp >= TimeSpan.FromSeconds(30))
                    {
                        throw new InvalidOperationException(LocalizationService.T("仅小于 30 秒的视频可以保存为 GIF。"));
                    }
                    if (frame.Timestamp < nextDue)
                    {
                        continue;
                    }
                    var candidate = worker.CompressFrame(
                        frame.Pixels,
                        reader.Width,
                        reader.Height,
                        960,
                        frame.Timestamp);
                    if (!cache.TryAdd(candidate))
                    {
                        throw new IOException(LocalizationService.T("GIF 转换缓存不足，请缩小视频尺寸后重试。"));
                    }
                    nextDue = frame.Timestamp + interval;
                    // Sampling fills 0–45: a frame at 10 s of a 20 s video reports 22.
                    progress.Report(Math.Clamp((int)(frame.Timestamp.TotalSeconds / reader.Duration.TotalSeconds * 45), 0, 45));
                }
                token.ThrowIfCancellationRequested();
                await worker.EncodeAsync(cache.Frames, staging, reader.Duration, "Balanced", count =>
                    progress.Report(45 + (int)(54.0 * count / Math.Max(1, cache.Frames.Count))), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Overwrites an existing destination file.
                File.Move(staging, fullDestination, true);
                progress.Report(100);
            }
            finally
            {
                // After a successful move the staging file no longer exists and File.Delete does
                // not throw for a missing file; I/O and access errors are swallowed so they cannot
                // replace the exception already propagating.
                try { File.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }, token);
}
