/*
 * Creates scratch directories for this process under a chosen root's TuckDock folder and deletes
 * them again on disposal. Each directory is named after the process id and a random token, and
 * holds a marker file containing that token. Prepare builds a new session or reuses a registered
 * one and returns a PreparedSession. Only Commit on that object registers the session and makes it
 * current. Before any reuse or deletion, VerifyOwnership re-checks the name, the location and the
 * marker text. Any path containing a reparse point is refused.
 */
using System.IO;
using System.Text;

namespace DranoRen.App.Services;

internal sealed class TemporaryStorageService : IDisposable
{
    private const string MarkerName = ".tuckdock-session";
    private readonly string _defaultRoot;
    private Session? _current;
    private readonly List<Session> _sessions = [];

    /// <summary>
    /// A default root that is not fully qualified throws here, so the constructor itself can fail.
    /// </summary>
    internal TemporaryStorageService(string? defaultRoot = null) =>
        _defaultRoot = NormalizeRoot(defaultRoot ?? Path.GetTempPath());

    /// <summary>
    /// Stays empty until some PreparedSession has been committed.
    /// </summary>
    internal string CurrentDirectory => _current?.Directory ?? string.Empty;

    internal static string NormalizeRoot(string root)
    {
        // A blank or null root becomes an empty string, which Prepare reads as "use the default
        // root".
        if (string.IsNullOrWhiteSpace(root)) return string.Empty;
        root = root.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            root.StartsWith(@"\\.\", StringComparison.Ordinal) || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new ArgumentException(LocalizationService.T("请输入完整的文件夹路径，例如 D:\\Cache。"));
        // Example: " D:/Cache/ " is trimmed and gets its separators swapped to "D:\Cache\", then
        // loses the trailing separator to give "D:\Cache". A bare drive such as "D:\" keeps its
        // separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>
    /// Shared filter for the catch blocks below: these exception types count as storage failures,
    /// and everything else propagates.
    /// </summary>
    internal static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;

    internal bool Initialize(string? root)
    {
        // Returns false when the configured root worked and true when the default root was used
        // instead. There is no fallback for a blank root, which already means the default. A
        // failure of the fallback itself propagates to the caller.
        try { using var prepared = Prepare(root); prepared.Commit(); return false; }
        catch (Exception ex) when (IsStorageError(ex) && !string.IsNullOrWhiteSpace(root))
        { using var fallback = Prepare(null); fallback.Commit(); return true; }
    }

    internal sealed record Session(string Root, string Directory, string Token);

    /// <summary>
    /// Two-phase handle: Commit publishes the session, while disposing without Commit deletes a
    /// newly created directory.
    /// </summary>
    internal sealed class PreparedSession : IDisposable
    {
        private TemporaryStorageService? _owner;
        private Session? _session;
        private readonly bool _isNew;
        private bool _committed;
        private bool _disposed;
        public PreparedSession(TemporaryStorageService owner, Session session, bool isNew)
        { _owner = owner; _session = session; _isNew = isNew; }
        internal string Directory => _session!.Directory;
        internal void Commit()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_committed) return;
            // Reused sessions are already in _sessions, so only new ones are added and the list
            // holds one entry per root.
            if (_isNew) _owner!._sessions.Add(_session!);
            _owner!._current = _session;
            _committed = true;
        }
        /// <summary>
        /// Disposing after Commit does nothing, and a reused session is never deleted here.
        /// </summary>
        public void Dispose() { if (!_disposed) { _disposed = true; if (!_committed && _isNew) Cleanup(_session!); } }
    }

    internal PreparedSession Prepare(string? configuredRoot)
    {
        var root = NormalizeRoot(configuredRoot); if (root.Length == 0) root = _defaultRoot;
        // Roots are matched case-insensitively. A matching session is re-verified and write-probed
        // before it is handed out again.
        var existing = _sessions.FirstOrDefault(session => string.Equals(session.Root, root, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) { VerifyOwnership(existing); ProbeWriteAccess(existing.Directory); return new(this, existing, false); }
        EnsureNoDirectoryLinks(root);
        var tuckDockRoot = Path.Combine(root, "TuckDock");
        EnsureNoDirectoryLinks(tuckDockRoot);
        Directory.CreateDirectory(tuckDockRoot);
        // The check repeats after CreateDirectory, so a link present once the folder exists is
        // still rejected.
        EnsureNoDirectoryLinks(tuckDockRoot);
        var token = Guid.NewGuid().ToString("N");
        // Example: process 1234 gets a folder named "1234_" followed by the token's 32 hex digits.
        var directory = Path.Combine(tuckDockRoot, $"{Environment.ProcessId}_{token}");
        if (Directory.Exists(directory)) throw new IOException(LocalizationService.T("无法创建独立的临时会话目录。"));
        Directory.CreateDirectory(directory);
        var session = new Session(root, directory, token); var markerCreated = false;
        try
        {
            EnsureNoDirectoryLinks(directory);
            // CreateNew throws if a marker already exists, so an existing file is never
            // overwritten.
            using var marker = new FileStream(Path.Combine(directory, MarkerName), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            markerCreated = true;
            marker.Write(Encoding.UTF8.GetBytes(token));
            marker.Flush(true);
            ProbeWriteAccess(directory);
            return new(this, session, true);
        }
        catch { try { EnsureNoDirectoryLinks(directory); if (markerCreated) File.Delete(Path.Combine(directory, MarkerName)); Directory.Delete(directory, false); } catch (Exception ex) when (IsStorageError(ex)) { } throw; }
    }
    private static void ProbeWriteAccess(string directory)
    {
        // DeleteOnClose removes the probe when the stream closes. A failed create, write or flush
        // throws one of the storage errors.
        using var probe = new FileStream(Path.Combine(directory, $".probe_{Guid.NewGuid():N}"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        probe.WriteByte(1);
        probe.Flush(true);
    }
    private static void EnsureNoDirectoryLinks(string path)
    {
        // Walks from the path up through every parent to the drive root. Components that do not
        // exist yet are skipped, so this can run before creation.
        for (DirectoryInfo? current = new(path); current is not null; current = current.Parent)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current.FullName); }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException(LocalizationService.T("临时目录不能包含目录链接，请选择实际文件夹。"));
        }
    }
    private static void VerifyOwnership(Session session)
    {
        var root = Path.GetFullPath(Path.Combine(session.Root, "TuckDock"));
        var directory = Path.GetFullPath(session.Directory);
        // The directory must sit directly under Root\TuckDock and be named with this process id
        // and the session token.
        if (!string.Equals(Path.GetDirectoryName(directory), root, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(directory) != $"{Environment.ProcessId}_{session.Token}")
            throw new IOException(LocalizationService.T("临时会话目录校验失败。"));
        EnsureNoDirectoryLinks(directory);
        var marker = Path.Combine(directory, MarkerName);
        if (File.GetAttributes(marker).HasFlag(FileAttributes.ReparsePoint) || File.ReadAllText(marker) != session.Token)
            throw new IOException(LocalizationService.T("临时会话目录校验失败。"));
    }
    private static void Cleanup(Session session)
    {
        try
        {
            // Errors are swallowed so one undeletable session does not stop Dispose from cleaning
            // the others.
            VerifyOwnership(session); DeleteContents(session.Directory, session.Directory);
            File.Delete(Path.Combine(session.Directory, MarkerName));
            Directory.Delete(session.Directory, false);
        }
        catch (Exception ex) when (IsStorageError(ex)) { }
    }
    private static void DeleteContents(string directory, string sessionDirectory)
    {
        EnsureNoDirectoryLinks(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            // The top-level marker is skipped here and deleted last, after the rest of the
            // contents.
            if (path == Path.Combine(sessionDirectory, MarkerName)) continue;
            var attributes = File.GetAttributes(path);
            // A link found inside aborts deletion rather than following it.
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException(LocalizationService.T("临时目录不能包含目录链接，请选择实际文件夹。"));
            if (attributes.HasFlag(FileAttributes.Directory)) { DeleteContents(path, sessionDirectory); Directory.Delete(path, false); }
            else File.Delete(path);
        }
    }

    public void Dispose() { foreach (var session in _sessions) Cleanup(session); _sessions.Clear(); _current = null; }
}
