/*
 * Decides whether recording is allowed, from a saved license or a 14-day trial. A single lazily
 * created instance keeps its state in a file encrypted for the current Windows user.
 * CanRecordAsync prefers a recent verification and otherwise asks the server through RequestAsync.
 * Every state change goes through Save, which rewrites the file, replaces the in-memory state and
 * raises a change notification.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace DranoRen.App.Services;

internal sealed partial class RecordingLicenseService : INotifyPropertyChanged
{
    private static readonly HttpClient Client = new() { BaseAddress = new("https://licensing.example/api/license/"), Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Lazy caches a constructor exception, so later Instance reads rethrow it; TryGetCurrent turns
    /// the listed I/O, decryption and format errors into null.
    /// </summary>
    private static readonly Lazy<RecordingLicenseService> Current = new(() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TuckDock", "recording-license.dat"), Client, TimeProvider.System));
    internal static RecordingLicenseService Instance => Current.Value;
    internal static RecordingLicenseService? TryGetCurrent()
    {
        try { return Instance; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException) { return null; }
    }

    private readonly string _path;
    private readonly HttpClient _client;
    private readonly TimeProvider _clock;
    private State _state;
    private readonly SemaphoreSlim _requests = new(1, 1);

    internal RecordingLicenseService(string path, HttpClient client, TimeProvider clock)
    {
        _path = path;
        _client = client;
        _clock = clock;
        if (File.Exists(path))
        {
            // A file that deserializes to null is rejected instead of being used as empty state.
            _state = JsonSerializer.Deserialize<State>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Invalid recording license data");
            return;
        }
        // First run creates a random device id with no trial, license or verification and saves it
        // immediately.
        _state = new(Guid.NewGuid().ToString("N"), null, null, null);
        Save(_state);
    }

    internal string? SavedLicense => _state.License;
    public bool IsAuthorized => VerifiedWithin(14);
    public bool NeedsVerification => SavedLicense is not null && !IsAuthorized;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells listeners that every property may have changed.
    /// </summary>
    internal void RefreshStatus() => PropertyChanged?.Invoke(this, new(string.Empty));

    internal async Task<bool> CanRecordAsync()
    {
        if (_state.License is { } saved)
        {
            // A verification less than a day old skips the network request.
            if (VerifiedWithin(1)) return true;
            var result = await RequestAsync("validate", saved);
            // An active reply authorizes; if the server is unavailable, a verification under 14
            // days old still counts. Otherwise the trial decides.
            if (result.Status == "active" || (result.Error == "unavailable" && VerifiedWithin(14))) return true;
        }
        return TrialDaysRemaining > 0;
    }

    /// <summary>
    /// Rounds remaining days up and clamps to 0..14; a trial started 13.2 days ago gives 1, and an
    /// unstarted trial gives 14.
    /// </summary>
    internal int TrialDaysRemaining => _state.TrialStarted is { } start ? Math.Clamp((int)Math.Ceiling((start.AddDays(14) - _clock.GetUtcNow()).TotalDays), 0, 14) : 14;
    internal bool TrialStarted => _state.TrialStarted is not null;
    /// <summary>
    /// The trial starts once, and never while a license verification is still current.
    /// </summary>
    internal void StartTrialIfNeeded() { if (!TrialStarted && !VerifiedWithin(14)) Save(_state with { TrialStarted = _clock.GetUtcNow() }); }
    /// <summary>
    /// Accepts a verification time up to 5 minutes in the future, to allow for clock differences.
    /// </summary>
    private bool VerifiedWithin(int days) => _state.License is not null && _state.Verified is { } at && _clock.GetUtcNow() >= at.AddMinutes(-5) && _clock.GetUtcNow() < at.AddDays(days);

    private void Save(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writes a uniquely named temporary file and moves it over the target, so the file is
        // replaced whole. _state changes only after the move succeeds.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser);
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, _path, true); _state = state; RefreshStatus(); }
        finally { File.Delete(temporary); }
    }

    private sealed record State(string DeviceId, DateTimeOffset? TrialStarted, string? License, DateTimeOffset? Verified);
    internal sealed record Reply(string Status, string Error, string? Environment, int Devices, int MaximumDevices);
}
