/*
 * Dialog for deleting a shelf that shows the shelf name, the item count and a temporary-file
 * warning. It lets the user choose to move the items to one of the given destination shelves
 * instead. The caller reads DestinationId after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DranoRen.App.Models;
using DranoRen.App.Services;

namespace DranoRen.App;

public partial class DeleteShelfWindow : Window
{
    /// <summary>
    /// Null unless the migrate option is checked and the picker's selected value is a string.
    /// </summary>
    public string? DestinationId => MigrateOption.IsChecked == true ? DestinationPicker.SelectedValue as string : null;

    public DeleteShelfWindow(string name, int count, int temporaryCount,
        IEnumerable<ShelfDefinition> destinations)
    {
        InitializeComponent();
        SummaryText.Text = LocalizationService.F("Shelves.DeleteSummary", name, count);
        WarningText.Text = LocalizationService.F("Shelves.DeleteWarning", temporaryCount);
        // ToArray takes a snapshot, so later changes to the caller's sequence do not reach the
        // picker.
        DestinationPicker.ItemsSource = destinations.ToArray();
        DestinationPicker.SelectedValue = "default";
        Loaded += delegate { KeepOnWorkingArea(); };
    }

    private void KeepOnWorkingArea()
    {
        // Moves the window by the device-pixel distance needed to bring its top-left corner inside
        // the monitor's working area, divided by the DPI scale to get DIPs.
        var workArea = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        var origin = PointToScreen(new Point());
        var dpi = VisualTreeHelper.GetDpi(this);
        Left += (Math.Clamp(origin.X, workArea.Left,
            Math.Max(workArea.Left, workArea.Right - ActualWidth * dpi.DpiScaleX)) - origin.X) / dpi.DpiScaleX;
        Top += (Math.Clamp(origin.Y, workArea.Top,
            Math.Max(workArea.Top, workArea.Bottom - ActualHeight * dpi.DpiScaleY)) - origin.Y) / dpi.DpiScaleY;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Migrating with no destination chosen keeps the dialog open and moves focus to the picker
        // instead of confirming.
        if (MigrateOption.IsChecked == true && DestinationId is null)
        {
            DestinationPicker.Focus();
            return;
        }
        DialogResult = true;
    }
}
