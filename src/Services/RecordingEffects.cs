/*
 * Draws click ripples and a labelled pointer badge straight into raw captured frame pixels. The
 * mouse side feeds it through Pointer, Click and EndPointer, while the frame side calls Render
 * once per frame. All pointer and click state is shared between those callers under one lock.
 * Positions are stored as fractions from 0 to 1 and mapped into the viewport rectangle only when
 * drawing.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DranoRen.App.Services;

internal sealed class RecordingEffects
{
    /// <summary>
    /// Allowed highlight colors; Render falls back to the first entry whenever _color is not one of
    /// them.
    /// </summary>
    internal static readonly string[] Colors = ["#6C6CFF", "#FF4D4F", "#FFC53D", "#52C41A", "#1677FF", "#FFFFFF"];

    private readonly object _gate = new();
    /// <summary>
    /// Recent clicks as normalized coordinates plus Stopwatch timestamps, capped at 12 entries by
    /// Click and pruned after 0.55 s by Render.
    /// </summary>
    private readonly List<(float X, float Y, long At)> _clicks = [];
    private bool _clicksEnabled;
    private string _color;

    public RecordingEffects(bool clicks, string color)
    {
        _clicksEnabled = clicks;
        _color = color;
    }

    /// <summary>
    /// Last pointer hint; _pointerAt marks when it last changed and is the starting point of its
    /// fade.
    /// </summary>
    private RecordingPointerHint _pointer;
    private long _pointerAt;

    /// <summary>
    /// Records a fully opaque hint; nothing is stored when click highlighting is off.
    /// </summary>
    internal void Pointer(float x, float y, string label, bool held)
    {
        if (!_clicksEnabled) return;
        lock (_gate) { _pointer = new(x, y, label, 1, held); _pointerAt = Stopwatch.GetTimestamp(); }
    }

    /// <summary>
    /// Keeps the position but clears Held, so the fade in PointerVisual restarts from now; hide
    /// drops the label at once.
    /// </summary>
    internal void EndPointer(bool hide = false)
    {
        lock (_gate) { _pointer = _pointer with
        {
            Held = false,
            Label = hide ? null : _pointer.Label
        }; _pointerAt = Stopwatch.GetTimestamp(); }
    }

    /// <summary>
    /// Age stays 0 while held. Opacity is (0.9 - age) / 0.25 clamped to 0..1, so it is full until
    /// 0.65 s, 0.5 at 0.775 s and 0 at 0.9 s, when the label is also removed.
    /// </summary>
    internal RecordingPointerHint PointerVisual()
    {
        lock (_gate)
        {
            var age = _pointer.Held ? 0 : Stopwatch.GetElapsedTime(_pointerAt).TotalSeconds;
            return _pointer with
            {
                Opacity = (float)Math.Clamp((.9 - age) / .25, 0, 1),
                Label = age < .9 ? _pointer.Label : null
            };
        }
    }

    internal void ClearMouse()
    {
        // A default hint has a null label, so Render draws no badge afterwards.
        lock (_gate) { _clicks.Clear(); _pointer = default; }
    }

    internal void Click(float x, float y)
    {
        // Points outside the 0..1 range are ignored.
        if (!_clicksEnabled || x is < 0 or > 1 || y is < 0 or > 1) return;
        lock (_gate)
        {
            // Drops the oldest click so the list never exceeds 12.
            if (_clicks.Count == 12) _clicks.RemoveAt(0);
            _clicks.Add((x, y, Stopwatch.GetTimestamp()));
        }
    }

    /// <summary>
    /// Draws in place; pixels must hold width*height 4-byte pixels with a row stride of width*4.
    /// </summary>
    internal void Render(byte[] pixels, int width, int height, Rectangle viewport)
    {
        var pointer = PointerVisual();
        var now = Stopwatch.GetTimestamp();
        (float X, float Y, long At)[] clicks;
        // Prunes expired clicks and copies the rest under the lock, so drawing happens without
        // holding it.
        lock (_gate) { _clicks.RemoveAll(p => Stopwatch.GetElapsedTime(p.At, now).TotalSeconds > .55); clicks = [.. _clicks]; }
        // Skips pinning and GDI+ setup when there is nothing to draw.
        if (clicks.Length == 0 && pointer.Label is null) return;
        // Pins the array so the Bitmap can wrap its memory directly; the finally block unpins it.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, handle.AddrOfPinnedObject());
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Keeps every effect inside the viewport.
            graphics.SetClip(viewport);
            var color = ColorTranslator.FromHtml(Colors.Contains(_color) ? _color : Colors[0]);
            // Sizes scale with the smaller frame side against 720 px, clamped to 0.6..3; a
            // 1920x1080 frame gives 1.5.
            var scale = Math.Clamp(Math.Min(width, height) / 720f, .6f, 3f);
            foreach (var c in clicks)
            {
                // Progress runs 0 to 1 over 0.55 s. The radius grows from 16 to 31 times scale,
                // while fill alpha fades from 60 and outline alpha from 230 down to 0. At 0.275 s
                // the radius is 23.5*scale.
                var progress = Math.Clamp(Stopwatch.GetElapsedTime(c.At, now).TotalSeconds / .55, 0, 1);
                var radius = (float)(16 + progress * 15) * scale;
                var x = viewport.Left + c.X * viewport.Width;
                var y = viewport.Top + c.Y * viewport.Height;
                using var brush = new SolidBrush(Color.FromArgb((int)(60 * (1 - progress)), color));
                using var pen = new Pen(Color.FromArgb((int)(230 * (1 - progress)), color), Math.Max(2, 3 * scale));
                graphics.FillEllipse(brush, x - radius, y - radius, radius * 2, radius * 2);
                graphics.DrawEllipse(pen, x - radius, y - radius, radius * 2, radius * 2);
            }
            // The badge is drawn only in a viewport at least 48 by 32 px.
            if (pointer.Label is not null && viewport.Width >= 48 && viewport.Height >= 32)
            {
                var cx = viewport.Left + pointer.X * viewport.Width;
                var cy = viewport.Top + pointer.Y * viewport.Height;
                using var pen = new Pen(Color.FromArgb((int)(230 * pointer.Opacity), color), Math.Max(2, 3 * scale));
                graphics.DrawEllipse(pen, cx - 18 * scale, cy - 18 * scale, 36 * scale, 36 * scale);
                using var font = new Font("Segoe UI", 15 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
                var size = graphics.MeasureString(pointer.Label, font);
                // Badge size is capped to the viewport minus a 4 px margin.
                var labelWidth = Math.Min(viewport.Width - 4, size.Width + 16 * scale);
                var labelHeight = Math.Min(viewport.Height - 4, size.Height + 10 * scale);
                // Sets the badge 22*scale right of and below the pointer, clamped to stay 2 px
                // inside the viewport.
                var label = new RectangleF(Math.Clamp(cx + 22 * scale, viewport.Left + 2, viewport.Right - labelWidth - 2),
                    Math.Clamp(cy + 22 * scale, viewport.Top + 2, viewport.Bottom - labelHeight - 2), labelWidth, labelHeight);
                using var background = new SolidBrush(Color.FromArgb((int)(230 * pointer.Opacity), 18, 20, 27));
                using var text = new SolidBrush(Color.FromArgb((int)(255 * pointer.Opacity), Color.White));
                using var path = new GraphicsPath();
                // Caps the corner radius so the arcs fit inside a small badge.
                var radius = Math.Min(12 * scale, Math.Min(label.Width, label.Height));
                // Four 90-degree arcs, clockwise from the top-left corner, close into a rounded
                // rectangle.
                path.AddArc(label.Left, label.Top, radius, radius, 180, 90);
                path.AddArc(label.Right - radius, label.Top, radius, radius, 270, 90);
                path.AddArc(label.Right - radius, label.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(label.Left, label.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();
                graphics.FillPath(background, path);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                graphics.DrawString(pointer.Label, font, text, label, format);
            }
        }
        finally { handle.Free(); }
    }
}
