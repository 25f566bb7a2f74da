// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
namespace Vortice.MediaFoundation;

/// <summary>
/// A media sample. Its own slots follow IMFAttributes' 33: SetSampleTime (36),
/// SetSampleDuration (38), ConvertToContiguousBuffer (41), AddBuffer (42).
/// </summary>
public sealed unsafe class IMFSample(nint nativePointer) : IMFAttributes(nativePointer)
{
    /// <summary>Presentation time in 100-ns units.</summary>
    public long SampleTime
    {
        set => Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl[36])(NativePointer, value));
    }

    /// <summary>Duration in 100-ns units.</summary>
    public long SampleDuration
    {
        set => Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl[38])(NativePointer, value));
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint buffer;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl[41])(NativePointer, &buffer));
        return new(buffer);
    }

    /// <summary>The sample takes its own reference, so the caller still disposes the buffer.</summary>
    public void AddBuffer(IMFMediaBuffer buffer)
        => Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl[42])(NativePointer, buffer.NativePointer));
}

/// <summary>A block of media memory: Lock (3), Unlock (4), SetCurrentLength (6).</summary>
public sealed unsafe class IMFMediaBuffer(nint nativePointer) : MediaFoundationObject(nativePointer)
{
    /// <summary>Length of the valid data in bytes.</summary>
    public int CurrentLength
    {
        set => Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl[6])(NativePointer, (uint)value));
    }

    /// <summary>
    /// The native method reports the maximum length before the current one; here the current
    /// length comes first, then the maximum.
    /// </summary>
    public void Lock(out nint buffer, out int currentLength, out int maxLength)
    {
        byte* data;
        uint max, current;
        Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Vtbl[3])(NativePointer, &data, &max, &current));
        buffer = (nint)data;
        currentLength = (int)current;
        maxLength = (int)max;
    }

    public void Unlock() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl[4])(NativePointer));
}
