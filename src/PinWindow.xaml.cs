using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DranoRen.App;

/// <summary>
/// A pinned image: borderless, topmost, shown at its pixel size near the cursor. Drag moves it;
/// Esc or a double click closes it.
/// </summary>
public partial class PinWindow : Window
{
    public PinWindow(BitmapSource image)
    {
        InitializeComponent();
        PinnedImage.Source = image;
        Loaded += (_, _) =>
        {
            // Pixel size and cursor position are physical pixels; Width and Left are DIPs, so at
            // 150% a 300-pixel image is 200 DIPs wide.
            var dpi = VisualTreeHelper.GetDpi(this);
            PinnedImage.Width = image.PixelWidth / dpi.DpiScaleX;
            PinnedImage.Height = image.PixelHeight / dpi.DpiScaleY;
            var cursor = System.Windows.Forms.Cursor.Position;
            Left = cursor.X / dpi.DpiScaleX + 12;
            Top = cursor.Y / dpi.DpiScaleY + 12;
            Activate();
        };
    }

    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) Close();
        else DragMove();
    }
}
