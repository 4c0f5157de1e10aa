/*
 * Runs a Fleck WebSocket server on a loopback address and keeps one ClientConnection per open
 * socket in a concurrent dictionary. It fans JSON payloads out to those connections. Incoming text
 * goes through HandleMessageAsync: Ping and GetDiagnostics are answered at once. SwitchWebcast
 * checks UserName and Key, awaits every SwitchWebcastRequested subscriber, replies, and only then
 * authorizes the connection. Each ClientConnection owns a bounded queue of 1024 messages drained
 * by a single send loop, so a slow reader only fills its own queue. Authorization works as a
 * version pair, and a shared observer generation lets RevokeObservers invalidate observer
 * handshakes that are still in flight.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Fleck;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// 本地游戏适配接口：监听 ws://127.0.0.1:5678，兼容现有斗地主插件的下行协议。
/// </summary>
public sealed class LegacyLocalWebSocketServer : IDisposable
{
    /// <summary>
    /// Start always binds here; StartAt accepts any Fleck location string.
    /// </summary>
    public const string Location = "ws://127.0.0.1:5678";

    /// <summary>游戏侧发来 SwitchWebcast 切换直播间时触发；处理方可写入 ResultData 作为回执数据。</summary>
    public event Func<SwitchWebcastRequestedEventArgs, Task>? SwitchWebcastRequested;
    /// <summary>游戏侧请求返回当前弹幕 socket / 数据源诊断信息。</summary>
    public event Func<object?>? DiagnosticsRequested;

    /// <summary>
    /// Raised after every BroadcastAsync, even when no client was targeted, with the serialized
    /// text and the accepted and target counts.
    /// </summary>
    public event EventHandler<BroadcastRecord>? Broadcasted;

    public void Start() => StartAt(Location);

    /// <summary>
    /// Returns at once while a server exists, so repeated calls never rebind. Each accepted socket
    /// gets three callbacks: open registers a ClientConnection, close removes it by connection id,
    /// and message goes to HandleMessageAsync.
    /// </summary>
    internal void StartAt(string location)
    {
        if (_server is not null)
        {
            return;
        }

        // FleckLog.Level is static, so this affects every Fleck server in the process.
        FleckLog.Level = LogLevel.Warn;
        try
        {
            _server = new WebSocketServer(location) { RestartAfterListenError = true };
            _server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    RalnoVikLog.Write("ws", $"client open id={socket.ConnectionInfo.Id} from={socket.ConnectionInfo.ClientIpAddress}");
                    AddClient(socket);
                };
                socket.OnClose = () =>
                {
                    RalnoVikLog.Write("ws", $"client close id={socket.ConnectionInfo.Id}");
                    RemoveClient(socket.ConnectionInfo.Id);
                };
                socket.OnMessage = async message =>
                {
                    // The handler is async void: an exception left here would end the process.
                    try
                    {
                        await HandleMessageAsync(socket, message).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        RalnoVikLog.Write("ws", "control failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                };
            });
            RalnoVikLog.Write("ws", "server listening on " + location);
        }
        catch (Exception ex)
        {
            RalnoVikLog.Write("ws", "server start FAILED: " + ex.GetType().Name + ": " + ex.Message);
            // A server that failed to start is dropped, so a later Start can try again.
            _server?.Dispose();
            _server = null;
            // Rethrown so the caller sees the bind failure; _server is already null at this point.
            throw;
        }
    }

    /// <summary>
    /// Serializes once and enqueues the same text on each eligible client. It never awaits socket
    /// I/O, so the returned task is already complete. A client is skipped when it is unauthorized,
    /// when it is a game client and excludeGameClients is set, or when
    /// WebSocketDeliveryPolicy.ShouldDeliver rejects it. targets counts clients that passed those
    /// filters; sent counts those whose queue accepted the text. Example: three authorized clients,
    /// one with a full queue, give targets=3 and sent=2.
    /// </summary>
    public Task BroadcastAsync(object payload, Guid excludedConnectionId = default, bool excludeGameClients = false)
    {
        var text = JsonSerializer.Serialize(payload);
        var sent = 0;
        var targets = 0;
        foreach (var item in _clients)
        {
            if (!item.Value.IsAuthorized || (excludeGameClients && item.Value.IsGame)
                || !WebSocketDeliveryPolicy.ShouldDeliver(item.Key, excludedConnectionId)) continue;
            targets++;
            if (item.Value.Enqueue(text)) sent++;
        }

        // The last argument is true when nothing was targeted or some target refused the text:
        // targets=3, sent=2 gives true, and targets=0 gives true.
        GameEventDiagnostics.RecordJson("broadcast-enqueue", text, $"accepted={sent} targets={targets} excluded={excludedConnectionId}", targets == 0 || sent != targets);
        Broadcasted?.Invoke(this, new BroadcastRecord(payload, text, sent, targets, DateTimeOffset.UtcNow));
        return Task.CompletedTask;
    }
    /// <summary>
    /// True means only that the text entered the client's queue, not that it reached the socket; an
    /// empty id, an unknown id and an unauthorized client all give false.
    /// </summary>
    public Task<bool> SendToAsync(Guid connectionId, object payload)
    {
        if (connectionId == Guid.Empty || !_clients.TryGetValue(connectionId, out var client) || !client.IsAuthorized)
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(client.Enqueue(JsonSerializer.Serialize(payload)));
    }

    /// <summary>
    /// The task is completed later by the send loop with Sent, Unknown or NotAttempted. beginSend
    /// runs only when the item reaches the front of the queue, just before the socket write.
    /// Authorization is enforced by EnqueueMessage and the send loop rather than here.
    /// </summary>
    public Task<GameGiftSendResult> SendTrackedGiftAsync(
        Guid connectionId,
        object payload,
        Func<CancellationToken, Task<bool>> beginSend)
    {
        if (connectionId == Guid.Empty || !_clients.TryGetValue(connectionId, out var client))
        {
            return Task.FromResult(GameGiftSendResult.NotAttempted);
        }

        return client.EnqueueTracked(JsonSerializer.Serialize(payload), beginSend);
    }

    /// <summary>
    /// Same test as SendToAsync: a known, currently authorized connection.
    /// </summary>
    public bool HasClient(Guid connectionId) =>
        connectionId != Guid.Empty && _clients.TryGetValue(connectionId, out var client) && client.IsAuthorized;

    /// <summary>
    /// The generation is bumped first, so any SwitchWebcast handler already running sees a changed
    /// value afterwards. Then every authorized observer is revoked by advancing its version.
    /// </summary>
    public void RevokeObservers()
    {
        Interlocked.Increment(ref _observerGeneration);
        foreach (var client in _clients.Values.Where(client => client.IsObserver)) client.Revoke();
    }
    public object GetDiagnostics() => _clients.Values.Select(c => c.Snapshot()).ToArray();

    /// <summary>
    /// Disposing each connection cancels its send loop. ClientDisconnected is not raised here
    /// because the dictionary is cleared directly, not through RemoveClient.
    /// </summary>
    public void Dispose()
    {
        _server?.Dispose();
        _server = null;
        foreach (var client in _clients.Values) client.Dispose();
        _clients.Clear();
        ClientCountChanged?.Invoke(this, 0);
    }

    public event EventHandler<int>? ClientCountChanged;
    public event EventHandler<Guid>? ClientDisconnected;
    /// <summary>真实游戏客户端完成 SwitchWebcast 授权后触发；观察者连接不触发。</summary>
    public event EventHandler<Guid>? GameHandshakeAccepted;

    public event EventHandler<string>? GameHandshakeRejected;

    /// <summary>
    /// Keyed by Fleck's per-connection id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientConnection> _clients = [];
    /// <summary>
    /// Changed only by RevokeObservers; HandleMessageAsync compares values read before and after
    /// its handlers run.
    /// </summary>
    private long _observerGeneration;
    private WebSocketServer? _server;

    /// <summary>
    /// The ClientConnection constructor starts a send loop immediately, so an instance that loses
    /// the TryAdd race is disposed to stop it. New clients start unauthorized, with version 0.
    /// </summary>
    private void AddClient(IWebSocketConnection socket)
    {
        var client = new ClientConnection(socket, RemoveClient);
        if (_clients.TryAdd(socket.ConnectionInfo.Id, client))
        {
            ClientCountChanged?.Invoke(this, _clients.Count);
            return;
        }
        client.Dispose();
    }

    /// <summary>
    /// Reached both from the socket's OnClose and from a send loop that failed. TryRemove lets only
    /// the first caller dispose the client and raise the events.
    /// </summary>
    private void RemoveClient(Guid id)
    {
        if (_clients.TryRemove(id, out var client))
        {
            client.Dispose();
            ClientCountChanged?.Invoke(this, _clients.Count);
            ClientDisconnected?.Invoke(this, id);
        }
    }

    /// <summary>
    /// Expects {"Action":..., "Data":...}. Ping and GetDiagnostics need no authorization; any other
    /// action, or SwitchWebcast without Data, is rejected with flag 1.
    /// </summary>
    private async Task HandleMessageAsync(IWebSocketConnection socket, string message)
    {
        RalnoVikLog.Write("ws", $"control received connection={socket.ConnectionInfo.Id} chars={message.Length}");
        try
        {
            // A body that is not valid JSON throws JsonException, handled at the end; the JSON
            // literal null yields a null action and falls into the unsupported branch.
            var action = JsonSerializer.Deserialize<ActionInfo>(message);
            if (action is not null && string.Equals(action.Action, "Ping", StringComparison.Ordinal))
            {
                await socket.Send(JsonSerializer.Serialize(new { Type = "Pong" })).ConfigureAwait(false);
                return;
            }

            if (action is not null && string.Equals(action.Action, "GetDiagnostics", StringComparison.Ordinal))
            {
                // With several subscribers only the last one's return value is used; with none the
                // reply data is null.
                var diagnostics = DiagnosticsRequested?.Invoke();
                await SendResultAsync(socket, 0, action.Action, "诊断信息", diagnostics).ConfigureAwait(false);
                return;
            }

            // Data is itself a JSON string and is parsed a second time below.
            if (action is null || !string.Equals(action.Action, "SwitchWebcast", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(action.Data))
            {
                RalnoVikLog.Write("ws", "reject: unsupported action=" + (action?.Action ?? "<null>"));
                await SendResultAsync(socket, 1, action?.Action, "不支持的请求命令。").ConfigureAwait(false);
                return;
            }

            var request = JsonSerializer.Deserialize<SwitchWebcastAction>(action.Data);
            // Revoking before any validation means every SwitchWebcast attempt, even a rejected
            // one, stops broadcasts to this connection until a later handshake succeeds. The
            // returned version is the one granted on success. For an id not in _clients it is
            // null, and nothing gets authorized.
            _clients.TryGetValue(socket.ConnectionInfo.Id, out var gameClient);
            var authorizationVersion = gameClient?.Revoke();
            // Snapshot taken before the handlers run; both later checks compare against it.
            var observerGeneration = Interlocked.Read(ref _observerGeneration);
            // request is null when Data holds the JSON literal null, and that case lands here too.
            if (string.IsNullOrWhiteSpace(request?.UserName))
            {
                RalnoVikLog.Write("ws", "reject: empty UserName");
                await SendResultAsync(socket, 1, action.Action, "UserName 不能为空。", null).ConfigureAwait(false);
                return;
            }
            if (string.IsNullOrWhiteSpace(request.Key))
            {
                RalnoVikLog.Write("game-guard", $"reject: missing game Key connection={socket.ConnectionInfo.Id}");
                GameHandshakeRejected?.Invoke(this, "缺少游戏 Key，请在 SwitchWebcast 的 Data 中传入 Key；未下发弹幕或礼物数据。");
                await SendResultAsync(socket, 1, action.Action, "缺少游戏 Key，请在 SwitchWebcast 的 Data 中传入 Key；未下发弹幕或礼物数据。", null).ConfigureAwait(false);
                return;
            }

            // Copied to a local so subscribers added or removed during dispatch do not change this
            // run.
            var handler = SwitchWebcastRequested;
            if (handler is null)
            {
                RalnoVikLog.Write("ws", "reject: SwitchWebcastRequested handler is null (WV2 not ready?)");
                await SendResultAsync(socket, 1, action.Action, "直播间切换服务尚未就绪。", null).ConfigureAwait(false);
                return;
            }
            RalnoVikLog.Write("ws", "dispatch SwitchWebcast userName=" + request.UserName);
            // IsObserver starts from the connection's current flag. Handlers share this object,
            // may change IsObserver, and may set ResultData for the reply.
            var switchArgs = new SwitchWebcastRequestedEventArgs(
                request.UserName,
                request.Key,
                socket.ConnectionInfo.Id)
            {
                IsObserver = gameClient?.IsObserver == true,
                PeerPort = socket.ConnectionInfo.ClientPort
            };
            try
            {
                // Awaited one at a time in subscription order; the first exception stops the
                // remaining subscribers and produces a failure reply.
                foreach (var subscriber in handler.GetInvocationList().Cast<Func<SwitchWebcastRequestedEventArgs, Task>>())
                {
                    await subscriber(switchArgs).ConfigureAwait(false);
                }
            }
            catch (Exception handlerEx)
            {
                RalnoVikLog.Write("ws", "handler threw: " + handlerEx.GetType().Name + ": " + handlerEx.Message);
                await SendResultAsync(socket, 1, action.Action, "请求切换直播间失败：" + handlerEx.Message, null).ConfigureAwait(false);
                return;
            }
            // An observer handshake that overlapped a RevokeObservers call is refused without
            // authorizing.
            if (switchArgs.IsObserver && observerGeneration != Interlocked.Read(ref _observerGeneration))
            {
                await SendResultAsync(socket, 1, action.Action, "直播间已切换，请重新授权。", null).ConfigureAwait(false);
                return;
            }

            RalnoVikLog.Write("ws", "dispatch OK userName=" + request.UserName);
            // The reply goes straight to the socket before Authorize, so no queued broadcast can
            // reach this client ahead of it. Without ResultData the data is { Data = UserName,
            // Code = 9 }.
            await SendResultAsync(socket, 0, action.Action, "请求切换直播间成功", switchArgs.ResultData ?? new { Data = request.UserName, Code = 9 }).ConfigureAwait(false);
            // If another Revoke ran in between, from a newer SwitchWebcast or from
            // RevokeObservers, the granted version no longer matches the counter and IsAuthorized
            // stays false.
            if (authorizationVersion is { } version)
            {
                if (gameClient is not null)
                {
                    gameClient.IsObserver = switchArgs.IsObserver;
                    gameClient.IsGame = !switchArgs.IsObserver;
                }
                gameClient?.Authorize(version);
                // Repeats the generation test to cover a RevokeObservers call between the earlier
                // check and Authorize.
                if (switchArgs.IsObserver && observerGeneration != Interlocked.Read(ref _observerGeneration)) gameClient?.Revoke();
            }
            if (!switchArgs.IsObserver)
            {
                // Fires for non-observers even when the connection was not found in _clients.
                GameHandshakeAccepted?.Invoke(this, socket.ConnectionInfo.Id);
            }
        }
        catch (JsonException ex)
        {
            RalnoVikLog.Write("ws", "json parse failed: " + ex.Message);
            // The reply names SwitchWebcast whatever action the unparsable message carried.
            await SendResultAsync(socket, 1, "SwitchWebcast", "请求 JSON 格式无效。").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes directly to the socket, bypassing the client's queue and authorization; this handler
    /// uses flag 0 for success and 1 for failure.
    /// </summary>
    private static Task SendResultAsync(IWebSocketConnection socket, int flag, string? actionName, string message, object? data = null)
    {
        var result = new ActionResult(flag, actionName, message, data);
        return socket.Send(JsonSerializer.Serialize(result));
    }

    /// <summary>
    /// 单个 WebSocket 连接的独立背压队列。某个客户端读取变慢时，只影响自己的队列。
    /// </summary>
    private sealed class ClientConnection : IDisposable
    {
        /// <summary>
        /// At is the Environment.TickCount64 value at creation and is used for queue latency.
        /// Dropped is set by the channel's drop callback. The three init properties are filled only
        /// for tracked gift messages.
        /// </summary>
        private sealed class QueuedMessage(string json)
        {
            public string Json { get; } = json;
            public long At { get; } = Environment.TickCount64;
            public bool Dropped { get; set; }
            public Func<CancellationToken, Task<bool>>? BeginSend { get; init; }
            public long AuthorizationVersion { get; init; }
            public TaskCompletionSource<GameGiftSendResult>? Completion { get; init; }
        }

        private readonly IWebSocketConnection _socket;
        private readonly Action<Guid> _remove;
        private readonly Channel<QueuedMessage> _outbound;
        private long _enqueued;
        private long _sent;
        private long _dropped;
        private long _failed;
        /// <summary>
        /// Incremented before each write and decremented on drop, on a failed write, on read and on
        /// drain; Snapshot clamps it at zero.
        /// </summary>
        private long _depth;
        private long _lastSentTick;
        private long _lastLatency;
        private string? _lastError;
        /// <summary>
        /// The At of the message whose socket write is in progress, 0 when none is.
        /// </summary>
        private long _sendingSince;
        /// <summary>
        /// Limits drop logging to at most one entry per 10 000 ms.
        /// </summary>
        private long _nextDropLog;
        /// <summary>
        /// Revoke advances this counter; _authorizedVersion holds the value last granted by
        /// Authorize.
        /// </summary>
        private long _authorizationVersion;
        private long _authorizedVersion;
        private readonly CancellationTokenSource _shutdown = new();
        private int _disposed;

        public bool IsGame { get; set; }
        public bool IsObserver { get; set; }
        /// <summary>
        /// Example: Revoke returns 1 and Authorize(1) makes the client authorized; a second Revoke
        /// moves the counter to 2, and it stays unauthorized until Authorize(2).
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                var version = Interlocked.Read(ref _authorizationVersion);
                return version != 0 && Interlocked.Read(ref _authorizedVersion) == version;
            }
        }

        public void Authorize(long version) => Interlocked.Exchange(ref _authorizedVersion, version);
        public long Revoke() => Interlocked.Increment(ref _authorizationVersion);

        /// <summary>
        /// Fields are read one by one, so the snapshot is not consistent across counters;
        /// LastSentAgoMs is -1 before the first send.
        /// </summary>
        public object Snapshot()
        {
            var id = _socket.ConnectionInfo.Id;
            var authorized = IsAuthorized; var enqueued = Interlocked.Read(ref _enqueued); var sent = Interlocked.Read(ref _sent);
            var dropped = Interlocked.Read(ref _dropped); var failed = Interlocked.Read(ref _failed);
            var depth = Math.Max(0, Interlocked.Read(ref _depth)); const int capacity = 1024;
            var lastSentAgoMs = _lastSentTick == 0 ? -1 : Environment.TickCount64 - Interlocked.Read(ref _lastSentTick);
            var latency = Interlocked.Read(ref _lastLatency); var error = _lastError;
            var sendingSince = Interlocked.Read(ref _sendingSince);
            return new
            {
                ConnectionId = id, IsAuthorized = authorized, Enqueued = enqueued, Sent = sent, Dropped = dropped, Failed = failed,
                QueueDepth = depth, QueueCapacity = capacity, LastSentAgoMs = lastSentAgoMs,
                LastSocketSendMs = latency, LastSocketSendError = error,
                SocketSendAgeMs = sendingSince > 0 ? Environment.TickCount64 - sendingSince : 0L,
                Semantics = "socket send completed; game execution is not acknowledged"
            };
        }

        public ClientConnection(IWebSocketConnection socket, Action<Guid> remove)
        {
            _socket = socket;
            _remove = remove;
            // With DropWrite, a full queue still makes TryWrite return true but passes the new
            // item to the callback below. That is why EnqueueMessage checks item.Dropped
            // afterwards. SingleReader matches the one send loop.
            _outbound = Channel.CreateBounded<QueuedMessage>(new BoundedChannelOptions(1024)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropWrite
            }, item =>
            {
                // Marks the item so EnqueueMessage reports false, resolves a tracked gift as
                // NotAttempted, and undoes the depth increment.
                item.Dropped = true;
                item.Completion?.TrySetResult(GameGiftSendResult.NotAttempted);
                Interlocked.Decrement(ref _depth);
                var dropped = Interlocked.Increment(ref _dropped);
                var now = Environment.TickCount64;
                if (now >= Interlocked.Read(ref _nextDropLog))
                {
                    Interlocked.Exchange(ref _nextDropLog, now + 10_000);
                    RalnoVikLog.Game("ws-drop", $"connection={_socket.ConnectionInfo.Id} dropped={dropped} capacity=1024 {GameEventDiagnostics.Describe(item.Json)}");
                }
            });
            // Fire-and-forget; the loop catches its own failures and removes the client.
            _ = SendLoopAsync();
        }

        public bool Enqueue(string message) => EnqueueMessage(new QueuedMessage(message));

        /// <summary>
        /// Records the authorization version at enqueue time so the loop can tell whether the
        /// client was revoked before the send. RunContinuationsAsynchronously keeps awaiting code
        /// off the send loop's thread.
        /// </summary>
        public Task<GameGiftSendResult> EnqueueTracked(
            string message,
            Func<CancellationToken, Task<bool>> beginSend)
        {
            var completion = new TaskCompletionSource<GameGiftSendResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new QueuedMessage(message)
            {
                BeginSend = beginSend,
                Completion = completion,
                AuthorizationVersion = Interlocked.Read(ref _authorizationVersion)
            };
            if (!EnqueueMessage(item))
            {
                completion.TrySetResult(GameGiftSendResult.NotAttempted);
            }
            return completion.Task;
        }

        /// <summary>
        /// Depth is raised before TryWrite because the loop may read and decrement the item before
        /// TryWrite returns. Returns false when disposed, unauthorized, the socket is unavailable,
        /// the writer is completed, or the item was dropped.
        /// </summary>
        private bool EnqueueMessage(QueuedMessage item)
        {
            if (Volatile.Read(ref _disposed) != 0 || !IsAuthorized || !_socket.IsAvailable) return false;
            Interlocked.Increment(ref _depth);
            if (!_outbound.Writer.TryWrite(item))
            {
                Interlocked.Decrement(ref _depth);
                return false;
            }
            if (!item.Dropped) Interlocked.Increment(ref _enqueued);
            return !item.Dropped;
        }

        /// <summary>
        /// Runs once. Completing the writer and cancelling the token make the send loop exit
        /// through the cancellation catch and drain what is left; the socket itself is not closed
        /// here.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _outbound.Writer.TryComplete();
            _shutdown.Cancel();
            RalnoVikLog.Game("ws-close", JsonSerializer.Serialize(Snapshot()));
        }

        /// <summary>
        /// Sends one message at a time in queue order. A tracked item is abandoned as NotAttempted
        /// if the client changed before beginSend or beginSend returns false. It becomes Unknown if
        /// the client changed after beginSend already ran. Plain messages were checked only at
        /// enqueue.
        /// </summary>
        private async Task SendLoopAsync()
        {
            try
            {
                await foreach (var item in _outbound.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
                {
                    Interlocked.Decrement(ref _depth);
                    try
                    {
                        if (item.BeginSend is not null)
                        {
                            if (_shutdown.IsCancellationRequested || !IsAuthorized || !_socket.IsAvailable ||
                                item.AuthorizationVersion != Interlocked.Read(ref _authorizationVersion))
                            {
                                item.Completion!.TrySetResult(GameGiftSendResult.NotAttempted);
                                continue;
                            }
                            if (!await item.BeginSend(_shutdown.Token).ConfigureAwait(false))
                            {
                                item.Completion!.TrySetResult(GameGiftSendResult.NotAttempted);
                                continue;
                            }
                            if (_shutdown.IsCancellationRequested || !IsAuthorized ||
                                item.AuthorizationVersion != Interlocked.Read(ref _authorizationVersion))
                            {
                                item.Completion!.TrySetResult(GameGiftSendResult.Unknown);
                                continue;
                            }
                        }
                        Interlocked.Exchange(ref _sendingSince, item.At);
                        // WaitAsync lets shutdown abandon a socket write that never finishes; the
                        // resulting cancellation ends the loop.
                        await _socket.Send(item.Json).WaitAsync(_shutdown.Token).ConfigureAwait(false);
                        Interlocked.Exchange(ref _sendingSince, 0);
                        Interlocked.Increment(ref _sent);
                        Interlocked.Exchange(ref _lastSentTick, Environment.TickCount64);
                        Interlocked.Exchange(ref _lastLatency, Environment.TickCount64 - item.At);
                        GameEventDiagnostics.RecordJson("socket-sent", item.Json,
                            $"connection={_socket.ConnectionInfo.Id} queueMs={_lastLatency}", false);
                        item.Completion?.TrySetResult(GameGiftSendResult.Sent);
                    }
                    catch (Exception ex)
                    {
                        // Unknown because the write may have partly happened. The rethrow ends the
                        // loop.
                        item.Completion?.TrySetResult(GameGiftSendResult.Unknown);
                        Interlocked.Increment(ref _failed);
                        _lastError = ex.GetType().Name + ": " + ex.Message;
                        RalnoVikLog.Game("ws-send-failed", $"connection={_socket.ConnectionInfo.Id} {GameEventDiagnostics.Describe(item.Json)} error={_lastError}");
                        throw;
                    }
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch
            {
                // Any failure other than shutdown cancellation removes the client from the
                // server's dictionary, which also disposes it.
                _remove(_socket.ConnectionInfo.Id);
            }
            finally
            {
                // Completing the writer makes later enqueues fail, and items still queued are
                // resolved as NotAttempted so no tracked gift task is left pending.
                _outbound.Writer.TryComplete();
                while (_outbound.Reader.TryRead(out var remaining))
                {
                    Interlocked.Decrement(ref _depth);
                    remaining.Completion?.TrySetResult(GameGiftSendResult.NotAttempted);
                }
            }
        }
    }

    /// <summary>
    /// Property names must match these exactly, because JsonSerializer's default matching is
    /// case-sensitive.
    /// </summary>
    private sealed record ActionInfo(string Action, string? Data);
    private sealed record SwitchWebcastAction(string UserName, string Key);
    /// <summary>
    /// Serialized with the property names Flag, ActionName, Msg and Data.
    /// </summary>
    private sealed record ActionResult(
        int Flag,
        string? ActionName,
        string Msg,
        object? Data);
}
