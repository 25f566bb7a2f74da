// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Owns one reference to a Media Foundation COM object; methods are called through its vtable,
/// whose first three slots are IUnknown's QueryInterface, AddRef and Release.
/// </summary>
public abstract unsafe class MediaFoundationObject(nint nativePointer) : IDisposable
{
    internal nint NativePointer { get; private set; } = nativePointer;

    internal void** Vtbl => *(void***)NativePointer;

    /// <summary>A failed HRESULT becomes a SharpGenException, which callers catch to fall back.</summary>
    internal static void Check(int hr) => new Result(hr).CheckError();

    public void Dispose()
    {
        if (NativePointer == 0) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl[2])(NativePointer);
        NativePointer = 0;
    }
}
