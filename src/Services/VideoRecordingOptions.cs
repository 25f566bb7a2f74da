/*
 * Bundles three recording settings into one record passed as a unit.
 */
namespace DranoRen.App.Services;

internal sealed record VideoRecordingOptions(int FramesPerSecond, int MaxDimension, bool CaptureCursor);
