namespace DranoRen.App.Services;

internal interface IGifFrameSource : IDisposable
{
    /// <summary>
    /// The region's top-down BGRA rows, or null when no new frame came within the timeout.
    /// </summary>
    byte[]? CaptureFrame(uint timeoutMilliseconds);
}
