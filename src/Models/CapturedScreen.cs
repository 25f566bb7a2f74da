using System.Drawing;
using System.Windows.Media.Imaging;

namespace DranoRen.App.Models;

/// <summary>
/// One monitor frozen at capture time: Image is in physical pixels and PixelBounds places it on
/// the desktop.
/// </summary>
public sealed record CapturedScreen(BitmapSource Image, Rectangle PixelBounds);
