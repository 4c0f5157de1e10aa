/*
 * Keeps a WebSocket feed of viewer events for the current broadcast, reconnects with backoff, and
 * hands each validated event to the deliver callback. Update, under a lock, either refreshes the
 * running session's credential, starts a new session, or stops it. Each session runs RunAsync on
 * the thread pool. RunAsync reconnects and calls ReceiveAsync, which assembles text frames and
 * checks each one through Parse. A session's cursor and seen-set survive reconnects, so a new
 * connection asks only for later events and skips repeated non-gift ids. DisposeAsync cancels
 * every tracked session and waits for their runs before disposing their token sources.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// When connect is omitted, ConnectAsync is used. connectionChanged receives true after each
/// successful connect and false when that connection drops. ended fires when the server reports
/// that the broadcast ended, and the session then stops.
/// </summary>
public sealed class CompanionViewerEventClient(
    Func<CompanionViewerMessage, CancellationToken, Task> deliver,
    Func<Uri, string, CancellationToken, Task<WebSocket>>? connect = null,
    bool receiveGifts = false,
    Action<bool>? connectionChanged = null,
    Action? ended = null) : IAsyncDisposable
{
    /// <summary>
    /// An assembled message that would pass this size throws InvalidDataException in ReceiveAsync,
    /// which RunAsync treats as an interrupted connection and retries.
    /// </summary>
    private const int MaxFrameBytes = 1024 * 1024;
    /// <summary>
    /// Token and expiry are swapped together as one reference, so a reader never pairs one token
    /// with another token's expiry.
    /// </summary>
    private sealed record Credential(string Token, DateTimeOffset ExpiresAt);
    /// <summary>
    /// Holds the state of one broadcast; Generation records the Update call that created it.
    /// </summary>
    private sealed class Session
    {
        public Session(
            long liveId,
            string tiktokId,
            int generation,
            Credential credential,
            CancellationTokenSource stop)
        {
            LiveId = liveId;
            TiktokId = tiktokId;
            Generation = generation;
            Credential = credential;
            Stop = stop;
        }
        public long LiveId { get; }
        public string TiktokId { get; }
        public int Generation { get; }
        /// <summary>
        /// A field rather than a property so that Update can Volatile.Write it and RunAsync can
        /// Volatile.Read it without taking the lock.
        /// </summary>
        public Credential Credential;
        public CancellationTokenSource Stop { get; }
        public Task Run { get; set; } = Task.CompletedTask;
        /// <summary>
        /// The highest stream id accepted so far, sent as after= on every reconnect; only the
        /// session's own run loop changes it.
        /// </summary>
        public long Cursor;
        /// <summary>
        /// Set by the first ready frame; later connection queries add resume=1.
        /// </summary>
        public bool ReadySeen;
        /// <summary>
        /// Together with SeenOrder this is a FIFO of the last 4096 delivered non-gift event ids.
        /// </summary>
        public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);
        public Queue<string> SeenOrder { get; } = new();
    }

    private readonly Func<CompanionViewerMessage, CancellationToken, Task>
        _deliver = deliver;
    private readonly Func<Uri, string, CancellationToken, Task<WebSocket>> _connect
        = connect ?? ConnectAsync;
    /// <summary>
    /// The https base is switched to wss, and Port -1 leaves the scheme's default port.
    /// </summary>
    private readonly Uri _endpoint = new UriBuilder("https://live.ralnoviking.com")
    {
        Scheme = "wss", Port = -1, Path = "/api/v1/streamer/live/ws"
    }.Uri;
    /// <summary>
    /// Guards _sessions, _current, _generation and _disposed; the run loops never take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Session> _sessions = new();
    private readonly bool _receiveGifts = receiveGifts;
    private Session? _current;
    /// <summary>
    /// Starting at -1 lets the first Update with generation 0 or more through, while calls with
    /// lower numbers are ignored from then on.
    /// </summary>
    private int _generation = -1;
    private bool _disposed;
    /// <summary>
    /// Incremented with Interlocked because the runs of a replaced session and its successor can
    /// overlap.
    /// </summary>
    private long _received;

    public long ReceivedCount => Interlocked.Read(ref _received);

    public void Update(
        CompanionLiveStartResult result,
        string tiktokId,
        int generation,
        CancellationToken cancellation)
    {
        lock (_gate)
        {
            // An older generation is dropped even when its result is valid. An equal generation is
            // accepted and may only refresh the credential.
            if (_disposed || generation < _generation) return;
            _generation = generation;
            // If any check fails, the current session stops. _generation has already advanced, so
            // older calls stay rejected.
            if (cancellation.IsCancellationRequested
                || result.Id <= 0
                || result.LiveStatus != 1
                || string.IsNullOrWhiteSpace(tiktokId)
                || !string.Equals(
                    result.TiktokId,
                    tiktokId,
                    StringComparison.OrdinalIgnoreCase)
                || !CompanionLiveEventSession.IsEventToken(result.EventToken)
                || result.EventTokenExpiresAt is not { } expiresAt
                || expiresAt <= DateTimeOffset.UtcNow)
            {
                _current?.Stop.Cancel();
                _current = null;
                return;
            }
            var credential = new Credential(result.EventToken!, expiresAt);

            var current = _current;
            // Same generation, broadcast and streamer: only the credential is swapped. The run
            // loop uses it at its next connect, or within 500 ms if it was waiting for a usable
            // token.
            if (current is {} &&
                current.Generation == generation &&
                current.LiveId == result.Id &&
                string.Equals(
                    current.TiktokId,
                    tiktokId,
                    StringComparison.OrdinalIgnoreCase) &&
                !current.Stop.IsCancellationRequested)
            {
                Volatile.Write(ref current.Credential, credential);
                return;
            }
            // The new session's source is linked to the caller's token, so cancelling that token
            // also ends the session.
            _current?.Stop.Cancel();
            var next = new Session(
                result.Id,
                tiktokId,
                generation,
                credential,
                CancellationTokenSource.CreateLinkedTokenSource(cancellation));
            _current = next;
            // Replaced sessions whose run has ended are dropped and their token sources disposed;
            // the others are kept so DisposeAsync can await those still unwinding.
            foreach (var finished in _sessions.Where(session => session.Run.IsCompleted).ToArray())
            {
                _sessions.Remove(finished);
                finished.Stop.Dispose();
            }
            _sessions.Add(next);
            // Started inside the lock so that DisposeAsync, which copies _sessions under the same
            // lock, always sees this Run.
            next.Run = Task.Run(() => RunAsync(next));
        }
    }

    /// <summary>
    /// Runs the connect–receive–retry loop until the session's token is cancelled or the server
    /// reports the end. Cancellation completes the task normally.
    /// </summary>
    private async Task RunAsync(Session session)
    {
        var cancellation = session.Stop.Token;
        // Remembers the token the server answered with TOKEN_EXPIRED, so the loop does not
        // reconnect with it until Update supplies a new one.
        var rejectedToken = "";
        var retrySeconds = 1;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                var credential = Volatile.Read(ref session.Credential);
                // An expired or rejected credential is polled every 500 ms instead of sending a
                // connect that would be refused.
                if (credential.ExpiresAt <= DateTimeOffset.UtcNow
                    || credential.Token == rejectedToken)
                {
                    await Task.Delay(500, cancellation).ConfigureAwait(false);
                    continue;
                }
                try
                {
                    // For live 42, cursor 100, a ready frame already seen and gifts enabled:
                    // live_id=42&after=100&resume=1&gift_protocol=1.
                    var query = $"live_id={session.LiveId}&after={session.Cursor}" +
                        (session.ReadySeen ? "&resume=1" : "") +
                        (_receiveGifts ? "&gift_protocol=1" : "");
                    Uri uri = new UriBuilder(_endpoint) { Query = query }.Uri;
                    using var socket = await _connect(uri, credential.Token, cancellation)
                        .ConfigureAwait(false);
                    // Aborting on cancellation ends a pending receive at once instead of waiting
                    // for the next frame.
                    using var abort = cancellation.Register(socket.Abort);
                    RalnoVikLog.Write(
                        "viewer-ws",
                        $"connected liveId={session.LiveId} after={session.Cursor}");
                    // Backoff starts over only after a connect succeeds.
                    retrySeconds = 1;
                    connectionChanged?.Invoke(true);
                    var result = await ReceiveAsync(socket, session, cancellation)
                        .ConfigureAwait(false);
                    connectionChanged?.Invoke(false);
                    // Ended stops the loop for good. TokenExpired, a Close frame or any other
                    // result falls through to the delay and a retry.
                    if (result == CompanionViewerFrameKind.Ended)
                    {
                        ended?.Invoke();
                        return;
                    }
                    if (result == CompanionViewerFrameKind.TokenExpired)
                        rejectedToken = credential.Token;
                }
                catch (OperationCanceledException)
                    when (cancellation.IsCancellationRequested)
                {
                    // Only the session's own cancellation is rethrown, and the outer handler
                    // swallows it. Other cancellations, such as the connect timeout, reach the
                    // general handler and are retried.
                    throw;
                }
                catch (Exception error)
                {
                    connectionChanged?.Invoke(false);
                    RalnoVikLog.Write(
                        "viewer-ws",
                        $"connection interrupted liveId={session.LiveId} error={error.GetType().Name}");
                }
                await Task.Delay(
                    TimeSpan.FromSeconds(retrySeconds),
                    cancellation).ConfigureAwait(false);
                // Delays run 1, 2, 4, 8, then 15 seconds for each later retry.
                retrySeconds = Math.Min(15, retrySeconds * 2);
            }
        }
        catch (OperationCanceledException)
            when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Reads frames until the server signals the end or an expired token. Accepted events are
    /// delivered in cursor order and advance the session's cursor.
    /// </summary>
    private async Task<CompanionViewerFrameKind> ReceiveAsync(
        WebSocket socket,
        Session session,
        CancellationToken cancellation)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (!cancellation.IsCancellationRequested)
        {
            var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation)
                .ConfigureAwait(false);
            // Returning Invalid for a Close frame makes RunAsync reconnect after its delay.
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return CompanionViewerFrameKind.Invalid;
            }
            // A binary frame, or a message above MaxFrameBytes, ends the connection through an
            // exception.
            if (received.MessageType != WebSocketMessageType.Text ||
                frame.Length + received.Count > MaxFrameBytes)
            {
                throw new InvalidDataException("Invalid viewer frame.");
            }
            frame.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            // GetBuffer avoids a copy; the length is at most MaxFrameBytes, so the checked cast
            // cannot overflow.
            var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, checked((int)frame.Length));
            frame.SetLength(0);
            var result = Parse(text, session.LiveId, session.TiktokId, out var message, _receiveGifts);
            if (result is CompanionViewerFrameKind.Ended or CompanionViewerFrameKind.TokenExpired)
            {
                return result;
            }
            // A ready frame can raise the cursor but never lower it.
            if (result == CompanionViewerFrameKind.Ready && message is not null)
            {
                session.Cursor = Math.Max(session.Cursor, message.Cursor);
                session.ReadySeen = true;
                continue;
            }
            // Events at or below the cursor are ones already handled before a reconnect, so they
            // are skipped.
            if (result != CompanionViewerFrameKind.Message ||
                message is null ||
                message.Cursor <= session.Cursor)
            {
                continue;
            }
            // Gifts are left out of the seen-set, so only the cursor guards them against repeats.
            var isGift = message.Payload.GetProperty("Type").GetInt32() == (int)MessageType.PaidGiftText;
            // A repeated id moves the cursor past it without delivering it again.
            if (!isGift && session.Seen.Contains(message.EventId))
            {
                session.Cursor = message.Cursor;
                continue;
            }
            // The cursor advances only after delivery finishes. If _deliver throws, the event
            // stays above the cursor and is requested again on reconnect.
            cancellation.ThrowIfCancellationRequested();
            await _deliver(message, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            session.Cursor = message.Cursor;
            if (!isGift)
            {
                session.Seen.Add(message.EventId);
                session.SeenOrder.Enqueue(message.EventId);
                // Evicts the oldest id once 4096 are held.
                if (session.SeenOrder.Count > 4096)
                {
                    session.Seen.Remove(session.SeenOrder.Dequeue());
                }
            }
            Interlocked.Increment(ref _received);
            RalnoVikLog.Write(
                "viewer-ws",
                $"accepted liveId={session.LiveId} type={message.Payload.GetProperty("Type").GetInt32()} cursor={session.Cursor}");
        }
        // Reached only through cancellation.
        return CompanionViewerFrameKind.Invalid;
    }

    /// <summary>
    /// Classifies one JSON frame. message is set only for Ready, with the stream id as its cursor,
    /// and for Message. Because live_id is checked first, even ended or error frames for another
    /// broadcast come out Invalid.
    /// </summary>
    public static CompanionViewerFrameKind Parse(
        string json,
        long liveId,
        string tiktokId,
        out CompanionViewerMessage? message,
        bool receiveGifts = false)
    {
        message = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !Number(root, "live_id", out var rootLiveId) ||
                rootLiveId != liveId)
            {
                return CompanionViewerFrameKind.Invalid;
            }
            var type = Text(root, "event");
            if (type == "ended") return CompanionViewerFrameKind.Ended;
            if (type == "error" && Text(root, "code") == "TOKEN_EXPIRED")
                return CompanionViewerFrameKind.TokenExpired;
            var eventIdText = Text(root, "event_id");
            var streamIdText = Text(root, "stream_id");
            if (type == "ready")
            {
                // The digit check before parsing with NumberStyles.None rejects signs, spaces and
                // empty text. A ready frame carries no event id or payload.
                if (streamIdText.Length == 0 ||
                    !streamIdText.All(char.IsAsciiDigit) ||
                    !long.TryParse(
                        streamIdText,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var streamId))
                {
                    return CompanionViewerFrameKind.Invalid;
                }
                message = new(liveId, "", streamId, default);
                return CompanionViewerFrameKind.Ready;
            }
            // A barrage frame needs a GUID event id and a positive decimal stream id, used as the
            // cursor. Its payload Type must be welcome, chat or like, or a paid gift when
            // receiveGifts is set. Its Data must match the event id, the live id in invariant
            // decimal, the streamer (ignoring case), a GUID Uid and a positive TimeSpan.
            if (type != "barrage" ||
                !Guid.TryParse(eventIdText, out _) ||
                streamIdText.Length == 0 ||
                !streamIdText.All(char.IsAsciiDigit) ||
                !long.TryParse(
                    streamIdText,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var cursor) ||
                cursor <= 0 ||
                !root.TryGetProperty("payload", out var payload) ||
                payload.ValueKind != JsonValueKind.Object ||
                !Number(payload, "Type", out var payloadType) ||
                payloadType is not ((int)MessageType.Welcome or (int)MessageType.ChatText or (int)MessageType.LikeText) &&
                    !(receiveGifts && payloadType == (int)MessageType.PaidGiftText) ||
                !payload.TryGetProperty("Data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                Text(data, "platform") != "alvazo" ||
                Text(data, "MsgId") != eventIdText ||
                Text(data, "RoomId") != liveId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ||
                !string.Equals(
                    Text(data, "anchor_tiktok_id"),
                    tiktokId,
                    StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParse(Text(data, "Uid"), out _) ||
                !Number(data, "TimeSpan", out var timeSpan) ||
                timeSpan <= 0)
            {
                return CompanionViewerFrameKind.Invalid;
            }
            if (payloadType == (int)MessageType.ChatText &&
                (!data.TryGetProperty("Content", out var content) ||
                 content.ValueKind != JsonValueKind.String))
            {
                return CompanionViewerFrameKind.Invalid;
            }
            if (payloadType == (int)MessageType.LikeText &&
                (!Number(data, "LikeCount", out var likeCount) ||
                 likeCount <= 0))
            {
                return CompanionViewerFrameKind.Invalid;
            }
            // GiftPrice must also fit in an int.
            if (payloadType == (int)MessageType.PaidGiftText)
            {
                if (Text(data, "charge_event_id") != eventIdText ||
                    string.IsNullOrWhiteSpace(Text(data, "GiftId")) ||
                    !Number(data, "GiftCount", out var giftCount) || giftCount <= 0 ||
                    !Number(data, "GiftPrice", out var giftPrice) ||
                    giftPrice is <= 0 or > int.MaxValue)
                {
                    return CompanionViewerFrameKind.Invalid;
                }
            }
            var avatar = Text(data, "Avatar");
            // A relative avatar path without backslashes is made absolute. Because a JsonElement
            // cannot be edited, the payload goes through a JsonNode and back.
            if (avatar.StartsWith("/api/v1/users/", StringComparison.Ordinal) &&
                !avatar.Contains('\\'))
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(payload.GetRawText())!;
                node["Data"]!["Avatar"] = new Uri(
                    new Uri("https://app.ralnoviking.com"),
                    avatar).AbsoluteUri;
                payload = JsonSerializer.SerializeToElement(node);
            }
            // Clone keeps the payload valid after the document is disposed at the end of this
            // method.
            message = new(
                liveId, eventIdText, cursor, payload.Clone());
            return CompanionViewerFrameKind.Message;
        }
        catch (JsonException)
        {
            // Malformed JSON counts as Invalid instead of ending the connection.
            return CompanionViewerFrameKind.Invalid;
        }
    }

    /// <summary>
    /// Missing and non-string properties both read as empty text.
    /// </summary>
    private static string Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) &&
        child.ValueKind == JsonValueKind.String
            ? child.GetString() ?? ""
            : "";

    /// <summary>
    /// Accepts only JSON numbers that fit in Int64; fractional values fail TryGetInt64.
    /// </summary>
    private static bool Number(JsonElement value, string name, out long number)
    {
        number = 0;
        return value.TryGetProperty(name, out var child) &&
            child.ValueKind == JsonValueKind.Number &&
            child.TryGetInt64(out number);
    }

    /// <summary>
    /// Sends the token as a Bearer header and keeps the socket alive every 20 seconds. A connect
    /// that takes more than 10 seconds is cancelled, and the socket is disposed on any failure.
    /// </summary>
    private static async Task<WebSocket> ConnectAsync(
        Uri uri,
        string token,
        CancellationToken cancellation)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Later calls return at once. Replaced sessions that are still unwinding are cancelled and
    /// awaited too. The wait happens outside the lock, and token sources are disposed only after
    /// every run has finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Session[] sessions;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            sessions = _sessions.ToArray();
            foreach (var session in sessions) session.Stop.Cancel();
            _current = null;
        }
        await Task.WhenAll(sessions.Select(session => session.Run))
            .ConfigureAwait(false);
        foreach (var session in sessions) session.Stop.Dispose();
    }
}
