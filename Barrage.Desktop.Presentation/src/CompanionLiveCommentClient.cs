/*
 * Forwards chat comments taken from broadcast records to an HTTP endpoint in the background.
 * TryEnqueue checks its arguments and writes into a bounded channel, charging an estimated byte
 * cost against a 4 MiB budget. A single worker, started in the constructor, reads the channel,
 * turns each record into a comment with TryCreateEvent, skips recently delivered keys and posts
 * through SendAsync with retries. CompanionLiveEventSession keeps one generation-checked token
 * with its context and expiry, and its IsEventToken is the format check SendAsync applies to every
 * bearer.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Barrage.Desktop.Presentation;

public sealed class CompanionLiveCommentClient : IAsyncDisposable
{
    /// <summary>
    /// Budget in UTF-16 bytes, charged as Json.Length * 2, so a 1,000-char record costs 2,000
    /// bytes.
    /// </summary>
    private const long BufferBytes = 4 * 1024 * 1024;
    private readonly HttpClient _http;
    /// <summary>
    /// TryWrite never waits in Wait mode; it returns false once 128 items are queued, so a full
    /// queue counts as a drop.
    /// </summary>
    private readonly Channel<Pending> _queue = Channel.CreateBounded<Pending>(new BoundedChannelOptions(128)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    /// <summary>
    /// Sum of costs for items written to the channel but not yet read by the worker.
    /// </summary>
    private long _bufferedBytes;
    private long _dropped;
    private long _sent;
    private long _failed;
    private int _disposed;
    public long DroppedCount => Interlocked.Read(ref _dropped);
    public long SentCount => Interlocked.Read(ref _sent);
    public long FailedCount => Interlocked.Read(ref _failed);
    /// <summary>
    /// With no handler, redirects are turned off. The 5-second timeout applies to each request
    /// attempt, not to the whole retry sequence.
    /// </summary>
    public CompanionLiveCommentClient(HttpMessageHandler? handler = null, string? baseUrl = null)
    {
        _http = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl ?? CompanionLiveOptions.BaseUrl);
        _http.Timeout = TimeSpan.FromSeconds(5);
        _worker = Task.Run(RunAsync);
    }

    public bool TryEnqueue(BroadcastRecord record, long liveId, string tiktokId, string roomId, Func<string?> bearerProvider, CancellationToken publishingCancellation)
    {
        // Arguments rejected here touch neither the budget nor the dropped count.
        if (Volatile.Read(ref _disposed) != 0 || publishingCancellation.IsCancellationRequested || liveId <= 0 || string.IsNullOrWhiteSpace(tiktokId) || string.IsNullOrWhiteSpace(roomId))
        {
            return false;
        }
        var cost = record.Json.Length * 2L;
        // The cost is reserved before the check, so concurrent callers see each other's
        // reservations. At 4,194,000 buffered, an 800-byte record reaches 4,194,800, which is over
        // 4,194,304 and is refunded below.
        if (Interlocked.Add(ref _bufferedBytes, cost) <= BufferBytes && _queue.Writer.TryWrite(new Pending(record.Json, record.At, liveId, tiktokId, roomId, bearerProvider, publishingCancellation)))
        {
            return true;
        }
        Interlocked.Add(ref _bufferedBytes, -cost);
        Interlocked.Increment(ref _dropped);
        return false;
    }

    private async Task RunAsync()
    {
        var sent = new HashSet<string>(StringComparer.Ordinal);
        var history = new Queue<string>();
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // Budget is released as soon as the item leaves the channel, before parsing, using
                // the same formula as TryEnqueue.
                Interlocked.Add(ref _bufferedBytes, -(item.Json.Length * 2L));
                // Cancelled or non-matching records are skipped without counting as sent or
                // failed.
                if (item.Cancellation.IsCancellationRequested || !TryCreateEvent(item.Json, item.LiveId, item.RoomId, item.TiktokId, item.At, out var message))
                {
                    continue;
                }
                // Only keys of successful sends are remembered, so a later copy of a failed
                // comment is tried again.
                var key = $"{message.LiveId}:{message.RoomId}:{message.EventId}";
                if (sent.Contains(key))
                {
                    continue;
                }
                // Either disposal or the publisher's own cancellation aborts the send.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, item.Cancellation);
                if (await SendAsync(message, item.BearerProvider, linked.Token).ConfigureAwait(false))
                {
                    sent.Add(key);
                    history.Enqueue(key);
                    // Keeps the last 2048 keys; a repeat older than that is sent again.
                    if (history.Count > 2048) sent.Remove(history.Dequeue());
                    Interlocked.Increment(ref _sent);
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Makes up to three attempts and returns true on any 2xx. A 401 with attempts left waits for a
    /// new token, while 408, 429 and 5xx back off and retry. Other statuses stop at once.
    /// </summary>
    private async Task<bool> SendAsync(CompanionLiveComment message, Func<string?> bearerProvider, CancellationToken cancellation)
    {
        for (var attempt = 0; attempt < 3 && !cancellation.IsCancellationRequested; attempt++)
        {
            try
            {
                var bearer = bearerProvider();
                // The provider is read on every attempt; an ill-formed token ends the send without
                // counting a failure.
                if (!CompanionLiveEventSession.IsEventToken(bearer))
                {
                    return false;
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/streamer/live/events");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                request.Content = JsonContent.Create(message);
                // Only the status code is used, so the body is not buffered.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                // On the last attempt a 401 does not wait for a new token.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt < 2)
                {
                    // Polls the provider every 500 ms for up to 50 seconds until it returns a
                    // valid token that differs from the rejected one.
                    var recoveryUntil = DateTimeOffset.UtcNow.AddSeconds(50);
                    while (DateTimeOffset.UtcNow < recoveryUntil)
                    {
                        var next = bearerProvider();
                        if (CompanionLiveEventSession.IsEventToken(next) && next != bearer)
                        {
                            break;
                        }
                        await Task.Delay(500, cancellation).ConfigureAwait(false);
                    }
                    // The poll may have ended on the deadline, so the token is checked again. If
                    // it is unchanged, the 401 falls to the status test below and stops the loop.
                    var replacement = bearerProvider();
                    if (CompanionLiveEventSession.IsEventToken(replacement) && replacement != bearer)
                    {
                        // Retries at once, skipping the backoff.
                        continue;
                    }
                }
                // A 401 ends up here only when no new token was found, and since it is below 500
                // it stops.
                if (response.StatusCode != HttpStatusCode.RequestTimeout && response.StatusCode != HttpStatusCode.TooManyRequests && (int)response.StatusCode < 500)
                {
                    break;
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
            }
            // Backoff is 250 ms after the first attempt and 500 ms after the second.
            if (attempt < 2)
            {
                try { await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt + 1)), cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
            }
        }
        // Cancellation is not counted as a failure.
        if (!cancellation.IsCancellationRequested)
        {
            Interlocked.Increment(ref _failed);
            RalnoVikLog.Write("live-comment", $"delivery failed liveId={message.LiveId}; comment not persisted; failed={FailedCount}");
        }
        return false;
    }

    /// <summary>
    /// Requires a root object whose numeric Type is ChatText and whose Data is an object. Data must
    /// have platform "tiktok", an exact RoomId and a case-insensitive anchor id match, plus
    /// non-blank MsgId and Content. Text yields "" for missing or non-string fields, so a missing
    /// NickName becomes "".
    /// </summary>
    public static bool TryCreateEvent(string json, long liveId, string roomId, string tiktokId, DateTimeOffset observedAt, out CompanionLiveComment? message)
    {
        static string Text(JsonElement data, string key) => data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        message = null;
        if (liveId <= 0 || string.IsNullOrWhiteSpace(roomId) || string.IsNullOrWhiteSpace(tiktokId))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Type", out var type) || type.ValueKind != JsonValueKind.Number ||
                !type.TryGetInt32(out var kind) || kind != (int)MessageType.ChatText ||
                !root.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (Text(data, "platform") != "tiktok" || Text(data, "RoomId") != roomId ||
                !string.Equals(Text(data, "anchor_tiktok_id"), tiktokId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var msgId = Text(data, "MsgId");
            var text = Text(data, "Content");
            if (string.IsNullOrWhiteSpace(msgId) || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var occurred = observedAt;
            // Values above 100,000,000,000 are read as milliseconds and smaller ones as seconds,
            // so 1,700,000,000 is seconds and 1,700,000,000,000 is milliseconds. Out-of-range
            // values keep observedAt.
            if (data.TryGetProperty("TimeSpan", out var span) && span.ValueKind == JsonValueKind.Number)
            {
                if (span.TryGetInt64(out var rawTime) && rawTime > 0)
                {
                    try
                    {
                        occurred = rawTime > 100_000_000_000
                            ? DateTimeOffset.FromUnixTimeMilliseconds(rawTime)
                            : DateTimeOffset.FromUnixTimeSeconds(rawTime);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                }
            }
            // MsgId becomes EventId, which is part of the worker's dedupe key.
            message = new CompanionLiveComment(liveId, msgId, roomId, "comment", Text(data, "NickName"), text, occurred);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the shutdown work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Cancelling makes ReadAllAsync throw, which the worker catches. Items still queued are
        // abandoned and an in-flight send is aborted.
        _queue.Writer.TryComplete();
        _stop.Cancel();
        try { await _worker.ConfigureAwait(false); }
        finally { _http.Dispose(); _stop.Dispose(); }
    }

    private sealed record Pending(string Json, DateTimeOffset At, long LiveId, string TiktokId, string RoomId, Func<string?> BearerProvider, CancellationToken Cancellation);
}

/// <summary>
/// Comment posted as JSON under these snake_case names.
/// </summary>
public sealed record CompanionLiveComment(
    [property: JsonPropertyName("live_id")] long LiveId,
    [property: JsonPropertyName("event_id")] string EventId,
    [property: JsonPropertyName("room_id")] string RoomId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset OccurredAt);

/// <summary>
/// Holds at most one token session under a lock. A generation counter makes Update calls carrying
/// an older generation do nothing.
/// </summary>
public sealed class CompanionLiveEventSession
{
    private sealed record Session(CompanionLiveEventContext Context, string Token, DateTimeOffset ExpiresAt);
    private readonly object _gate = new();
    private Session? _current;
    private int _generation;

    /// <summary>
    /// Raising the generation voids every Update already issued with the old one.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _generation++;
            Volatile.Write(ref _current, null);
        }
    }

    /// <summary>
    /// Lower generations are ignored; an equal or higher one is adopted and clears the session.
    /// </summary>
    public void Advance(int generation)
    {
        lock (_gate)
        {
            if (generation < _generation)
            {
                return;
            }
            _generation = generation;
            Volatile.Write(ref _current, null);
        }
    }

    /// <summary>
    /// A result that fails any check clears the session instead of leaving the previous token
    /// active.
    /// </summary>
    public void Update(CompanionLiveStartResult result, int generation, string tiktokId, string roomId, CancellationToken cancellation)
    {
        lock (_gate)
        {
            if (generation != _generation || cancellation.IsCancellationRequested)
            {
                return;
            }
            if (result.Id <= 0
                || result.LiveStatus != 1
                || string.IsNullOrWhiteSpace(roomId)
                || !string.Equals(result.TiktokId, tiktokId, StringComparison.OrdinalIgnoreCase)
                || !IsEventToken(result.EventToken)
                || result.EventTokenExpiresAt is not { } expiresAt || expiresAt <= DateTimeOffset.UtcNow)
            {
                Volatile.Write(ref _current, null);
                return;
            }
            Volatile.Write(ref _current, new Session(new CompanionLiveEventContext(result.Id, tiktokId, roomId, cancellation), result.EventToken, expiresAt));
        }
    }

    /// <summary>
    /// 72 characters: the 8-character prefix plus 64 hex digits in either case.
    /// </summary>
    public static bool IsEventToken(string? token)
        => token is { Length: 72 } && token.StartsWith("ll_live_", StringComparison.Ordinal)
           && token[8..].All(Uri.IsHexDigit);

    public CompanionLiveEventContext? Context => Volatile.Read(ref _current)?.Context;
    /// <summary>
    /// Returns the token only for a context equal to the stored one, while that context is not
    /// cancelled and before expiry. Expiry is checked on each call, so no Clear is needed when the
    /// token runs out.
    /// </summary>
    public string? GetToken(CompanionLiveEventContext context)
    {
        var session = Volatile.Read(ref _current);
        return session is not null && session.Context == context && !context.Cancellation.IsCancellationRequested && session.ExpiresAt > DateTimeOffset.UtcNow ? session.Token : null;
    }
}
