using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using DranoRen.App.Services;
using DranoRen.App.ViewModels;

namespace DranoRen.App.Models;

public enum ShelfItemKind { File, Folder, Image, Gif, Video, Stack }

/// <summary>
/// A file, folder or stack of files on a shelf. IsTemporary marks a file in the temporary session
/// folder, which is deleted when the item leaves the shelf.
/// </summary>
public sealed class ShelfItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isImportant;
    private BitmapSource? _thumbnail;

    /// <summary>
    /// A stack's path is its first child's.
    /// </summary>
    public required string SourcePath { get; init; }
    public required ShelfItemKind Kind { get; init; }
    public string Name => Path.GetFileName(Path.TrimEndingDirectorySeparator(SourcePath));
    public string DisplayName => IsStack ? LocalizationService.F("{0} 等 {1} 个文件", Name, Children.Count) : Name;
    public IReadOnlyList<ShelfItem> Children { get; init; } = [];
    public DateTime AddedAt { get; init; } = DateTime.Now;
    public string ShelfId { get; set; } = "default";
    public bool IsTemporary { get; init; }
    /// <summary>
    /// A single file on disk, which "保存副本…" can copy; a folder or a stack cannot be.
    /// </summary>
    public bool IsFile => Kind is not (ShelfItemKind.Folder or ShelfItemKind.Stack);
    public bool IsVideo => Kind == ShelfItemKind.Video;
    public bool IsStack => Kind == ShelfItemKind.Stack;

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsImportant { get => _isImportant; set => Set(ref _isImportant, value); }

    /// <summary>
    /// Images and GIFs load a thumbnail on first read; a recording hands in its preview frame. A
    /// file that cannot be read shows none.
    /// </summary>
    public BitmapSource? Thumbnail
    {
        get
        {
            if (_thumbnail is null && Kind is ShelfItemKind.Image or ShelfItemKind.Gif)
            {
                try { _thumbnail = ShelfFileService.LoadImage(SourcePath, 160); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { }
            }
            return _thumbnail;
        }
        init => _thumbnail = value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
