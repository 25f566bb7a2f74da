/*
 * Exercises ShelfFileService.SaveCopy, the TemporaryStorageService session folder and root
 * fallback, and the GifFrameCache byte budget against real files. xUnit creates the class anew for
 * each test, so every test gets a fresh folder, which Dispose removes with everything in it.
 */
using DranoRen.App.Services;
using DranoRen.App.ViewModels;

namespace DranoRen.App.Tests;

/// <summary>
/// Save-a-copy, the temporary session folder and the GIF frame cache, each in a folder of its own.
/// </summary>
public sealed class FileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("shelf-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData("shot.png")]
    [InlineData("SHOT.PNG")]
    [InlineData("copy.jpg")]
    public void SaveCopy_refuses_the_source_itself_and_a_changed_extension(string destination)
    {
        var source = Path.Combine(_folder, "shot.png");
        File.WriteAllText(source, "pixels");

        // The same path in other letter case counts as the source itself, and a different
        // extension is refused as well.
        Assert.Throws<IOException>(() => ShelfFileService.SaveCopy(source, Path.Combine(_folder, destination)));

        // Nothing was written: the folder still holds only the source.
        Assert.Equal(["shot.png"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public void SaveCopy_copies_over_an_existing_file()
    {
        var source = Path.Combine(_folder, "shot.png");
        // The extension differs only in case, which counts as unchanged.
        var copy = Path.Combine(_folder, "copy.PNG");
        File.WriteAllText(source, "pixels");
        File.WriteAllText(copy, "old");

        ShelfFileService.SaveCopy(source, copy);

        Assert.Equal("pixels", File.ReadAllText(copy));
    }

    [Fact]
    public void A_session_folder_is_marked_and_removed_on_dispose()
    {
        var storage = new TemporaryStorageService(_folder);

        // A null root is not a fallback, so Initialize returns false.
        Assert.False(storage.Initialize(null));
        var session = storage.CurrentDirectory;
        Assert.Equal(Path.Combine(_folder, "TuckDock"), Path.GetDirectoryName(session));
        var name = Path.GetFileName(session);
        // The session folder is named processId_token, and the marker file holds that token.
        Assert.StartsWith($"{Environment.ProcessId}_", name);
        Assert.Equal(name[(name.IndexOf('_') + 1)..], File.ReadAllText(Path.Combine(session, ".tuckdock-session")));

        // The nested content shows that Dispose deletes the session recursively.
        Directory.CreateDirectory(Path.Combine(session, "frames"));
        File.WriteAllText(Path.Combine(session, "frames", "000000.png"), "x");
        storage.Dispose();

        Assert.False(Directory.Exists(session));
    }

    [Theory]
    [InlineData("relative/cache")]
    [InlineData("{folder}/blocker/cache")]
    public void An_unusable_root_falls_back_to_the_default_root(string configured)
    {
        // A file named blocker makes any path through it unusable as a folder.
        File.WriteAllText(Path.Combine(_folder, "blocker"), "");
        using var storage = new TemporaryStorageService(_folder);

        // True reports the fallback, and the session then sits under the default root.
        Assert.True(storage.Initialize(configured.Replace("{folder}", _folder)));

        Assert.Equal(Path.Combine(_folder, "TuckDock"), Path.GetDirectoryName(storage.CurrentDirectory));
    }

    [Fact]
    public void Applying_an_unusable_root_keeps_the_working_folder_and_says_why()
    {
        using var storage = new TemporaryStorageService(_folder);
        storage.Initialize(null);
        var working = storage.CurrentDirectory;

        // Prepare and Commit throw ArgumentException for a relative root.
        var error = Assert.Throws<ArgumentException>(() => { using var prepared = storage.Prepare("relative/cache"); prepared.Commit(); });

        // The storage-error check also covers this exception, and its message is the text the user
        // sees.
        Assert.True(TemporaryStorageService.IsStorageError(error));
        Assert.Equal("请输入完整的文件夹路径，例如 D:\\Cache。", error.Message);
        // The working folder is unchanged after the failure.
        Assert.Equal(working, storage.CurrentDirectory);
    }

    [Fact]
    public void The_frame_cache_refuses_frames_past_its_byte_budget()
    {
        using var cache = new GifFrameCache(_folder, maximumBytes: 10);

        // With a 10-byte budget, 6 fits, 6 + 5 = 11 is refused, and 6 + 4 = 10 fits, so a total
        // equal to the budget is allowed.
        bool[] added = [.. new[] { 6, 5, 4 }.Select(size => cache.TryAdd(new CompressedGifFrame(new byte[size], TimeSpan.Zero, 1, 1)))];

        Assert.Equal([true, false, true], added);
        // Only the accepted frames are written, each to its own file of exactly its size.
        Assert.Equal([6L, 4L], cache.Frames.Select(frame => new FileInfo(frame.Path).Length));
    }
}
