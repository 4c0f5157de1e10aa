/*
 * Sends a user's profile, an ID, a nickname and a base64 avatar, to a fixed HTTPS endpoint as a
 * bearer-authenticated PUT with a JSON body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Barrage.Desktop.Presentation;

public sealed class DesktopProfileClient : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// An injected handler lets tests stub HTTP; the 5-second timeout applies to every SaveAsync
    /// request.
    /// </summary>
    public DesktopProfileClient(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(5);
    }

    public async Task SaveAsync(string token, string tiktokId, string nickname, string avatarBase64)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, "https://operations.example/api/operations/v1/client/tiktok-profile");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null nickname is sent as an empty string.
        request.Content = JsonContent.Create(new { tiktokId, nickname = nickname ?? string.Empty, avatar = avatarBase64 });
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        // Any non-success status code throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();
}
