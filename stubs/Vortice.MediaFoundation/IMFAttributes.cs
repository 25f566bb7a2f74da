// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// A GUID-keyed attribute store. Slots after IUnknown follow mfobjects.h: GetItem (3) ...
/// GetUINT32 (7), GetUINT64 (8), GetGUID (10), GetBlobSize (14), GetBlob (15), SetUINT32 (21),
/// SetUINT64 (22), SetGUID (24) ... CopyAllItems (32).
/// </summary>
public unsafe class IMFAttributes(nint nativePointer) : MediaFoundationObject(nativePointer)
{
    public Result Set(Guid key, uint value)
        => new(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Vtbl[21])(NativePointer, &key, value));

    public Result Set(Guid key, ulong value)
        => new(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Vtbl[22])(NativePointer, &key, value));

    public Result Set(Guid key, Guid value)
        => new(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl[24])(NativePointer, &key, &value));

    /// <summary>Returns the HRESULT so that a missing key can fall back to a default.</summary>
    internal int GetUInt32(Guid key, out uint value)
    {
        fixed (uint* result = &value)
        {
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl[7])(NativePointer, &key, result);
        }
    }
}

public sealed unsafe class IMFMediaType(nint nativePointer) : IMFAttributes(nativePointer)
{
    public ulong GetUInt64(Guid key)
    {
        ulong value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Vtbl[8])(NativePointer, &key, &value));
        return value;
    }

    public Guid GetGUID(Guid key)
    {
        Guid value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl[10])(NativePointer, &key, &value));
        return value;
    }

    /// <summary>Does not throw: a missing key is reported through the returned Result.</summary>
    public Result GetBlobSize(Guid key, out uint size)
    {
        fixed (uint* result = &size)
        {
            return new(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl[14])(NativePointer, &key, result));
        }
    }

    public byte[] GetBlob(Guid key)
    {
        GetBlobSize(key, out var size).CheckError();
        var blob = new byte[size];
        fixed (byte* buffer = blob)
        {
            uint written;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, uint, uint*, int>)Vtbl[15])(NativePointer, &key, buffer, size, &written));
        }
        return blob;
    }
}
