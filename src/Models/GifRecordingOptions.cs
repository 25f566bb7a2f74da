/*
 * Immutable settings for one GIF recording, set through the positional constructor.
 */
namespace DranoRen.App.Models;

public sealed record GifRecordingOptions(
    int FramesPerSecond,
    int MaxDimension,
    int MaxDurationSeconds,
    bool CaptureCursor,
    string Quality);
