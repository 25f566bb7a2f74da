/*
 * Tests ShelfWorkspaceService against an in-memory item list and a save callback that either
 * records each saved shelf list and current id or throws a preset error. Workspace builds each
 * service from the default shelf and a Work shelf, and it supplies the shelf limit through a
 * delegate. The tests check that create, rename, select, move and delete validate names and limits
 * and hand items between shelves. They also check that a save which throws leaves the shelves, the
 * current id and the items as they were.
 */
using System.Collections.ObjectModel;
using DranoRen.App.Models;
using DranoRen.App.Services;

namespace DranoRen.App.Tests;

public class ShelfWorkspaceServiceTests
{
    private static readonly ShelfDefinition Default = new("default", "");
    /// <summary>
    /// Work gets a fresh random id on each run, so the tests refer to it only through Work.Id.
    /// </summary>
    private static readonly ShelfDefinition Work = new(Guid.NewGuid().ToString("N"), "Work");
    private readonly ObservableCollection<ShelfItem> _items = [];
    private readonly List<(string[] Names, string Current)> _saved = [];
    /// <summary>
    /// Once this is set, every later save throws it instead of recording anything.
    /// </summary>
    private Exception? _saveError;

    private ShelfWorkspaceService Workspace(int maximum = 10) =>
        new(_items, [Default, Work], "default", () => maximum, (shelves, current) =>
        {
            if (_saveError is not null) throw _saveError;
            _saved.Add(([.. shelves.Select(shelf => shelf.Name)], current));
        });

    private ShelfItem AddItem(string shelfId)
    {
        // Items start out selected, so the clearing of IsSelected by Move can be seen.
        var item = new ShelfItem { SourcePath = "/shelf/a.txt", Kind = ShelfItemKind.File, ShelfId = shelfId, IsSelected = true };
        _items.Add(item);
        return item;
    }

    [Fact]
    public void Create_rename_and_select_are_saved()
    {
        var workspace = Workspace();

        // Create trims the name and makes the new shelf current. The last recorded save then shows
        // the renamed shelf and the reselected default.
        var home = workspace.Create("  Home ");
        Assert.Equal(home.Id, workspace.CurrentId);
        workspace.Rename(home.Id, "House");
        workspace.Select("default");

        Assert.Equal(["", "Work", "House"], workspace.Shelves.Select(shelf => shelf.Name));
        Assert.Equal("default", workspace.CurrentId);
        Assert.Equal(["", "Work", "House"], _saved[^1].Names);
        Assert.Equal("default", _saved[^1].Current);
    }

    [Fact]
    public void Move_hands_items_to_another_shelf_unselected()
    {
        var workspace = Workspace();
        var item = AddItem("default");

        workspace.Move([item], Work.Id);

        Assert.Equal((Work.Id, false), (item.ShelfId, item.IsSelected));
    }

    [Fact]
    public void Deleting_with_a_destination_migrates_the_items()
    {
        var workspace = Workspace();
        workspace.Select(Work.Id);
        var item = AddItem(Work.Id);

        // Delete returns the discarded items. With a destination nothing is discarded, so the
        // result is empty, and the current id moves off the deleted shelf to the destination.
        Assert.Empty(workspace.Delete(Work.Id, "default"));

        Assert.Equal([Default], workspace.Shelves);
        Assert.Equal(("default", "default"), (workspace.CurrentId, item.ShelfId));
        Assert.Contains(item, _items);
    }

    [Fact]
    public void Deleting_without_a_destination_discards_and_returns_the_items()
    {
        var workspace = Workspace();
        var item = AddItem(Work.Id);

        // Without a destination, the shelf's items are removed from the shared list and returned.
        Assert.Equal([item], workspace.Delete(Work.Id, null));

        Assert.Equal([Default], workspace.Shelves);
        Assert.Empty(_items);
    }

    /// <summary>
    /// An empty name, a 41-character name and a name with a tab are all invalid. The duplicate
    /// check trims and ignores case, and the last name clashes with the default shelf, whose stored
    /// name is empty.
    /// </summary>
    [Theory]
    [InlineData("", "Shelves.InvalidName")]
    [InlineData("12345678901234567890123456789012345678901", "Shelves.InvalidName")]
    [InlineData("a\tb", "Shelves.InvalidName")]
    [InlineData(" WORK ", "Shelves.Duplicate")]
    [InlineData("默认收纳架", "Shelves.Duplicate")]
    public void Bad_names_are_refused(string name, string error)
    {
        var workspace = Workspace();

        Assert.Equal(error, Assert.Throws<ArgumentException>(() => workspace.Create(name)).Message);
    }

    [Fact]
    public void A_shelf_may_be_renamed_to_its_own_name_in_another_case()
    {
        var workspace = Workspace();

        // The duplicate check skips the shelf being renamed, so a change of case alone is allowed.
        workspace.Rename(Work.Id, "WORK");

        Assert.Equal("WORK", workspace.Shelves[1].Name);
    }

    [Fact]
    public void The_shelf_limit_is_kept()
    {
        // A limit of 3 counts the two starting shelves plus Home, so a fourth Create is refused.
        var workspace = Workspace(maximum: 3);
        workspace.Create("Home");

        Assert.Equal("Shelves.Limit", Assert.Throws<InvalidOperationException>(() => workspace.Create("More")).Message);
    }

    [Fact]
    public void With_a_limit_of_one_other_shelves_take_no_renames_or_items()
    {
        // With a limit of one, Rename and Move on Work both throw Shelves.Upgrade, and the item
        // stays on the default shelf.
        var workspace = Workspace(maximum: 1);
        var item = AddItem("default");

        Assert.Equal("Shelves.Upgrade", Assert.Throws<InvalidOperationException>(() => workspace.Rename(Work.Id, "Home")).Message);
        Assert.Equal("Shelves.Upgrade", Assert.Throws<InvalidOperationException>(() => workspace.Move([item], Work.Id)).Message);
        Assert.Equal("default", item.ShelfId);
    }

    [Fact]
    public void The_default_shelf_cannot_be_deleted() =>
        Assert.Equal("Shelves.KeepDefault", Assert.Throws<InvalidOperationException>(() => Workspace().Delete("default", null)).Message);

    [Fact]
    public void A_failing_save_leaves_the_workspace_unchanged()
    {
        var workspace = Workspace();
        var item = AddItem(Work.Id);
        // AddItem writes to the list directly without saving, so only the four calls below meet
        // the error.
        _saveError = new IOException("disk full");

        Assert.Throws<IOException>(() => workspace.Create("Home"));
        Assert.Throws<IOException>(() => workspace.Rename(Work.Id, "Home"));
        Assert.Throws<IOException>(() => workspace.Select(Work.Id));
        Assert.Throws<IOException>(() => workspace.Delete(Work.Id, null));

        Assert.Equal([Default, Work], workspace.Shelves);
        Assert.Equal("default", workspace.CurrentId);
        Assert.Equal([item], _items);
        Assert.Equal(Work.Id, item.ShelfId);
    }
}
