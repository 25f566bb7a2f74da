/*
 * Immutable progress snapshot; Phase defaults to Recording and ProcessedFrames to zero.
 */
namespace DranoRen.App.Models;

public sealed record GifRecordingProgress(
    TimeSpan Elapsed,
    int CapturedFrames,
    int DroppedFrames,
    GifRecordingPhase Phase = GifRecordingPhase.Recording,
    int ProcessedFrames = 0);
