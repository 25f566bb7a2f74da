using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DranoRen.App.Native;
using Rectangle = System.Drawing.Rectangle;

namespace DranoRen.App;

/// <summary>
/// Counts the seconds down before a recording starts, centred on the area to be recorded.
/// </summary>
public partial class CountdownWindow : Window
{
    private readonly Rectangle _area;
    private readonly TaskCompletionSource _done = new();

    private CountdownWindow(Rectangle area, int seconds)
    {
        InitializeComponent();
        _area = area;
        NumberText.Text = seconds.ToString();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (--seconds > 0) { NumberText.Text = seconds.ToString(); return; }
            timer.Stop();
            Close();
            _done.SetResult();
        };
        timer.Start();
    }

    /// <summary>
    /// Completes after the given seconds; 0 or less completes at once without a window.
    /// </summary>
    internal static Task RunAsync(Rectangle area, int seconds)
    {
        if (seconds <= 0) return Task.CompletedTask;
        var window = new CountdownWindow(area, seconds);
        window.Show();
        return window._done.Task;
    }

    /// <summary>
    /// The area is in desktop pixels and Width/Height in DIPs: at 150% the 128-DIP window is
    /// 192 px, so on a 1920 px wide area it starts at 864.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // The recording starts right after Close; a frame taken while the window is still fading
        // out must not show it.
        NativeMethods.SetWindowDisplayAffinity(handle, NativeMethods.WdaExcludeFromCapture);
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        int width = (int)Math.Round(Width * scale.M11), height = (int)Math.Round(Height * scale.M22);
        NativeMethods.SetWindowPos(handle, NativeMethods.HwndTopmost, _area.X + (_area.Width - width) / 2,
            _area.Y + (_area.Height - height) / 2, width, height, NativeMethods.SwpNoActivate);
    }
}
