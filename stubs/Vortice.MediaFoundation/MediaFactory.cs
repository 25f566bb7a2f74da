// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Media Foundation's exported functions plus the mfapi.h inline helpers. A missing mfplat.dll or
/// mfreadwrite.dll (Windows N without the Media Feature Pack) surfaces as DllNotFoundException.
/// </summary>
public static unsafe partial class MediaFactory
{
    // MF_VERSION for Windows 7 and later: MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low.
    private const uint Version = 0x0002_0070;

    /// <summary>The light version (MFSTARTUP_LITE) skips the socket library.</summary>
    public static Result MFStartup(bool useLightVersion = false) => new(Startup(Version, useLightVersion ? 1u : 0u));

    public static Result MFShutdown() => new(Shutdown());

    public static IMFAttributes MFCreateAttributes(uint initialSize)
    {
        MediaFoundationObject.Check(CreateAttributes(out var attributes, initialSize));
        return new(attributes);
    }

    public static IMFMediaType MFCreateMediaType()
    {
        MediaFoundationObject.Check(CreateMediaType(out var type));
        return new(type);
    }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
    {
        MediaFoundationObject.Check(CreateSourceReaderFromURL(url, attributes?.NativePointer ?? 0, out var reader));
        return new(reader);
    }

    /// <summary>With a null byte stream the writer creates the file at the URL and picks the container from its extension.</summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, MediaFoundationObject? byteStream, IMFAttributes? attributes)
    {
        MediaFoundationObject.Check(CreateSinkWriterFromURL(url, byteStream?.NativePointer ?? 0, attributes?.NativePointer ?? 0, out var writer));
        return new(writer);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        MediaFoundationObject.Check(CreateMemoryBuffer((uint)maxLength, out var buffer));
        return new(buffer);
    }

    public static IMFSample MFCreateSample()
    {
        MediaFoundationObject.Check(CreateSample(out var sample));
        return new(sample);
    }

    /// <summary>Like the mfapi.h helper: the stored value, or defaultValue when the key is missing or not a UINT32.</summary>
    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue)
        => attributes.GetUInt32(key, out var value) >= 0 ? value : defaultValue;

    /// <summary>Width in the high 32 bits, height in the low, as MF_MT_FRAME_SIZE stores them.</summary>
    public static ulong PackSize(uint width, uint height) => (ulong)width << 32 | height;

    public static void UnpackSize(ulong packed, out uint width, out uint height)
    {
        width = (uint)(packed >> 32);
        height = (uint)packed;
    }

    /// <summary>Numerator high, denominator low: PackRatio(30, 1) is a 30 fps frame rate.</summary>
    public static ulong PackRatio(int numerator, int denominator) => (ulong)(uint)numerator << 32 | (uint)denominator;

    [LibraryImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static partial int Startup(uint version, uint flags);

    [LibraryImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static partial int Shutdown();

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateAttributes")]
    private static partial int CreateAttributes(out nint attributes, uint initialSize);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static partial int CreateMediaType(out nint type);

    [LibraryImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int CreateSourceReaderFromURL(string url, nint attributes, out nint reader);

    [LibraryImport("mfreadwrite.dll", EntryPoint = "MFCreateSinkWriterFromURL", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int CreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint writer);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static partial int CreateMemoryBuffer(uint maxLength, out nint buffer);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static partial int CreateSample(out nint sample);
}
