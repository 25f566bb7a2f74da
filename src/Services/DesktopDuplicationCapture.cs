using System.Buffers.Binary;
using System.Drawing;
using System.Runtime.InteropServices;
using DranoRen.App.Models;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DranoRen.App.Services;

/// <summary>
/// Frames of a screen region through DXGI desktop duplication of the monitor holding it: the
/// region's top-down BGRA rows, or null when the desktop (and, with the cursor on, the pointer)
/// has not changed. A rotated (portrait) monitor is not handled: its duplicated image stays in
/// the panel's own orientation.
/// </summary>
internal sealed class DesktopDuplicationCapture : IGifFrameSource
{
    // DXGI_OUTDUPL_POINTER_SHAPE_TYPE values.
    private const uint PointerMonochrome = 1, PointerColor = 2;
    private readonly bool _cursor;
    /// <summary>
    /// The region relative to its monitor's top-left corner.
    /// </summary>
    private readonly Rectangle _crop;
    private IDXGIOutput1? _output; private ID3D11Device? _device; private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _staging; private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// The last desktop pixels without the pointer, kept so a pointer-only update can be drawn.
    /// </summary>
    private byte[]? _desktop;
    private byte[] _shape = []; private OutduplPointerShapeInfo _shapeInfo; private Point _pointer; private bool _pointerVisible;

    internal DesktopDuplicationCapture(GifCaptureRegion region, bool cursor)
    {
        _cursor = cursor;
        var bounds = region.AbsolutePixelBounds;
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; _output is null && factory.EnumAdapters1(a, out var adapter).Success; a++)
                using (adapter)
                    for (uint o = 0; _output is null && adapter.EnumOutputs(o, out var output).Success; o++)
                        using (output)
                        {
                            Rectangle monitor = output.Description.DesktopCoordinates;
                            if (!monitor.Contains(bounds)) continue;
                            // Duplication needs a device on the adapter that drives the output.
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out _device).CheckError();
                            _output = output.QueryInterface<IDXGIOutput1>();
                            _crop = bounds with { X = bounds.X - monitor.X, Y = bounds.Y - monitor.Y };
                        }
            if (_output is null || _device is null) throw new InvalidOperationException(LocalizationService.T("未捕获到画面，请重新选择区域后再试。"));
            _context = _device.ImmediateContext;
            _staging = _device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)_crop.Width, (uint)_crop.Height, 1, 1, 0, ResourceUsage.Staging, CpuAccessFlags.Read));
            _duplication = _output.DuplicateOutput(_device);
        }
        catch { Dispose(); throw; }
    }

    public byte[]? CaptureFrame(uint timeoutMilliseconds)
    {
        try { _duplication ??= _output!.DuplicateOutput(_device); }
        // While the secure desktop (a UAC prompt, the lock screen) is up, duplication is refused
        // with E_ACCESSDENIED; the next call tries again.
        catch (SharpGenException exception) when (exception.ResultCode == Result.AccessDenied) { return null; }
        var result = _duplication.AcquireNextFrame(timeoutMilliseconds, out var info, out var resource);
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return null;
        if (result == Vortice.DXGI.ResultCode.AccessLost)
        {
            // A mode change, a full-screen exclusive app or the secure desktop ends this
            // duplication; a new one is made on the next call.
            _duplication.Dispose(); _duplication = null;
            return null;
        }
        result.CheckError();
        try
        {
            // LastPresentTime is zero when only the pointer changed.
            bool presented = info.LastPresentTime != 0 || _desktop is null;
            if (presented) CopyDesktop(resource);
            bool pointerChanged = _cursor && UpdatePointer(info);
            if (!presented && !pointerChanged) return null;
        }
        finally { resource.Dispose(); _duplication.ReleaseFrame(); }
        // A copy, so callers may draw into it and the next pointer-only frame starts clean.
        var frame = (byte[])_desktop!.Clone();
        if (_cursor && _pointerVisible) DrawPointer(frame);
        return frame;
    }

    private void CopyDesktop(IDXGIResource resource)
    {
        using var texture = resource.QueryInterface<ID3D11Texture2D>();
        var staging = _staging!;
        _context!.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, new Vortice.Mathematics.Box(_crop.Left, _crop.Top, 0, _crop.Right, _crop.Bottom, 1));
        var mapped = _context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            _desktop ??= new byte[checked(_crop.Width * _crop.Height * 4)];
            for (int row = 0; row < _crop.Height; row++)
                Marshal.Copy(mapped.DataPointer + row * (nint)mapped.RowPitch, _desktop, row * _crop.Width * 4, _crop.Width * 4);
        }
        finally { _context.Unmap(staging, 0); }
        // Duplication leaves alpha undefined, and GIF frames are read as Bgra32.
        for (int i = 3; i < _desktop.Length; i += 4) _desktop[i] = 0xFF;
    }

    /// <summary>
    /// LastMouseUpdateTime is zero when neither the position nor the shape changed. The shape is
    /// sent only when it changes, so the last one is kept.
    /// </summary>
    private bool UpdatePointer(OutduplFrameInfo info)
    {
        if (info.LastMouseUpdateTime == 0) return false;
        _pointerVisible = info.PointerPosition.Visible;
        _pointer = new Point(info.PointerPosition.Position.X, info.PointerPosition.Position.Y);
        if (info.PointerShapeBufferSize > 0)
        {
            if (_shape.Length < info.PointerShapeBufferSize) _shape = new byte[info.PointerShapeBufferSize];
            var pin = GCHandle.Alloc(_shape, GCHandleType.Pinned);
            try { _duplication!.GetFramePointerShape((uint)_shape.Length, pin.AddrOfPinnedObject(), out _, out _shapeInfo).CheckError(); }
            finally { pin.Free(); }
        }
        return true;
    }

    /// <summary>
    /// Draws the pointer shape with its top-left at the reported position (the hot spot is
    /// already taken off). Monochrome shapes hold an AND mask above an XOR mask; masked-colour
    /// pixels with alpha 0 replace the screen and with alpha 0xFF are XORed onto it.
    /// </summary>
    private void DrawPointer(byte[] frame)
    {
        var shape = _shapeInfo;
        int width = (int)shape.Width, height = (int)(shape.Type == PointerMonochrome ? shape.Height / 2 : shape.Height), pitch = (int)shape.Pitch;
        int left = _pointer.X - _crop.X, top = _pointer.Y - _crop.Y;
        for (int row = Math.Max(0, -top); row < height && top + row < _crop.Height; row++)
            for (int column = Math.Max(0, -left); column < width && left + column < _crop.Width; column++)
            {
                var target = frame.AsSpan(((top + row) * _crop.Width + left + column) * 4, 4);
                uint screen = BinaryPrimitives.ReadUInt32LittleEndian(target), pixel;
                if (shape.Type == PointerMonochrome)
                {
                    int bit = 0x80 >> (column % 8);
                    bool keep = (_shape[row * pitch + column / 8] & bit) != 0, invert = (_shape[(row + height) * pitch + column / 8] & bit) != 0;
                    pixel = (keep ? screen : 0xFF000000) ^ (invert ? 0x00FFFFFFu : 0);
                }
                else
                {
                    uint source = BinaryPrimitives.ReadUInt32LittleEndian(_shape.AsSpan(row * pitch + column * 4, 4));
                    pixel = shape.Type == PointerColor ? Blend(screen, source) : (source >> 24 == 0 ? source : screen ^ source) | 0xFF000000;
                }
                BinaryPrimitives.WriteUInt32LittleEndian(target, pixel);
            }
    }

    /// <summary>
    /// Straight (not premultiplied) alpha over an opaque pixel.
    /// </summary>
    private static uint Blend(uint screen, uint source)
    {
        uint alpha = source >> 24, result = 0xFF000000;
        for (int shift = 0; shift < 24; shift += 8)
            result |= ((source >> shift & 0xFF) * alpha + (screen >> shift & 0xFF) * (255 - alpha)) / 255 << shift;
        return result;
    }

    public void Dispose()
    {
        _duplication?.Dispose(); _duplication = null; _staging?.Dispose(); _staging = null;
        _context?.Dispose(); _context = null; _device?.Dispose(); _device = null; _output?.Dispose(); _output = null;
    }
}
