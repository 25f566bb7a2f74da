/*
 * Decodes a video file through a Media Foundation source reader that converts the first video
 * stream to Rgb32, and hands each frame back as a tightly packed top-down array of four bytes per
 * pixel with the fourth byte forced to 255. The constructor fixes Width, Height, stride and
 * Duration. ReadFrame pulls samples until it has one, re-reading the format when the reader
 * reports a media type change, and copies the visible rows while honouring stride sign and
 * aperture offset. ReadFrame returns null at end of stream.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace DranoRen.App.Services;

/// <summary>
/// Pixels holds Width * Height * 4 bytes with no row padding; Timestamp is the sample time in
/// 100-ns ticks.
/// </summary>
internal sealed record DecodedVideoFrame(byte[] Pixels, TimeSpan Timestamp);

internal sealed class VideoFrameReader : IDisposable
{
    private readonly MediaFoundationScope _media = new();
    private IMFSourceReader? _reader;
    /// <summary>
    /// Bytes per buffer row; a negative value means the buffer is stored bottom-up.
    /// </summary>
    private int _stride;
    /// <summary>
    /// Rows in the decoded buffer, which can exceed Height when the decoder pads frames; _offsetX
    /// and _offsetY locate the visible area inside it.
    /// </summary>
    private int _bufferHeight;
    private int _offsetX, _offsetY;

    internal int Width { get; }
    internal int Height { get; }
    internal TimeSpan Duration { get; }

    internal VideoFrameReader(string path)
    {
        try
        {
            using var attributes = MediaFactory.MFCreateAttributes(1);
            // Lets the source reader perform the conversion to the Rgb32 type requested below.
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u).CheckError();
            _reader = MediaFactory.MFCreateSourceReaderFromURL(Path.GetFullPath(path), attributes);
            // Only the first video stream stays selected, so no other stream is delivered.
            _reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            _reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
            using var requested = MediaFactory.MFCreateMediaType();
            requested.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            requested.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32).CheckError();
            _reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, requested);

            using var current = _reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            MediaFactory.UnpackSize(current.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var width, out var height);
            // Checked casts throw OverflowException rather than wrap for sizes beyond int.
            Width = checked((int)width);
            Height = checked((int)height);
            _bufferHeight = Height;
            // Falls back to four bytes per pixel when the type has no stride: 1920 wide gives
            // 7680.
            _stride = (int)MediaFactory.MFGetAttributeUInt32(current, MediaTypeAttributeKeys.DefaultStride, width * 4);
            // The duration attribute is in 100-ns units, the same unit as TimeSpan ticks.
            Duration = TimeSpan.FromTicks(Convert.ToInt64(
                _reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDescriptionAttributeKeys.Duration)!.Value));
        }
        catch
        {
            // The object never reaches the caller on failure, so whatever was created is released
            // here before rethrowing.
            _reader?.Dispose();
            _media.Dispose();
            throw;
        }
    }

    internal DecodedVideoFrame? ReadFrame()
    {
        // A read can yield no sample without ending the stream, so reading repeats until a frame,
        // end of stream or an error.
        while (true)
        {
            using var sample = _reader!.ReadSample(
                SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None, out _, out var flags, out var ticks);
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                throw new IOException(LocalizationService.T("视频无法解码，请使用系统播放器打开。"));
            }
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                return null;
            }
            if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0)
            {
                using var type = _reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
                MediaFactory.UnpackSize(type.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var width, out var height);
                var frameWidth = (int)width;
                var frameHeight = (int)height;
                _offsetX = _offsetY = 0;
                // A 16-byte blob is an MFVideoArea: bytes 2 and 6 are the integer parts of the X
                // and Y offsets, bytes 8 and 12 the visible width and height.
                if (type.GetBlobSize(MediaTypeAttributeKeys.MinimumDisplayAperture, out var apertureSize).Success &&
                    apertureSize == 16)
                {
                    var value = type.GetBlob(MediaTypeAttributeKeys.MinimumDisplayAperture);
                    _offsetX = BitConverter.ToInt16(value, 2);
                    _offsetY = BitConverter.ToInt16(value, 6);
                    frameWidth = BitConverter.ToInt32(value, 8);
                    frameHeight = BitConverter.ToInt32(value, 12);
                }
                // The new type is accepted only if the visible size is unchanged, the aperture
                // fits in the buffer and the subtype is still Rgb32; a 1920x1088 buffer showing
                // 1920x1080 at (0,0) passes.
                if (frameWidth != Width || frameHeight != Height || _offsetX < 0 || _offsetY < 0 ||
                    _offsetX + Width > width || _offsetY + Height > height ||
                    type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.Rgb32)
                {
                    throw new NotSupportedException(LocalizationService.T("暂不支持转换中途改变分辨率的视频。"));
                }
                _stride = (int)MediaFactory.MFGetAttributeUInt32(type, MediaTypeAttributeKeys.DefaultStride, width * 4);
                // The padded height is kept so bottom-up rows are counted from the buffer's true
                // last row.
                _bufferHeight = (int)height;
            }
            // A sample can be null when only flags were reported, such as a type change.
            if (sample is null)
            {
                continue;
            }
            using var buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out var data, out _, out var max);
            try
            {
                // Requires every stride row to be present: stride 7680 by 1088 rows needs
                // 8,355,840 bytes.
                if (max < checked(Math.Abs(_stride) * _bufferHeight))
                {
                    throw new IOException("Incomplete video frame.");
                }
                var pixels = new byte[checked(Width * Height * 4)];
                for (var row = 0; row < Height; row++)
                {
                    // In a bottom-up buffer visible row r sits at _bufferHeight - 1 - r -
                    // _offsetY; with 1080 rows and no offset, row 0 reads buffer row 1079.
                    var source = _stride < 0 ? _bufferHeight - 1 - row - _offsetY : row + _offsetY;
                    Marshal.Copy(data + source * Math.Abs(_stride) + _offsetX * 4, pixels, row * Width * 4, Width * 4);
                }
                // Rgb32 carries no alpha in the fourth byte, so every pixel is made opaque.
                for (var i = 3; i < pixels.Length; i += 4)
                {
                    pixels[i] = 255;
                }
                return new DecodedVideoFrame(pixels, TimeSpan.FromTicks(ticks));
            }
            finally
            {
                // Unlocking in finally keeps the buffer from staying locked when the size check or
                // a copy throws.
                buffer.Unlock();
            }
        }
    }

    public void Dispose()
    {
        _reader?.Dispose();
        // Clearing the reader makes a second Dispose skip it.
        _reader = null;
        _media.Dispose();
    }
}
