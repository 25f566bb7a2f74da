/*
 * Time-grouped shelf rows are built from a filtered item list. ShelfBrowser.Refresh filters and
 * sorts the items, assigns each to one of three ShelfGroup headers, and updates the flat Rows
 * collection in place by moving, inserting and trimming. Each group's Title combines a collapse
 * glyph, a localized label and the count, and is announced only when Refresh is called.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using DranoRen.App.Models;
using DranoRen.App.Services;

namespace DranoRen.App.ViewModels;

public sealed class ShelfGroup : INotifyPropertyChanged
{
    public int Index { get; init; }
    public bool IsCollapsed { get; set; }
    public int Count { get; set; }

    /// <summary>
    /// Setting IsCollapsed or Count raises no notification; the title updates only when Refresh is
    /// called.
    /// </summary>
    public string Title =>
        $"{(IsCollapsed ? "›" : "⌄")}  {LocalizationService.T(Index switch { 0 => "最近 6 小时", 1 => "今天", _ => "更早" })}  ·  {Count}";

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
}

internal sealed class ShelfBrowser
{
    public ObservableCollection<object> Rows { get; } = [];
    public ShelfGroup[] Groups { get; } =
    [
        new() { Index = 0 }, new() { Index = 1 }, new() { Index = 2 }
    ];
    public IReadOnlyList<ShelfItem> Matches { get; private set; } = [];

    /// <summary>
    /// Example with now at 03:00: an item added at 22:00 the day before is in group 0 since it is
    /// within six hours, one added at 01:00 is also 0, and one added at 20:00 the day before is
    /// group 2.
    /// </summary>
    internal static int GroupIndex(DateTime addedAt, DateTime now) =>
        addedAt >= now.AddHours(-6) ? 0 : addedAt >= now.Date ? 1 : 2;

    /// <summary>
    /// The important flag applies only to the top-level item; a stack also matches when any child
    /// matches the query and kind, whether or not the stack itself matches them. An empty query
    /// matches every name.
    /// </summary>
    internal static bool MatchesFilter(ShelfItem item, string query, string kind, bool important) =>
        (!important || item.IsImportant) &&
        (((kind switch
        {
            "Images" => item.Kind is ShelfItemKind.Image or ShelfItemKind.Gif or ShelfItemKind.Video,
            "Videos" => item.IsVideo,
            "Files" => item.Kind is ShelfItemKind.File or ShelfItemKind.Folder or ShelfItemKind.Stack,
            _ => true
        }) &&
        (item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
         item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
         Path.GetFileName(item.SourcePath).Contains(query, StringComparison.OrdinalIgnoreCase))) ||
         (item.IsStack && item.Children.Any(child => MatchesFilter(child, query, kind, false))));

    public void Refresh(IEnumerable<ShelfItem> items, string query, string kind, bool important, DateTime now)
    {
        query = query.Trim();
        // Items are ordered newest first before grouping, so rows within each group keep that
        // order.
        Matches = items.Where(item => MatchesFilter(item, query, kind, important)).OrderByDescending(item => item.AddedAt).ToArray();
        var rows = new List<object>();
        foreach (var group in Groups)
        {
            var inGroup = Matches.Where(item => GroupIndex(item.AddedAt, now) == group.Index).ToArray();
            group.Count = inGroup.Length;
            group.Refresh();
            // Empty groups emit no header, while a collapsed group emits its header without its
            // items.
            if (inGroup.Length == 0)
            {
                continue;
            }

            rows.Add(group);
            if (!group.IsCollapsed)
            {
                rows.AddRange(inGroup);
            }
        }

        // Existing row objects are moved rather than recreated, so bound containers are reused; a
        // missing row is inserted at its position.
        for (var index = 0; index < rows.Count; index++)
        {
            if (index >= Rows.Count || Rows[index] != rows[index])
            {
                var existing = Rows.IndexOf(rows[index]);
                if (existing >= index)
                {
                    Rows.Move(existing, index);
                }
                else
                {
                    Rows.Insert(index, rows[index]);
                }
            }
        }

        // Rows left after the new sequence are removed from the end.
        while (Rows.Count > rows.Count)
        {
            Rows.RemoveAt(Rows.Count - 1);
        }
    }
}
