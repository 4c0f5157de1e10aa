/*
 * Runs LegacyLocalWebSocketServer on a free loopback port and talks to it over real
 * ClientWebSocket connections. Clients send JSON actions; the server answers Ping with Pong,
 * passes GetDiagnostics and SwitchWebcast to event handlers, and reports success or failure
 * through Flag. Broadcasts reach only a socket whose SwitchWebcast succeeded, which the tests
 * check by sending a Ping and seeing Pong as the next message. A 20-second cancellation source
 * bounds every connect, send and receive, so a missing reply fails a test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Barrage.Desktop.Presentation;

namespace Barrage.Presentation.Tests;

public sealed class LocalWebSocketServerTests : IDisposable
{
    private readonly LegacyLocalWebSocketServer _server = new();
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(20));
    private readonly Uri _location;

    public LocalWebSocketServerTests()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind that
        // port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _location = new Uri($"ws://127.0.0.1:{port}");
        _server.StartAt(_location.ToString().TrimEnd('/'));
    }

    public void Dispose()
    {
        _server.Dispose();
        _timeout.Dispose();
    }

    private async Task<ClientWebSocket> ConnectAsync()
    {
        var client = new ClientWebSocket();
        await client.ConnectAsync(_location, _timeout.Token);
        return client;
    }

    private Task SendAsync(ClientWebSocket client, string text) =>
        client.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, _timeout.Token);

    private async Task<JsonElement> ReceiveAsync(ClientWebSocket client)
    {
        // A message may arrive in several frames; they are appended until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await client.ReceiveAsync(buffer, _timeout.Token);
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // Clone detaches the element from its document so it stays valid after return.
        return JsonDocument.Parse(text.ToArray()).RootElement.Clone();
    }

    /// <summary>
    /// Data is itself a JSON string, serialized twice, so the server receives the payload as text
    /// inside the envelope.
    /// </summary>
    private static string SwitchWebcast(string userName, string? key) =>
        JsonSerializer.Serialize(new { Action = "SwitchWebcast", Data = JsonSerializer.Serialize(new { UserName = userName, Key = key }) });

    [Fact]
    public async Task Ping_Diagnostics_AndAuthorizedBroadcasts()
    {
        // The handler's object comes back as the reply's Data with Flag 0.
        _server.DiagnosticsRequested += () => new { Sockets = 2 };
        string? keySeen = null;
        _server.SwitchWebcastRequested += args =>
        {
            keySeen = args.Key;
            // Whatever the handler puts in ResultData comes back as the reply's Data.
            args.ResultData = new { Room = args.UserName };
            return Task.CompletedTask;
        };
        using var game = await ConnectAsync();
        using var stranger = await ConnectAsync();

        await SendAsync(game, """{"Action":"Ping"}""");
        Assert.Equal("Pong", (await ReceiveAsync(game)).GetProperty("Type").GetString());

        await SendAsync(game, """{"Action":"GetDiagnostics"}""");
        var diagnostics = await ReceiveAsync(game);
        Assert.Equal(0, diagnostics.GetProperty("Flag").GetInt32());
        Assert.Equal(2, diagnostics.GetProperty("Data").GetProperty("Sockets").GetInt32());

        await SendAsync(game, SwitchWebcast("anchor", "game-key"));
        var reply = await ReceiveAsync(game);
        Assert.Equal((0, "SwitchWebcast"), (reply.GetProperty("Flag").GetInt32(), reply.GetProperty("ActionName").GetString()));
        Assert.Equal("anchor", reply.GetProperty("Data").GetProperty("Room").GetString());
        Assert.Equal("game-key", keySeen);

        // The game socket switched with a key, so the broadcast reaches it.
        await _server.BroadcastAsync(new { Type = 2, Data = new { Content = "hi" } });
        Assert.Equal("hi", (await ReceiveAsync(game)).GetProperty("Data").GetProperty("Content").GetString());
        // The stranger never authorized: the next thing it receives is its own Pong.
        await SendAsync(stranger, """{"Action":"Ping"}""");
        Assert.Equal("Pong", (await ReceiveAsync(stranger)).GetProperty("Type").GetString());
    }

    [Fact]
    public async Task SwitchWebcast_WithoutKeyOrWhenHandlerFails_DoesNotAuthorize()
    {
        _server.SwitchWebcastRequested += args =>
            args.Key == "bad" ? throw new InvalidOperationException("denied") : Task.CompletedTask;
        using var client = await ConnectAsync();

        // A null key is answered with Flag 1.
        await SendAsync(client, SwitchWebcast("anchor", null));
        Assert.Equal(1, (await ReceiveAsync(client)).GetProperty("Flag").GetInt32());
        // The handler throws for "bad"; the reply has Flag 1 and carries the exception's message
        // in Msg.
        await SendAsync(client, SwitchWebcast("anchor", "bad"));
        var failed = await ReceiveAsync(client);
        Assert.Equal(1, failed.GetProperty("Flag").GetInt32());
        Assert.Contains("denied", failed.GetProperty("Msg").GetString());
        // An unknown action is also answered with Flag 1.
        await SendAsync(client, """{"Action":"Unknown"}""");
        Assert.Equal(1, (await ReceiveAsync(client)).GetProperty("Flag").GetInt32());

        // No switch succeeded, so this broadcast is not delivered and the Pong is the next
        // message.
        await _server.BroadcastAsync(new { Type = 2 });
        await SendAsync(client, """{"Action":"Ping"}""");
        Assert.Equal("Pong", (await ReceiveAsync(client)).GetProperty("Type").GetString());
    }

    [Fact]
    public async Task Diagnostics_WhenTheHandlerFails_KeepsTheServerUp()
    {
        _server.DiagnosticsRequested += () => throw new InvalidOperationException("no source");
        using var client = await ConnectAsync();

        // Ping is sent straight after the failing request; Pong arriving first shows nothing was
        // sent for the failed diagnostics and the connection stayed open.
        await SendAsync(client, """{"Action":"GetDiagnostics"}""");
        await SendAsync(client, """{"Action":"Ping"}""");
        Assert.Equal("Pong", (await ReceiveAsync(client)).GetProperty("Type").GetString());
    }
}
