// Stand-in for the unserved KGySoft.Drawing.Core package: only what the app calls, handing the work on to ImageSharp.
namespace KGySoft.Drawing.Imaging;

/// <summary>
/// Frames are read lazily, one at a time; each frame is paired with the delay at the same position.
/// </summary>
public sealed class AnimatedGifConfiguration(IEnumerable<IReadableBitmapData> frames, IEnumerable<TimeSpan> delays)
{
    internal IEnumerable<IReadableBitmapData> Frames { get; } = frames;

    internal IEnumerable<TimeSpan> Delays { get; } = delays;

    /// <summary>Null means 256 colours.</summary>
    public OptimizedPaletteQuantizer? Quantizer { get; set; }

    // Accepted for the caller's sake; every frame is written whole, which is always valid output.
    public bool AllowDeltaFrames { get; set; }

    public bool AllowClippedFrames { get; set; }

    /// <summary>A delay that rounds to 0 cs becomes 10 cs, which is what browsers show for 0 anyway.</summary>
    public bool ReplaceZeroDelays { get; set; } = true;
}
