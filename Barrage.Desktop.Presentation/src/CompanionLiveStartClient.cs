/*
 * Reports a streamer's live session start, stream state and stop to an HTTP API, and reads the
 * online count, with bounded retry around the report and stop calls. The public start and report
 * methods all go through ReportWithRetryAsync, which validates input, builds an optional stream
 * payload with BuildStreamPayloadAsync, then loops over StartOnceAsync. StopWithRetryAsync loops
 * over StopOnceAsync in the same way. Both single-shot methods parse the response as JSON, read
 * fields from a nested data object when there is one and from the root otherwise, and return an
 * outcome record that the loops inspect. The playback URL from the provider is cached per tiktokId
 * under a lock, so later reports can reuse it until it is close to expiry, and
 * ClearCurrentPlaybackUrl and RefreshCurrentPlaybackSource act on that same cached pair.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;

namespace Barrage.Desktop.Presentation;

public sealed class CompanionLiveStartClient : IDisposable
{
    /// <summary>
    /// Attempt cap shared by both retry loops; once attempt reaches 8, failures propagate instead
    /// of waiting and retrying.
    /// </summary>
    private const int MaxAttempts = 8;
    /// <summary>
    /// Only play URLs with the https scheme and this host (compared case-insensitively) get past
    /// BuildStreamPayloadAsync.
    /// </summary>
    private const string ApprovedPlaybackHost = "playback.example";
    /// <summary>
    /// Options for the start request body; the relaxed encoder leaves non-ASCII and HTML-sensitive
    /// characters unescaped in the JSON text.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions RequestJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private readonly HttpClient _http;
    /// <summary>
    /// Every retry wait goes through this function; it defaults to Task.Delay, and a
    /// caller-supplied function controls all retry timing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// When null, BuildStreamPayloadAsync returns no payload, so legacy starts go out without a
    /// stream and a ready report throws.
    /// </summary>
    private readonly ILiveProxyPlaybackUrlProvider? _playbackUrlProvider;
    /// <summary>
    /// The cached URL and the tiktokId it was issued for are written together and read only under
    /// _playbackUrlGate, so the pair stays consistent across threads.
    /// </summary>
    private LiveProxyPlaybackUrl? _currentPlaybackUrl;
    private string? _currentPlaybackTiktokId;
    private readonly object _playbackUrlGate = new();

    public CompanionLiveStartClient(
        HttpMessageHandler? handler = null,
        string? baseUrl = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ILiveProxyPlaybackUrlProvider? playbackUrlProvider = null)
    {
        // The HttpClient(handler) overload takes ownership of the handler, so Dispose also
        // disposes a handler the caller supplied.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // A null or blank baseUrl falls back to the default host. Request paths start with '/', so
        // they resolve against the host root and replace any path in baseUrl rather than extending
        // it.
        _http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? "https://live.example" : baseUrl.TrimEnd('/'));
        // The timeout applies to each SendAsync. When it is exceeded, HttpClient throws an
        // OperationCanceledException while the caller's token is not cancelled, and both retry
        // loops treat that as retryable.
        _http.Timeout = CompanionLiveOptions.RequestTimeout;
        _delay = delay ?? Task.Delay;
        _playbackUrlProvider = playbackUrlProvider;
    }

    /// <summary>
    /// Legacy start report: reuse is off, so it always asks the provider for a new play URL, and it
    /// sends no stream_state, so a LIVE.ALREADY_ACTIVE error becomes a result instead of an
    /// exception.
    /// </summary>
    public Task<CompanionLiveStartResult> StartWithRetryAsync(
        string accessToken,
        string tiktokId,
        string clientRequestNo,
        CancellationToken cancellationToken,
        Uri? gameUrl = null,
        IReadOnlyList<TiktokLiveStreamInfo>? streams = null) =>
        ReportWithRetryAsync(accessToken, tiktokId, clientRequestNo, cancellationToken, gameUrl, streams, false);

    /// <summary>
    /// Same legacy start report, but it reuses the cached play URL for this tiktokId if that URL
    /// has more than 30 seconds left.
    /// </summary>
    public Task<CompanionLiveStartResult> ReportWithCurrentPlaybackUrlAsync(
        string accessToken,
        string tiktokId,
        string clientRequestNo,
        CancellationToken cancellationToken,
        Uri? gameUrl = null,
        IReadOnlyList<TiktokLiveStreamInfo>? streams = null) =>
        ReportWithRetryAsync(accessToken, tiktokId, clientRequestNo, cancellationToken, gameUrl, streams, true);

    /// <summary>
    /// Drops the cached pair, so the next report that allows reuse issues a new URL.
    /// </summary>
    public void ClearCurrentPlaybackUrl()
    {
        lock (_playbackUrlGate)
        {
            _currentPlaybackUrl = null;
            _currentPlaybackTiktokId = null;
        }
    }

    /// <summary>
    /// Acts only when the cache belongs to tiktokId (case-insensitively) and the cached URL has not
    /// expired. It then passes that URL and the new streams to a provider that also implements
    /// ILiveProxyFallbackSourceProvider. It never issues a new URL.
    /// </summary>
    public void RefreshCurrentPlaybackSource(string tiktokId, IReadOnlyList<TiktokLiveStreamInfo>? streams)
    {
        lock (_playbackUrlGate)
        {
            if (!string.Equals(_currentPlaybackTiktokId, tiktokId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var current = _currentPlaybackUrl;
            // This check uses plain expiry with no 30-second margin, unlike reuse in
            // BuildStreamPayloadAsync, and the call runs while the lock is held.
            if (current is not null &&
                current.ExpiresAt > DateTimeOffset.UtcNow &&
                _playbackUrlProvider is ILiveProxyFallbackSourceProvider fallbackSources)
            {
                fallbackSources.EnsureAvailableInBackground(current, tiktokId, streams);
            }
        }
    }

    /// <summary>
    /// Stream-state report that sends 'ready' or 'waiting' with the source room and the observation
    /// time. refreshPlaybackUrl is inverted into the reuse flag, so the cached URL is reused by
    /// default. A waiting report builds no stream payload, while a ready one must produce a payload
    /// or fail before any request is sent.
    /// </summary>
    public Task<CompanionLiveStartResult> ReportStreamStateAsync(
        string accessToken,
        string tiktokId,
        string clientRequestNo,
        string sourceRoomId,
        DateTimeOffset observedAt,
        bool ready,
        CancellationToken cancellationToken,
        Uri? gameUrl = null,
        IReadOnlyList<TiktokLiveStreamInfo>? streams = null,
        bool refreshPlaybackUrl = false,
        LiveAllocationContext? allocationContext = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoomId);
        // Only default(DateTimeOffset) is rejected, because observedAt goes into the request body;
        // any other value, even one far in the past, passes.
        if (observedAt == default)
        {
            throw new ArgumentException("Observation time is required.", nameof(observedAt));
        }

        return ReportWithRetryAsync(
            accessToken,
            tiktokId,
            clientRequestNo,
            cancellationToken,
            gameUrl,
            streams,
            !refreshPlaybackUrl,
            ready ? "ready" : "waiting",
            sourceRoomId,
            observedAt,
            allocationContext);
    }

    /// <summary>
    /// Single GET with no retry. Any non-success status throws HttpRequestException carrying that
    /// status, and the body must echo the same live_id with a non-negative online_count.
    /// </summary>
    public async Task<CompanionLiveOnlineCountResult> GetOnlineCountAsync(
        string accessToken,
        long liveId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        if (liveId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(liveId), "live_id 必须大于 0。");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/api/v1/streamer/live/online_count_get?live_id={liveId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"在线人数接口返回 HTTP {(int)response.StatusCode}。",
                null,
                response.StatusCode);
        }

        System.Text.Json.JsonDocument document;
        try
        {
            // Invalid JSON becomes an AuthProtocolException that wraps the parser error, so
            // callers see a protocol error rather than a JsonException.
            document = System.Text.Json.JsonDocument.Parse(payload);
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new AuthProtocolException("在线人数接口返回了无法识别的数据。", error);
        }

        using (document)
        {
            var root = document.RootElement;
            // A 'data' property that is not an object, such as null or an array, falls back to the
            // root.
            var body = root.TryGetProperty("data", out var data) &&
                       data.ValueKind == System.Text.Json.JsonValueKind.Object
                ? data
                : root;
            // Both snake_case and camelCase names are tried, and numeric strings are accepted, so
            // {"liveId":"42"} yields 42.
            var actualLiveId = Integer(body, "live_id", "liveId");
            var onlineCount = Integer(body, "online_count", "onlineCount");
            if (actualLiveId is null)
            {
                throw new AuthProtocolException("在线人数接口响应缺少直播 ID。");
            }

            if (onlineCount is null)
            {
                throw new AuthProtocolException("在线人数接口响应缺少在线人数。");
            }

            // For liveId 42, a response that echoes live_id 43 or online_count -1 is rejected.
            if (actualLiveId.Value != liveId || onlineCount.Value < 0)
            {
                throw new AuthProtocolException("在线人数接口响应与当前直播不一致。");
            }

            // A missing live_status, active_window_seconds or poll_after_seconds becomes 0, and a
            // missing counted_at stays null.
            return new CompanionLiveOnlineCountResult(
                actualLiveId.Value,
                (int)(Integer(body, "live_status", "liveStatus") ?? 0),
                onlineCount.Value,
                (int)(Integer(body, "active_window_seconds", "activeWindowSeconds") ?? 0),
                (int)(Integer(body, "poll_after_seconds", "pollAfterSeconds") ?? 0),
                String(body, "counted_at", "countedAt"));
        }
    }

    /// <summary>
    /// Transient statuses (408, 429, 5xx), HttpClient timeouts and HttpRequestException wait with
    /// NetworkRetryDelay and retry up to MaxAttempts. Any other error status throws
    /// CompanionLiveStartException at once.
    /// </summary>
    public async Task<CompanionLiveStopResult> StopWithRetryAsync(
        string accessToken,
        long liveId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        if (liveId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(liveId), "live_id 必须大于 0。");
        }

        // The loop has no exit condition; it ends only by returning a result or by an exception
        // from the checks or from the delay.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var outcome = await StopOnceAsync(accessToken, liveId, cancellationToken).ConfigureAwait(false);
                if (outcome.Result is not null)
                {
                    return outcome.Result;
                }

                // On the 8th attempt even a transient status throws, carrying the server's error
                // code and message.
                if (!IsTransient(outcome.StatusCode) || attempt >= MaxAttempts)
                {
                    throw new CompanionLiveStartException(
                        outcome.StatusCode, outcome.ErrorCode, outcome.Message);
                }

                await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                     attempt < MaxAttempts)
            {
                // Reached on an HttpClient timeout. If the caller cancels, the filter does not
                // match and the exception propagates, as it also does on the last attempt.
                await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < MaxAttempts)
            {
                // Connection failures retry here. An AuthProtocolException from an unparseable
                // body is not caught and ends the loop at once.
                await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Validation and the stream payload are done once, before the loop, so every retry resends the
    /// same payload and clientRequestNo and never issues a new play URL.
    /// </summary>
    private async Task<CompanionLiveStartResult> ReportWithRetryAsync(
        string accessToken,
        string tiktokId,
        string clientRequestNo,
        CancellationToken cancellationToken,
        Uri? gameUrl,
        IReadOnlyList<TiktokLiveStreamInfo>? streams,
        bool reuseCurrentPlaybackUrl,
        string? streamState = null,
        string? sourceRoomId = null,
        DateTimeOffset? observedAt = null,
        LiveAllocationContext? allocationContext = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(tiktokId);
        // Checks the length (8 to 64) and the allowed characters before any network call.
        ValidateClientRequestNo(clientRequestNo);
        allocationContext?.Validate();
        if (gameUrl is not null &&
            (gameUrl.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(gameUrl.Host) ||
             !string.IsNullOrEmpty(gameUrl.UserInfo)))
        {
            throw new ArgumentException("game_url 必须是安全的 HTTPS URL。", nameof(gameUrl));
        }

        // A waiting report skips the provider entirely, so no play URL is issued or cached for it.
        var streamPayload = streamState == "waiting"
            ? null
            : await BuildStreamPayloadAsync(tiktokId, streams, reuseCurrentPlaybackUrl, cancellationToken).ConfigureAwait(false);
        // Stream-state reports overwrite the payload's RoomId with sourceRoomId through a record
        // copy, while legacy starts keep whatever From set.
        if (streamPayload is not null && sourceRoomId is not null)
        {
            streamPayload = streamPayload with { RoomId = sourceRoomId };
        }
        // The payload is null when no provider is set or when TiktokLiveStreamPayload.From returns
        // null; only a ready report treats that as an error.
        if (streamState == "ready" && streamPayload is null)
        {
            throw new AuthProtocolException("视频候选上报缺少播放地址。");
        }

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var outcome = await StartOnceAsync(
                    accessToken,
                    tiktokId,
                    clientRequestNo,
                    cancellationToken,
                    gameUrl,
                    streamPayload,
                    streamState,
                    sourceRoomId,
                    observedAt,
                    allocationContext).ConfigureAwait(false);
                if (outcome.Result is not null)
                {
                    // Attach the expiry computed when building the playback URL.
                    return outcome.Result with { PlaybackUrlExpiresAt = PlaybackUrlExpiresAt(streamPayload) };
                }

                // Only legacy starts (no stream_state) turn LIVE.ALREADY_ACTIVE into a result
                // through FromAlreadyActive; stream-state reports with that code fall through to
                // the retry rules.
                if (streamState is null &&
                    string.Equals(outcome.ErrorCode, "LIVE.ALREADY_ACTIVE", StringComparison.Ordinal))
                {
                    return CompanionLiveStartResult.FromAlreadyActive(
                        tiktokId,
                        clientRequestNo,
                        PlaybackUrlExpiresAt(streamPayload));
                }

                // Transient statuses retry with exponential backoff: 2s after attempt 1 and 4s
                // after attempt 2. This rule is checked before the START_PROCESSING rule.
                if (IsTransient(outcome.StatusCode) && attempt < MaxAttempts)
                {
                    await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The only other retryable case is LIVE.START_PROCESSING, which waits for the
                // server's retry_after; any other error throws. Because this check comes after the
                // transient one, a transient status on the last attempt also lands here and
                // throws.
                if (!string.Equals(outcome.ErrorCode, "LIVE.START_PROCESSING", StringComparison.Ordinal) ||
                    attempt >= MaxAttempts)
                {
                    throw new CompanionLiveStartException(
                        outcome.StatusCode,
                        outcome.ErrorCode,
                        outcome.Message);
                }

                // For example, retry_after 0.3 waits 1s, 90 waits 60s, and a missing value waits
                // 2s.
                await _delay(ClampRetryDelay(outcome.RetryAfter), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                     attempt < MaxAttempts)
            {
                // Timeout while the caller's token is not cancelled, with attempts left: back off
                // and resend the same payload.
                await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < MaxAttempts)
            {
                // Network-level failure with attempts left: back off and retry with the same
                // clientRequestNo.
                await _delay(NetworkRetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// One POST to the start endpoint. Success is a 2xx response whose body has an 'id'; anything
    /// else becomes a failure outcome carrying the error code, message and retry_after for the
    /// caller's loop. Invalid JSON, an unusable id, or a stream-state response that disagrees with
    /// the request throws AuthProtocolException, which the loop does not catch.
    /// </summary>
    private async Task<StartOutcome> StartOnceAsync(
        string accessToken,
        string tiktokId,
        string clientRequestNo,
        CancellationToken cancellationToken,
        Uri? gameUrl,
        TiktokLiveStreamPayload? stream,
        string? streamState,
        string? sourceRoomId,
        DateTimeOffset? observedAt,
        LiveAllocationContext? allocationContext)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/streamer/live/start");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var payload = new CompanionLiveStartRequest(
            tiktokId,
            clientRequestNo,
            gameUrl?.AbsoluteUri ?? string.Empty,
            stream,
            streamState,
            sourceRoomId,
            observedAt,
            allocationContext);
        // Serialized by hand with RequestJsonOptions, so the relaxed encoder applies to this body.
        var json = System.Text.Json.JsonSerializer.Serialize(payload, RequestJsonOptions);
        request.Content = new StringContent(json, MediaTypeHeaderValue.Parse("application/json"));
        // The log line carries only the PreviewPayload summary of the stream, never its URLs.
        RalnoVikLog.Write(
            "live-start",
            $"request started tiktok_id={tiktokId} requestNo={clientRequestNo} streamState={streamState ?? "legacy"} sourceRoom={sourceRoomId ?? "none"} hasStream={stream is not null} payloadPreview={PreviewPayload(payload)}");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payloadText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        System.Text.Json.JsonDocument document;
        try
        {
            // A body that is not JSON throws AuthProtocolException whatever the status code, which
            // ends the caller's retry loop.
            document = System.Text.Json.JsonDocument.Parse(payloadText);
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new AuthProtocolException("第三方开播接口返回了无法识别的数据。", error);
        }

        using (document)
        {
            var root = document.RootElement;
            var body = root.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Object
                ? data
                : root;
            // Success needs both a 2xx status and an 'id' property; a 2xx response without an id
            // is handled as an error outcome below.
            if (response.IsSuccessStatusCode && body.TryGetProperty("id", out _))
            {
                // An 'id' that is present but is neither an integer nor a numeric string throws
                // instead of defaulting.
                var id = Integer(body, "id") ?? throw new AuthProtocolException("第三方开播接口响应缺少直播 ID。");
                var liveStatus = (int)(Integer(body, "live_status", "liveStatus") ?? 0);
                var watchPath = String(body, "watch_path", "watchPath");
                var responseStreamState = String(body, "stream_state");
                // A missing or unparseable event_token_expires_at leaves EventTokenExpiresAt null,
                // because TryParse returns false for a null string.
                var result = new CompanionLiveStartResult(
                    id,
                    liveStatus,
                    String(body, "tiktok_id", "tiktokId") ?? string.Empty,
                    String(body, "title"),
                    String(body, "cover_url", "coverUrl"),
                    watchPath,
                    String(body, "client_request_no", "clientRequestNo") ?? clientRequestNo,
                    Boolean(body, "replayed") ?? false,
                    Boolean(body, "already_active", "alreadyActive") ?? false,
                    EventToken: String(body, "event_token"),
                    EventTokenExpiresAt: DateTimeOffset.TryParse(
                        String(body, "event_token_expires_at"),
                        out var parsedExpiresAt)
                        ? parsedExpiresAt
                        : null,
                    StreamState: responseStreamState,
                    AllocationContextStatus: String(body, "allocation_context_status"),
                    AllocationContextReason: String(body, "reason"));
                // Allocation status is logged only when a context was sent, and a missing status
                // is logged as unsupported.
                if (allocationContext is not null)
                {
                    RalnoVikLog.Write(
                        "live-allocation",
                        $"sequence={allocationContext.Sequence} scene={allocationContext.Scene} gameId={allocationContext.GameId ?? "none"} status={result.AllocationContextStatus ?? "unsupported"} reason={result.AllocationContextReason ?? "none"}");
                }
                // Applies only to stream-state reports. The id must be positive, stream_state must
                // be waiting or ready, ready must pair with live_status 1 and waiting with 2, and
                // tiktok_id must match ignoring case and leading '@'. For example, waiting with
                // live_status 1 fails, while '@Abc' matches a request for 'abc'.
                if (streamState is not null &&
                    (result.Id <= 0 ||
                     result.StreamState is not ("waiting" or "ready") ||
                     (result.StreamState == "ready") != (result.LiveStatus == 1) ||
                     result.StreamState == "waiting" && result.LiveStatus != 2 ||
                     !string.Equals(
                         result.TiktokId.TrimStart('@'),
                         tiktokId.TrimStart('@'),
                         StringComparison.OrdinalIgnoreCase)))
                {
                    throw new AuthProtocolException("开播响应与待流协议或主播身份不一致。");
                }
                // A waiting response never passes an event token on to callers, whatever the
                // server sent.
                if (result.StreamState == "waiting")
                {
                    result = result with { EventToken = null, EventTokenExpiresAt = null };
                }
                RalnoVikLog.Write(
                    "live-start",
                    $"request ok tiktok_id={tiktokId} requestNo={clientRequestNo} status={(int)response.StatusCode} live_id={result.Id} live_status={result.LiveStatus} streamState={result.StreamState ?? "legacy"}");
                // A success outcome has a null error code, an empty message and a null
                // retry_after; the loop only looks at Result.
                return new StartOutcome(result, response.StatusCode, null, string.Empty, null);
            }

            // Error fields are looked up on the root first, then in data. The message falls back
            // through msg, message, the HTTP reason phrase and a fixed text.
            var errorCode = String(root, "error_code") ?? String(body, "error_code");
            var message = String(root, "msg") ?? String(root, "message")
                          ?? String(body, "msg") ?? String(body, "message")
                          ?? response.ReasonPhrase
                          ?? "开播失败";
            // retry_after must be a JSON number; a string value yields null and so the 2s default.
            var retryAfter = Number(root, "retry_after") ?? Number(body, "retry_after");
            RalnoVikLog.Write(
                "live-start",
                $"request failed tiktok_id={tiktokId} requestNo={clientRequestNo} status={(int)response.StatusCode} errorCode={errorCode ?? "<none>"}");
            return new StartOutcome(null, response.StatusCode, errorCode, message, retryAfter);
        }
    }

    /// <summary>
    /// Stop version of StartOnceAsync: same envelope parsing and success rule (2xx plus 'id'), with
    /// no stream checks and no retry_after.
    /// </summary>
    private async Task<StopOutcome> StopOnceAsync(
        string accessToken,
        long liveId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/streamer/live/stop");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Uses JsonContent with default serializer options, unlike the start request.
        request.Content = JsonContent.Create(new CompanionLiveStopRequest(liveId));
        RalnoVikLog.Write("live-stop", $"request started live_id={liveId}");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        System.Text.Json.JsonDocument document;
        try
        {
            document = System.Text.Json.JsonDocument.Parse(payload);
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new AuthProtocolException("第三方下播接口返回了无法识别的数据。", error);
        }

        using (document)
        {
            var root = document.RootElement;
            var body = root.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Object
                ? data
                : root;
            if (response.IsSuccessStatusCode && body.TryGetProperty("id", out _))
            {
                var id = Integer(body, "id") ?? throw new AuthProtocolException("第三方下播接口响应缺少直播 ID。");
                var liveStatus = (int)(Integer(body, "live_status", "liveStatus") ?? 0);
                var result = new CompanionLiveStopResult(
                    id,
                    liveStatus,
                    String(body, "tiktok_id", "tiktokId") ?? string.Empty,
                    Boolean(body, "replayed") ?? false);
                RalnoVikLog.Write(
                    "live-stop",
                    $"request ok live_id={result.Id} live_status={result.LiveStatus} replayed={result.Replayed} status={(int)response.StatusCode}");
                return new StopOutcome(result, response.StatusCode, null, string.Empty);
            }

            // Same lookup order as the start error path.
            var errorCode = String(root, "error_code") ?? String(body, "error_code");
            var message = String(root, "msg") ?? String(root, "message")
                          ?? String(body, "msg") ?? String(body, "message")
                          ?? response.ReasonPhrase
                          ?? "下播失败";
            RalnoVikLog.Write(
                "live-stop",
                $"request failed live_id={liveId} status={(int)response.StatusCode} errorCode={errorCode ?? "<none>"} message={message} body={payload}");
            return new StopOutcome(null, response.StatusCode, errorCode, message);
        }
    }

    /// <summary>
    /// Produces 'live-start-', a 14-digit UTC timestamp, '-', and the 32 hex digits of the Guid: 58
    /// characters, all allowed, within ValidateClientRequestNo's limit of 64.
    /// </summary>
    public static string CreateRequestNo(DateTimeOffset now, Guid nonce) =>
        $"live-start-{now.UtcDateTime:yyyyMMddHHmmss}-{nonce:N}";

    /// <summary>
    /// Throws ArgumentException when the length is outside 8 to 64 or any character is not an ASCII
    /// letter, a digit, '-', '_', '.' or ':'. For example, 'abc' fails for length and any value
    /// containing a space fails for its characters.
    /// </summary>
    public static void ValidateClientRequestNo(string value)
    {
        // Accepted by the Worker: ^[A-Za-z0-9._:-]{8,64}$
        if (value.Length is < 8 or > 64 || value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '_' or '.' or ':')))
        {
            throw new ArgumentException("client_request_no 格式无效。", nameof(value));
        }
    }

    /// <summary>
    /// Result is non-null only on success; otherwise the status, error code, message and
    /// retry_after drive ReportWithRetryAsync.
    /// </summary>
    private sealed record StartOutcome(
        CompanionLiveStartResult? Result,
        HttpStatusCode StatusCode,
        string? ErrorCode,
        string Message,
        double? RetryAfter);

    private sealed record StopOutcome(
        CompanionLiveStopResult? Result,
        HttpStatusCode StatusCode,
        string? ErrorCode,
        string Message);

    /// <summary>
    /// Reuses the cached URL when reuse is allowed, the tiktokId matches and more than 30 seconds
    /// are left; otherwise it issues a new one. A URL that is not https on the approved host throws
    /// HttpRequestException. That happens before the retry loop starts, so it is not retried.
    /// </summary>
    private async Task<TiktokLiveStreamPayload?> BuildStreamPayloadAsync(
        string tiktokId,
        IReadOnlyList<TiktokLiveStreamInfo>? streams,
        bool reuseCurrentPlaybackUrl,
        CancellationToken cancellationToken)
    {
        if (_playbackUrlProvider is null)
        {
            return null;
        }

        LiveProxyPlaybackUrl? issued = null;
        if (reuseCurrentPlaybackUrl)
        {
            lock (_playbackUrlGate)
            {
                // For example, a cached URL that expires in 20 seconds is not reused, and a new
                // one is issued.
                if (string.Equals(_currentPlaybackTiktokId, tiktokId, StringComparison.OrdinalIgnoreCase) &&
                    _currentPlaybackUrl is { } current &&
                    current.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
                {
                    issued = current;
                }
            }
        }

        var reused = issued is not null;
        // IssueAsync is awaited outside the lock, since C# does not allow await inside a lock
        // statement.
        issued ??= await _playbackUrlProvider.IssueAsync(tiktokId, cancellationToken).ConfigureAwait(false);
        // The scheme and host check also applies to reused URLs.
        if (!string.Equals(issued.PlayUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(issued.PlayUrl.Host, ApprovedPlaybackHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException("直播播放地址不是获准的 Worker 域名：" + issued.PlayUrl.Host);
        }

        // Only newly issued URLs are cached, and only after the host check, so a rejected URL is
        // never stored.
        if (!reused)
        {
            lock (_playbackUrlGate)
            {
                _currentPlaybackUrl = issued;
                _currentPlaybackTiktokId = tiktokId;
            }
            RalnoVikLog.Write(
                "live-proxy",
                $"play URL issued tiktok_id={tiktokId} host={issued.PlayUrl.Host} expiresAt={issued.ExpiresAt:O}");
        }
        else
        {
            RalnoVikLog.Write(
                "live-proxy",
                $"play URL reused tiktok_id={tiktokId} host={issued.PlayUrl.Host} expiresAt={issued.ExpiresAt:O}");
        }

        // Runs for both reused and new URLs, after the cache is updated.
        if (_playbackUrlProvider is ILiveProxyFallbackSourceProvider fallbackSources)
        {
            fallbackSources.EnsureAvailableInBackground(
                issued,
                tiktokId,
                streams);
        }

        // HlsUrl is blanked on every payload returned, so the request carries no HLS address and
        // PreviewPayload logs hasHls=False.
        var validated = TiktokLiveStreamPayload.From(streams, issued, tiktokId);
        return validated is null ? null : validated with { HlsUrl = string.Empty };
    }

    /// <summary>
    /// Returns the first listed property whose value is a JSON string. A property of another kind
    /// is skipped and the next name tried; the result is null when nothing matches.
    /// </summary>
    private static string? String(System.Text.Json.JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts a JSON integer within long range or a string that long.TryParse accepts, so 42 and
    /// "42" both give 42. A value such as 4.5 or "x" is skipped for that name and the next name is
    /// tried.
    /// </summary>
    private static long? Integer(System.Text.Json.JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out var integer))
            {
                return integer;
            }

            if (value.ValueKind == System.Text.Json.JsonValueKind.String &&
                long.TryParse(value.GetString(), out integer))
            {
                return integer;
            }
        }

        return null;
    }

    /// <summary>
    /// true and false are taken as they are, and an integer maps nonzero to true, so 1 gives true
    /// and 0 gives false. Strings such as "true" are not accepted.
    /// </summary>
    private static bool? Boolean(System.Text.Json.JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            {
                return value.GetBoolean();
            }

            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number != 0;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a single name and does not parse strings, so "5" yields null.
    /// </summary>
    private static double? Number(System.Text.Json.JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number &&
               value.TryGetDouble(out var number) ? number : null;
    }

    /// <summary>
    /// A missing or non-numeric retry_after becomes 2 seconds. Values below 1 become 1 and values above 60 become
    /// 60, so a retry_after of 0 still waits one second.
    /// </summary>
    private static TimeSpan ClampRetryDelay(double? seconds) =>
        TimeSpan.FromSeconds(Math.Clamp(seconds ?? 2, 1, 60));

    /// <summary>
    /// The wait doubles per attempt up to a cap: attempt 1 waits 2s, 2 waits 4s, 3 waits 8s, 4
    /// waits 16s, and 5 and later wait 30s, since 1&lt;&lt;5 is 32, which is above the cap.
    /// </summary>
    private static TimeSpan NetworkRetryDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(1 << Math.Min(attempt, 5), 30));

    /// <summary>
    /// Reads the payload's ExpiresAt as Unix seconds. A null payload or value gives null, and a
    /// value outside DateTimeOffset's range also gives null instead of throwing.
    /// </summary>
    private static DateTimeOffset? PlaybackUrlExpiresAt(TiktokLiveStreamPayload? stream)
    {
        if (stream?.ExpiresAt is not { } seconds)
        {
            return null;
        }
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// 408, 429 and every status of 500 or above are retryable; 400, 401 and 404, for example, are
    /// not.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.RequestTimeout ||
        statusCode == HttpStatusCode.TooManyRequests ||
        (int)statusCode >= 500;

    /// <summary>Trim long text for single-line logs. 截断长文本以便单行日志。</summary>
    private static string TruncateForLog(string? text, int maxLength = 1024)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// Summarizes the stream for the start log: protocol, host, whether the stream and HLS URLs are
    /// set, the room id and the times, but never the URLs. A request without a stream logs
    /// 'no-stream'.
    /// </summary>
    private static string PreviewPayload(CompanionLiveStartRequest request)
    {
        if (request.Stream is null)
        {
            return "no-stream";
        }

        return $"protocol={request.Stream.Protocol}, " +
               $"host={request.Stream.Host}, " +
               $"hasFlv={!string.IsNullOrWhiteSpace(request.Stream.StreamUrl)}, " +
               $"hasHls={!string.IsNullOrWhiteSpace(request.Stream.HlsUrl)}, " +
               $"roomId={request.Stream.RoomId ?? "<none>"}, " +
               $"expiresAt={request.Stream.ExpiresAt?.ToString() ?? "<none>"}, " +
               $"capturedAt={request.Stream.CapturedAt:O}";
    }

    /// <summary>
    /// Disposes the HttpClient, and with it any supplied handler, and also disposes the provider
    /// when it implements IDisposable, so this instance owns the provider passed in.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        (_playbackUrlProvider as IDisposable)?.Dispose();
    }
}
