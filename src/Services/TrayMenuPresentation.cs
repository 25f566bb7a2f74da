/*
 * Paints WinForms context menus in colors that follow ThemeService.IsDark. The colors are
 * properties evaluated on every paint, and Attach hooks Opening. Each time the menu opens, Prepare
 * recolors the strip and pads items, recursing through submenus. The render overrides then draw a
 * flat background, a one-pixel border, a hover fill, text colors and separator lines.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DranoRen.App.Services;

/// <summary>Themed native menu.</summary>
internal sealed class TrayMenuPresentation : ToolStripProfessionalRenderer
{
    private static Color Surface => ThemeService.IsDark ? Color.FromArgb(28, 30, 34) : Color.White;
    private static Color TextColor => ThemeService.IsDark ? Color.FromArgb(243, 244, 246) : Color.FromArgb(23, 24, 26);
    private static Color BorderColor => ThemeService.IsDark ? Color.FromArgb(46, 48, 52) : Color.FromArgb(230, 231, 235);
    private static Color Hover => ThemeService.IsDark ? Color.FromArgb(37, 40, 48) : Color.FromArgb(240, 241, 244);

    public static void Attach(ContextMenuStrip menu)
    {
        menu.Renderer = new TrayMenuPresentation();
        menu.ShowImageMargin = false;
        menu.Padding = new Padding(4);
        menu.Font = new Font("Segoe UI", 13f, GraphicsUnit.Pixel);
        // The menu owns the font created above and releases it when the menu is disposed.
        menu.Disposed += (_, _) => menu.Font.Dispose();
        // Preparing on every Opening lets a theme switch after Attach show up the next time the
        // menu opens.
        menu.Opening += (_, _) => Prepare(menu);
    }

    private static void Prepare(ToolStrip menu)
    {
        menu.BackColor = Surface;
        menu.ForeColor = TextColor;
        foreach (ToolStripItem item in menu.Items)
        {
            // Separators get 3px of vertical padding, and other items get 12px horizontal by 6px
            // vertical.
            item.Padding = item is ToolStripSeparator ? new Padding(0, 3, 0, 3) : new Padding(12, 6, 12, 6);
            if (item is ToolStripMenuItem child && child.HasDropDownItems)
            {
                // Submenus share the parent's renderer and font so they match it.
                child.DropDown.Renderer = menu.Renderer;
                child.DropDown.Font = menu.Font;
                Prepare(child.DropDown);
            }
        }
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Surface);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(BorderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Only a selected, enabled item gets the hover fill. Other items show the strip
        // background.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        using var brush = new SolidBrush(Hover);
        // The fill is inset 2px on each side.
        e.Graphics.FillRectangle(brush, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled text uses one fixed grey in both themes.
        e.TextColor = e.Item.Enabled ? TextColor : Color.FromArgb(113, 113, 122);
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = TextColor;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(BorderColor);
        // A line at mid-height, inset 8px from each end.
        e.Graphics.DrawLine(pen, 8, e.Item.Height / 2, e.Item.Width - 8, e.Item.Height / 2);
    }

    /// <summary>
    /// Left empty so no image margin is painted.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
}
