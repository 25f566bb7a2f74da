/*
 * Records a screen region into an animated file by running a capture loop and a compression loop
 * concurrently, joined by a small bounded channel. The capture loop paces frames at the configured
 * rate and pushes raw pixels. The compression loop shrinks each frame and adds it to a frame cache
 * until the cache refuses one. A failure in either loop cancels the other through a shared linked
 * token, and the first real error is rethrown to the caller. After both loops end, the cached
 * frames are encoded to a uniquely named file in the session directory, with progress reported
 * along the way.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using DranoRen.App.Models;

namespace DranoRen.App.Services;

internal sealed class GifRecordingService(Func<GifCaptureRegion, bool, IGifFrameSource>? captureFactory = null)
{
    /// <summary>
    /// When no factory is passed, a DesktopDuplicationCapture is built from the region and the
    /// cursor flag.
    /// </summary>
    private readonly Func<GifCaptureRegion, bool, IGifFrameSource> _captureFactory = captureFactory ?? ((region, cursor) => new DesktopDuplicationCapture(region, cursor));
    private readonly GifEncodingService _encodingService = new();

    internal async Task<GifRecordingResult> RecordAsync(
        GifCaptureRegion region,
        GifRecordingOptions options,
        string sessionDirectory,
        Task stopSignal,
        IProgress<GifRecordingProgress> progress,
        CancellationToken cancellationToken)
    {
        // Linked, so the caller's token and a loop failure raised through Fail both stop the two
        // loops.
        using var failureCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Exception? firstFailure = null;
        var token = failureCancellation.Token;
        // The cache gets the session directory and a 512 MiB figure; TryAdd returning false is
        // what ends recording early.
        using var cache = new GifFrameCache(sessionDirectory, 512L * 1024 * 1024);
        // Holds at most two raw frames. The producer uses TryWrite, which returns false rather
        // than waiting when the channel is full, so a slow compressor causes dropped frames
        // instead of disturbing capture timing.
        var channel = Channel.CreateBounded<RawFrame>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        var stopwatch = new Stopwatch();
        // Spacing between frame slots; for example, 20 fps gives 50 ms.
        var interval = TimeSpan.FromSeconds(1d / options.FramesPerSecond);
        var maximumDuration = TimeSpan.FromSeconds(options.MaxDurationSeconds);
        // Becomes 1 once the cache rejects a frame; it is shared across threads, so reads use
        // Volatile and writes use Interlocked.
        var limitReached = 0;
        var captured = 0;
        var dropped = 0;

        // Keeps only the first non-cancellation error, so the cancellations this call triggers
        // cannot replace it, and always cancels so the other loop stops.
        void Fail(Exception error)
        {
            if (error is not OperationCanceledException)
                Interlocked.CompareExchange(ref firstFailure, error, null);
            failureCancellation.Cancel();
        }

        async Task CompressAsync()
        {
            try
            {
                await foreach (var frame in channel.Reader.ReadAllAsync(token))
                {
                    token.ThrowIfCancellationRequested();
                    // Once the limit is hit, frames are still read but discarded, so the channel
                    // keeps draining until the writer completes.
                    if (Volatile.Read(ref limitReached) != 0)
                        continue;
                    var compressed = _encodingService.CompressFrame(
                        frame.Pixels,
                        region.AbsolutePixelBounds.Width,
                        region.AbsolutePixelBounds.Height,
                        options.MaxDimension,
                        frame.Timestamp);
                    if (!cache.TryAdd(compressed))
                        Interlocked.Exchange(ref limitReached, 1);
                }
            }
            catch (Exception error)
            {
                Fail(error);
                throw;
            }
        }

        async Task CaptureAsync()
        {
            try
            {
                token.ThrowIfCancellationRequested();
                using var capture = _captureFactory(region, options.CaptureCursor);
                stopwatch.Start();
                var next = TimeSpan.Zero;

                // Runs until the stop signal completes, the maximum duration passes, or the cache
                // limit is reached.
                while (!stopSignal.IsCompleted && stopwatch.Elapsed < maximumDuration && Volatile.Read(ref limitReached) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    var remaining = next - stopwatch.Elapsed;
                    if (remaining > TimeSpan.Zero)
                        await Task.WhenAny(Task.Delay(remaining, token), stopSignal);
                    token.ThrowIfCancellationRequested();
                    if (stopSignal.IsCompleted || stopwatch.Elapsed >= maximumDuration)
                        break;

                    // The capture wait is the interval clamped to 1–50 ms and truncated: 30 fps
                    // gives 33 ms, and 10 fps gives 50 ms.
                    var pixels = capture.CaptureFrame((uint)Math.Clamp(interval.TotalMilliseconds, 1, 50));
                    var timestamp = stopwatch.Elapsed;
                    if (pixels is not null)
                    {
                        // A null frame is not counted; a frame refused by the full channel counts
                        // as dropped.
                        if (channel.Writer.TryWrite(new RawFrame(pixels, timestamp)))
                            captured++;
                        else
                            dropped++;
                    }
                    progress.Report(new GifRecordingProgress(timestamp, captured, dropped, GifRecordingPhase.Recording));
                    next += interval;
                    // If capture has fallen more than one interval behind, the schedule restarts
                    // from now instead of firing catch-up frames. For example, with a 100 ms
                    // interval, next at 300 ms and elapsed at 450 ms, next becomes 550 ms.
                    if (stopwatch.Elapsed - next > interval)
                        next = stopwatch.Elapsed + interval;
                }
            }
            catch (Exception error)
            {
                Fail(error);
                throw;
            }
            finally
            {
                // Completing the writer here, even on failure, lets the consumer's ReadAllAsync
                // finish; stopping the stopwatch fixes the end time used for the duration.
                stopwatch.Stop();
                channel.Writer.TryComplete();
            }
        }

        var consumer = Task.Run(CompressAsync);
        var producer = Task.Run(CaptureAsync);
        try
        {
            await Task.WhenAll(producer, consumer);
        }
        catch
        {
            // Rethrows the recorded root error with its original stack rather than the
            // cancellation WhenAll surfaced; with no recorded error, the cancellation itself
            // propagates.
            if (firstFailure is not null)
                ExceptionDispatchInfo.Capture(firstFailure).Throw();
            throw;
        }
        // Catches a caller cancellation that arrived after both loops had already ended normally.
        cancellationToken.ThrowIfCancellationRequested();

        if (cache.Frames.Count == 0)
            throw new InvalidOperationException(LocalizationService.T("未捕获到画面，请重新选择区域后再试。"));
        var first = cache.Frames[0];
        // Spans from the first kept frame to when the stopwatch stopped, floored at one interval
        // so a single-frame recording still has a positive length.
        var duration = stopwatch.Elapsed - first.Timestamp;
        if (duration < interval)
            duration = interval;
        // The timestamp plus a GUID keeps repeated recordings in one session from overwriting each
        // other.
        var filePath = Path.Combine(sessionDirectory, $"recording_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.gif");
        var preview = _encodingService.LoadPreview(first);
        progress.Report(new GifRecordingProgress(duration, cache.Frames.Count, dropped, GifRecordingPhase.Encoding));
        await _encodingService.EncodeAsync(
            cache.Frames,
            filePath,
            duration,
            options.Quality,
            processed => progress.Report(new GifRecordingProgress(duration, cache.Frames.Count, dropped, GifRecordingPhase.Encoding, processed)),
            cancellationToken);

        return new GifRecordingResult(
            filePath,
            preview,
            first.Width,
            first.Height,
            duration,
            options.FramesPerSecond,
            limitReached != 0);
    }

    private sealed record RawFrame(byte[] Pixels, TimeSpan Timestamp);
}
