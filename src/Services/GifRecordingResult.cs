using System.Windows.Media.Imaging;

namespace DranoRen.App.Services;

/// <summary>
/// EndReason tells why a recording ended by itself (such as its window closing), or is null.
/// </summary>
internal sealed record GifRecordingResult(
    string FilePath,
    BitmapSource? Preview,
    int Width,
    int Height,
    TimeSpan Duration,
    int FramesPerSecond,
    bool LimitReached)
{
    public string? EndReason { get; init; }
}
