/*
 * Turns captured BGRA frames into an animated GIF in two stages. CompressFrame takes raw pixels,
 * downscales them to fit a maximum side length and stores the result as PNG bytes for the on-disk
 * cache. EncodeAsync takes the cached frames and derives per-frame delays from their timestamps.
 * It then streams the frames lazily, through ReadFrames, into a median-cut quantized GIF encoder.
 * The output goes to a temporary ".part" file that is only moved onto the destination after
 * encoding succeeds.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KGySoft.Drawing.Imaging;
using KGySoft.Threading;

namespace DranoRen.App.Services;

internal sealed record CompressedGifFrame(
    byte[] PngBytes,
    TimeSpan Timestamp,
    int Width,
    int Height);

internal sealed class GifEncodingService
{
    internal CompressedGifFrame CompressFrame(
        byte[] bgraPixels,
        int width,
        int height,
        int maxDimension,
        TimeSpan timestamp)
    {
        // checked makes an oversized width throw OverflowException instead of producing a wrapped
        // stride.
        var stride = checked(width * 4);
        BitmapSource frame = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            bgraPixels,
            stride);
        // Frozen so the bitmap can be passed to and read from other threads.
        frame.Freeze();
        var longest = Math.Max(width, height);
        // Scales uniformly by the longest side. For example, 1920×1080 with maxDimension 960 gives
        // scale 0.5, which yields 960×540.
        if (longest > maxDimension)
        {
            var scale = (double)maxDimension / longest;
            frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            frame.Freeze();
        }

        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        encoder.Save(stream);
        return new CompressedGifFrame(
            stream.ToArray(),
            timestamp,
            frame.PixelWidth,
            frame.PixelHeight);
    }

    internal async Task EncodeAsync(
        IReadOnlyList<CachedGifFrame> frames,
        string destinationPath,
        TimeSpan duration,
        string quality,
        Action<int>? progress,
        CancellationToken cancellationToken)
    {
        if (frames.Count == 0)
            throw new InvalidOperationException(LocalizationService.T("没有可用于生成 GIF 的画面。"));

        var ordered = frames.ToList();
        var delays = new List<TimeSpan>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            // Each delay is the gap to the next frame's timestamp. The last frame gets whatever
            // remains of the duration measured from the first frame. For example, timestamps 0,
            // 100 and 250 ms with a 400 ms duration give 100, 150 and 150 ms.
            var delay = index + 1 < ordered.Count
                ? ordered[index + 1].Timestamp - ordered[index].Timestamp
                : duration - (ordered[index].Timestamp - ordered[0].Timestamp);
            // Delays below 20 ms, including a negative remainder for the last frame, are raised to
            // 20 ms.
            delays.Add(delay < TimeSpan.FromMilliseconds(20) ? TimeSpan.FromMilliseconds(20) : delay);
        }

        // Any unrecognised quality string falls back to 128 colours.
        var colors = quality switch
        {
            "High" => 256,
            "Small" => 64,
            _ => 128
        };
        var configuration = new AnimatedGifConfiguration(ReadFrames(ordered, progress, cancellationToken), delays)
        {
            Quantizer = OptimizedPaletteQuantizer.MedianCut(colors),
            AllowDeltaFrames = true,
            AllowClippedFrames = true,
            ReplaceZeroDelays = true
        };
        // CreateNew makes the open fail if a ".part" file with this name already exists.
        var partialPath = destinationPath + ".part";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (FileStream stream = new(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await GifEncoder.EncodeAnimationAsync(configuration, stream, new TaskConfig
                {
                    CancellationToken = cancellationToken,
                    ThrowIfCanceled = true,
                    MaxDegreeOfParallelism = Math.Clamp(
                        Environment.ProcessorCount / 2,
                        1,
                        4)
                });
            cancellationToken.ThrowIfCancellationRequested();
            // Moves the file only after a final cancellation check, so a cancelled encode never
            // reaches destinationPath.
            File.Move(partialPath, destinationPath);
        }
        finally
        {
            // Reached after a failure or cancellation while the temporary file still exists.
            // Deletion errors are swallowed so they do not hide the original exception.
            if (File.Exists(partialPath))
            {
                try
                {
                    File.Delete(partialPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// OnLoad decodes fully before the stream is closed, and freezing lets the preview be used
    /// across threads.
    /// </summary>
    internal BitmapSource LoadPreview(CachedGifFrame frame)
    {
        using FileStream stream = File.OpenRead(frame.Path);
        var decoder = new PngBitmapDecoder(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        BitmapFrame source = decoder.Frames[0];
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Lazy iterator: a frame is read from disk only when the encoder asks for it, so only the
    /// current frame's pixels are held in memory.
    /// </summary>
    private static IEnumerable<IReadableBitmapData> ReadFrames(
        IEnumerable<CachedGifFrame> frames,
        Action<int>? progress,
        CancellationToken cancellationToken)
    {
        var processed = 0;
        foreach (var item in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using FileStream stream = File.OpenRead(item.Path);
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource source = decoder.Frames[0];
            // Converted to Bgra32 because its byte order matches the Format32bppArgb layout handed
            // to the bitmap data below.
            if (source.Format != PixelFormats.Bgra32)
                source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = checked(source.PixelWidth * 4);
            var pixels = GC.AllocateUninitializedArray<byte>(
                checked(stride * source.PixelHeight), pinned: false);
            source.CopyPixels(pixels, stride, 0);
            using IReadWriteBitmapData bitmapData = BitmapDataFactory.CreateBitmapData(
                pixels,
                new System.Drawing.Size(source.PixelWidth, source.PixelHeight),
                stride,
                KnownPixelFormat.Format32bppArgb);
            yield return bitmapData;
            // Runs when the encoder asks for the next frame, so the count reports frames the
            // encoder has taken. The bitmap data is disposed at the end of this iteration.
            progress?.Invoke(++processed);
        }
    }
}
