/*
 * Full-screen overlay for choosing a GIF capture area on one captured monitor, drawn over that
 * monitor's frozen screenshot. It highlights the window under the cursor and turns a left-button
 * drag or click into a desktop-coordinate pixel rectangle. Mouse handlers run through Guard, and
 * BeginRegionSelection starts a RegionSelectionGesture that later moves reshape.
 * FinishRegionSelection or Cancel reports the outcome through SelectionCompleted or DialogResult,
 * and an exception in a guarded handler is kept in Failure and becomes a cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DranoRen.App.Models;
using DranoRen.App.Native;
using DranoRen.App.Services;
using Rectangle = System.Drawing.Rectangle;

namespace DranoRen.App;

public partial class GifRegionSelectionWindow : Window
{
    private readonly CapturedScreen _screen;
    /// <summary>
    /// Snap targets in pixels; a null argument becomes an empty list, so hit tests never receive
    /// null.
    /// </summary>
    private readonly IReadOnlyList<Rectangle> _snapWindows;
    private RegionSelectionGesture _gesture;
    private Point _start;
    private Rect _selection;
    private bool _selecting;
    internal Action? SelectionStarted { get; set; }
    internal Action<bool>? SelectionCompleted { get; set; }
    public Exception? Failure { get; private set; }

    public GifRegionSelectionWindow(CapturedScreen screen, IReadOnlyList<Rectangle>? snapWindows = null)
    {
        InitializeComponent();
        _screen = screen;
        _snapWindows = snapWindows ?? Array.Empty<Rectangle>();
        DesktopImage.Source = screen.Image;
        SourceInitialized += Window_SourceInitialized;
        Loaded += (_, _) =>
        {
            Focus();
            UpdateShade(Rect.Empty);
            // Previews the window under the pointer at load, so a highlight can appear before the
            // first mouse move.
            Guard(() => PreviewWindowAt(Mouse.GetPosition(RootGrid)));
        };
    }

    public GifCaptureRegion? ResultRegion { get; private set; }

    /// <summary>
    /// Sizes the native window to the monitor's pixel bounds as a topmost window, in device pixels
    /// rather than DIP-based Left and Top.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e) =>
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, NativeMethods.HwndTopmost,
            _screen.PixelBounds.X, _screen.PixelBounds.Y, _screen.PixelBounds.Width,
            _screen.PixelBounds.Height, NativeMethods.SwpShowWindow);

    private void Window_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e) =>
        Guard(() => BeginRegionSelection(e.GetPosition(RootGrid)));

    internal void BeginRegionSelection(Point dip)
    {
        _start = Clamp(dip);
        // The hit test works in pixels, so the clamped DIP start point is scaled by the
        // image-to-grid ratio.
        var snapped = WindowSnapSelection.HitTest(_snapWindows, _screen.PixelBounds,
            new Point(_start.X * ScaleX, _start.Y * ScaleY));
        _gesture = new RegionSelectionGesture(_start, snapped);
        _selection = Rect.Empty;
        _selecting = true;
        SelectionStarted?.Invoke();
        CaptureMouse();
        SelectionBorder.Visibility = Visibility.Visible;
        SizeBadge.Visibility = Visibility.Visible;
        UpdateSelection(_start);
    }

    private void Window_MouseMove(object? sender, MouseEventArgs e) =>
        Guard(() => { if (_selecting) { if (e.LeftButton == MouseButtonState.Pressed) UpdateSelection(Clamp(e.GetPosition(RootGrid))); } else PreviewWindowAt(e.GetPosition(RootGrid)); });
    private void Window_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e) =>
        Guard(() => FinishRegionSelection(e.GetPosition(RootGrid)));

    internal void FinishRegionSelection(Point dip)
    {
        // Ignores a button release with no selection in progress, such as one after Escape or a
        // right-click cancel.
        if (!_selecting) return;
        var selected = GestureRect(Clamp(dip));
        _selecting = false;
        ReleaseMouseCapture();
        // A width or height under 16 pixels counts as a cancel rather than a tiny capture.
        if (selected.Width < 16 || selected.Height < 16) { Cancel(); return; }
        var pixelRect = new Rectangle(selected.X, selected.Y, selected.Width, selected.Height);
        // The selection is relative to the captured image, so the monitor origin is added; with
        // PixelBounds.X at 1920, a selection at X 100 becomes desktop X 2020.
        var desktop = new Rectangle(_screen.PixelBounds.X + pixelRect.X, _screen.PixelBounds.Y + pixelRect.Y, pixelRect.Width, pixelRect.Height);
        ResultRegion = new GifCaptureRegion(desktop, _screen.PixelBounds);
        // A host that set SelectionCompleted gets the result through it; otherwise DialogResult
        // closes the modal window.
        if (SelectionCompleted is { } finished) finished(true);
        else DialogResult = true;
    }

    /// <summary>
    /// Image pixels per DIP of RootGrid; Math.Max avoids dividing by zero before layout has given
    /// the grid a size.
    /// </summary>
    private double ScaleX => _screen.Image.PixelWidth / Math.Max(1, RootGrid.ActualWidth);
    private double ScaleY => _screen.Image.PixelHeight / Math.Max(1, RootGrid.ActualHeight);
    private Int32Rect GestureRect(Point dip) =>
        _gesture.Update(dip, ScaleX, ScaleY, _screen.Image.PixelWidth, _screen.Image.PixelHeight);

    private void PreviewWindowAt(Point dip)
    {
        if (_selecting) return;
        var window = WindowSnapSelection.HitTest(_snapWindows, _screen.PixelBounds,
            new Point(dip.X * ScaleX, dip.Y * ScaleY));
        // A zero-size hit means no window is under the pointer, so the highlight is hidden and the
        // whole screen is dimmed.
        if (window.Width > 0 && window.Height > 0) PaintSelection(window);
        else { SelectionBorder.Visibility = SizeBadge.Visibility = Visibility.Collapsed; UpdateShade(Rect.Empty); }
    }

    private void UpdateSelection(Point current)
    {
        PaintSelection(GestureRect(current));
    }

    private void PaintSelection(Int32Rect rect)
    {
        _selection = new Rect(rect.X / ScaleX, rect.Y / ScaleY,
            rect.Width / ScaleX, rect.Height / ScaleY);
        SelectionBorder.Visibility = SizeBadge.Visibility = Visibility.Visible;
        SelectionBorder.Margin = new Thickness(_selection.Left, _selection.Top, 0, 0);
        SelectionBorder.Width = _selection.Width;
        SelectionBorder.Height = _selection.Height;
        SizeText.Text = $"{Math.Round(_selection.Width * ScaleX):0} × {Math.Round(_selection.Height * ScaleY):0}";
        // Keeps the badge at least 4 DIPs from the left edge and 110 from the right, and 31 above
        // the selection unless that would put it above 4.
        SizeBadge.Margin = new Thickness(Math.Clamp(_selection.Left, 4,
            Math.Max(4, RootGrid.ActualWidth - 110)), Math.Max(4, _selection.Top - 31), 0, 0);
        UpdateShade(_selection);
    }
    private void UpdateShade(Rect selection)
    {
        // EvenOdd fill makes the selection a hole in the full-grid shade; an empty selection
        // leaves the whole grid shaded.
        var group = new PathGeometry { FillRule = FillRule.EvenOdd };
        group.AddGeometry(new RectangleGeometry(new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight)));
        if (!selection.IsEmpty) group.AddGeometry(new RectangleGeometry(selection));
        ShadePath.Data = group;
    }

    private Point Clamp(Point point) => new(Math.Clamp(point.X, 0, RootGrid.ActualWidth),
        Math.Clamp(point.Y, 0, RootGrid.ActualHeight));
    private void Window_KeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Escape) Cancel(); }
    private void Window_MouseRightButtonUp(object? sender, MouseButtonEventArgs e) => Cancel();

    private void Cancel()
    {
        _selecting = false;
        ReleaseMouseCapture();
        ResultRegion = null;
        if (SelectionCompleted is { } cancelled) cancelled(false);
        else DialogResult = false;
    }

    private void Guard(Action action)
    {
        // The exception is recorded in Failure and the selection is cancelled, so it does not
        // escape the event handler.
        try { action(); }
        catch (Exception ex) { Failure = ex; Cancel(); }
    }
}
