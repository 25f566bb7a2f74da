using System.Net.Http.Json;
using System.Text.Json;

namespace DranoRen.App.Services;

internal sealed partial class RecordingLicenseService
{
    /// <summary>
    /// Posts "activate", "validate" or "deactivate" with the key and this device's id, one request
    /// at a time. "active" saves the key as verified now and "deactivated" clears it. A failed
    /// request, a time-out or a reply that cannot be read changes nothing and gives the error
    /// "unavailable".
    /// </summary>
    internal async Task<Reply> RequestAsync(string action, string license)
    {
        await _requests.WaitAsync();
        try
        {
            Reply? reply;
            try
            {
                using var response = await _client.PostAsJsonAsync(action, new { License = license, DeviceId = _state.DeviceId });
                reply = await response.Content.ReadFromJsonAsync<Reply>();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                reply = null;
            }
            if (reply?.Status is null) return new("error", "unavailable", null, 0, 0);
            if (reply.Status == "active") Save(_state with { License = license, Verified = _clock.GetUtcNow() });
            else if (reply.Status == "deactivated") Save(_state with { License = null, Verified = null });
            return reply;
        }
        finally { _requests.Release(); }
    }
}
