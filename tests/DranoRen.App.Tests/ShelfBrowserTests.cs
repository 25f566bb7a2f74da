/*
 * Tests ShelfBrowser's filtering and grouping against a fixed current time. Matches runs one
 * Refresh with a query, kind filter and important flag, then returns the sorted names of the
 * matches, so the assertions do not depend on their order. The grouping tests call GroupIndex
 * directly, and they check Rows after a group's collapsed state is toggled and Refresh runs again.
 */
using System.Globalization;
using DranoRen.App.Models;
using DranoRen.App.ViewModels;

namespace DranoRen.App.Tests;

public class ShelfBrowserTests
{
    private static readonly DateTime Now = new(2024, 5, 10, 15, 0, 0);

    /// <summary>
    /// Unless the caller says otherwise, every item is a File, is not important, and was added at
    /// the fixed current time.
    /// </summary>
    private static ShelfItem Item(string path, ShelfItemKind kind = ShelfItemKind.File, bool important = false, DateTime? addedAt = null, params ShelfItem[] children) =>
        new() { SourcePath = path, Kind = kind, IsImportant = important, AddedAt = addedAt ?? Now, Children = children };

    private static string[] Matches(ShelfItem[] items, string query = "", string kind = "All", bool important = false)
    {
        var browser = new ShelfBrowser();
        browser.Refresh(items, query, kind, important, Now);
        return [.. browser.Matches.Select(item => item.Name).Order()];
    }

    /// <summary>
    /// Gifs count as Images, while folders and stacks fall under Files; a stack appears once, under
    /// its own name, and its children are not listed separately.
    /// </summary>
    [Theory]
    [InlineData("Images", "a.png b.gif c.mp4")]
    [InlineData("Videos", "c.mp4")]
    [InlineData("Files", "d.txt e f.txt")]
    public void The_kind_filter_keeps_its_kinds(string kind, string expected)
    {
        ShelfItem[] items =
        [
            Item("a.png", ShelfItemKind.Image), Item("b.gif", ShelfItemKind.Gif), Item("c.mp4", ShelfItemKind.Video),
            Item("d.txt"), Item("e", ShelfItemKind.Folder), Item("f.txt", ShelfItemKind.Stack, children: [Item("f.txt"), Item("g.txt")])
        ];

        Assert.Equal(expected.Split(' '), Matches(items, kind: kind));
    }

    [Fact]
    public void A_query_finds_a_stack_by_its_child()
    {
        ShelfItem[] items = [Item("notes.txt", ShelfItemKind.Stack, children: [Item("notes.txt"), Item("Report.pdf")]), Item("photo.png")];

        // The query is trimmed and matched without regard to case: " report " finds Report.pdf
        // inside the stack, and the match returns the stack itself.
        Assert.Equal(["notes.txt"], Matches(items, query: " report "));
    }

    [Fact]
    public void Important_only_looks_at_the_top_item()
    {
        // The stack's important child does not make the stack count as important.
        ShelfItem[] items = [Item("kept.txt", important: true), Item("plain.txt"), Item("stack.txt", ShelfItemKind.Stack, children: [Item("stack.txt", important: true)])];

        Assert.Equal(["kept.txt"], Matches(items, important: true));
    }

    /// <summary>
    /// Group 0 holds items added within the last six hours, group 1 holds the rest of the same
    /// calendar day, and group 2 holds anything earlier. At 03:00, an item from 21:00 the previous
    /// day is still within six hours, so it lands in group 0.
    /// </summary>
    [Theory]
    [InlineData("2024-05-10 15:00", "2024-05-10 09:00", 0)]
    [InlineData("2024-05-10 15:00", "2024-05-10 08:59:59", 1)]
    [InlineData("2024-05-10 15:00", "2024-05-10 00:00", 1)]
    [InlineData("2024-05-10 15:00", "2024-05-09 23:59:59", 2)]
    [InlineData("2024-05-10 03:00", "2024-05-09 21:00", 0)]
    public void Items_fall_into_the_last_6_hours_today_or_older(string now, string addedAt, int group) =>
        Assert.Equal(group, ShelfBrowser.GroupIndex(DateTime.Parse(addedAt, CultureInfo.InvariantCulture), DateTime.Parse(now, CultureInfo.InvariantCulture)));

    [Fact]
    public void A_collapsed_group_hides_its_rows_and_empty_groups_are_left_out()
    {
        var recent = Item("recent.txt", addedAt: Now.AddHours(-1));
        var old = Item("old.txt", addedAt: Now.AddDays(-2));
        var browser = new ShelfBrowser();
        browser.Refresh([recent, old], "", "All", false, Now);

        // Collapsing takes effect at the next Refresh. The group header stays in Rows and its
        // Count still includes the hidden item, while the empty group 1 never appears.
        browser.Groups[0].IsCollapsed = true;
        browser.Refresh([recent, old], "", "All", false, Now);
        Assert.Equal([browser.Groups[0], browser.Groups[2], old], browser.Rows);
        Assert.Equal(1, browser.Groups[0].Count);

        browser.Groups[0].IsCollapsed = false;
        browser.Refresh([recent, old], "", "All", false, Now);
        Assert.Equal([browser.Groups[0], recent, browser.Groups[2], old], browser.Rows);
    }
}
