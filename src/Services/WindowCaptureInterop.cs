using System.Runtime.InteropServices;
using DranoRen.App.Native;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace DranoRen.App.Services;

/// <summary>
/// The desktop interop that Windows.Graphics.Capture needs for a window handle and for trading
/// Direct3D objects between Vortice and the WinRT projection.
/// </summary>
internal static class WindowCaptureInterop
{
    internal static GraphicsCaptureItem CreateItem(nint window)
    {
        // The IID of IGraphicsCaptureItem, the interface CreateForWindow is asked for.
        var iid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        var item = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>().CreateForWindow(window, ref iid);
        // FromAbi takes its own reference, so the one CreateForWindow returned is released here.
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }

    internal static IDirect3DDevice CreateDevice(nint dxgiDevice)
    {
        Marshal.ThrowExceptionForHR(RecordingNative.CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var device));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(device); }
        finally { Marshal.Release(device); }
    }

    /// <summary>
    /// The frame's texture; the caller owns (and disposes) the returned reference.
    /// </summary>
    internal static ID3D11Texture2D Texture(IDirect3DSurface surface)
    {
        var pointer = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(pointer, typeof(IDirect3DDxgiInterfaceAccess).GUID, out var accessPointer));
            using var access = new IDirect3DDxgiInterfaceAccess(accessPointer);
            return access.GetInterface<ID3D11Texture2D>();
        }
        finally { Marshal.Release(pointer); }
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, [In] ref Guid iid);
    }
}
