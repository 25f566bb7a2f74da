/*
 * Carries one update check's outcome; Error stays null unless given.
 */
namespace DranoRen.App.Services;

internal sealed record UpdateCheckResult(
    bool HasUpdate,
    string CurrentVersion,
    string LatestVersion,
    string DownloadUrl,
    string? Error = null);
