// Stand-in for the unserved Vortice.MediaFoundation package, binding Windows Media Foundation directly.
namespace Vortice.MediaFoundation;

/// <summary>Stream indexes that IMFSourceReader accepts in place of a real stream number.</summary>
public enum SourceReaderIndex : uint
{
    FirstVideoStream = 0xFFFF_FFFC,
    AllStreams = 0xFFFF_FFFE,
    /// <summary>The media source itself, for presentation attributes such as the duration.</summary>
    MediaSource = 0xFFFF_FFFF,
}

/// <summary>MF_SOURCE_READER_FLAG: status bits that ReadSample reports.</summary>
[Flags]
public enum SourceReaderFlag : uint
{
    Error = 0x1,
    EndOfStream = 0x2,
    CurrentMediaTypeChanged = 0x20,
}

/// <summary>MF_SOURCE_READER_CONTROL_FLAG passed to ReadSample.</summary>
[Flags]
public enum SourceReaderControlFlag : uint
{
    None = 0,
}

public static class SourceReaderAttributeKeys
{
    /// <summary>MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING (UINT32): YUV to RGB32 conversion and deinterlacing.</summary>
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
}

public static class SinkWriterAttributeKeys
{
    /// <summary>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS (UINT32).</summary>
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");

    /// <summary>MF_SINK_WRITER_DISABLE_THROTTLING (UINT32).</summary>
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
}

public static class MediaTypeAttributeKeys
{
    /// <summary>MF_MT_MAJOR_TYPE (GUID).</summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");

    /// <summary>MF_MT_SUBTYPE (GUID).</summary>
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");

    /// <summary>MF_MT_FRAME_SIZE (UINT64, width high and height low).</summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");

    /// <summary>MF_MT_FRAME_RATE (UINT64 ratio).</summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");

    /// <summary>MF_MT_PIXEL_ASPECT_RATIO (UINT64 ratio).</summary>
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");

    /// <summary>MF_MT_INTERLACE_MODE (UINT32, 2 = progressive).</summary>
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");

    /// <summary>MF_MT_DEFAULT_STRIDE (UINT32 holding a signed stride; negative means bottom-up).</summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    /// <summary>MF_MT_MINIMUM_DISPLAY_APERTURE (blob, an MFVideoArea).</summary>
    public static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");

    /// <summary>MF_MT_AVG_BITRATE (UINT32, bits per second).</summary>
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");

    /// <summary>MF_MT_MPEG2_PROFILE (UINT32; H.264 uses it for the profile number).</summary>
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

public static class PresentationDescriptionAttributeKeys
{
    /// <summary>MF_PD_DURATION (UINT64, 100-ns units).</summary>
    public static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

public static class MediaTypeGuids
{
    /// <summary>MFMediaType_Video.</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

/// <summary>Video subtypes: a FOURCC or D3DFORMAT value in the first field of the media-type base GUID.</summary>
public static class VideoFormatGuids
{
    /// <summary>MFVideoFormat_RGB32 (D3DFMT_X8R8G8B8 = 22): B, G, R, unused byte.</summary>
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");

    /// <summary>MFVideoFormat_H264 ('H264').</summary>
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}
