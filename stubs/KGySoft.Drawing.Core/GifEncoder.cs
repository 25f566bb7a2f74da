// Stand-in for the unserved KGySoft.Drawing.Core package: only what the app calls, handing the work on to ImageSharp.
using System.Runtime.InteropServices;
using KGySoft.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using SharpGifEncoder = SixLabors.ImageSharp.Formats.Gif.GifEncoder;

namespace KGySoft.Drawing.Imaging;

public static class GifEncoder
{
    /// <summary>
    /// Writes a GIF that loops forever. Each frame is encoded on its own by ImageSharp with a local palette
    /// and its blocks are copied out, so only one frame is held in memory however long the animation is.
    /// </summary>
    public static Task EncodeAnimationAsync(AnimatedGifConfiguration configuration, Stream stream, TaskConfig? asyncConfig = null)
    {
        asyncConfig ??= new TaskConfig();
        // The frame source may do slow file work, so the whole job runs off the caller's thread.
        return Task.Run(() => Encode(configuration, stream, asyncConfig));
    }

    private static void Encode(AnimatedGifConfiguration configuration, Stream stream, TaskConfig asyncConfig)
    {
        var token = asyncConfig.CancellationToken;
        var settings = Configuration.Default.Clone();
        if (asyncConfig.MaxDegreeOfParallelism > 0)
            settings.MaxDegreeOfParallelism = asyncConfig.MaxDegreeOfParallelism;
        var encoder = new SharpGifEncoder
        {
            ColorTableMode = GifColorTableMode.Local,
            Quantizer = new WuQuantizer(new QuantizerOptions { MaxColors = configuration.Quantizer?.MaxColors ?? 256, Dither = null })
        };
        using var frameBytes = new MemoryStream();
        var first = true;
        foreach (var (frame, delay) in configuration.Frames.Zip(configuration.Delays))
        {
            if (token.IsCancellationRequested)
                break;
            var data = (ArrayBitmapData)frame;
            // Copied now: the caller disposes this frame's data as soon as the next one is requested.
            using var image = new Image<Bgra32>(settings, data.Width, data.Height);
            image.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < rows.Height; y++)
                    MemoryMarshal.Cast<byte, Bgra32>(data.Buffer.AsSpan(y * data.Stride, data.Width * 4)).CopyTo(rows.GetRowSpan(y));
            });
            image.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = ToCentiseconds(delay, configuration.ReplaceZeroDelays);
            frameBytes.SetLength(0);
            image.Save(frameBytes, encoder);
            if (first)
            {
                WriteHeader(stream, data.Width, data.Height);
                first = false;
            }
            // A single local-palette frame is the 13-byte header and screen descriptor, no global palette,
            // then the control extension and image blocks, then the 1-byte trailer; the middle is this frame.
            stream.Write(frameBytes.GetBuffer().AsSpan(13, (int)frameBytes.Length - 14));
        }
        if (token.IsCancellationRequested)
        {
            if (asyncConfig.ThrowIfCanceled)
                token.ThrowIfCancellationRequested();
            return;
        }
        if (!first)
            stream.WriteByte(0x3B);
        stream.Flush();
    }

    // For example 20 ms is 2 cs, and 4 ms rounds to 0, which ReplaceZeroDelays turns into 10.
    private static int ToCentiseconds(TimeSpan delay, bool replaceZero)
    {
        var centiseconds = (int)Math.Clamp(Math.Round(delay.TotalMilliseconds / 10), 0, ushort.MaxValue);
        return centiseconds == 0 && replaceZero ? 10 : centiseconds;
    }

    /// <summary>GIF89a header, screen descriptor without a global palette, and the NETSCAPE2.0 loop-forever block.</summary>
    private static void WriteHeader(Stream stream, int width, int height)
    {
        stream.Write("GIF89a"u8);
        stream.Write([(byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 0, 0]);
        stream.Write([0x21, 0xFF, 0x0B, .. "NETSCAPE2.0"u8, 0x03, 0x01, 0x00, 0x00, 0x00]);
    }
}
