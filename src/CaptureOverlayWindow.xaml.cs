/*
 * Runs a full-screen, topmost overlay over a captured screen image. The user first picks a region
 * by dragging or by clicking a snapped window, then edits it with crop handles, rectangles,
 * arrows, text, mosaic, erasing and OCR, and finishes with a rendered image, a scroll-capture
 * region or a cancellation. Mouse handlers convert DIP positions to image pixels and use region
 * selection while _document is null, then gesture editing on a CaptureDocument. Document edits are
 * bracketed by Begin and Commit or Cancel, and Refresh redraws the view after each change. Results
 * go to SelectionCompleted when set, otherwise to DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DranoRen.App.Models;
using DranoRen.App.Native;
using DranoRen.App.Services;

namespace DranoRen.App;

public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// Default colour for Rectangle, Arrow and Text until a swatch is picked for that tool;
    /// ToolColor falls back to it for any tool missing from _toolColors.
    /// </summary>
    private static readonly Color DefaultAnnotationColor = Color.FromRgb(255, 65, 65);
    private readonly CapturedScreen _capturedScreen;
    /// <summary>
    /// Window rectangles in screen pixels used for snapping: hovering previews the window under the
    /// cursor and a press seeds the selection with it. A null argument becomes an empty array so
    /// hit tests never receive null.
    /// </summary>
    private readonly IReadOnlyList<System.Drawing.Rectangle> _snapWindows;
    /// <summary>
    /// Set only between BeginRegionSelection and FinishRegionSelection; InitialSelectionRect
    /// dereferences it with ! and would throw a NullReferenceException outside that span.
    /// </summary>
    private RegionSelectionGesture? _initialSelection;
    /// <summary>
    /// Null means the overlay is still in the region-selection phase; once set, presses and moves
    /// are treated as editing gestures.
    /// </summary>
    private CaptureDocument? _document;
    private CaptureTool _activeTool = CaptureTool.Select;
    private readonly Dictionary<CaptureTool, Color> _toolColors = new();
    /// <summary>
    /// Pixel start of a region drag; while non-null, hover previews are suppressed and moves and
    /// releases go to the selection instead of editing.
    /// </summary>
    private Point? _selectionStart;
    /// <summary>
    /// The selection is kept as an Id because edits create new annotation records with `with`, so
    /// Find always returns the current version.
    /// </summary>
    private Guid? _selectedId;
    private CaptureHandle _handle;
    /// <summary>
    /// Kind of the active drag: "crop", "moveItem", "resizeItem", "draw", "mosaic" or "erase"; null
    /// when no drag is running.
    /// </summary>
    private string? _gesture;
    /// <summary>
    /// Snapshot point for the drag; UpdateGesture measures every move from here against _dragCrop
    /// and _dragItem, so rounding does not accumulate across moves.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Last point the eraser reached; each move erases only the segment from here to the new point.
    /// </summary>
    private Point _lastErase;
    /// <summary>
    /// True while RenderEraserFrame is subscribed to CompositionTarget.Rendering, so at most one
    /// subscription exists at a time.
    /// </summary>
    private bool _eraserFrameQueued;
    private Int32Rect _dragCrop;
    /// <summary>
    /// _draft is the shape or mosaic being dragged out. Draw drafts are also put into the document
    /// on each move; mosaic drafts stay outside it until release.
    /// </summary>
    private CaptureAnnotation? _dragItem, _draft;
    /// <summary>
    /// A non-null editor means text entry mode, in which key shortcuts, hover cursors and the
    /// selection outline are skipped.
    /// </summary>
    private TextBox? _textEditor;
    /// <summary>
    /// Annotation being typed into; for new text it may not be in the document until
    /// CommitPendingText puts it there.
    /// </summary>
    private CaptureAnnotation? _textItem;
    /// <summary>
    /// Replaced on every OCR run and cancelled when a new run starts, the panel closes or the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? _ocrCts;
    /// <summary>
    /// Unmerged recognised text, kept so the merge toggle can always switch back to the original
    /// line breaks.
    /// </summary>
    private string _ocrRawText = string.Empty;
    private bool _ocrMerged;
    /// <summary>
    /// Holds the crop frame, grips, selection outline and mosaic marquee; DrawChrome clears and
    /// rebuilds it on every Refresh.
    /// </summary>
    private readonly Canvas _chrome = new() { ClipToBounds = false };
    /// <summary>
    /// Positioned and sized to the crop by Refresh and clipped, so the text editor is not drawn
    /// outside the crop.
    /// </summary>
    private readonly Canvas _textLayer = new() { ClipToBounds = true };

    public CaptureOverlayWindow(CapturedScreen capturedScreen, IReadOnlyList<System.Drawing.Rectangle>? snapWindows = null)
    {
        InitializeComponent();
        _capturedScreen = capturedScreen;
        _snapWindows = snapWindows ?? Array.Empty<System.Drawing.Rectangle>();
        ScreenImage.Source = capturedScreen.Image;
        ImageFrame.BorderThickness = new Thickness(0);
        // Inserting at 1 and then 2 puts the chrome canvas right after EditLayer's first child and
        // the text layer after it, so later siblings draw above both. EditLayer must already hold
        // at least one child.
        EditLayer.Children.Insert(1, _chrome);
        EditLayer.Children.Insert(2, _textLayer);
        // The window is placed in OnSourceInitialized because SetWindowPos needs the native
        // handle, which exists from that event on.
        SourceInitialized += OnSourceInitialized;
        Closed += (_, _) =>
        {
            // Unsubscribes from the render loop and cancels OCR so neither touches the closed
            // window.
            CancelEraserFrame();
            CancelOcr();
        };
        Loaded += (_, _) =>
        {
            CaptureRoot.Focus();
            // The window activates itself only when no SelectionCompleted callback is attached.
            if (SelectionCompleted is null) Activate();
            OcrService.Shared.WarmUpInBackground();
            // An initial preview at the current mouse position shows the snapped window before the
            // first mouse move.
            Guard(() => PreviewWindowAt(Mouse.GetPosition(CaptureRoot)));
        };
        // If mouse capture is lost during a region drag or gesture, the drag is cancelled rather
        // than left half finished.
        CaptureRoot.LostMouseCapture += (_, _) =>
        {
            if (_gesture is not null || _selectionStart is not null) Guard(CancelGesture);
        };
    }

    public BitmapSource? ResultImage { get; private set; }
    public ScrollCaptureRegion? ScrollCaptureRegion { get; private set; }
    public bool OcrRequested { get; private set; }
    public Exception? Failure { get; private set; }
    internal Action? SelectionStarted { get; set; }
    internal Action<bool>? SelectionCompleted { get; set; }
    private Color ToolColor(CaptureTool tool) => _toolColors.GetValueOrDefault(tool, DefaultAnnotationColor);
    /// <summary>
    /// Image pixels per DIP; Math.Max avoids division by zero before layout. Example: a 2560-pixel
    /// image over a 1280-DIP root gives 2.0.
    /// </summary>
    private double ScaleX => _capturedScreen.Image.PixelWidth / Math.Max(1, CaptureRoot.ActualWidth);
    private double ScaleY => _capturedScreen.Image.PixelHeight / Math.Max(1, CaptureRoot.ActualHeight);

    /// <summary>
    /// Converts DIPs to pixels and clamps into the image. Example with scale 2 on a 2560×1440
    /// image: (700, -5) becomes (1400, 0).
    /// </summary>
    private Point PixelPoint(Point dip) => new(Math.Clamp(dip.X * ScaleX, 0, _capturedScreen.Image.PixelWidth), Math.Clamp(dip.Y * ScaleY, 0, _capturedScreen.Image.PixelHeight));
    private Point ToDip(Point pixel) => new(pixel.X / ScaleX, pixel.Y / ScaleY);
    /// <summary>
    /// Empty before a document exists; ClampToCrop and the placement code only use it once
    /// _document is set.
    /// </summary>
    private Rect CropRect => _document is null ? Rect.Empty : new Rect(_document.Crop.X, _document.Crop.Y, _document.Crop.Width, _document.Crop.Height);
    private Point ClampToCrop(Point point) => new(Math.Clamp(point.X, CropRect.Left, CropRect.Right), Math.Clamp(point.Y, CropRect.Top, CropRect.Bottom));

    /// <summary>
    /// Runs a UI action and turns any exception into a failed capture: it records Failure, clears
    /// the result and drag state, releases capture, closes the popup and cancels, so the host sees
    /// Failure instead of an unhandled exception.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            Failure = ex;
            CancelEraserFrame();
            // Cleared so a failed session never reports a partial image.
            ResultImage = null;
            _gesture = null;
            _selectionStart = null;
            CaptureRoot.ReleaseMouseCapture();
            ColorPopup.IsOpen = false;
            CancelCapture();
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        System.Drawing.Rectangle r = _capturedScreen.PixelBounds;
        // Places the window topmost over the captured screen's pixel bounds, in physical pixels.
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, NativeMethods.HwndTopmost, r.X, r.Y, r.Width, r.Height, NativeMethods.SwpShowWindow);
    }

    private void CaptureRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Guard(() =>
    {
        // Once a document exists, presses belong to EditorCanvas and the grips, so this handler
        // only starts region selection.
        if (_document is not null) return;
        BeginRegionSelection(e.GetPosition(CaptureRoot));
        e.Handled = true;
    });

    internal void BeginRegionSelection(Point dip)
    {
        // Records the start, hit-tests the snap windows at the press point, notifies
        // SelectionStarted, captures the mouse so the drag continues outside the window, and shows
        // the first rectangle.
        _selectionStart = PixelPoint(dip);
        _initialSelection = new RegionSelectionGesture(dip,
            WindowSnapSelection.HitTest(_snapWindows, _capturedScreen.PixelBounds, PixelPoint(dip)));
        SelectionStarted?.Invoke();
        CaptureRoot.CaptureMouse();
        UpdateSelection(InitialSelectionRect(dip));
    }

    /// <summary>
    /// Delegates to the selection gesture with the current scale and the image size as limits; the
    /// result is in image pixels.
    /// </summary>
    private Int32Rect InitialSelectionRect(Point dip) =>
        _initialSelection!.Update(dip, ScaleX, ScaleY, _capturedScreen.Image.PixelWidth,
            _capturedScreen.Image.PixelHeight);

    private void PreviewWindowAt(Point dip)
    {
        // Hover previews run only before a document exists and when no drag is in progress.
        if (_document is not null || _selectionStart is not null) return;
        Int32Rect snapped = WindowSnapSelection.HitTest(_snapWindows,
            _capturedScreen.PixelBounds, PixelPoint(dip));
        // A zero-size hit result means no window lies under the cursor.
        if (snapped.Width > 0 && snapped.Height > 0)
        {
            UpdateSelection(snapped);
            return;
        }
        // With no window hit, the full-image rect shrinks the four edge shades to zero; FullShade
        // then dims everything and the border and badge are hidden, so no region is offered.
        UpdateSelection(new Int32Rect(0, 0,
            _capturedScreen.Image.PixelWidth, _capturedScreen.Image.PixelHeight));
        FullShade.Visibility = Visibility.Visible;
        SelectionBorder.Visibility = SizeBadge.Visibility = Visibility.Collapsed;
    }

    private void CaptureRoot_MouseMove(object sender, MouseEventArgs e) => Guard(() =>
    {
        Point point = PixelPoint(e.GetPosition(CaptureRoot));
        if (_selectionStart is not null)
        {
            // The rectangle follows only while the left button is held; moves without it leave the
            // selection as it was.
            if (e.LeftButton == MouseButtonState.Pressed)
                UpdateSelection(InitialSelectionRect(e.GetPosition(CaptureRoot)));
            return;
        }
        if (_document is null)
        {
            PreviewWindowAt(e.GetPosition(CaptureRoot));
            return;
        }
        // An active gesture takes priority; otherwise only the hover cursor changes, and not while
        // a text editor is open.
        if (_gesture is not null) UpdateGesture(point);
        else if (_document is not null && _textEditor is null)
        {
            // Mosaic and Eraser skip hit testing so they always work on pixels; the 5-DIP
            // tolerance is converted to pixels with ScaleX. The cursor is SizeAll over an
            // annotation or with the Select tool, Cross otherwise.
            CaptureAnnotation? hovered = _activeTool is CaptureTool.Mosaic or CaptureTool.Eraser
                ? null : _document.HitTest(point, 5.0 * ScaleX);
            EditorCanvas.Cursor = _activeTool is CaptureTool.Mosaic or CaptureTool.Eraser ? Cursors.Cross
                : hovered is not null ? Cursors.SizeAll : _activeTool == CaptureTool.Select ? Cursors.SizeAll : Cursors.Cross;
        }
    });

    private void CaptureRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Guard(() =>
    {
        Point point = PixelPoint(e.GetPosition(CaptureRoot));
        // Region selection takes the DIP position because InitialSelectionRect converts it itself;
        // gestures take pixels.
        if (_selectionStart is not null) FinishRegionSelection(e.GetPosition(CaptureRoot));
        else if (_gesture is not null) FinishGesture(point);
        e.Handled = true;
    });

    internal void FinishRegionSelection(Point dip)
    {
        Int32Rect selection = InitialSelectionRect(dip);
        // Selection state is cleared before the size check so both branches leave no drag behind.
        _selectionStart = null;
        _initialSelection = null;
        CaptureRoot.ReleaseMouseCapture();
        // A selection under 4 pixels in either direction cancels the whole capture instead of
        // opening the editor; for example 3×200 cancels.
        if (selection.Width < 4 || selection.Height < 4)
        {
            CancelCapture();
            return;
        }
        // Creating the document switches the handlers into the editing phase, with the crop
        // starting as the selection.
        _document = new CaptureDocument(_capturedScreen.Image, selection);
        InstructionPanel.Visibility = Visibility.Collapsed;
        EditLayer.Visibility = Visibility.Visible;
        Cursor = Cursors.Arrow;
        Refresh();
        CaptureRoot.Focus();
    }

    private void UpdateSelection(Int32Rect rect)
    {
        FullShade.Visibility = Visibility.Collapsed;
        SelectionBorder.Visibility = SizeBadge.Visibility = Visibility.Visible;
        // Converts the pixel rect to DIPs and lays out the border and four shades around it.
        // Example at scale 2 on a 1280×720 root: rect (200,100,400,300) gives left 100, top 50,
        // size 200×150, a right shade 980 wide and a bottom shade 520 tall.
        double left = rect.X / ScaleX, top = rect.Y / ScaleY;
        double width = rect.Width / ScaleX, height = rect.Height / ScaleY;
        SetRectangle(SelectionBorder, left, top, width, height);
        SetRectangle(TopShade, 0, 0, CaptureRoot.ActualWidth, top);
        SetRectangle(LeftShade, 0, top, left, height);
        // Math.Max keeps the right and bottom shades non-negative when the selection reaches the
        // root's edge.
        SetRectangle(RightShade, left + width, top, Math.Max(0, CaptureRoot.ActualWidth - left - width), height);
        SetRectangle(BottomShade, 0, top + height, CaptureRoot.ActualWidth, Math.Max(0, CaptureRoot.ActualHeight - top - height));
        SizeText.Text = $"{rect.Width} × {rect.Height}";
        // Measuring with unbounded space gives DesiredSize now, before layout, so the badge can be
        // placed in this call.
        SizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(SizeBadge, Math.Clamp(left, 0, Math.Max(0, CaptureRoot.ActualWidth - SizeBadge.DesiredSize.Width)));
        // The badge goes 6 DIP above the selection when there is room, otherwise 6 DIP inside its
        // top edge; its left is clamped to keep it on screen.
        Canvas.SetTop(SizeBadge, top >= SizeBadge.DesiredSize.Height + 6 ? top - SizeBadge.DesiredSize.Height - 6 : top + 6);
    }

    private static void SetRectangle(Rectangle rectangle, double left, double top, double width, double height)
    {
        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        rectangle.Width = width;
        rectangle.Height = height;
    }

    private void Refresh()
    {
        // Central redraw after any change: colour controls, shades, image frame and preview at the
        // crop, text layer, button states, then chrome and toolbar, which read the same crop and
        // selection.
        if (_document is not { } document) return;
        RefreshColorControls();
        UpdateSelection(document.Crop);
        Point origin = ToDip(new Point(document.Crop.X, document.Crop.Y));
        Canvas.SetLeft(ImageFrame, origin.X);
        Canvas.SetTop(ImageFrame, origin.Y);
        ImageFrame.Width = document.Crop.Width / ScaleX;
        ImageFrame.Height = document.Crop.Height / ScaleY;
        // Passes the Id of the annotation open in the text editor, or null when none is open.
        EditedImage.Source = document.Preview(_textEditor is not null ? _textItem?.Id : null);
        Canvas.SetLeft(_textLayer, origin.X);
        Canvas.SetTop(_textLayer, origin.Y);
        _textLayer.Width = ImageFrame.Width;
        _textLayer.Height = ImageFrame.Height;
        UndoButton.IsEnabled = document.CanUndo;
        RedoButton.IsEnabled = document.CanRedo;
        DeleteButton.IsEnabled = document.Find(_selectedId) is not null;
        // Scroll capture needs a crop at least 16 pixels wide and 32 tall, the same limits
        // ScrollCaptureButton_Click checks.
        if (ScrollCaptureButton is not null)
            ScrollCaptureButton.IsEnabled = document.Crop.Width >= 16 && document.Crop.Height >= 32;
        DrawChrome();
        PositionEditorChrome();
    }

    private void PositionEditorChrome()
    {
        // The toolbar is limited to the root width minus 16 so it can wrap, and is measured to get
        // its size before placement.
        EditorToolbar.MaxWidth = Math.Max(1, CaptureRoot.ActualWidth - 16);
        EditorToolbar.Measure(new Size(EditorToolbar.MaxWidth, double.PositiveInfinity));
        double toolbarWidth = EditorToolbar.DesiredSize.Width;
        double toolbarHeight = EditorToolbar.DesiredSize.Height;
        Rect crop = CropRect;
        // Centres the toolbar under the crop, clamped to 8-DIP margins. Example: crop at 100 DIP,
        // 200 wide, toolbar 400 wide gives 0, which clamps to 8.
        double left = crop.Left / ScaleX + (crop.Width / ScaleX - toolbarWidth) / 2;
        left = Math.Clamp(left, 8, Math.Max(8, CaptureRoot.ActualWidth - toolbarWidth - 8));
        double below = crop.Bottom / ScaleY + 12;
        // The toolbar goes 12 DIP below the crop if it fits above the bottom margin, otherwise 12
        // DIP above the crop, then is clamped on screen.
        double top = below + toolbarHeight <= CaptureRoot.ActualHeight - 8 ? below : crop.Top / ScaleY - toolbarHeight - 12;
        top = Math.Clamp(top, 8, Math.Max(8, CaptureRoot.ActualHeight - toolbarHeight - 8));
        // Rounding in pixel space and converting back puts the toolbar on whole device pixels.
        Canvas.SetLeft(EditorToolbar, Math.Round(left * ScaleX) / ScaleX);
        Canvas.SetTop(EditorToolbar, Math.Round(top * ScaleY) / ScaleY);
        if (OcrSidePanel.Visibility == Visibility.Visible) PositionOcrSidePanel();
    }

    private void PositionOcrSidePanel()
    {
        Rect crop = CropRect;
        // Skipped without a crop or before layout gives the root a size.
        if (crop.IsEmpty || CaptureRoot.ActualWidth <= 0 || CaptureRoot.ActualHeight <= 0) return;
        double cropLeft = crop.Left / ScaleX;
        double cropRight = crop.Right / ScaleX;
        double cropTop = crop.Top / ScaleY;
        double cropHeight = crop.Height / ScaleY;
        // Width is 360 unless the root is narrower than 384, then root width minus 24, never below
        // 260. Height follows the crop's height within 260 and root height minus 24; a 100-DIP
        // crop gives 260.
        double width = Math.Clamp(360.0, 260.0, Math.Max(260.0, CaptureRoot.ActualWidth - 24));
        double height = Math.Clamp(cropHeight, 260.0, Math.Max(260.0, CaptureRoot.ActualHeight - 24));
        OcrSidePanel.Width = width;
        OcrSidePanel.Height = height;
        double left;
        // The panel goes 12 DIP right of the crop if it fits, otherwise 12 DIP left of it,
        // otherwise against the right edge of the screen.
        if (cropRight + 12 + width <= CaptureRoot.ActualWidth - 8) left = cropRight + 12;
        else if (cropLeft - 12 - width >= 8) left = cropLeft - 12 - width;
        else left = Math.Clamp(CaptureRoot.ActualWidth - width - 12, 8, Math.Max(8, CaptureRoot.ActualWidth - width - 8));
        double top = Math.Clamp(cropTop, 8, Math.Max(8, CaptureRoot.ActualHeight - height - 8));
        Canvas.SetLeft(OcrSidePanel, Math.Round(left * ScaleX) / ScaleX);
        Canvas.SetTop(OcrSidePanel, Math.Round(top * ScaleY) / ScaleY);
    }

    /// <summary>
    /// Edge and corner handles get matching resize cursors; Move, Start, End and any other handle
    /// get SizeAll.
    /// </summary>
    private static Cursor HandleCursor(CaptureHandle handle) => handle switch
    {
        CaptureHandle.North or CaptureHandle.South => Cursors.SizeNS,
        CaptureHandle.East or CaptureHandle.West => Cursors.SizeWE,
        CaptureHandle.NorthWest or CaptureHandle.SouthEast => Cursors.SizeNWSE,
        CaptureHandle.NorthEast or CaptureHandle.SouthWest => Cursors.SizeNESW,
        _ => Cursors.SizeAll
    };

    private void DrawChrome()
    {
        // Rebuilt from scratch each time: crop frame and eight crop grips, an outline for the
        // selected annotation, and the mosaic marquee during a mosaic drag. Everything except the
        // grips ignores hit testing.
        _chrome.Children.Clear();
        if (_document is not { } document) return;
        Rect crop = CropRect;
        Point origin = ToDip(crop.TopLeft);
        Rectangle frame = new()
        {
            Width = crop.Width / ScaleX,
            Height = crop.Height / ScaleY,
            Stroke = new SolidColorBrush(Color.FromRgb(51, 136, 255)),
            StrokeThickness = 1,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(frame, origin.X);
        Canvas.SetTop(frame, origin.Y);
        _chrome.Children.Add(frame);
        foreach ((CaptureHandle handle, Point point) in HandlePoints(crop))
            AddGrip(handle, point, false);
        CaptureAnnotation? selected = document.Find(_selectedId);
        // Nothing is drawn for the selection while text is being edited.
        if (selected is not null && _textEditor is null)
        {
            Rect bounds = CaptureDocument.ItemBounds(selected);
            // Inflating by 4 times the scale in pixels puts the outline 4 DIP outside the item at
            // any DPI.
            bounds.Inflate(4 * ScaleX, 4 * ScaleY);
            Point topLeft = ToDip(bounds.TopLeft);
            Rectangle outline = new()
            {
                Width = bounds.Width / ScaleX,
                Height = bounds.Height / ScaleY,
                Stroke = Brushes.White,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                IsHitTestVisible = false
            };
            Canvas.SetLeft(outline, topLeft.X);
            Canvas.SetTop(outline, topLeft.Y);
            _chrome.Children.Add(outline);
            // Arrows get grips at both endpoints and rectangles get eight grips; other annotation
            // kinds only get the outline.
            if (selected.Tool == CaptureTool.Arrow)
            {
                AddGrip(CaptureHandle.Start, selected.Start, true);
                AddGrip(CaptureHandle.End, selected.End, true);
            }
            else if (selected.Tool == CaptureTool.Rectangle)
            {
                foreach ((CaptureHandle handle, Point point) in HandlePoints(CaptureDocument.ItemBounds(selected)))
                    AddGrip(handle, point, true);
            }
        }
        // A mosaic draft is not in the document until release, so this marquee is its only
        // feedback while dragging.
        if (_gesture == "mosaic" && _draft is not null)
        {
            // Building a Rect from two points normalises it, so a drag in any direction gives a
            // positive size.
            Rect area = new(ToDip(_draft.Start), ToDip(_draft.End));
            Rectangle marquee = new()
            {
                Width = area.Width,
                Height = area.Height,
                Stroke = Brushes.White,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(marquee, area.Left);
            Canvas.SetTop(marquee, area.Top);
            _chrome.Children.Add(marquee);
        }
    }

    /// <summary>
    /// Corners and edge midpoints, clockwise from the top-left.
    /// </summary>
    private static (CaptureHandle Handle, Point Point)[] HandlePoints(Rect rect) =>
    [
        (CaptureHandle.NorthWest, rect.TopLeft),
        (CaptureHandle.North, new Point(rect.Left + rect.Width / 2, rect.Top)),
        (CaptureHandle.NorthEast, rect.TopRight),
        (CaptureHandle.East, new Point(rect.Right, rect.Top + rect.Height / 2)),
        (CaptureHandle.SouthEast, rect.BottomRight),
        (CaptureHandle.South, new Point(rect.Left + rect.Width / 2, rect.Bottom)),
        (CaptureHandle.SouthWest, rect.BottomLeft),
        (CaptureHandle.West, new Point(rect.Left, rect.Top + rect.Height / 2))
    ];

    private void AddGrip(CaptureHandle handle, Point pixel, bool annotation)
    {
        // Annotation grips outside the crop are not drawn; crop grips always are, clamped on
        // screen.
        if (annotation && !CropRect.Contains(pixel)) return;
        Point dip = ToDip(pixel);
        // A 16-DIP transparent hit target centred on the point carries a small visible dot, so the
        // grip is easier to hit than it looks.
        Border grip = new()
        {
            Width = 16,
            Height = 16,
            Background = Brushes.Transparent,
            Cursor = HandleCursor(handle),
            Child = new Border
            {
                Width = annotation ? 7 : 6,
                Height = annotation ? 7 : 6,
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 136, 255)),
                BorderThickness = new Thickness(1)
            }
        };
        Canvas.SetLeft(grip, Math.Clamp(dip.X - 8, 0, Math.Max(0, CaptureRoot.ActualWidth - 16)));
        Canvas.SetTop(grip, Math.Clamp(dip.Y - 8, 0, Math.Max(0, CaptureRoot.ActualHeight - 16)));
        // Pressing a grip commits pending text and starts "resizeItem" for annotation grips or
        // "crop" with this handle; marking the event handled stops it bubbling past the grip.
        grip.MouseLeftButtonDown += (_, e) => Guard(() =>
        {
            CommitPendingText();
            StartGesture(annotation ? "resizeItem" : "crop", PixelPoint(e.GetPosition(CaptureRoot)), handle);
            e.Handled = true;
        });
        _chrome.Children.Add(grip);
    }

    private void EditorCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Guard(() =>
    {
        // && binds tighter than ||: return when there is no document, or when the press comes from
        // the focused text box, so clicks inside the editor only move its caret.
        if (_document is null || _textEditor?.IsKeyboardFocusWithin == true && e.OriginalSource is TextBox) return;
        CommitPendingText();
        CaptureRoot.Focus();
        Point point = ClampToCrop(PixelPoint(e.GetPosition(CaptureRoot)));
        // Holding Ctrl skips hit testing so a new shape can be started on top of an existing
        // annotation.
        CaptureAnnotation? hit = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || _activeTool is CaptureTool.Mosaic or CaptureTool.Eraser
            ? null : _document.HitTest(point, 5.0 * ScaleX);
        SelectItem(hit);
        if (hit is not null)
        {
            // A double click on text reopens it for editing; any other hit starts moving the item.
            if (hit.Tool == CaptureTool.Text && e.ClickCount == 2) BeginTextEntry(hit);
            else StartGesture("moveItem", point);
        }
        else if (_activeTool == CaptureTool.Text)
            BeginTextEntry(new CaptureAnnotation
            {
                Tool = CaptureTool.Text, Start = point, End = point, Color = ToolColor(CaptureTool.Text),
                FontSize = 18 * ScaleY, TextWidth = Math.Max(1, CropRect.Right - point.X)
            });
        else if (_activeTool == CaptureTool.Select) StartGesture("crop", point, CaptureHandle.Move);
        else
        {
            // Select-tool presses away from items move the crop; other tools start mosaic, erase
            // or draw.
            StartGesture(_activeTool == CaptureTool.Mosaic ? "mosaic" : _activeTool == CaptureTool.Eraser ? "erase" : "draw", point);
            // The draft must be created after StartGesture, which resets _draft. Arrows use stroke
            // 4, other tools 3.
            _draft = new() { Tool = _activeTool, Start = point, End = point, Color = ToolColor(_activeTool), StrokeWidth = _activeTool == CaptureTool.Arrow ? 4 : 3 };
            // Erasing once at the press means a click without moving still erases.
            if (_activeTool == CaptureTool.Eraser) _document.Erase(point, 14.0 * ScaleX);
        }
        Refresh();
        e.Handled = true;
    });

    /// <summary>
    /// Editing moves and releases reach the CaptureRoot handlers through mouse capture; these
    /// bodies are empty.
    /// </summary>
    private void EditorCanvas_MouseMove(object sender, MouseEventArgs e) { }
    private void EditorCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }

    private void StartGesture(string kind, Point point, CaptureHandle handle = CaptureHandle.None)
    {
        if (_document is null) return;
        // Opens a document edit that FinishGesture later commits or CancelGesture rolls back;
        // every start needs one of the two.
        _document.Begin();
        _gesture = kind;
        _handle = handle;
        _dragStart = _lastErase = point;
        // Crop and selected item are snapshotted so each move is applied to the state at drag
        // start.
        _dragCrop = _document.Crop;
        _dragItem = _document.Find(_selectedId);
        _draft = null;
        ColorPopup.IsOpen = false;
        CaptureRoot.Focus();
        // Capturing the mouse keeps moves and the release coming while the pointer is outside the
        // window.
        CaptureRoot.CaptureMouse();
    }

    private void UpdateGesture(Point point)
    {
        if (_document is null) return;
        // The total offset from drag start, rounded to whole pixels.
        Vector delta = new(Math.Round(point.X - _dragStart.X), Math.Round(point.Y - _dragStart.Y));
        // The crop is recomputed from the snapshot with the dragged handle, bounded by the
        // original image size.
        if (_gesture == "crop") _document.SetCrop(CaptureDocument.AdjustCrop(_dragCrop, _handle, delta, _document.Original.PixelWidth, _document.Original.PixelHeight));
        else if (_gesture == "moveItem" && _dragItem is not null)
        {
            // With no movement the unchanged snapshot is put back, so a plain click leaves the
            // item where it was.
            if (delta.LengthSquared == 0) _document.Put(_dragItem);
            else _document.Put(_dragItem.Move(ClampMovement(_dragItem, delta)));
        }
        else if (_gesture == "resizeItem" && _dragItem is not null)
        {
            point = ClampToCrop(point);
            if (_handle == CaptureHandle.Start) _document.Put(_dragItem with { Start = point });
            else if (_handle == CaptureHandle.End) _document.Put(_dragItem with { End = point });
            else
            {
                // Rectangles resize through the same AdjustCrop rules, applied to the item's pixel
                // rect; rects under 4 pixels are not resized.
                Int32Rect rect = CaptureDocument.PixelRect(_dragItem.Start, _dragItem.End, _document.Bounds);
                if (rect.Width >= 4 && rect.Height >= 4)
                {
                    Int32Rect adjusted = CaptureDocument.AdjustCrop(rect, _handle, delta, _document.Original.PixelWidth, _document.Original.PixelHeight);
                    // Start becomes the top-left and End the bottom-right, whichever way the
                    // rectangle was first drawn.
                    _document.Put(_dragItem with { Start = new Point(adjusted.X, adjusted.Y), End = new Point(adjusted.X + adjusted.Width, adjusted.Y + adjusted.Height) });
                }
            }
        }
        else if ((_gesture == "draw" || _gesture == "mosaic") && _draft is not null)
        {
            point = ClampToCrop(point);
            // Shift snaps an arrow to the nearest multiple of 45° and keeps its length. Example:
            // vector (100,30) is about 16.7°, rounds to 0°, and ends about 104.4 pixels straight
            // right, clamped to the crop.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _draft.Tool == CaptureTool.Arrow)
            {
                Vector vector = point - _draft.Start;
                double angle = Math.Round(Math.Atan2(vector.Y, vector.X) / (Math.PI / 4)) * (Math.PI / 4);
                point = ClampToCrop(_draft.Start + new Vector(Math.Cos(angle), Math.Sin(angle)) * vector.Length);
            }
            _draft = _draft with { End = point };
            // A draw draft is put into the document on each move so the preview shows it; a mosaic
            // draft only feeds the marquee.
            if (_gesture == "draw") _document.Put(_draft);
        }
        else if (_gesture == "erase")
        {
            point = ClampToCrop(point);
            Vector move = point - _lastErase;
            // Erases along the segment in steps of at most 5 DIP so fast moves leave no gaps.
            // Example at scale 1: a 23-pixel move takes ceil(23/5) = 5 steps of 4.6 pixels; no
            // movement takes 0.
            int steps = (int)Math.Ceiling(move.Length / Math.Max(1, 5 * ScaleX));
            bool changed = false;
            for (int step = 1; step <= steps; step++)
                changed |= _document.Erase(_lastErase + move * (step / (double)steps), 14 * ScaleX);
            _lastErase = point;
            // Erasing refreshes only the preview, at most once per frame, and returns before the
            // full Refresh.
            if (changed) QueueEraserFrame();
            return;
        }
        Refresh();
    }

    private Vector ClampMovement(CaptureAnnotation item, Vector delta)
    {
        Rect bounds = CaptureDocument.ItemBounds(item), crop = CropRect;
        // Limits the move so the item's bounds stay inside the crop. Each range includes 0, so an
        // item already past an edge may stay put or move inward but not further out: item left -5
        // with crop left 0 gives minX 0.
        double minX = Math.Min(0, crop.Left - bounds.Left), maxX = Math.Max(0, crop.Right - bounds.Right);
        double minY = Math.Min(0, crop.Top - bounds.Top), maxY = Math.Max(0, crop.Bottom - bounds.Bottom);
        return new Vector(Math.Clamp(delta.X, minX, maxX), Math.Clamp(delta.Y, minY, maxY));
    }

    private void FinishGesture(Point point)
    {
        if (_document is null) return;
        // Applies the release position as a final move before deciding what to keep.
        UpdateGesture(point);
        CancelEraserFrame();
        if (_gesture == "draw" && _draft is not null)
        {
            Rect rect = new(_draft.Start, _draft.End);
            // Drafts under 4 pixels (arrow length, or rectangle width or height) are discarded
            // with Cancel; larger ones are selected.
            if (_draft.Tool == CaptureTool.Arrow ? (_draft.End - _draft.Start).Length < 4 : rect.Width < 4 || rect.Height < 4) _document.Cancel();
            else SelectItem(_draft);
        }
        else if (_gesture == "mosaic" && _draft is not null)
        {
            // The document builds the mosaic annotation from the dragged corners; when it returns
            // null the edit is cancelled.
            CaptureAnnotation? mosaic = _document.Mosaic(_draft.Start, _draft.End);
            if (mosaic is not null) { _document.Put(mosaic); SelectItem(mosaic); }
            else _document.Cancel();
        }
        else if (_gesture == "resizeItem" && _document.Find(_selectedId) is { Tool: CaptureTool.Arrow } arrow && (arrow.End - arrow.Start).Length < 4)
            _document.Cancel();
        // Commit is called in every case, including after Cancel.
        _document.Commit();
        _gesture = null;
        _draft = null;
        _dragItem = null;
        CaptureRoot.ReleaseMouseCapture();
        Refresh();
    }

    private void CancelGesture()
    {
        CancelEraserFrame();
        _document?.Cancel();
        _gesture = null;
        _draft = null;
        _dragItem = null;
        // A cancelled region drag goes back to the fully dimmed screen with the shades zeroed and
        // the border and badge hidden.
        if (_selectionStart is not null)
        {
            _selectionStart = null;
            FullShade.Visibility = Visibility.Visible;
            SelectionBorder.Visibility = SizeBadge.Visibility = Visibility.Collapsed;
            foreach (Rectangle shade in new[] { TopShade, LeftShade, RightShade, BottomShade })
                shade.Width = shade.Height = 0;
        }
        CaptureRoot.ReleaseMouseCapture();
        Refresh();
    }

    private void QueueEraserFrame()
    {
        // Many erase moves in one frame share one subscription, so the preview is rebuilt at most
        // once per rendered frame.
        if (_eraserFrameQueued) return;
        _eraserFrameQueued = true;
        CompositionTarget.Rendering += RenderEraserFrame;
    }

    private void CancelEraserFrame()
    {
        if (!_eraserFrameQueued) return;
        CompositionTarget.Rendering -= RenderEraserFrame;
        _eraserFrameQueued = false;
    }

    private void RenderEraserFrame(object? sender, EventArgs e)
    {
        // Unsubscribing first makes this run once per queue; the preview updates only if the erase
        // drag is still active.
        CancelEraserFrame();
        Guard(() =>
        {
            if (_gesture == "erase" && _document is not null)
                EditedImage.Source = _document.Preview(null);
        });
    }

    private void BeginTextEntry(CaptureAnnotation item)
    {
        _textItem = item;
        _selectedId = item.Id;
        // The text layer's origin is the crop's top-left, so the start is taken relative to the
        // crop before converting to DIPs. Example: crop left 200, start x 500, scale 2 gives 150.
        Point viewPoint = ToDip(item.Start - new Vector(CropRect.Left, CropRect.Top));
        _textEditor = new TextBox
        {
            Text = item.Text,
            MinWidth = 12,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(item.Color),
            CaretBrush = new SolidColorBrush(item.Color),
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = item.FontSize / ScaleY,
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = item.TextWidth > 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxWidth = item.TextWidth > 0 ? Math.Max(12, item.TextWidth / ScaleX) : double.PositiveInfinity,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Border editorBox = new()
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(51, 136, 255)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255)),
            Child = _textEditor
        };
        // Offset by -1 DIP for the border so the text lines up with where the annotation renders.
        Canvas.SetLeft(editorBox, viewPoint.X - 1);
        Canvas.SetTop(editorBox, viewPoint.Y - 1);
        _textLayer.Children.Add(editorBox);
        _textEditor.PreviewKeyDown += TextEditor_KeyDown;
        // Refresh runs with the editor set, so the preview receives this item's Id and no
        // selection outline is drawn.
        Refresh();
        _textEditor.Focus();
        _textEditor.CaretIndex = _textEditor.Text.Length;
    }

    private void TextEditor_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape drops the editor and leaves the document unchanged; Ctrl+Enter commits; plain
        // Enter adds a line through AcceptsReturn.
        if (e.Key == Key.Escape)
        {
            Guard(() =>
            {
                RemoveTextEditor();
                Refresh();
                CaptureRoot.Focus();
            });
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Guard(() =>
            {
                CommitPendingText();
                CaptureRoot.Focus();
            });
            e.Handled = true;
        }
    }

    private void CommitPendingText()
    {
        // Returns at once when no editor is open, so handlers can call it before any other action.
        if (_textEditor is null || _textItem is null || _document is null) return;
        // Line breaks are normalised from CRLF to LF before storing.
        string text = _textEditor.Text.Replace("\r\n", "\n");
        CaptureAnnotation item = _textItem with { Text = text };
        RemoveTextEditor();
        _document.Begin();
        // In one edit, blank text removes the annotation and non-blank text puts it and selects
        // it.
        if (string.IsNullOrWhiteSpace(text)) { _document.Remove(item.Id); SelectItem(null); }
        else { _document.Put(item); SelectItem(item); }
        _document.Commit();
        Refresh();
    }

    private void RemoveTextEditor()
    {
        // Unhooks the key handler and clears the layer; the document is not touched.
        if (_textEditor is not null) _textEditor.PreviewKeyDown -= TextEditor_KeyDown;
        _textLayer.Children.Clear();
        _textEditor = null;
        _textItem = null;
    }

    private void Escape()
    {
        // Each Escape closes only the innermost open thing: OCR panel, colour popup, text editor,
        // active drag, then the selection. With none open, or before a document exists, it cancels
        // the capture.
        if (_document is null) { CancelCapture(); return; }
        if (OcrSidePanel.Visibility == Visibility.Visible)
        {
            CloseOcrPanel();
            CaptureRoot.Focus();
            return;
        }
        if (ColorPopup.IsOpen) { ColorPopup.IsOpen = false; return; }
        if (_textEditor is not null) { RemoveTextEditor(); Refresh(); CaptureRoot.Focus(); return; }
        if (_gesture is not null || _selectionStart is not null) CancelGesture();
        else if (_selectedId is not null) { SelectItem(null); Refresh(); }
        else CancelCapture();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e) => Guard(() =>
    {
        // Keys are ignored while the text editor is open or an IME is composing.
        if (_textEditor is not null || e.Key == Key.ImeProcessed) return;
        // While the OCR result box has focus, only Escape is handled, so other keys stay in the
        // box.
        if (OcrSidePanel.Visibility == Visibility.Visible && OcrResultBox.IsKeyboardFocusWithin)
        {
            if (e.Key == Key.Escape)
            {
                CloseOcrPanel();
                CaptureRoot.Focus();
                e.Handled = true;
            }
            return;
        }
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (e.Key == Key.Escape) Escape();
        else
        {
            // Shortcuts are ignored during a drag so they cannot interleave with the open document
            // edit.
            if (_gesture is not null) return;
            if (control && e.Key == Key.Z && !shift) UndoButton_Click(sender, e);
            else if (control && (e.Key == Key.Y || e.Key == Key.Z && shift)) RedoButton_Click(sender, e);
            else if (e.Key == Key.Delete || e.Key == Key.Back) DeleteSelected();
            else if (e.Key == Key.Enter) DoneButton_Click(sender, e);
            else if (_document is not null && e.Key is >= Key.Left and <= Key.Down)
            {
                // Arrow keys move 1 pixel, or 10 with Shift. A selected item moves within the
                // crop; without one the crop changes through AdjustCrop with the East handle, or
                // the Move handle when Ctrl is held.
                int step = shift ? 10 : 1;
                Vector delta = new(e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0, e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0);
                _document.Begin();
                if (_document.Find(_selectedId) is { } item) _document.Put(item.Move(ClampMovement(item, delta)));
                else _document.SetCrop(CaptureDocument.AdjustCrop(_document.Crop, control ? CaptureHandle.Move : CaptureHandle.East, delta, _document.Original.PixelWidth, _document.Original.PixelHeight));
                _document.Commit();
                Refresh();
            }
            else return;
        }
        e.Handled = true;
    });

    private void ToolButton_Checked(object sender, RoutedEventArgs e) => Guard(() =>
    {
        // The tool comes from the radio button's Tag parsed as a CaptureTool; other senders or
        // tags are ignored.
        if (sender is not RadioButton { Tag: string tag } || !Enum.TryParse(tag, out CaptureTool tool)) return;
        CommitPendingText();
        _activeTool = tool;
        // The null checks cover Checked events raised before these named elements are assigned.
        if (EditorCanvas is not null)
        {
            EditorCanvas.Cursor = tool == CaptureTool.Select ? Cursors.SizeAll : Cursors.Cross;
            // Choosing a drawing tool clears the selection so new colour picks apply to the tool.
            if (tool != CaptureTool.Select) SelectItem(null);
            else RefreshColorControls();
            if (ColorPopup is not null) ColorPopup.IsOpen = false;
            Refresh();
        }
    });

    private void ColorButton_Click(object sender, RoutedEventArgs e) => ColorPopup.IsOpen = !ColorPopup.IsOpen;

    private void ColorSwatch_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (sender is not Button { Tag: string value }) return;
        // The colour target is the annotation in the text editor, then the selected one, then the
        // active tool; only Rectangle, Arrow and Text take colours.
        CaptureAnnotation? item = _textItem ?? _document?.Find(_selectedId);
        CaptureTool tool = item?.Tool ?? _activeTool;
        if (tool is not (CaptureTool.Rectangle or CaptureTool.Arrow or CaptureTool.Text)) return;
        Color color = (Color)ColorConverter.ConvertFromString(value)!;
        // The pick also becomes the default colour for that tool.
        _toolColors[tool] = color;
        if (_textEditor is not null && _textItem is not null)
        {
            // During text entry the colour goes onto the pending item and the TextBox, and reaches
            // the document when the text is committed.
            _textItem = _textItem with { Color = color };
            _textEditor.Foreground = new SolidColorBrush(color);
            _textEditor.CaretBrush = new SolidColorBrush(color);
        }
        else if (_document?.Find(_selectedId) is { } selected && selected.Tool != CaptureTool.Mosaic)
        {
            // A selected annotation is recoloured in its own edit so it can be undone.
            _document.Begin();
            _document.Put(selected with { Color = color });
            _document.Commit();
            Refresh();
        }
        RefreshColorControls();
        ColorPopup.IsOpen = false;
        if (_textEditor is not null) _textEditor.Focus();
        else CaptureRoot.Focus();
    });

    private void SelectItem(CaptureAnnotation? item)
    {
        _selectedId = item?.Id;
        RefreshColorControls();
    }

    private void RefreshColorControls()
    {
        if (CurrentColorSwatch is null || ColorButton is null) return;
        CaptureAnnotation? colorItem = _textItem ?? _document?.Find(_selectedId);
        Color color = colorItem?.Color ?? ToolColor(_activeTool);
        // The brush is replaced only when the colour changed; the button is enabled only for
        // colourable tools.
        if (CurrentColorSwatch.Background is not SolidColorBrush swatch || swatch.Color != color)
            CurrentColorSwatch.Background = new SolidColorBrush(color);
        CaptureTool colorTool = colorItem?.Tool ?? _activeTool;
        ColorButton.IsEnabled = colorTool is CaptureTool.Rectangle or CaptureTool.Arrow or CaptureTool.Text;
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        CommitPendingText();
        // Text is committed and any drag cancelled first so no edit is open when undoing; the
        // selection is cleared because its Id may no longer exist.
        CancelGesture();
        _document?.Undo();
        SelectItem(null);
        Refresh();
        CaptureRoot.Focus();
    });
    private void RedoButton_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        CommitPendingText();
        CancelGesture();
        _document?.Redo();
        SelectItem(null);
        Refresh();
        CaptureRoot.Focus();
    });
    private void DeleteButton_Click(object sender, RoutedEventArgs e) => Guard(DeleteSelected);

    private void DeleteSelected()
    {
        // Does nothing while text is being edited or when nothing is selected.
        if (_textEditor is null && _document is not null && _selectedId is { } id)
        {
            _document.Begin();
            _document.Remove(id);
            _document.Commit();
            SelectItem(null);
            Refresh();
            CaptureRoot.Focus();
        }
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        // Refused during a drag; otherwise pending text is committed and the other result kinds
        // are cleared, so the host gets only the rendered image.
        if (_document is null || _gesture is not null) return;
        CommitPendingText();
        ScrollCaptureRegion = null;
        OcrRequested = false;
        ResultImage = _document.Render(null);
        ColorPopup.IsOpen = false;
        if (SelectionCompleted is { } callback) callback(true);
        else DialogResult = true;
    });

    private async void OcrCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        // An earlier run is cancelled, the panel is reset and shown with its loading mask, and the
        // rendered crop is recognised with a fresh token.
        if (_document is null || _gesture is not null) return;
        CommitPendingText();
        ColorPopup.IsOpen = false;
        CancelOcr();
        _ocrCts = new CancellationTokenSource();
        CancellationToken cancellationToken = _ocrCts.Token;
        _ocrRawText = string.Empty;
        _ocrMerged = false;
        OcrMergeButton.Content = LocalizationService.T("合并换行");
        OcrMergeButton.IsEnabled = false;
        OcrCopyButton.IsEnabled = false;
        OcrStatsText.Text = string.Empty;
        OcrFeedbackText.Text = string.Empty;
        OcrResultBox.Text = string.Empty;
        OcrLoadingMask.Visibility = Visibility.Visible;
        OcrSidePanel.Visibility = Visibility.Visible;
        PositionOcrSidePanel();
        try
        {
            OcrResult result = await OcrService.Shared.RecognizeAsync(_document.Render(null), cancellationToken);
            // A result from a cancelled run or for a closed panel is dropped.
            if (cancellationToken.IsCancellationRequested || OcrSidePanel.Visibility != Visibility.Visible) return;
            OcrLoadingMask.Visibility = Visibility.Collapsed;
            _ocrRawText = result.Text;
            if (string.IsNullOrWhiteSpace(_ocrRawText))
            {
                OcrStatsText.Text = LocalizationService.T("未识别到文字");
                OcrFeedbackText.Text = LocalizationService.T("未识别到文字，请尝试框选更清晰的区域");
                return;
            }
            OcrResultBox.Text = _ocrRawText;
            OcrCopyButton.IsEnabled = true;
            OcrMergeButton.IsEnabled = true;
            // Lines are counted by splitting on \n, and characters exclude newlines: "ab\ncd"
            // gives 2 lines and 4 characters.
            int lineCount = _ocrRawText.Split('\n').Length;
            OcrStatsText.Text = LocalizationService.F("{0} 行 · {1} 字", lineCount, _ocrRawText.Replace("\n", "").Length);
            OcrFeedbackText.Text = $"{result.Elapsed.TotalMilliseconds:0}ms";
            OcrResultBox.Focus();
            OcrResultBox.SelectAll();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (cancellationToken.IsCancellationRequested) return;
            OcrLoadingMask.Visibility = Visibility.Collapsed;
            OcrFeedbackText.Text = LocalizationService.F("文字识别失败：{0}", ex.Message);
        }
    }

    private void OcrMergeButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_ocrRawText)) return;
        _ocrMerged = !_ocrMerged;
        // Always derives from the raw text, so toggling back restores the original breaks; any
        // edits made in the box are overwritten.
        OcrResultBox.Text = _ocrMerged ? OcrService.MergeLineBreaks(_ocrRawText) : _ocrRawText;
        OcrMergeButton.Content = _ocrMerged ? LocalizationService.T("恢复换行") : LocalizationService.T("合并换行");
    }

    private void OcrCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies the box's current text, including edits; a COMException while the clipboard is
        // held elsewhere shows a retry message instead.
        string text = OcrResultBox.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            Clipboard.SetText(text);
            OcrFeedbackText.Text = LocalizationService.T("已复制到剪贴板");
        }
        catch (COMException)
        {
            OcrFeedbackText.Text = LocalizationService.T("剪贴板暂时被占用，请重试。");
        }
    }

    private void OcrCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseOcrPanel();
        CaptureRoot.Focus();
    }

    private void OcrSidePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses inside the panel are marked handled so they do not bubble on to parent handlers.
        e.Handled = true;
    }
    private void CloseOcrPanel()
    {
        CancelOcr();
        OcrSidePanel.Visibility = Visibility.Collapsed;
        OcrLoadingMask.Visibility = Visibility.Collapsed;
    }

    private void CancelOcr()
    {
        // Cancels and disposes the current source; a running recognition checks its own token copy
        // after the await.
        _ocrCts?.Cancel();
        _ocrCts?.Dispose();
        _ocrCts = null;
    }

    private void ScrollCaptureButton_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        if (_document is null || _gesture is not null) return;
        // Same minimum size as the button's enable rule in Refresh.
        if (_document.Crop.Width < 16 || _document.Crop.Height < 32) return;
        CommitPendingText();
        Int32Rect crop = _document.Crop;
        // Offsets the crop by the captured screen's pixel origin to get screen coordinates; screen
        // X 1920 and crop X 100 give 2020. Only the rectangles are passed, not the annotations.
        var cropBounds = new System.Drawing.Rectangle(_capturedScreen.PixelBounds.X + crop.X,
            _capturedScreen.PixelBounds.Y + crop.Y, crop.Width, crop.Height);
        ResultImage = null;
        OcrRequested = false;
        ScrollCaptureRegion = new ScrollCaptureRegion(cropBounds, _capturedScreen.PixelBounds);
        ColorPopup.IsOpen = false;
        if (SelectionCompleted is { } callback) callback(true);
        else DialogResult = true;
    });

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CancelCapture();
    /// <summary>
    /// Stops any drag and OCR, then reports false through the callback, through DialogResult while
    /// visible, or by closing the window.
    /// </summary>
    private void CancelCapture()
    {
        CancelEraserFrame();
        CloseOcrPanel();
        _gesture = null;
        _selectionStart = null;
        CaptureRoot.ReleaseMouseCapture();
        ColorPopup.IsOpen = false;
        if (SelectionCompleted is { } callback) callback(false);
        else if (IsVisible) DialogResult = false;
        else Close();
    }
    /// <summary>
    /// A right-click does the same as Escape.
    /// </summary>
    private void CaptureRoot_MouseRightButtonDown(object sender, MouseButtonEventArgs e) => Guard(() => { Escape(); e.Handled = true; });
}
