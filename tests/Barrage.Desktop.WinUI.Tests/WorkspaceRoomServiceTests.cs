/*
 * Tests the workspace's room and stream services. They cover fetching room info through an
 * injected HTTP handler and keeping it per account generation. They also cover parsing a profile
 * from web-view script output and a local HTTP server that answers info, stream and balance
 * queries from callbacks. Finally they cover a websocket client for live events and a filter for
 * usable stream URLs. The network tests bind to loopback on a port from FreePort and bound every
 * wait with Bound.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Services;

namespace Barrage.Desktop.WinUI.Tests;

public class WorkspaceRoomServiceTests
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task RoomInfoIsKeptForTheRequestedUserAndItsSessionMessageCarriesRoomAndHost()
    {
        // The handler returns this same body for every request, whichever user was asked for.
        var handler = new JsonHandler("""
            {"statusCode":0,"data":{"user":{"id":"42","uniqueId":"Host.One","nickname":"Host","roomId":"7001"},
             "liveRoom":{"roomID":"7001","coverUrl":"https://p.example/c.jpg"}}}
            """);
        using var fetcher = new TiktokLiveRoomInfoFetcher(handler);

        // The ID is trimmed, stripped of @ and lowercased before it goes into the query.
        var info = await fetcher.FetchAsync(" @host.one", CancellationToken.None);
        Assert.Equal("7001", info?.user?.roomId);
        Assert.Contains("uniqueId=host.one", handler.LastUri?.Query);
        // The same body given for a different user is refused, because its uniqueId does not match
        // the requested ID.
        Assert.Null(await fetcher.FetchAsync("someone.else", CancellationToken.None));

        var session = new TiktokRoomInfoSession();
        // Begin starts a generation for one account; later updates and reads must present that
        // generation.
        var generation = session.Begin("host.one");
        Assert.True(session.Update(generation, info!));
        Assert.Equal("42", session.GetHostUid("7001"));
        // Binds the account to room 7002 in place of the 7001 from the fetched info. The message
        // below reports 7002 and keeps host uid 42.
        session.BindRoom(generation, "host.one", "7002");
        var data = JsonSerializer.SerializeToElement(
            TiktokRoomInfoSession.ToMessage(session.Get(generation, "@Host.One")!, "acct"));
        Assert.Equal(9, data.GetProperty("Type").GetInt32());
        Assert.Equal("7002", data.GetProperty("Data").GetProperty("RoomId").GetString());
        Assert.Equal("42", data.GetProperty("Data").GetProperty("HostUid").GetString());
        Assert.Equal("Host.One", data.GetProperty("Data").GetProperty("anchor_tiktok_id").GetString());

        // A new account's generation drops what arrives for the previous one.
        var next = session.Begin("other");
        Assert.False(session.Update(generation, info!));
        Assert.Null(session.Get(next, "other"));
        Assert.Null(session.GetHostUid("7002"));
    }

    [Fact]
    public void PageProfileNeedsUserAndAvatarAndKeepsRoomInfoWhenThePageNamedARoom()
    {
        // The profile JSON is wrapped once more as a JSON string, which is the form Parse is given
        // here.
        var script = JsonSerializer.Serialize("""
            {"liveRoomUserInfo":{"user":{"uniqueId":"host","nickname":"","avatarThumb":"https://p.example/a.jpg","roomId":"7001"}}}
            """);

        var profile = TiktokWebViewProfileParser.Parse(script);

        Assert.Equal("host", profile?.UniqueId);
        // An empty nickname comes back as null.
        Assert.Null(profile?.Nickname);
        Assert.Equal("7001", profile?.RoomInfo?.user?.roomId);
        // Input with only a blob: avatar URL yields no profile, and so does a JSON null.
        Assert.Null(TiktokWebViewProfileParser.Parse("""{"user":{"uniqueId":"host","avatarThumb":"blob:x"}}"""));
        Assert.Null(TiktokWebViewProfileParser.Parse("null"));
    }

    [Fact]
    public async Task LocalInfoServerAnswersFromTheCallbacksAndRefusesUnknownPaths()
    {
        var port = FreePort();
        // The callbacks are given in this order: room info by ID, streams by ID, balance by user,
        // and a delegate returning the account name, followed by the port.
        using var server = new LocalTiktokInfoHttpServer(
            (id, _) => Task.FromResult(id == "host"
                ? new TiktokLiveRoomInfo { user = new TiktokLiveRoomUser { uniqueId = "host", roomId = "7001" } }
                : null),
            (id, _) => Task.FromResult(new[]
            {
                new TiktokLiveStreamInfo("https://cdn.example/s.flv", "flv", "cdn.example", "7001", id, null, null, DateTimeOffset.UtcNow)
            }),
            (user, _) => Task.FromResult<long?>(user == "acct" ? 120 : null),
            () => "acct",
            port);
        server.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = Bound };

        var info = JsonDocument.Parse(await http.GetStringAsync("/tiktok/info?tiktokId=host")).RootElement;
        Assert.Equal("7001", info.GetProperty("user").GetProperty("roomId").GetString());
        var streams = JsonDocument.Parse(await http.GetStringAsync("/tiktok/streams?tiktokId=host")).RootElement;
        // The streams reply exposes the stream URL at the top level as streamUrl.
        Assert.Equal("https://cdn.example/s.flv", streams.GetProperty("streamUrl").GetString());
        var balance = JsonDocument.Parse(await http.GetStringAsync("/balance?user=acct")).RootElement;
        Assert.Equal(120, balance.GetProperty("balance").GetInt64());
        Assert.Equal("acct", balance.GetProperty("user").GetString());

        // A callback that returns null maps to 404, as does a path the server doesn't serve.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/tiktok/info?tiktokId=other")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/balance?user=other")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/admin")).StatusCode);
    }

    [Fact]
    public async Task ServiceSocketRaisesAccountScopedEventsAndTheEndOfTheSession()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var token = "ll_live_" + new string('a', 64);
        string? request = null, authorization = null;
        // A one-connection server. It records the request path and Authorization header, sends one
        // barrage event and then an ended event, and holds the socket for half a second so the
        // client can read both.
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            request = context.Request.Url?.PathAndQuery;
            authorization = context.Request.Headers["Authorization"];
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var id = Guid.NewGuid();
            // Fresh GUIDs replace the event id and user placeholders on each run.
            await SendAsync(socket, """
                {"live_id":7,"event":"barrage","event_id":"EVENT","stream_id":"1","payload":{"Type":2,"Data":
                 {"platform":"alvazo","MsgId":"EVENT","RoomId":"7","anchor_tiktok_id":"host","Uid":"USER",
                  "TimeSpan":1700000000,"Content":"hi"}}}
                """.Replace("EVENT", id.ToString()).Replace("USER", Guid.NewGuid().ToString()));
            await SendAsync(socket, """{"live_id":7,"event":"ended"}""");
            await Task.Delay(500);
        });
        await using var client = new AlvaZoWebSocketClient(AlvaZoWebSocketOptions.Resolve(), $"http://127.0.0.1:{port}");
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var connected = false;
        client.EventReceived += payload => { received.TrySetResult(payload); return Task.CompletedTask; };
        client.SessionEnded += () => ended.TrySetResult();
        // Any true report sets connected, and later false reports don't clear it.
        client.ConnectionStateChanged += state => connected |= state;

        // Hands the client a live-start result with live id 7 and an event token, after which the
        // test waits for the socket traffic.
        client.Update(new CompanionLiveStartResult(7, 1, "host", null, null, null, "r1", false,
            EventToken: token, EventTokenExpiresAt: DateTimeOffset.UtcNow.AddHours(1)), "host", 1, CancellationToken.None);

        var payload = await received.Task.WaitAsync(Bound);
        await ended.Task.WaitAsync(Bound);
        await server.WaitAsync(Bound);
        Assert.True(connected);
        Assert.Equal("Bearer " + token, authorization);
        // The socket path carries the live id and after=0.
        Assert.StartsWith("/api/v1/streamer/live/ws?live_id=7&after=0", request);
        // "@Host" matches the event's "host" anchor. The alias comes back as "host", the Data
        // records the anchor as "Host" and adds the account as platform_user.
        Assert.True(AlvaZoWebSocketClient.TryCreateAccountScopedPayload(payload, "acct", "@Host", out var scoped, out var alias));
        Assert.Equal("host", alias);
        Assert.Equal("Host", scoped.GetProperty("Data").GetProperty("anchor_tiktok_id").GetString());
        Assert.Equal("acct", scoped.GetProperty("Data").GetProperty("platform_user").GetString());
        Assert.Equal("hi", scoped.GetProperty("Data").GetProperty("Content").GetString());
        // A different anchor, or no account at all, gives no scoped payload.
        Assert.False(AlvaZoWebSocketClient.TryCreateAccountScopedPayload(payload, "acct", "other", out _, out _));
        Assert.False(AlvaZoWebSocketClient.TryCreateAccountScopedPayload(payload, null, "host", out _, out _));
    }

    [Fact]
    public void CandidateResolverTakesUsableStreamsAndNoneWhenAllExpired()
    {
        var now = DateTimeOffset.UtcNow;
        TiktokLiveStreamInfo Stream(string url, long? expiresAt) => new(url, "flv", "cdn.example", "7001", "host", null, expiresAt, now);
        var usable = Stream("https://cdn.example/a.flv", now.AddMinutes(10).ToUnixTimeSeconds());
        var expired = Stream("https://cdn.example/b.flv", now.AddMinutes(-1).ToUnixTimeSeconds());

        // A stream that expires in 10 minutes passes. One that expired a minute ago is dropped,
        // and so is a blob: URL with no expiry.
        Assert.Equal([usable], new[] { expired, usable, Stream("blob:https://www.tiktok.com/x", null) }
            .Where(LivePublishingCandidateResolver.Accepts));
        Assert.False(LivePublishingCandidateResolver.Accepts(expired));
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is released at once so the server under
    /// test can bind it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static Task SendAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Returns the same JSON for every request and remembers the last URI, so a test can inspect
    /// the query that was sent.
    /// </summary>
    private sealed class JsonHandler(string json) : HttpMessageHandler
    {
        public Uri? LastUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }
}
