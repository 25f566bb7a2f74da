// Stand-in for the unserved KGySoft.Drawing.Core package: only what the app calls, handing the work on to ImageSharp.
namespace KGySoft.Drawing.Imaging;

/// <summary>Picks a palette per frame; the encoder hands the colour count on to ImageSharp's Wu quantizer.</summary>
public sealed class OptimizedPaletteQuantizer
{
    private OptimizedPaletteQuantizer(int maxColors) => MaxColors = maxColors;

    internal int MaxColors { get; }

    // Wu's quantizer splits colour boxes by variance, the closest ImageSharp has to median cut.
    public static OptimizedPaletteQuantizer MedianCut(int maxColors = 256) => new(Math.Clamp(maxColors, 2, 256));
}
