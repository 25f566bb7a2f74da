/*
 * Tests UpdateCheckService against a local HttpListener that answers one manifest request per
 * test. The constructor finds a free loopback port, starts the listener on it and points the
 * environment variable at it, while Dispose clears the variable and closes the listener. Check
 * starts the service's check, serves the given body and status if the request arrives, and then
 * returns the result.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DranoRen.App.Services;

namespace DranoRen.App.Tests;

/// <summary>
/// Points the manifest address at a local server. The tests share one process-wide environment
/// variable, so they stay in this one class, which xunit runs one test at a time.
/// </summary>
public sealed class UpdateCheckServiceTests : IDisposable
{
    private const string Variable = "TUCKDOCK_UPDATE_MANIFEST_URL";
    private readonly HttpListener _server = new();

    public UpdateCheckServiceTests()
    {
        // Port 0 lets the system pick a free port. The probe is stopped right away so that the
        // listener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        Environment.SetEnvironmentVariable(Variable, $"http://127.0.0.1:{port}/latest.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, null);
        _server.Close();
    }

    private async Task<UpdateCheckResult> Check(string body, int status = 200)
    {
        var check = UpdateCheckService.CheckAsync();
        // Both tasks are started before any await, so the request is accepted whichever one
        // finishes first.
        var request = _server.GetContextAsync();
        // A check that never reaches this server ends on its own and fails the assertions.
        if (await Task.WhenAny(check, request) == request)
        {
            var response = (await request).Response;
            response.StatusCode = status;
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            response.Close();
        }
        return await check;
    }

    [Fact]
    public async Task A_newer_version_is_offered_with_its_link()
    {
        // The version "99.1" comes back padded to three parts as "99.1.0", and an https link on
        // the expected host is kept as given.
        var result = await Check("""{"version":"99.1","downloadUrl":"https://download.vendor-site.example/tuckdock/setup.exe"}""");

        Assert.Equal((true, "99.1.0", "https://download.vendor-site.example/tuckdock/setup.exe", null),
            (result.HasUpdate, result.LatestVersion, result.DownloadUrl, result.Error));
    }

    [Fact]
    public async Task The_same_version_is_no_update()
    {
        // The running version, formatted to three parts, is reported as no update and no error.
        var result = await Check($$"""{"version":"{{UpdateCheckService.CurrentVersion.ToString(3)}}"}""");

        Assert.Equal((false, null), (result.HasUpdate, result.Error));
    }

    /// <summary>
    /// A version that does not parse gives "invalid", and a 503 status gives "unavailable"; both
    /// report no update.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"soon"}""", 200, "invalid")]
    [InlineData("", 503, "unavailable")]
    public async Task A_bad_answer_gives_its_reason(string body, int status, string error)
    {
        var result = await Check(body, status);

        Assert.Equal((false, error), (result.HasUpdate, result.Error));
    }

    [Theory]
    [InlineData("https://elsewhere.example/setup.exe")]
    [InlineData("http://download.vendor-site.example/setup.exe")]
    public async Task An_untrusted_link_falls_back_to_the_download_page(string link)
    {
        // A link on another host, or a plain http link on the expected host, is replaced by the
        // fixed download page.
        var result = await Check($$"""{"version":"99.0.0","downloadUrl":"{{link}}"}""");

        Assert.Equal("https://tuckdock.vendor-site.example/en/download", result.DownloadUrl);
    }
}
