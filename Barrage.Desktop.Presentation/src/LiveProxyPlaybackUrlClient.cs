/*
 * Obtains playback URLs from a live proxy service and keeps a fallback FLV source registered with
 * it for each normalized id. IssueAsync posts the id and returns a validated HTTPS play URL with
 * its expiry. EnsureAvailableInBackground records the newest play URL and the best captured stream
 * for a key in concurrent maps, then starts at most one background maintenance pass per key. That
 * pass registers a changed stream with the proxy's /source endpoint and prewarms /resolve. When
 * the proxy reports that a refresh is required, it calls the optional scanner callback at most
 * once per 30 seconds per key. Dispose cancels any running pass.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed class LiveProxyPlaybackUrlClient : ILiveProxyPlaybackUrlProvider, ILiveProxyFallbackSourceProvider, IDisposable
{
    public const string DefaultBaseUrl = "https://api.liveproxy.example";
    private readonly HttpClient _http;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<TiktokLiveStreamInfo>>>? _sourceRefreshProvider;
    private readonly CancellationTokenSource _dispose = new();
    /// <summary>
    /// Holds the running maintenance pass for each key. An entry exists only while a pass runs, so
    /// it also works as the per-key in-progress flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _sourcePreparations =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TiktokLiveStreamInfo> _latestPcStreams =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LiveProxyPlaybackUrl> _latestPlaybackUrls =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Stream URL last posted successfully to the proxy for each key, used to skip re-registering
    /// an unchanged stream.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _registeredSourceUrls =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last scanner call for each key, read by the 30-second refresh throttle.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastRefreshScans =
        new(StringComparer.Ordinal);

    public LiveProxyPlaybackUrlClient(
        HttpMessageHandler? handler = null,
        string? baseUrl = null,
        Func<string, CancellationToken, Task<IReadOnlyList<TiktokLiveStreamInfo>>>? sourceRefreshProvider = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // A blank baseUrl falls back to the default, and a trailing slash is trimmed from a
        // supplied one.
        _http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/'));
        // This timeout covers every request sent through this client, the background ones
        // included.
        _http.Timeout = TimeSpan.FromSeconds(45);
        _sourceRefreshProvider = sourceRefreshProvider;
    }

    public async Task<LiveProxyPlaybackUrl> IssueAsync(string tiktokId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tiktokId);

        // Whitespace and a leading '@' are removed but case is kept, unlike the map keys, so "
        // @Name" is sent as "Name".
        using var response = await _http.PostAsJsonAsync(
            "/v1/external/live/play-token",
            new LiveProxyPlaybackRequest(tiktokId.Trim().TrimStart('@')),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var envelope = await response.Content
            .ReadFromJsonAsync<LiveProxyPlaybackEnvelope>(cancellationToken)
            .ConfigureAwait(false);
        // A missing body or missing data throws before the code field is checked.
        if (envelope?.Data is not { } data)
            throw new HttpRequestException("直播代理接口响应缺少 data。");
        if (envelope.Code != 0 || !Uri.TryCreate(data.PlayUrl, UriKind.Absolute, out var playUrl) ||
            playUrl.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(playUrl.Host))
        {
            throw new HttpRequestException("直播代理接口返回了无效的播放地址。");
        }

        return new LiveProxyPlaybackUrl(playUrl, data.ExpiresAt);
    }

    public void EnsureAvailableInBackground(
        LiveProxyPlaybackUrl playbackUrl, string tiktokId, IReadOnlyList<TiktokLiveStreamInfo> capturedStreams)
    {
        var key = NormalizeTiktokId(tiktokId);
        if (string.IsNullOrWhiteSpace(key)) return;
        // Keeps whichever URL expires later. A token expiring at 11:50 that arrives after one
        // expiring at 12:00 is ignored; on equal expiry the new one wins.
        _latestPlaybackUrls.AddOrUpdate(
            key,
            playbackUrl,
            (_, current) => playbackUrl.ExpiresAt >= current.ExpiresAt ? playbackUrl : current);
        var fallback = SelectFallbackFlv(key, capturedStreams, DateTimeOffset.UtcNow);
        if (fallback is not null)
        {
            // The stream with the newer capture time wins, and a tie keeps the current one.
            _latestPcStreams.AddOrUpdate(
                key,
                fallback,
                (_, current) => fallback.CapturedAt > current.CapturedAt ? fallback : current);
        }
        // GetOrAdd may build a spare Lazy during a race, but only the stored one's Value is read,
        // so one pass starts per key while an entry exists.
        _ = _sourcePreparations
            .GetOrAdd(key, _ => new Lazy<Task>(() => EnsureAvailableAndReleaseAsync(key)))
            .Value;
    }

    /// <summary>
    /// Runs one pass. It swallows cancellation caused by Dispose and disposed objects, logs HTTP
    /// failures and other cancellations such as timeouts, and always removes the key so the next
    /// call starts a fresh pass. Other exception types are not caught here.
    /// </summary>
    private async Task EnsureAvailableAndReleaseAsync(string key)
    {
        try
        {
            await EnsureAvailableInBackgroundAsync(key).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_dispose.IsCancellationRequested)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            RalnoVikLog.Write("live-proxy", $"PC source maintenance failed tiktok_id={key} error={exception.GetType().Name}");
        }
        finally
        {
            _sourcePreparations.TryRemove(key, out _);
        }
    }

    private async Task EnsureAvailableInBackgroundAsync(string key)
    {
        // Every proxy call below is built from the play URL, so the pass stops without an
        // unexpired one.
        if (!_latestPlaybackUrls.TryGetValue(key, out var playback) ||
            playback.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return;
        }

        if (_latestPcStreams.TryGetValue(key, out var pcStream))
        {
            // Registers only a stream that is still usable and differs from the last registered
            // URL. The URL is recorded only after the POST succeeds, because a throw skips the
            // assignment.
            if (pcStream.IsUsableAt(DateTimeOffset.UtcNow) &&
                (!_registeredSourceUrls.TryGetValue(key, out var registeredUrl) ||
                !string.Equals(registeredUrl, pcStream.StreamUrl, StringComparison.Ordinal)))
            {
                await RegisterFallbackSourceAsync(playback.PlayUrl, pcStream, _dispose.Token).ConfigureAwait(false);
                _registeredSourceUrls[key] = pcStream.StreamUrl;
                // Prewarming follows registration so the proxy resolves with the new source in
                // place.
                await PrewarmAsync(playback.PlayUrl, _dispose.Token).ConfigureAwait(false);
                RalnoVikLog.Write("live-proxy", $"PC stream registered tiktok_id={key} host={pcStream.Host}");
            }
        }
        // The proxy is asked on every pass, even when nothing was registered above.
        var sourceState = await GetSourceRefreshStateAsync(playback.PlayUrl, _dispose.Token).ConfigureAwait(false);
        if (!sourceState.Required) return;

        var now = DateTimeOffset.UtcNow;
        // With a scan at 10:00:00, a pass at 10:00:20 returns here and one at 10:00:31 scans. The
        // time is stored before the scan, so a failed or empty scan still counts.
        if (_lastRefreshScans.TryGetValue(key, out var lastScan) &&
            now - lastScan < TimeSpan.FromSeconds(30))
        {
            return;
        }
        _lastRefreshScans[key] = now;
        if (_sourceRefreshProvider is null)
        {
            RalnoVikLog.Write("live-proxy", $"Worker requested PC source refresh but no page scanner is available tiktok_id={key}");
            return;
        }

        var captured = await _sourceRefreshProvider(key, _dispose.Token).ConfigureAwait(false);
        var refreshed = SelectFallbackFlv(key, captured, DateTimeOffset.UtcNow);
        if (refreshed is null)
        {
            RalnoVikLog.Write("live-proxy", $"Worker requested one PC source refresh but the current page had no usable FLV tiktok_id={key}");
            return;
        }
        // Replaces the stored stream unconditionally, unlike the capture-time comparison used when
        // streams are passed in.
        _latestPcStreams[key] = refreshed;
        await RegisterFallbackSourceAsync(playback.PlayUrl, refreshed, _dispose.Token).ConfigureAwait(false);
        _registeredSourceUrls[key] = refreshed.StreamUrl;
        await PrewarmAsync(playback.PlayUrl, _dispose.Token).ConfigureAwait(false);
        RalnoVikLog.Write("live-proxy", $"PC source refreshed on Worker request tiktok_id={key} host={refreshed.Host}");
    }

    private async Task<SourceRefreshState> GetSourceRefreshStateAsync(
        Uri playUrl, CancellationToken cancellationToken)
    {
        // Targets /source on the play URL's host, keeping the play URL's query.
        var builder = new UriBuilder(playUrl) { Path = "/source" };
        using var response = await _http.GetAsync(builder.Uri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // An empty JSON null is treated as no refresh required.
        return await response.Content.ReadFromJsonAsync<SourceRefreshState>(cancellationToken)
            .ConfigureAwait(false) ?? new SourceRefreshState(false, null, null);
    }

    private async Task PrewarmAsync(Uri playUrl, CancellationToken cancellationToken)
    {
        // The query is passed without its '?' because the setter supplies one, so "?t=abc" stays
        // "?t=abc".
        var builder = new UriBuilder(playUrl)
        {
            Path = "/resolve",
            Query = playUrl.Query.TrimStart('?')
        };
        using var response = await _http.GetAsync(builder.Uri, cancellationToken).ConfigureAwait(false);
        // 502 and 503 mean the shared stream is not ready yet, so they are logged and not thrown;
        // any other non-success status throws.
        if (response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable)
        {
            RalnoVikLog.Write(
                "live-proxy",
                $"shared stream waiting host={playUrl.Host} status={(int)response.StatusCode}; checking PC fallback");
            return;
        }
        response.EnsureSuccessStatusCode();
        RalnoVikLog.Write("live-proxy", $"shared stream prewarmed host={playUrl.Host}");
    }

    private static string NormalizeTiktokId(string value) =>
        value.Trim().TrimStart('@').ToLowerInvariant();

    private async Task RegisterFallbackSourceAsync(
        Uri playUrl,
        TiktokLiveStreamInfo fallback,
        CancellationToken cancellationToken)
    {
        var builder = new UriBuilder(playUrl) { Path = "/source" };
        using var response = await _http.PostAsJsonAsync(
            builder.Uri,
            new PcFallbackSourceRequest(fallback.StreamUrl, fallback.CapturedAt),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the first stream in list order that is flv, usable now, has an empty or matching id
    /// (case and a leading '@' ignored), and has an absolute https URL with no user info whose path
    /// ends in .flv. A null list gives null.
    /// </summary>
    private static TiktokLiveStreamInfo? SelectFallbackFlv(
        string tiktokId,
        IReadOnlyList<TiktokLiveStreamInfo>? streams,
        DateTimeOffset now)
    {
        if (streams is null) return null;
        return streams
            .Where(value => value.Protocol.Equals("flv", StringComparison.OrdinalIgnoreCase))
            .Where(value => value.IsUsableAt(now))
            .Where(value => string.IsNullOrWhiteSpace(value.TiktokId) ||
                string.Equals(
                    value.TiktokId.Trim().TrimStart('@'), tiktokId.Trim().TrimStart('@'),
                    StringComparison.OrdinalIgnoreCase))
            .Where(value => Uri.TryCreate(value.StreamUrl, UriKind.Absolute, out var url)
                && url.Scheme == Uri.UriSchemeHttps
                && url.AbsolutePath.EndsWith(".flv", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(url.UserInfo))
            .FirstOrDefault();
    }

    public void Dispose()
    {
        // Cancelling first lets a running pass end through the cancellation catch, and later use
        // of the disposed client lands in the ObjectDisposedException catch.
        _dispose.Cancel();
        _dispose.Dispose();
        _http.Dispose();
    }

    private sealed record LiveProxyPlaybackRequest(
        [property: JsonPropertyName("tiktokId")] string TiktokId);

    private sealed record PcFallbackSourceRequest(
        [property: JsonPropertyName("streamUrl")] string StreamUrl,
        [property: JsonPropertyName("capturedAt")] DateTimeOffset CapturedAt);

    /// <summary>
    /// RequestedAt and Reason are deserialized, but only Required drives the refresh decision.
    /// </summary>
    private sealed record SourceRefreshState(
        [property: JsonPropertyName("required")] bool Required,
        [property: JsonPropertyName("requestedAt")] string? RequestedAt,
        [property: JsonPropertyName("reason")] string? Reason);

    private sealed record LiveProxyPlaybackEnvelope(
        [property: JsonPropertyName("code")] int Code,
        [property: JsonPropertyName("data")] LiveProxyPlaybackData? Data);

    private sealed record LiveProxyPlaybackData(
        [property: JsonPropertyName("playUrl")] string PlayUrl,
        [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
}
