/*
 * Tests the live companion clients: start and stop with retries, the online count, play URL
 * issuing with source refresh, the bounded comment uplink queue and the viewer-event WebSocket.
 * Most HTTP traffic goes to the scripted ServiceHandler, often fed from a queue of status and body
 * pairs so that each attempt consumes the next reply. The start client takes an injected delay
 * function that records the requested waits instead of sleeping, which lets tests assert the
 * back-off schedule. The viewer-event test instead runs a real HttpListener WebSocket server on a
 * loopback port and checks cursors, repeats and token handling across reconnects.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Barrage.Desktop.Presentation;

namespace Barrage.Presentation.Tests;

public sealed class CompanionLiveTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The prefix ll_live_ is followed by 64 characters; the comment test also sends a shorter
    /// token to show that such a comment is never sent.
    /// </summary>
    private static readonly string EventToken = "ll_live_" + new string('a', 64);

    /// <summary>
    /// The delay delegate records each requested wait and returns at once, so retries run without
    /// real time passing.
    /// </summary>
    private static CompanionLiveStartClient StartClient(ServiceHandler handler, List<TimeSpan> delays) =>
        new(handler, "https://live.test", (delay, _) => { delays.Add(delay); return Task.CompletedTask; });

    [Fact]
    public async Task LiveStart_RetriesTransientAndProcessing_ThenReturnsTheLive()
    {
        // Each request dequeues the next reply: a 503, two 202 processing answers with retry_after
        // 0 and null, then success.
        var answers = new Queue<(HttpStatusCode, string)>(
        [
            (HttpStatusCode.ServiceUnavailable, "{}"),
            (HttpStatusCode.Accepted, """{"error_code":"LIVE.START_PROCESSING","retry_after":0}"""),
            (HttpStatusCode.Accepted, """{"error_code":"LIVE.START_PROCESSING","retry_after":null}"""),
            (HttpStatusCode.OK, $$$"""{"code":0,"data":{"id":"42","live_status":1,"tiktok_id":"anna","event_token":"{{{EventToken}}}"}}""")
        ]);
        var handler = new ServiceHandler((_, _) => { var (status, body) = answers.Dequeue(); return ServiceHandler.Json(body, status); });
        var delays = new List<TimeSpan>();
        using var client = StartClient(handler, delays);

        var result = await client.StartWithRetryAsync("tok", "anna", "req-00001", None, new Uri("https://game.test/play"));

        // The id arrives as the string "42" and is read as a long.
        Assert.Equal((42L, 1, "anna", EventToken), (result.Id, result.LiveStatus, result.TiktokId, result.EventToken));
        // The recorded waits are 2 s after the 503, 1 s after retry_after 0, and 2 s after
        // retry_after null, so a retry_after of 0 does not produce a zero wait.
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], delays);
        // All four attempts send the same body, so the client request number stays fixed across
        // retries.
        Assert.All(handler.Requests, r => Assert.Equal("""{"tiktok_id":"anna","client_request_no":"req-00001","game_url":"https://game.test/play"}""", r.Body));
        Assert.Equal("POST /api/v1/streamer/live/start", handler.Lines[0]);
    }

    [Fact]
    public async Task LiveStart_AlreadyActiveIsSuccess_OtherRefusalsEndAtOnce()
    {
        var (status, answer) = (HttpStatusCode.Conflict, """{"error_code":"LIVE.ALREADY_ACTIVE","msg":"running"}""");
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json(answer, status));
        var delays = new List<TimeSpan>();
        using var client = StartClient(handler, delays);

        // A 409 with LIVE.ALREADY_ACTIVE counts as success: the result is flagged AlreadyActive
        // with id 0 and echoes the request number.
        var active = await client.StartWithRetryAsync("tok", "anna", "req-00001", None);
        Assert.Equal((true, 0L, "req-00001"), (active.AlreadyActive, active.Id, active.ClientRequestNo));

        (status, answer) = (HttpStatusCode.Forbidden, """{"code":403,"data":{"error_code":"LIVE.NOT_STREAMER","message":"no"}}""");
        // Here the error code and message sit inside data rather than at the top level, and the
        // 403 is thrown without any retry.
        var refused = await Assert.ThrowsAsync<CompanionLiveStartException>(() => client.StartWithRetryAsync("tok", "anna", "req-00002", None));
        Assert.Equal((HttpStatusCode.Forbidden, "LIVE.NOT_STREAMER", "no"), (refused.HttpStatus, refused.ErrorCode, refused.Message));
        // One request per call and no recorded waits, so neither reply was retried.
        Assert.Equal(2, handler.Requests.Length);
        Assert.Empty(delays);
        // A request number containing a space and an exclamation mark is rejected with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartWithRetryAsync("tok", "anna", "bad no!", None));
    }

    [Fact]
    public async Task LiveStopAndOnlineCount()
    {
        // The replies are consumed in order: 502 then a stop success, a 404, a count with a string
        // live_id, a count without the data wrapper naming live 41, and a 500.
        var answers = new Queue<(HttpStatusCode, string)>(
        [
            (HttpStatusCode.BadGateway, "{}"),
            (HttpStatusCode.OK, """{"data":{"id":42,"live_status":3,"tiktok_id":"anna","replayed":1}}"""),
            (HttpStatusCode.NotFound, """{"error_code":"LIVE.NOT_FOUND","msg":"gone"}"""),
            (HttpStatusCode.OK, """{"data":{"live_id":"42","online_count":12,"poll_after_seconds":15,"counted_at":"now"}}"""),
            (HttpStatusCode.OK, """{"live_id":41,"online_count":12}"""),
            (HttpStatusCode.InternalServerError, "{}")
        ]);
        var handler = new ServiceHandler((_, _) => { var (status, body) = answers.Dequeue(); return ServiceHandler.Json(body, status); });
        var delays = new List<TimeSpan>();
        using var client = StartClient(handler, delays);

        // The first stop attempt hits the 502 and is retried once; the single recorded delay is
        // that wait.
        var stopped = await client.StopWithRetryAsync("tok", 42, None);
        // A replayed value of 1 is read as true.
        Assert.Equal((42L, 3, true), (stopped.Id, stopped.LiveStatus, stopped.Replayed));
        Assert.Equal("""{"live_id":42}""", handler.Requests[0].Body);
        // LIVE.NOT_FOUND ends the stop at once, adding no delay.
        Assert.Equal("LIVE.NOT_FOUND", (await Assert.ThrowsAsync<CompanionLiveStartException>(() => client.StopWithRetryAsync("tok", 42, None))).ErrorCode);
        Assert.Single(delays);

        var count = await client.GetOnlineCountAsync("tok", 42, None);
        Assert.Equal((42L, 12L, 15, "now"), (count.LiveId, count.OnlineCount, count.PollAfterSeconds, count.CountedAt));
        // Lines[3] shows the count is a GET with live_id in the query.
        Assert.Equal("GET /api/v1/streamer/live/online_count_get?live_id=42", handler.Lines[3]);
        // This reply lacks the data wrapper and names live 41 instead of 42, and is treated as a
        // protocol error.
        await Assert.ThrowsAsync<AuthProtocolException>(() => client.GetOnlineCountAsync("tok", 42, None));
        // A 500 on the count surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetOnlineCountAsync("tok", 42, None));
    }

    [Fact]
    public async Task PlayUrl_IsIssuedAndItsSourceRefreshedWhenTheWorkerAsks()
    {
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        var playUrl = "https://play.test/live/anna.flv?token=x";
        // Routes by method and path: the play token is issued, the source status reports it is
        // required, and resolve always fails with 503.
        var handler = new ServiceHandler((request, _) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/v1/external/live/play-token") => ServiceHandler.Json($$$"""{"code":0,"data":{"playUrl":"{{{playUrl}}}","expiresAt":"{{{expires:O}}}"}}"""),
            ("GET", "/source") => ServiceHandler.Json("""{"required":true,"reason":"stalled"}"""),
            ("GET", "/resolve") => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
            _ => new HttpResponseMessage(HttpStatusCode.OK)
        });
        // Builds an FLV stream entry for the given URL; only the URL varies between calls.
        static TiktokLiveStreamInfo Flv(string url) => new(url, "flv", "pull.test", "room1", "anna", null, null, DateTimeOffset.UtcNow);
        var scans = new List<string>();
        // The scan delegate records which id was looked up and always returns a single FLV at
        // b.flv.
        using var client = new LiveProxyPlaybackUrlClient(handler, "https://proxy.test/", (id, _) =>
        {
            scans.Add(id);
            return Task.FromResult<IReadOnlyList<TiktokLiveStreamInfo>>([Flv("https://pull.test/b.flv")]);
        });

        // Input " @Anna" is trimmed and loses its @, but keeps its case in the body.
        var issued = await client.IssueAsync(" @Anna", None);
        Assert.Equal((new Uri(playUrl), expires), (issued.PlayUrl, issued.ExpiresAt));
        Assert.Equal("""{"tiktokId":"Anna"}""", handler.Requests[0].Body);

        // Given an m3u8 and an flv, the flv is the one first pushed as the source.
        client.EnsureAvailableInBackground(issued, "@Anna", [Flv("https://pull.test/a.m3u8"), Flv("https://pull.test/a.flv")]);
        // The call returns without waiting, so the test polls until six requests have been
        // recorded.
        await ServiceHandler.WaitUntil(() => handler.Requests.Length == 6);

        // Traced: the flv source is posted, resolve fails, the source status says required, a
        // rescan yields b.flv which is posted, and resolve is tried again. Every call carries the
        // play URL's token query.
        Assert.Equal(["POST /source?token=x", "GET /resolve?token=x", "GET /source?token=x", "POST /source?token=x", "GET /resolve?token=x"], handler.Lines[1..6]);
        Assert.Contains("\"streamUrl\":\"https://pull.test/a.flv\"", handler.Requests[1].Body);
        Assert.Contains("\"streamUrl\":\"https://pull.test/b.flv\"", handler.Requests[4].Body);
        // The rescan id is lower-cased and has no @.
        Assert.Equal(["anna"], scans);

        // An http play URL is refused with HttpRequestException.
        playUrl = "http://play.test/live/anna.flv";
        await Assert.ThrowsAsync<HttpRequestException>(() => client.IssueAsync("anna", None));
    }

    /// <summary>
    /// Type 2 is the default; the test passes type 3 for a like. TimeSpan 1700000000 is Unix
    /// seconds and appears as 2023-11-14T22:13:20+00:00 in the sent body.
    /// </summary>
    private static string Comment(string id, int type = 2) =>
        $$$"""{"Type":{{{type}}},"Data":{"platform":"tiktok","RoomId":"room1","anchor_tiktok_id":"Anna","MsgId":"{{{id}}}","Content":"hi","NickName":"bob","TimeSpan":1700000000}}""";

    [Fact]
    public async Task CommentUplink_SendsValidCommentsOnce_WithinItsBound()
    {
        using var gate = new ManualResetEventSlim();
        // Each send blocks on the gate for up to 10 s, so the worker stays busy while the queue
        // fills.
        var handler = new ServiceHandler((_, _) => { gate.Wait(TimeSpan.FromSeconds(10)); return new HttpResponseMessage(HttpStatusCode.OK); });
        await using var client = new CompanionLiveCommentClient(handler, "https://live.test");
        // Enqueues a record for live id 5 with the given bearer source, which defaults to the
        // valid event token.
        bool Enqueue(string json, Func<string?>? bearer = null) =>
            client.TryEnqueue(new BroadcastRecord(json, json, 1, 1, DateTimeOffset.UtcNow), 5, "anna", "room1", bearer ?? (() => EventToken), None);

        Assert.True(Enqueue(Comment("m0")));
        // Waiting here ensures the worker has taken m0 out of the queue before the queue is
        // filled.
        await ServiceHandler.WaitUntil(() => handler.Requests.Length == 1);
        // The worker holds m0; the queue takes 128 more and drops the next one.
        Assert.True(Enqueue(Comment("m0")));
        Assert.True(Enqueue(Comment("like", 3)));
        // A too-short token is still accepted into the queue, but that comment is never sent.
        Assert.True(Enqueue(Comment("bad-token"), () => "ll_live_short"));
        for (var i = 1; i <= 125; i++) Assert.True(Enqueue(Comment("m" + i)));
        // The queue is full, so this returns false and raises DroppedCount to 1.
        Assert.False(Enqueue(Comment("m126")));
        // A record with an empty first field and live id 0 is refused, and it is not counted as a
        // drop.
        Assert.False(client.TryEnqueue(new BroadcastRecord("", Comment("x"), 1, 1, DateTimeOffset.UtcNow), 0, "anna", "room1", () => EventToken, None));
        gate.Set();

        // 126 is m0 plus m1..m125. The duplicate m0, the like and the short-token comment take
        // queue slots but are not sent, and FailedCount stays 0.
        await ServiceHandler.WaitUntil(() => client.SentCount == 126);
        Assert.Equal((1L, 0L, 126), (client.DroppedCount, client.FailedCount, handler.Requests.Length));
        var (request, body) = handler.Requests[0];
        Assert.Equal("POST /api/v1/streamer/live/events Bearer " + EventToken, $"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization}");
        // The comment maps to kind comment with nickname, text and an ISO occurred_at, keyed by
        // MsgId as event_id.
        Assert.Equal("""{"live_id":5,"event_id":"m0","room_id":"room1","kind":"comment","nickname":"bob","text":"hi","occurred_at":"2023-11-14T22:13:20+00:00"}""", body);
    }

    /// <summary>
    /// stream_id carries the cursor value and the event id repeats MsgId; Uid is random on every
    /// call.
    /// </summary>
    private static string Barrage(int cursor, Guid id) =>
        $$$$"""{"live_id":42,"event":"barrage","event_id":"{{{{id}}}}","stream_id":"{{{{cursor}}}}","payload":{"Type":2,"Data":{"platform":"alvazo","MsgId":"{{{{id}}}}","RoomId":"42","anchor_tiktok_id":"anna","Uid":"{{{{Guid.NewGuid()}}}}","TimeSpan":1,"Content":"hi"}}}""";

    [Fact]
    public async Task ViewerEvents_ResumeFromCursor_SkipRepeats_AndFollowTokenAndEndFrames()
    {
        // Binding to port 0 picks a free port, which is released again for HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (a, b, c) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // There is one script per connection. First: ready at cursor 5, a at 6, a again at 7, and
        // b at 4. Second: c at 8, then TOKEN_EXPIRED. Third: ended.
        string[][] scripts =
        [
            ["""{"live_id":42,"event":"ready","stream_id":"5"}""", Barrage(6, a), Barrage(7, a), Barrage(4, b)],
            [Barrage(8, c), """{"live_id":42,"event":"error","code":"TOKEN_EXPIRED"}"""],
            ["""{"live_id":42,"event":"ended"}"""]
        ];
        var connects = new List<string>();
        var server = Task.Run(async () =>
        {
            foreach (var script in scripts)
            {
                var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
                // Records the query and Authorization header of each connection for the final
                // assertion.
                lock (connects) connects.Add(context.Request.Url!.Query + " " + context.Request.Headers["Authorization"]);
                using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                foreach (var frame in script)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, timeout.Token);
                // The close may fail if the client has already gone, which is ignored.
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token); } catch (WebSocketException) { }
            }
        });
        var delivered = new List<string>();
        // The delivery callback records event ids. The connect delegate keeps the requested path
        // and query, sends them to the local port and sets the bearer token.
        await using var client = new CompanionViewerEventClient((message, _) => { lock (delivered) delivered.Add(message.EventId); return Task.CompletedTask; },
            async (uri, token, ct) =>
            {
                var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{uri.PathAndQuery}"), ct);
                return socket;
            });
        // Builds a started-live result for live 42 whose event token expires in an hour.
        CompanionLiveStartResult Live(string token) => new(42, 1, "anna", null, null, null, "req-00001", false,
            EventToken: token, EventTokenExpiresAt: DateTimeOffset.UtcNow.AddHours(1));
        var second = "ll_live_" + new string('b', 64);

        client.Update(Live(EventToken), "anna", 1, timeout.Token);
        // Two deliveries are a from the first connection and c from the second: the repeat of a at
        // 7 and b at cursor 4 are skipped.
        await ServiceHandler.WaitUntil(() => { lock (delivered) return delivered.Count == 2; });
        // A rejected token is not used again: the client waits for a fresh one.
        await Task.Delay(1800);
        // After the wait there are still only two connections, so no reconnect was made with the
        // expired token.
        lock (connects) Assert.Equal(2, connects.Count);
        // Supplying a fresh token triggers the third connection, which receives ended and lets the
        // server finish.
        client.Update(Live(second), "anna", 1, timeout.Token);
        await server;

        Assert.Equal([a.ToString(), c.ToString()], delivered);
        // The second connect resumes after 7, not 6, so the skipped repeat still advanced the
        // cursor and b at 4 did not lower it.
        Assert.Equal(
        [
            "?live_id=42&after=0 Bearer " + EventToken,
            "?live_id=42&after=7&resume=1 Bearer " + EventToken,
            "?live_id=42&after=8&resume=1 Bearer " + second
        ], connects);
        // ReceivedCount matches the two delivered events.
        Assert.Equal(2, client.ReceivedCount);
    }
}
