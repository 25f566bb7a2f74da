namespace DranoRen.App.Services;

/// <summary>
/// AppendedTop means rows were added above the stitched image, Appended below it.
/// </summary>
public enum ScrollStitchStatus { Initialized, Appended, AppendedTop, Unchanged, TooFast, LimitReached }

public sealed record ScrollStitchUpdate(ScrollStitchStatus Status, int TotalWidth, int TotalHeight, int FrameCount, int AddedRows);
