/*
 * Fetches a marketing notice from one fixed HTTP endpoint and downloads its images with strict
 * size limits. GetAsync sends an uncached GET and returns the notice only when it passes content
 * checks, otherwise null. GetImageAsync streams a single image by id into memory, with a 1 MiB
 * cap. Both methods share one HttpClient, which Dispose releases.
 */
using System.Net.Http.Json;

namespace Barrage.Desktop.Presentation;

public sealed class MarketingNoticeClient : IDisposable
{
    private const string Api = "https://sys.notice-service.example/api/operations/v1/public/game-notice";

    private readonly HttpClient _http;

    public MarketingNoticeClient(HttpMessageHandler? handler = null)
    {
        // A supplied handler is passed to HttpClient with the default disposal behaviour, so
        // disposing this client also disposes the handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(4);
        // This cap applies to content HttpClient buffers, so a notice response over 64 KiB fails
        // in GetAsync; image downloads read headers first and are limited by their own loop
        // instead.
        _http.MaxResponseContentBufferSize = 64 * 1024;
    }

    public async Task<MarketingNotice?> GetAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Api);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        // A 204 response means there is no notice, which differs from an error status.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var notice = await response.Content.ReadFromJsonAsync<MarketingNotice>(token).ConfigureAwait(false);
        // A notice without a revision is discarded whatever else it contains.
        if (notice is null || string.IsNullOrEmpty(notice.Revision))
        {
            return null;
        }

        // An image notice is accepted with one to ten images only if every image is valid; title
        // and body are not checked in that case.
        if (notice.Images is { Count: > 0 } images)
        {
            return images.Count <= 10 && images.All(image => image is not null && image.IsValid)
                ? notice
                : null;
        }

        // A text-only notice needs both a title and a body.
        return string.IsNullOrEmpty(notice.Title) || string.IsNullOrEmpty(notice.Body)
            ? null
            : notice;
    }

    public async Task<byte[]> GetImageAsync(MarketingImage image, CancellationToken token)
    {
        if (!image.IsValid)
        {
            throw new ArgumentException("Invalid announcement image", nameof(image));
        }

        // The linked token adds a 10-second cap over the whole transfer and still honours the
        // caller's cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var response = await _http.GetAsync(Api + "/images/" + image.Id,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length makes this comparison false, so the loop below enforces the
        // limit in that case.
        if (response.Content.Headers.ContentLength > 1024 * 1024)
        {
            throw new InvalidDataException("Announcement image too large");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var result = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds 1 MiB: at 1,040,000
            // bytes, a 16,384-byte read gives 1,056,384, which is over 1,048,576 and throws.
            if (result.Length + read > 1024 * 1024)
            {
                throw new InvalidDataException("Announcement image too large");
            }
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
