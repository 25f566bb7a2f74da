// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>
/// Reads decoded samples from a media file. Slots after IUnknown follow mfreadwrite.h:
/// GetStreamSelection (3), SetStreamSelection (4), GetNativeMediaType (5), GetCurrentMediaType (6),
/// SetCurrentMediaType (7), SetCurrentPosition (8), ReadSample (9), Flush (10),
/// GetServiceForStream (11), GetPresentationAttribute (12).
/// </summary>
public sealed unsafe partial class IMFSourceReader(nint nativePointer) : MediaFoundationObject(nativePointer)
{
    public void SetStreamSelection(SourceReaderIndex stream, bool selected)
        => Check(((delegate* unmanaged[Stdcall]<nint, uint, int, int>)Vtbl[4])(NativePointer, (uint)stream, selected ? 1 : 0));

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex stream)
    {
        nint type;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl[6])(NativePointer, (uint)stream, &type));
        return new(type);
    }

    public void SetCurrentMediaType(SourceReaderIndex stream, IMFMediaType mediaType)
        => Check(((delegate* unmanaged[Stdcall]<nint, uint, uint*, nint, int>)Vtbl[7])(NativePointer, (uint)stream, null, mediaType.NativePointer));

    /// <summary>Returns null when no sample came with the flags, e.g. at end of stream or on a stream tick.</summary>
    public IMFSample? ReadSample(SourceReaderIndex stream, SourceReaderControlFlag control, out int actualStreamIndex, out SourceReaderFlag flags, out long timestamp)
    {
        uint actual, status;
        long time;
        nint sample;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)Vtbl[9])(
            NativePointer, (uint)stream, (uint)control, &actual, &status, &time, &sample));
        actualStreamIndex = (int)actual;
        flags = (SourceReaderFlag)status;
        timestamp = time;
        return sample == 0 ? null : new IMFSample(sample);
    }

    public PropVariant GetPresentationAttribute(SourceReaderIndex stream, Guid key)
    {
        NativePropVariant value = default;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, Guid*, NativePropVariant*, int>)Vtbl[12])(NativePointer, (uint)stream, &key, &value));
        try
        {
            return new(value.Type switch
            {
                0 => null,
                21 => value.UInt64,
                _ => throw new NotSupportedException($"PROPVARIANT type {value.Type} is not read."),
            });
        }
        finally
        {
            PropVariantClear(&value);
        }
    }

    /// <summary>PROPVARIANT: VARTYPE and three reserved words, then the value; 24 bytes covers 64-bit.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct NativePropVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public ulong UInt64;
    }

    [LibraryImport("ole32.dll")]
    private static partial int PropVariantClear(NativePropVariant* value);
}

/// <summary>A PROPVARIANT read into managed form: null for VT_EMPTY, a ulong for VT_UI8.</summary>
public readonly record struct PropVariant(object? Value);
