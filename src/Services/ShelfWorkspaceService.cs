/*
 * Keeps a list of named shelves over one shared item collection, where each item is tagged with a
 * shelf id, and tracks which shelf is current. The constructor cleans the stored definitions so
 * that "default" always comes first. Create, Select, Rename and Delete pass the next list and the
 * next current id to the save callback before changing memory, so a save that throws leaves the
 * shelves unchanged. Move only retags items and never saves, and each change that succeeds raises
 * Changed.
 */
using System.Collections.ObjectModel;
using DranoRen.App.Models;

namespace DranoRen.App.Services;

internal sealed class ShelfWorkspaceService
{
    private readonly ObservableCollection<ShelfItem> _items;
    private readonly Action<List<ShelfDefinition>, string> _save;
    private readonly Func<int> _maximum;

    public ObservableCollection<ShelfDefinition> Shelves { get; }
    public string CurrentId { get; private set; }
    public int Maximum => _maximum();
    public bool CanCreate => Shelves.Count < Maximum;
    /// <summary>
    /// The "default" shelf is writable at any limit; every other shelf accepts writes only when the
    /// maximum is above one.
    /// </summary>
    public bool CanWrite(string id) => id == "default" || Maximum > 1;
    public IEnumerable<ShelfItem> CurrentItems => _items.Where(item => item.ShelfId == CurrentId);
    public event Action? Changed;

    public ShelfWorkspaceService(ObservableCollection<ShelfItem> items, IEnumerable<ShelfDefinition> definitions, string selectedId,
        Func<int> maximum, Action<List<ShelfDefinition>, string> save)
    {
        _items = items;
        _maximum = maximum;
        _save = save;
        // Keeps only ids that are "default" or 32 hex digits without hyphens, which is the form
        // Create generates. Keeps the first definition for each id, then trims each name and cuts
        // it to 40 characters.
        var normalized = (definitions ?? [])
            .Where(d => d is not null && (d.Id == "default" || Guid.TryParseExact(d.Id, "N", out _)))
            .DistinctBy(d => d.Id)
            .Select(d => d with { Name = (d.Name ?? "").Trim()[..Math.Min((d.Name ?? "").Trim().Length, 40)] })
            .ToList();
        // If no default shelf is stored, one is built with an empty name, so the list is never
        // empty and default sits at index 0.
        var first = normalized.FirstOrDefault(d => d.Id == "default") ?? new ShelfDefinition("default", "");
        var order = new List<ShelfDefinition> { first };
        order.AddRange(normalized.Where(d => d.Id != "default"));
        Shelves = new ObservableCollection<ShelfDefinition>(order);
        // A selected id that is unknown or stale falls back to "default".
        CurrentId = Shelves.Any(d => d.Id == selectedId) ? selectedId : "default";
    }

    private string ValidName(string name, string? except = null)
    {
        name = name.Trim();
        // The name is checked after trimming, so "  " fails as empty.
        if (name.Length is > 40 or 0 || name.Any(char.IsControl)) throw new ArgumentException("Shelves.InvalidName");
        // Compares ignoring case, and skips the shelf named by except so a shelf being renamed
        // does not clash with itself.
        if (Shelves.Any(d => d.Id != except && string.Equals(d.DisplayName, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Shelves.Duplicate");
        return name;
    }
    public ShelfDefinition Create(string name)
    {
        if (!CanCreate) throw new InvalidOperationException("Shelves.Limit");
        var definition = new ShelfDefinition(Guid.NewGuid().ToString("N"), ValidName(name));
        // The new shelf also becomes current, and the saved id reflects that.
        _save([.. Shelves, definition], definition.Id);
        Shelves.Add(definition); CurrentId = definition.Id; Changed?.Invoke(); return definition;
    }
    public void Select(string id)
    {
        if (id == CurrentId) return;
        if (!Shelves.Any(s => s.Id == id)) throw new ArgumentException("Shelves.Missing");
        _save(Shelves.ToList(), id); CurrentId = id; Changed?.Invoke();
    }
    public void Rename(string id, string name)
    {
        if (!CanWrite(id)) throw new InvalidOperationException("Shelves.Upgrade");
        int index = Shelves.ToList().FindIndex(s => s.Id == id); if (index < 0) throw new ArgumentException("Shelves.Missing");
        var renamed = Shelves[index] with { Name = ValidName(name, id) };
        var next = Shelves.ToList(); next[index] = renamed; _save(next, CurrentId); Shelves[index] = renamed; Changed?.Invoke();
    }
    public void Move(IEnumerable<ShelfItem> items, string destinationId)
    {
        if (!Shelves.Any(s => s.Id == destinationId)) throw new ArgumentException("Shelves.Missing");
        if (!CanWrite(destinationId)) throw new InvalidOperationException("Shelves.Upgrade");
        // Repeated items are dropped. If any item is not in the shared collection, nothing moves.
        var moving = items.Distinct().ToArray();
        if (moving.Any(item => !_items.Contains(item))) throw new ArgumentException("Shelves.Missing");
        foreach (var item in moving) { item.IsSelected = false; item.ShelfId = destinationId; }
        Changed?.Invoke();
    }
    public ShelfItem[] Delete(string id, string? destinationId)
    {
        if (id == "default") throw new InvalidOperationException("Shelves.KeepDefault");
        if (!Shelves.Any(s => s.Id == id)) throw new ArgumentException("Shelves.Missing");
        // A destination that is the deleted shelf itself or is unknown is rejected. A null
        // destination means the shelf's items are discarded.
        if (destinationId == id || (destinationId is not null && !Shelves.Any(s => s.Id == destinationId))) throw new ArgumentException("Shelves.Missing");
        if (destinationId is not null && !CanWrite(destinationId)) throw new InvalidOperationException("Shelves.Upgrade");
        var next = Shelves.Where(s => s.Id != id).ToList();
        // Deleting the current shelf with a null destination makes "default" current; deleting any
        // other shelf keeps the current one.
        string nextId = CurrentId == id ? destinationId ?? "default" : CurrentId;
        _save(next, nextId);
        // Snapshotted because the loop may remove these items from _items.
        var shelfItems = _items.Where(item => item.ShelfId == id).ToArray();
        foreach (var shelfItem in shelfItems)
        {
            shelfItem.IsSelected = false;
            if (destinationId is null) _items.Remove(shelfItem); else shelfItem.ShelfId = destinationId;
        }
        Shelves.Remove(Shelves.Single(s => s.Id == id)); CurrentId = nextId; Changed?.Invoke();
        // Only discarded items are returned; moved items give an empty array.
        return destinationId is null ? shelfItems : [];
    }
}
