// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
namespace Vortice.MediaFoundation;

/// <summary>
/// Encodes samples into a file. Slots after IUnknown follow mfreadwrite.h: AddStream (3),
/// SetInputMediaType (4), BeginWriting (5), WriteSample (6), SendStreamTick (7), PlaceMarker (8),
/// NotifyEndOfSegment (9), Flush (10), Finalize (11), GetServiceForStream (12), GetStatistics (13).
/// </summary>
public sealed unsafe class IMFSinkWriter(nint nativePointer) : MediaFoundationObject(nativePointer)
{
    public int AddStream(IMFMediaType targetMediaType)
    {
        uint stream;
        Check(((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)Vtbl[3])(NativePointer, targetMediaType.NativePointer, &stream));
        return (int)stream;
    }

    public void SetInputMediaType(int stream, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Vtbl[4])(
            NativePointer, (uint)stream, inputMediaType.NativePointer, encodingParameters?.NativePointer ?? 0));

    public void BeginWriting() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl[5])(NativePointer));

    public void WriteSample(int stream, IMFSample sample)
        => Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Vtbl[6])(NativePointer, (uint)stream, sample.NativePointer));

    // Keeps the COM method's name; it is not an override, so the runtime's finalizer is untouched.
#pragma warning disable CS0465
    public void Finalize() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl[11])(NativePointer));
#pragma warning restore CS0465
}
