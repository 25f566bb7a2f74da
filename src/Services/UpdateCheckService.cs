/*
 * Fetches a JSON release manifest over HTTP and compares its version with the running assembly's
 * version, cutting both to major.minor.build so a revision number never decides the result.
 * Expected failures become an UpdateCheckResult carrying a reason code instead of an exception.
 * The manifest's download link is passed on only when IsTrustedUrl accepts it; otherwise the
 * default download page is offered.
 */
using System.Net.Http.Json;

namespace DranoRen.App.Services;

internal static class UpdateCheckService
{
    private const string ManifestUrl = "https://download.vendor-site.example/tuckdock/latest.json";
    private const string DefaultDownloadPage = "https://tuckdock.vendor-site.example/en/download";
    /// <summary>
    /// One shared client for every check; a request slower than 8 seconds throws
    /// TaskCanceledException, which CheckAsync reports as "network".
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// TUCKDOCK_UPDATE_MANIFEST_URL, when set, replaces ManifestUrl, so a test can point the check
    /// at a local server.
    /// </summary>
    private static string ManifestAddress =>
        Environment.GetEnvironmentVariable("TUCKDOCK_UPDATE_MANIFEST_URL") is { Length: > 0 } url ? url : ManifestUrl;

    internal static Version CurrentVersion
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Build is -1 for a two-part version and new Version rejects a negative build, so it
            // is clamped: 2.1 becomes 2.1.0, which ToString(3) can format.
            return version is null ? new Version(1, 0, 0) : new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
    }

    internal static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion;
        try
        {
            using var response = await Client.GetAsync(ManifestAddress, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(false, current.ToString(3), null, null, "unavailable");
            }
            var manifest = await response.Content.ReadFromJsonAsync<ReleaseManifest>(cancellationToken).ConfigureAwait(false);
            // Trimming lets " 2.4.1 " parse; a null body, missing version or unparseable text
            // gives "invalid".
            if (manifest is null || !Version.TryParse(manifest.Version?.Trim(), out var latestRaw))
            {
                return new UpdateCheckResult(false, current.ToString(3), null, null, "invalid");
            }
            var latest = new Version(latestRaw.Major, latestRaw.Minor, Math.Max(0, latestRaw.Build));
            var downloadUrl = IsTrustedUrl(manifest.DownloadUrl) ? manifest.DownloadUrl : DefaultDownloadPage;
            return new UpdateCheckResult(latest > current, current.ToString(3), latest.ToString(3), downloadUrl, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Connection errors, timeouts and malformed JSON all map to "network"; other exception
            // types propagate to the caller.
            return new UpdateCheckResult(false, current.ToString(3), null, null, "network");
        }
    }

    /// <summary>
    /// Requires an absolute https URL on one of the two hosts, compared case-insensitively; null or
    /// relative input fails TryCreate and returns false.
    /// </summary>
    internal static bool IsTrustedUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (string.Equals(uri.Host, "tuckdock.vendor-site.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "download.vendor-site.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both fields are nullable so absent JSON properties arrive as null and are handled by the
    /// checks above.
    /// </summary>
    private sealed record ReleaseManifest(string? Version, string? DownloadUrl);
}
