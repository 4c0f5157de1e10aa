// Stand-in for the Fleck WebSocket server package, which is not served here. It holds only the
// members the desktop presentation calls, and is a real RFC 6455 server: it accepts TCP clients on
// the ws:// address it is given, answers the HTTP upgrade, and lets the BCL's WebSocket do the
// framing.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Fleck;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}

public static class FleckLog
{
    /// <summary>
    /// Nothing in this stub reads this level, so setting it changes no output; in Fleck it filters
    /// what FleckLog writes.
    /// </summary>
    public static LogLevel Level { get; set; } = LogLevel.Info;
}

public interface IWebSocketConnectionInfo
{
    Guid Id { get; }
    string ClientIpAddress { get; }
    int ClientPort { get; }
}

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    IWebSocketConnectionInfo ConnectionInfo { get; }
    bool IsAvailable { get; }
    Task Send(string message);
}

public sealed class WebSocketServer : IDisposable
{
    private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private readonly IPAddress _address;
    private readonly int _port;
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;

    public WebSocketServer(string location)
    {
        var uri = new Uri(location);
        if (uri.Scheme != "ws") throw new ArgumentException("Only ws:// locations are supported.", nameof(location));
        _address = uri.Host is "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
        _port = uri.Port;
    }

    public bool RestartAfterListenError { get; set; }

    public void Start(Action<IWebSocketConnection> config)
    {
        _listener = new TcpListener(_address, _port);
        _listener.Start();
        _ = AcceptLoopAsync(config);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptLoopAsync(Action<IWebSocketConnection> config)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                if (!RestartAfterListenError) return;
                // A broken listener is replaced on the same address.
                _listener!.Stop();
                _listener = new TcpListener(_address, _port);
                _listener.Start();
                continue;
            }
            _ = ServeAsync(client, config);
        }
    }

    private async Task ServeAsync(TcpClient client, Action<IWebSocketConnection> config)
    {
        using (client)
        {
            // In this stub any failure, in the handshake or later, ends the connection with no
            // report, whereas Fleck passes such errors to the connection's OnError handler.
            try
            {
                var stream = client.GetStream();
                var key = await ReadUpgradeKeyAsync(stream).ConfigureAwait(false);
                if (key is null)
                {
                    await stream.WriteAsync("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"u8.ToArray(), _stop.Token).ConfigureAwait(false);
                    return;
                }
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response), _stop.Token).ConfigureAwait(false);
                var endpoint = (IPEndPoint)client.Client.RemoteEndPoint!;
                using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                var connection = new WebSocketConnection(socket, new ConnectionInfo(Guid.NewGuid(), endpoint.Address.ToString(), endpoint.Port));
                config(connection);
                await connection.RunAsync(_stop.Token).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the request head byte by byte, so no frame bytes after it are consumed, and returns the
    /// Sec-WebSocket-Key of a valid GET upgrade, or null.
    /// </summary>
    private async Task<string?> ReadUpgradeKeyAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16384)
        {
            if (await stream.ReadAsync(one, _stop.Token).ConfigureAwait(false) == 0) return null;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r') break;
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        if (!lines[0].StartsWith("GET ", StringComparison.Ordinal)) return null;
        string? key = null;
        var upgrade = false;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)) upgrade = value.Equals("websocket", StringComparison.OrdinalIgnoreCase);
            else if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
        }
        return upgrade && !string.IsNullOrEmpty(key) ? key : null;
    }

    private sealed record ConnectionInfo(Guid Id, string ClientIpAddress, int ClientPort) : IWebSocketConnectionInfo;

    private sealed class WebSocketConnection(WebSocket socket, IWebSocketConnectionInfo info) : IWebSocketConnection
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; } = info;
        public bool IsAvailable => socket.State == WebSocketState.Open;

        public async Task Send(string message)
        {
            // A message sent to a closed connection is dropped, as Fleck does.
            if (!IsAvailable) return;
            // WebSocket allows one send at a time.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task RunAsync(CancellationToken stop)
        {
            OnOpen();
            try
            {
                var buffer = new byte[8192];
                using var text = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, stop).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    // Only complete text messages reach OnMessage here. Binary messages are
                    // dropped, whereas Fleck hands them to its OnBinary handler.
                    if (result.MessageType == WebSocketMessageType.Text) OnMessage(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                    text.SetLength(0);
                }
            }
            catch
            {
            }
            finally
            {
                socket.Abort();
                OnClose();
            }
        }
    }
}
