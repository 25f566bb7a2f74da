/*
 * Records a screen region or a single window into an H.264 MP4 file through the Media Foundation
 * sink writer. Record runs on a thread-pool thread and paces capture on a fixed interval. It pulls
 * BGRA frames from a frame source, optionally draws effects onto them, fits them to an even output
 * size, and writes each frame one step late so that its duration is the gap to the next capture.
 * Output goes to a ".partial.mp4" file that is renamed only after the writer is finalized and
 * disposed. The partial path is deleted in every outcome. WindowFrameCapture feeds window frames
 * from Windows.Graphics.Capture through a D3D11 staging texture and letterboxes them into the
 * output size.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using DranoRen.App.Models;
using DranoRen.App.Native;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace DranoRen.App.Services;

/// <summary>
/// captureFactory, when given, builds every frame source in place of the desktop and window
/// captures. timeProvider supplies every timestamp used for pacing and sample times.
/// </summary>
internal sealed class VideoRecordingService(Func<GifCaptureRegion, bool, IGifFrameSource>? captureFactory = null, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// A non-null factory also disables the constrained window path, so frames are then expected at
    /// the region's full pixel size.
    /// </summary>
    private readonly Func<GifCaptureRegion, bool, IGifFrameSource>? _captureFactory = captureFactory;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// The token is also passed to Task.Run, so an already-cancelled token cancels the task before
    /// Record starts. Completing stopSignal ends the recording normally, while cancelling the token
    /// throws.
    /// </summary>
    internal Task<GifRecordingResult> RecordAsync(GifCaptureRegion region, VideoRecordingOptions options, string sessionDirectory, Task stopSignal, IProgress<GifRecordingProgress> progress, CancellationToken token, RecordingEffects? effects = null) => Task.Run(() => Record(region, options, sessionDirectory, stopSignal, progress, token, effects), token);

    private GifRecordingResult Record(GifCaptureRegion region, VideoRecordingOptions options, string sessionDirectory, Task stopSignal, IProgress<GifRecordingProgress> progress, CancellationToken token, RecordingEffects? effects)
    {
        // A timestamp plus a GUID keeps names distinct within the session directory. All writing
        // goes to the partial path until the final move.
        string destination = Path.Combine(sessionDirectory, $"recording_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.mp4"), partial = destination + ".partial.mp4";
        (int outputWidth, int outputHeight) size = OutputSize(region.AbsolutePixelBounds.Width, region.AbsolutePixelBounds.Height, options.MaxDimension);
        // Only the built-in WindowFrameCapture is constructed with the output size, so its frames
        // already arrive at that size. Effects and resizing must then use those dimensions instead
        // of the region bounds.
        bool useConstrainedWindowCapture = _captureFactory is null && region.WindowHandle != nint.Zero;
        int frameWidth = useConstrainedWindowCapture ? size.outputWidth : region.AbsolutePixelBounds.Width, frameHeight = useConstrainedWindowCapture ? size.outputHeight : region.AbsolutePixelBounds.Height;
        // The clamp applies to pacing only. For example, 60 fps yields an interval of 1/30 s,
        // while the writer still receives the unclamped FramesPerSecond.
        var interval = TimeSpan.FromSeconds(1d / Math.Clamp(options.FramesPerSecond, 10, 30));
        try
        {
            token.ThrowIfCancellationRequested();
            // Media Foundation is started before the writer exists and, being declared outside the
            // inner using blocks, is shut down only after the writer is disposed.
            using var mediaFoundation = new MediaFoundationScope();
            BitmapSource? preview = null;
            int captured = 0;
            int skipped = 0;
            TimeSpan duration;
            string? endReason = null;
            using (var writer = CreateWriter(partial, size.outputWidth, size.outputHeight, options.FramesPerSecond))
            using (var capture = _captureFactory?.Invoke(region, options.CaptureCursor) ?? (region.WindowHandle == nint.Zero ? new DesktopDuplicationCapture(region, options.CaptureCursor) : (IGifFrameSource)new WindowFrameCapture(region, options.CaptureCursor, size.outputWidth, size.outputHeight)))
            {
                // Capture times are measured from this origin. The first frame's time is later
                // subtracted, so the first sample starts at zero.
                long originTimestamp = _timeProvider.GetTimestamp();
                TimeSpan Elapsed() => _timeProvider.GetElapsedTime(originTimestamp);
                TimeSpan nextDueTime = TimeSpan.Zero, firstFrameTimestamp = default;
                // pending holds the frame captured last but not yet written, because its duration
                // is known only once the next frame or the stop arrives.
                byte[]? pending = null;
                TimeSpan lastWriteTimestamp = TimeSpan.Zero;

                while (!stopSignal.IsCompleted)
                {
                    token.ThrowIfCancellationRequested();
                    // Sleeps until the next due time, waking early if stopSignal completes. The
                    // token makes the wait throw OperationCanceledException when cancelled.
                    TimeSpan remaining = nextDueTime - Elapsed();
                    if (remaining > TimeSpan.Zero)
                        stopSignal.Wait(remaining, token);

                    if (stopSignal.IsCompleted)
                        break;

                    byte[]? frame;
                    TimeSpan frameTimestamp;
                    try
                    {
                        frame = capture.CaptureFrame(5);
                    }
                    catch (Exception exception) when (region.WindowHandle != nint.Zero && exception is not OperationCanceledException)
                    {
                        endReason = exception is RecordingTargetEndedException ? exception.Message : LocalizationService.T("窗口采集已中断，已结束录制。");
                        if (pending is null) throw new InvalidOperationException(endReason, exception);
                        break;
                    }
                    frameTimestamp = Elapsed();
                    if (frame is not null)
                    {
                        // Effects draw in place, so the frame is cloned first and the source's
                        // array is left untouched.
                        if (effects is not null) frame = (byte[])frame.Clone();
                        // Window bounds are re-read for every frame, so the effect viewport
                        // follows a window that moves or resizes. A zero-size result skips effects
                        // for that frame.
                        var absoluteBounds = region.WindowHandle == nint.Zero ? region.AbsolutePixelBounds : RecordingTargets.Bounds(region.WindowHandle);
                        if (absoluteBounds.Width > 0 && absoluteBounds.Height > 0)
                            effects?.Render(frame, frameWidth, frameHeight, WindowFrameCapture.Viewport(absoluteBounds.Width, absoluteBounds.Height, frameWidth, frameHeight));
                        // Returns the same array when sizes already match.
                        byte[] current = ResizeFrame(frame, frameWidth, frameHeight, size.outputWidth, size.outputHeight);
                        // The first frame only sets the time origin and builds the preview. Each
                        // later frame writes the previous one. For captures at 100, 140 and 170
                        // ms, the first is written at 0 with 40 ms and the second at 40 ms with 30
                        // ms.
                        if (pending is null)
                        {
                            firstFrameTimestamp = frameTimestamp; preview = MakePreview(current, size.outputWidth, size.outputHeight);
                        }
                        else writer.Write(pending, lastWriteTimestamp - firstFrameTimestamp, frameTimestamp - lastWriteTimestamp);
                        pending = current; lastWriteTimestamp = frameTimestamp; captured++;
                    }
                    // When more than a whole interval behind, the schedule jumps ahead and counts
                    // the missed slots. With a 50 ms interval, nextDueTime 200 ms and elapsed 330
                    // ms, lag is 130 ms: 2 intervals are skipped, nextDueTime becomes 300 ms and
                    // the next capture runs without waiting.
                    nextDueTime += interval;
                    TimeSpan lag = Elapsed() - nextDueTime;
                    if (lag > interval)
                    { int intervals = (int)(lag.Ticks / interval.Ticks); skipped += intervals; nextDueTime += interval * intervals; }
                    progress.Report(new GifRecordingProgress(frameTimestamp, captured, skipped, GifRecordingPhase.Recording));
                }
                // A cancellation that arrives together with the stop still aborts before anything
                // is finalized.
                token.ThrowIfCancellationRequested();
                if (pending is null) throw new InvalidOperationException(LocalizationService.T("未捕获到画面，请重新选择区域后再试。"));
                // The last frame lasts from its capture until now, but never less than one
                // interval.
                TimeSpan finalDuration = Elapsed() - lastWriteTimestamp; if (finalDuration < interval) finalDuration = interval;
                duration = lastWriteTimestamp - firstFrameTimestamp + finalDuration;
                writer.Write(pending, lastWriteTimestamp - firstFrameTimestamp, finalDuration);
                progress.Report(new GifRecordingProgress(duration, captured, skipped, GifRecordingPhase.Encoding));
                // Finalizing must happen before the writer is disposed and before Media Foundation
                // shuts down.
                writer.Complete();
            }
            // The move happens after both using blocks end, so the writer no longer holds the
            // file. Cancellation here leaves the partial file for the finally block to delete.
            token.ThrowIfCancellationRequested();
            File.Move(partial, destination);
            return new GifRecordingResult(destination, preview, size.outputWidth, size.outputHeight, duration, options.FramesPerSecond, false) { EndReason = endReason };
        }
        catch (DllNotFoundException exception)
        {
            throw new InvalidOperationException(LocalizationService.T("Windows 媒体组件不可用，请安装 Media Feature Pack 后重试。"), exception);
        }
        finally { DeletePartial(partial); }
    }

    /// <summary>
    /// maxDimension 0 means no limit. Otherwise the limit is clamped to 480–3840 and applied to the
    /// longer side, downscaling only. Sides are rounded up, then "+ 1 &amp; ~1" (addition binds
    /// first) rounds odd values up to even: 1001 becomes 1002 and 1000 stays 1000. Sides under 4
    /// throw, always naming width.
    /// </summary>
    internal static (int outputWidth, int outputHeight) OutputSize(int width, int height, int maxDimension)
    {
        if (width < 4 || height < 4) throw new ArgumentOutOfRangeException(nameof(width));
        double scale = maxDimension == 0 ? 1d : Math.Min(1d, Math.Clamp(maxDimension, 480, 3840) / (double)Math.Max(width, height));
        return ((int)Math.Ceiling(width * scale) + 1 & ~1, (int)Math.Ceiling(height * scale) + 1 & ~1);
    }
    /// <summary>
    /// Tries hardware encoding with high profile, then software with high profile, then software
    /// with baseline. The partial file is deleted before each retry, and a third failure
    /// propagates.
    /// </summary>
    private static Mp4Writer CreateWriter(string path, int width, int height, int fps)
    {
        try { return new Mp4Writer(path, width, height, fps); }
        catch (SharpGen.Runtime.SharpGenException) { DeletePartial(path); try { return new Mp4Writer(path, width, height, fps, false); } catch (SharpGen.Runtime.SharpGenException) { DeletePartial(path); return new Mp4Writer(path, width, height, fps, false, false); } }
    }

    /// <summary>
    /// May return the input array itself when sizes match. Enlarging in both directions copies rows
    /// into the top-left of a zeroed buffer. Otherwise GDI+ scales the image with aspect kept,
    /// anchored at the top-left on black.
    /// </summary>
    internal static byte[] ResizeFrame(byte[] pixels, int width, int height, int targetWidth, int targetHeight)
    {
        if (width == targetWidth && height == targetHeight) return pixels;
        if (targetWidth >= width && targetHeight >= height)
        {
            // Padding bytes stay zero, giving black pixels.
            var padded = new byte[checked(targetWidth * targetHeight * 4)];
            for (int row = 0; row < height; row++) System.Buffer.BlockCopy(pixels, row * width * 4, padded, row * targetWidth * 4, width * 4);
            return padded;
        }
        // 32bpp GDI+ bitmaps have a stride of exactly width * 4, so one bulk copy fills the
        // bitmap.
        using var source = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var sourceData = source.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, source.PixelFormat);
        try { System.Runtime.InteropServices.Marshal.Copy(pixels, 0, sourceData.Scan0, checked(width * height * 4)); }
        finally { source.UnlockBits(sourceData); }
        using var canvas = new System.Drawing.Bitmap(targetWidth, targetHeight, source.PixelFormat);
        using (var target = System.Drawing.Graphics.FromImage(canvas))
        {
            target.Clear(System.Drawing.Color.Black);
            target.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            target.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using var attributes = new System.Drawing.Imaging.ImageAttributes();
            // Mirroring beyond the edges keeps bicubic sampling from blending border pixels with
            // outside colour.
            attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            // ratio never exceeds 1, so this path only shrinks. For example, 1000x500 into 640x480
            // is drawn at 640x320.
            double ratio = Math.Min(1d, Math.Min((double)targetWidth / width, (double)targetHeight / height));
            target.DrawImage(source, new System.Drawing.Rectangle(0, 0, (int)Math.Round(width * ratio), (int)Math.Round(height * ratio)), 0, 0, width, height, System.Drawing.GraphicsUnit.Pixel, attributes);
        }
        var data = canvas.LockBits(new System.Drawing.Rectangle(0, 0, targetWidth, targetHeight), System.Drawing.Imaging.ImageLockMode.ReadOnly, canvas.PixelFormat);
        try { var result = new byte[checked(targetWidth * targetHeight * 4)]; System.Runtime.InteropServices.Marshal.Copy(data.Scan0, result, 0, result.Length); return result; }
        finally { canvas.UnlockBits(data); }
    }
    /// <summary>
    /// Wraps the pixels as a frozen Bgr32 bitmap, so it can be used from other threads. If the
    /// longer side exceeds 640, a frozen scaled view limits it to 640.
    /// </summary>
    internal static BitmapSource MakePreview(byte[] pixels, int width, int height)
    {
        var source = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, width * 4); source.Freeze();
        if (Math.Max(width, height) <= 640) return source;
        double scale = 640d / Math.Max(width, height); var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale)); scaled.Freeze(); return scaled;
    }
    /// <summary>
    /// Ignores I/O and permission errors. File.Delete does not throw for a file that does not
    /// exist, so this also runs harmlessly after a successful move.
    /// </summary>
    internal static void DeletePartial(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}

/// <summary>
/// CheckError turns a failing HRESULT from startup or shutdown into an exception.
/// </summary>
internal sealed class MediaFoundationScope : IDisposable
{
    internal MediaFoundationScope() => MediaFactory.MFStartup(false).CheckError();
    public void Dispose() => MediaFactory.MFShutdown().CheckError();
}

internal sealed class Mp4Writer : IDisposable
{
    /// <summary>
    /// _stream is the index of the single video stream that receives every sample.
    /// </summary>
    private IMFSinkWriter? _writer; private readonly int _stream;
    /// <summary>
    /// Bits per second from the pixel rate divided by 3, computed in long to avoid overflow and
    /// clamped to 2–100 Mbit/s. 1920x1080 at 30 fps gives 20,736,000.
    /// </summary>
    internal static uint Bitrate(int width, int height, int fps) => (uint)Math.Clamp((long)width * height * fps / 3, 2_000_000, 100_000_000);
    /// <summary>
    /// Builds the H.264 output type with bitrate and profile, then the RGB32 input type, then
    /// starts writing. highProfile selects 100, otherwise 66. On any failure the sink writer is
    /// released before rethrowing.
    /// </summary>
    internal Mp4Writer(string path, int width, int height, int fps, bool hardware = true, bool highProfile = true)
    {
        using IMFAttributes attributes = MediaFactory.MFCreateAttributes(2);
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, hardware ? 1u : 0u).CheckError();
        attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
        try
        {
            _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);
            using var output = CreateType(VideoFormatGuids.H264, width, height, fps);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, Bitrate(width, height, fps)).CheckError();
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, highProfile ? (uint)100 : (uint)66).CheckError();
            _stream = _writer.AddStream(output);
            using var input = CreateType(VideoFormatGuids.Rgb32, width, height, fps);
            // A positive stride of width * 4 declares tightly packed rows, matching the arrays
            // built by the capture and resize code.
            input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4)).CheckError();
            _writer.SetInputMediaType(_stream, input, null);
            _writer.BeginWriting();
        }
        catch { _writer?.Dispose(); _writer = null; throw; }
    }
    /// <summary>
    /// Every attribute failure disposes the half-built type before rethrowing, so callers only
    /// receive a complete type.
    /// </summary>
    private static IMFMediaType CreateType(Guid subtype, int width, int height, int fps)
    {
        IMFMediaType type = MediaFactory.MFCreateMediaType();
        try {
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError(); type.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError(); type.Set(MediaTypeAttributeKeys.InterlaceMode, 2u).CheckError();
            type.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height)).CheckError(); type.Set(MediaTypeAttributeKeys.FrameRate, MediaFactory.PackRatio(fps, 1)).CheckError();
            type.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFactory.PackRatio(1, 1)).CheckError(); return type;
        } catch { type.Dispose(); throw; }
    }
    /// <summary>
    /// Copies the whole array into a new Media Foundation buffer per call. TimeSpan ticks are 100
    /// ns, the unit Media Foundation uses for sample times, and the duration is held to at least
    /// one tick.
    /// </summary>
    internal void Write(byte[] pixels, TimeSpan timestamp, TimeSpan duration)
    {
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(pixels.Length);
        buffer.Lock(out nint data, out _, out _);
        try { System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data, pixels.Length); } finally { buffer.Unlock(); }
        buffer.CurrentLength = pixels.Length;
        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer); sample.SampleTime = timestamp.Ticks; sample.SampleDuration = Math.Max(1, duration.Ticks);
        _writer!.WriteSample(_stream, sample);
    }
    /// <summary>
    /// Called once after the last Write to finish the file.
    /// </summary>
    internal void Complete() => _writer!.Finalize();
    /// <summary>
    /// Clearing the field makes repeated disposal harmless.
    /// </summary>
    public void Dispose() { _writer?.Dispose(); _writer = null; }
}

/// <summary>
/// Its message becomes the recording's EndReason when a window target stops.
/// </summary>
internal sealed class RecordingTargetEndedException(string message) : Exception(message);

internal sealed class WindowFrameCapture : IGifFrameSource
{
    /// <summary>
    /// _processId is read at construction, so a handle later owned by another process counts as a
    /// closed target.
    /// </summary>
    private readonly GifCaptureRegion _region; private readonly int _outputWidth, _outputHeight; private readonly uint _processId;
    private ID3D11Device? _device; private ID3D11DeviceContext? _context; private ID3D11Texture2D? _staging;
    private IDirect3DDevice? _runtimeDevice; private GraphicsCaptureItem? _item; private Direct3D11CaptureFramePool? _pool;
    /// <summary>
    /// _last is the most recent fitted frame, reused when no new frame has arrived.
    /// </summary>
    private GraphicsCaptureSession? _session; private Windows.Graphics.SizeInt32 _poolSize; private byte[]? _last;
    /// <summary>
    /// _closed is set from the capture item's Closed event. _startup times the 5 s allowance for a
    /// first frame.
    /// </summary>
    private volatile bool _closed; private readonly Stopwatch _startup = Stopwatch.StartNew();
    /// <summary>
    /// Order matters. Support and target checks come first, then the capture item with its Closed
    /// handler, then a D3D11 device on the first adapter wrapped for WinRT, then a free-threaded
    /// two-buffer pool sized to the item, and finally the session. Any failure disposes whatever
    /// was created.
    /// </summary>
    internal WindowFrameCapture(GifCaptureRegion region, bool cursor, int? outputWidth = null, int? outputHeight = null)
    {
        _region = region; _outputWidth = outputWidth ?? region.AbsolutePixelBounds.Width; _outputHeight = outputHeight ?? region.AbsolutePixelBounds.Height;
        RecordingNative.GetWindowThreadProcessId(region.WindowHandle, out _processId);
        try
        {
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException(LocalizationService.T("此设备不支持独立窗口录制。"));
            ValidateTarget();
            _item = WindowCaptureInterop.CreateItem(region.WindowHandle);
            _item.Closed += ItemClosed;
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            factory.EnumAdapters1(0, out IDXGIAdapter1 adapter).CheckError();
            using (adapter)
                D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out _device).CheckError();
            _context = _device.ImmediateContext;
            using IDXGIDevice dxgi = _device.QueryInterface<IDXGIDevice>(); _runtimeDevice = WindowCaptureInterop.CreateDevice(dxgi.NativePointer);
            _poolSize = _item.Size;
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_runtimeDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = cursor;
            _session.StartCapture();
        }
        catch { Dispose(); throw; }
    }
    private void ItemClosed(GraphicsCaptureItem sender, object args) => _closed = true;
    /// <summary>
    /// A closed item, a changed owning process or an invalid handle throws
    /// RecordingTargetEndedException. So does a minimized or hidden window.
    /// </summary>
    private void ValidateTarget()
    {
        RecordingNative.GetWindowThreadProcessId(_region.WindowHandle, out uint currentProcess);
        if (_closed || currentProcess != _processId || !RecordingNative.IsWindow(_region.WindowHandle)) throw new RecordingTargetEndedException(LocalizationService.T("目标窗口已关闭，已结束录制。"));
        if (RecordingNative.IsIconic(_region.WindowHandle) || !RecordingNative.IsWindowVisible(_region.WindowHandle)) throw new RecordingTargetEndedException(LocalizationService.T("目标窗口已最小化或隐藏，已结束录制。"));
    }
    /// <summary>
    /// Polls without blocking. With no new frame, it returns a copy of the last frame, or null
    /// until one exists, and throws once 5 s have passed since construction without any frame.
    /// Returned arrays are always copies.
    /// </summary>
    public byte[]? CaptureFrame(uint timeoutMilliseconds)
    {
        ValidateTarget();
        Direct3D11CaptureFrame? frame = _pool!.TryGetNextFrame();
        if (frame is null)
        {
            if (_last is null && _startup.Elapsed.TotalSeconds > 5) throw new RecordingTargetEndedException(LocalizationService.T("窗口未提供可录制画面，请检查窗口状态或内容保护。"));
            return _last is null ? null : (byte[])_last.Clone();
        }
        var size = frame.ContentSize;
        try
        {
            // Content this small yields no frame, and the finally block leaves the pool unchanged.
            if (size.Width < 4 || size.Height < 4) return null;
            using var texture = WindowCaptureInterop.Texture(frame.Surface);
            var description = texture.Description;
            // Only the overlap of content size and texture size, from the top-left, is copied.
            int width = Math.Min(size.Width, (int)description.Width), height = Math.Min(size.Height, (int)description.Height);
            // The staging texture is recreated only when the copied size changes.
            if (_staging is null || _staging.Description.Width != width || _staging.Description.Height != height)
            {
                _staging?.Dispose(); _staging = _device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1, 0, ResourceUsage.Staging, CpuAccessFlags.Read));
            }
            var staging = _staging;
            _context!.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, new Vortice.Mathematics.Box(0, 0, 0, width, height, 1));
            var mapped = _context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                var pixels = new byte[checked(width * height * 4)];
                // Rows are copied one at a time because RowPitch can exceed width * 4.
                for (int row = 0; row < height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(System.IntPtr.Add(mapped.DataPointer, checked(row * (int)mapped.RowPitch)), pixels, row * width * 4, width * 4);
                _last = Fit(pixels, width, height, _outputWidth, _outputHeight);
            }
            finally { _context.Unmap(staging, 0); }
        }
        finally
        {
            frame.Dispose();
            // When the content size changes, the pool is recreated at the new size so that later
            // frames arrive without cropping.
            if (size is { Width: >= 4, Height: >= 4 } && (size.Width != _poolSize.Width || size.Height != _poolSize.Height)) { _poolSize = size; _pool.Recreate(_runtimeDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size); }
        }
        return _last is null ? null : (byte[])_last.Clone();
    }
    /// <summary>
    /// Fits width x height centred in the canvas without enlarging, at least 1x1. For example,
    /// 1000x500 into 640x360 gives ratio 0.64, a 640x320 viewport at (0, 20).
    /// </summary>
    internal static System.Drawing.Rectangle Viewport(int width, int height, int canvasWidth, int canvasHeight)
    {
        double ratio = Math.Min(1d, Math.Min((double)canvasWidth / width, (double)canvasHeight / height));
        int viewportWidth = Math.Max(1, (int)Math.Round(width * ratio)), viewportHeight = Math.Max(1, (int)Math.Round(height * ratio));
        return new System.Drawing.Rectangle((canvasWidth - viewportWidth) / 2, (canvasHeight - viewportHeight) / 2, viewportWidth, viewportHeight);
    }

    /// <summary>
    /// Returns the input array when sizes match. A frame that already fits is copied unscaled into
    /// the centre of a black canvas. Otherwise GDI+ scales it into the centred viewport.
    /// </summary>
    internal static byte[] Fit(byte[] pixels, int width, int height, int canvasWidth, int canvasHeight)
    {
        if (width == canvasWidth && height == canvasHeight) return pixels;
        var viewport = Viewport(width, height, canvasWidth, canvasHeight);
        if (viewport.Width == width && viewport.Height == height)
        {
            var canvas = new byte[checked(canvasWidth * canvasHeight * 4)];
            for (int row = 0; row < height; row++) System.Buffer.BlockCopy(pixels, row * width * 4, canvas, ((row + viewport.Top) * canvasWidth + viewport.Left) * 4, width * 4);
            return canvas;
        }
        using var image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = image.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
        try { System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); }
        finally { image.UnlockBits(data); }
        using var canvasBitmap = new System.Drawing.Bitmap(canvasWidth, canvasHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(canvasBitmap))
        {
            graphics.Clear(System.Drawing.Color.Black);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using var attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            graphics.DrawImage(image, viewport, 0, 0, width, height, System.Drawing.GraphicsUnit.Pixel, attributes);
        }
        var result = new byte[checked(canvasWidth * canvasHeight * 4)];
        var canvasData = canvasBitmap.LockBits(new System.Drawing.Rectangle(0, 0, canvasWidth, canvasHeight), System.Drawing.Imaging.ImageLockMode.ReadOnly, canvasBitmap.PixelFormat);
        try { System.Runtime.InteropServices.Marshal.Copy(canvasData.Scan0, result, 0, result.Length); }
        finally { canvasBitmap.UnlockBits(canvasData); }
        return result;
    }
    /// <summary>
    /// Unsubscribes first, then releases session, pool, devices and buffers, nulling each so a
    /// repeated call, including the constructor's cleanup path, does nothing further.
    /// </summary>
    public void Dispose()
    {
        if (_item is not null) _item.Closed -= ItemClosed;
        _session?.Dispose(); _session = null; _pool?.Dispose(); _pool = null; _runtimeDevice?.Dispose(); _runtimeDevice = null;
        _staging?.Dispose(); _staging = null; _context?.Dispose(); _context = null; _device?.Dispose(); _device = null; _item = null; _last = null;
    }
}
