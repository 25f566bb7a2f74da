/*
 * Confirmation dialog for clearing shelf items. The constructor fills localized text from a
 * ShelfClearSummary. Once loaded, the window is pulled back inside its monitor's working area.
 * Confirm_Click closes it with DialogResult set to true.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DranoRen.App.Services;

namespace DranoRen.App;

/// <summary>
/// Counts shown by the dialog; a TemporaryFileCount of zero hides the deletion warning panel.
/// </summary>
internal sealed record ShelfClearSummary(int ItemCount, int TemporaryFileCount);

public partial class ClearShelfWindow : Window
{
    internal ClearShelfWindow(ShelfClearSummary summary, bool selectedOnly = false)
    {
        InitializeComponent();
        // The selected-only variant replaces the title, heading and confirm label; otherwise the
        // XAML defaults stay.
        if (selectedOnly)
        {
            Title = HeadingText.Text = LocalizationService.T("移除选中的项目？");
            ConfirmButton.Content = LocalizationService.T("移除");
        }
        SummaryText.Text = LocalizationService.F("将从收纳架移除 {0} 个项目（含文件组内的内容）。", summary.ItemCount);
        WarningText.Text = LocalizationService.F(
            "其中 {0} 个临时图片 / 视频文件将被删除。此操作无法撤销，请先保存需要保留的内容。",
            summary.TemporaryFileCount
        );
        WarningPanel.Visibility = summary.TemporaryFileCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            KeepOnWorkingArea();
            CancelButton.Focus();
        };
    }

    private void KeepOnWorkingArea()
    {
        // Screen bounds and PointToScreen use device pixels while Left, Top and ActualWidth use
        // DIPs, so the size is scaled up and the pixel shift is divided back down. At scale 1.5 a
        // 400-DIP window is 600 px, so in a work area ending at 1920 an origin of 1500 clamps to
        // 1320 and Left moves by -120. Math.Max stops the upper bound from falling below the lower
        // one when the window is wider than the area.
        var workArea = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        var origin = PointToScreen(new Point());
        var dpi = VisualTreeHelper.GetDpi(this);
        Left += (Math.Clamp(origin.X, workArea.Left,
            Math.Max(workArea.Left, workArea.Right - ActualWidth * dpi.DpiScaleX)) - origin.X) / dpi.DpiScaleX;
        Top += (Math.Clamp(origin.Y, workArea.Top,
            Math.Max(workArea.Top, workArea.Bottom - ActualHeight * dpi.DpiScaleY)) - origin.Y) / dpi.DpiScaleY;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
