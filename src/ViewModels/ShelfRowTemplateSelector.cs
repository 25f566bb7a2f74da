/*
 * Picks the group header template for ShelfGroup rows and the item template for all other rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace DranoRen.App.ViewModels;

public sealed class ShelfRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ItemTemplate { get; set; }
    public DataTemplate? GroupTemplate { get; set; }
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) =>
        item is ShelfGroup ? GroupTemplate : ItemTemplate;
}
