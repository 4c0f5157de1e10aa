/*
 * Feeds WebSocket frames from an IWebViewDevToolsTransport into a capture session, with the same
 * gate, generation and state handling as SunnyNetCaptureAdapter. Starting enables network capture,
 * attaches the WebSocketFrameReceived handler and calls Subscribe; stopping detaches the handler,
 * calls Unsubscribe if subscribed and drains in-flight frame tasks. Frames are decoded by opcode
 * before being written, and GetHealth adds a progress hint when nothing has been accepted yet.
 */
using Barrage.Contracts;
using System.Linq;
using System.Text;

namespace Barrage.WebViewCapture;

public sealed class WebViewDevToolsCaptureAdapter(IWebViewDevToolsTransport transport) : ILiveCaptureAdapter
{
    private readonly IWebViewDevToolsTransport _transport =
        transport ?? throw new ArgumentNullException(nameof(transport));
    private readonly object _gate = new();
    private readonly HashSet<Task> _callbacks = [];
    private CaptureContext? _context;
    private CaptureState _state = CaptureState.Stopped;
    private Task? _startTask;
    private Task? _stopTask;
    private Func<DevToolsWebSocketFrame, Task>? _subscription;
    /// <summary>
    /// Set once Subscribe returned for the current generation; StopCoreAsync calls Unsubscribe only
    /// when this is true.
    /// </summary>
    private bool _transportSubscribed;
    private long _generation;
    private DateTimeOffset? _lastFrameReceivedAt;
    private long _accepted;
    private long _rejected;
    private string? _lastError;
    public CaptureMode Mode => CaptureMode.WebViewDevTools;

    public Task StartAsync(CaptureContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        lock (_gate)
        {
            // The same session joins the pending start, another session is refused, and Failed and
            // Stopped start anew.
            if (_state is CaptureState.Starting or CaptureState.Connecting or CaptureState.Running)
            {
                if (_context?.SessionId != context.SessionId)
                {
                    throw new InvalidOperationException("A different capture session is already active.");
                }
                return _startTask ?? Task.CompletedTask;
            }
            if (_state == CaptureState.Stopping)
            {
                throw new InvalidOperationException("Capture is stopping; wait for StopAsync to complete before starting another session.");
            }

            var generation = ++_generation;
            _context = context;
            _state = CaptureState.Starting;
            _lastError = null;
            _startTask = StartCoreAsync(context, generation, cancellationToken);
            return _startTask;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Task stopTask;
        lock (_gate)
        {
            if (_state == CaptureState.Stopped)
            {
                return Task.CompletedTask;
            }
            if (_state == CaptureState.Stopping)
            {
                // A faulted stop, for example from Unsubscribe throwing, is retried; otherwise
                // callers join the running one.
                _stopTask = _stopTask is { IsFaulted: true } ? StopCoreAsync() : _stopTask;
                stopTask = _stopTask ?? throw new InvalidOperationException("Capture stop cleanup was not initialized.");
                return stopTask.WaitAsync(cancellationToken);
            }

            // Invalidates the generation so a pending start and late frames back out.
            _generation++;
            _state = CaptureState.Stopping;
            _context = null;
            if (_subscription is not null)
            {
                _transport.WebSocketFrameReceived -= _subscription;
            }
            _subscription = null;
            _stopTask = StopCoreAsync();
            stopTask = _stopTask;
        }
        return stopTask.WaitAsync(cancellationToken);
    }

    public CaptureHealth GetHealth()
    {
        lock (_gate)
        {
            var diagnostics = _transport.GetDiagnostics();
            // An error recorded by the adapter takes precedence over the transport's own last
            // error.
            var lastError = _lastError ?? diagnostics.LastError;
            // With no error, Running, network enabled and nothing accepted, a hint is shown
            // instead: one text when no live endpoint has matched yet, another with the matched
            // count while waiting for a readable frame.
            if (lastError is null
                && _state == CaptureState.Running
                && diagnostics.NetworkEnabled
                && _accepted == 0)
            {
                lastError = diagnostics.LiveEndpointMatched == 0
                    ? "DevTools 已启用，尚未发现 TikTok 直播请求。"
                    : $"已匹配 {diagnostics.LiveEndpointMatched} 个直播请求，等待可读取的响应帧。";
            }
            return new CaptureHealth(Mode, _state, _context?.SessionId,
                _lastFrameReceivedAt, _accepted, _rejected, lastError);
        }
    }

    private async Task StartCoreAsync(CaptureContext context, long generation, CancellationToken cancellationToken)
    {
        Func<DevToolsWebSocketFrame, Task>? subscription = null;
        var subscribeAttempted = false;
        try
        {
            lock (_gate)
            {
                _state = CaptureState.Connecting;
            }

            // Here the first await comes before the handler is attached, so the check below can
            // see a stop that arrived during it.
            await _transport.EnableNetworkAsync(cancellationToken).ConfigureAwait(false);

            subscription = frame => OnWebSocketFrameReceivedAsync(frame, generation);
            lock (_gate)
            {
                if (_generation != generation || _state != CaptureState.Connecting)
                {
                    return;
                }
                _subscription = subscription;
                _transport.WebSocketFrameReceived += subscription;
            }

            subscribeAttempted = true;
            // Subscribe runs outside the gate, so a stop can land between here and the check
            // below.
            _transport.Subscribe();

            var stopAfterSubscribe = false;
            lock (_gate)
            {
                // If that happened, the stop found the flag false and skipped Unsubscribe, so this
                // start unsubscribes itself.
                _transportSubscribed = true;
                if (_generation != generation || _state != CaptureState.Connecting)
                {
                    _transportSubscribed = false;
                    stopAfterSubscribe = true;
                }
                else
                {
                    _state = CaptureState.Running;
                }
            }
            if (stopAfterSubscribe)
            {
                _transport.Unsubscribe();
            }
        }
        catch (Exception exception)
        {
            // Removes only the handler added by this attempt; the field is cleared only if it
            // still holds that handler.
            if (subscription is not null)
            {
                lock (_gate)
                {
                    _transport.WebSocketFrameReceived -= subscription;
                    if (ReferenceEquals(_subscription, subscription))
                    {
                        _subscription = null;
                    }
                }
            }
            // Unsubscribe runs only if Subscribe was reached. An exception from Unsubscribe here
            // replaces the original one, though the failure is still recorded.
            try
            {
                if (subscribeAttempted)
                {
                    _transport.Unsubscribe();
                }
            }
            finally
            {
                lock (_gate)
                {
                    // Only the current generation records Failed and its message.
                    if (_generation == generation)
                    {
                        _state = CaptureState.Failed;
                        _lastError = exception.Message;
                        _context = null;
                    }
                }
            }
            throw;
        }
    }

    private async Task StopCoreAsync()
    {
        // No wait on _startTask here: a start still enabling the network or subscribing detects
        // the new generation at its own checks and unwinds itself.
        if (_transportSubscribed)
        {
            _transport.Unsubscribe();
            lock (_gate)
            {
                _transportSubscribed = false;
            }
        }
        await CompleteStopAsync().ConfigureAwait(false);
    }

    private async Task CompleteStopAsync()
    {
        // Loops until a snapshot of frame tasks is empty; Stopped and a null _stopTask are set
        // together under the gate.
        while (true)
        {
            Task[] callbacks;
            lock (_gate)
            {
                callbacks = _callbacks.ToArray();
                if (callbacks.Length == 0)
                {
                    _state = CaptureState.Stopped;
                    _stopTask = null;
                    return;
                }
            }
            await Task.WhenAll(callbacks).ConfigureAwait(false);
            // Finished callbacks leave the set here too: their own removal needs the gate, which a
            // stop that completes synchronously still holds.
            lock (_gate) _callbacks.ExceptWith(callbacks);
        }
    }

    private Task OnWebSocketFrameReceivedAsync(DevToolsWebSocketFrame frame, long generation)
    {
        Task callback;
        lock (_gate)
        {
            // Stale or not-Running frames are dropped uncounted.
            if (_generation != generation || _state != CaptureState.Running)
            {
                return Task.CompletedTask;
            }
            // Created and registered under the gate, so a later stop sees and waits for it.
            callback = ProcessFrameAsync(frame, generation);
            _callbacks.Add(callback);
        }
        callback.ContinueWith(_ =>
        {
            lock (_gate) _callbacks.Remove(callback);
        }, TaskScheduler.Default);
        return callback;
    }

    private async Task ProcessFrameAsync(DevToolsWebSocketFrame frame, long generation)
    {
        CaptureContext? context;
        lock (_gate)
        {
            context = _generation == generation && _state == CaptureState.Running
                ? _context
                : null;
        }
        // Counted as rejected: a stale frame, a non-absolute URL, or a source the context refuses.
        if (context is null || !Uri.TryCreate(frame.Url, UriKind.Absolute, out var uri) || !context.AcceptsSource(uri))
        {
            lock (_gate) _rejected++;
            return;
        }

        try
        {
            // Opcode 1 is a WebSocket text frame, whose payload string is encoded as UTF-8; any
            // other opcode is Base64-decoded, e.g. "AQI=" becomes bytes 1 and 2. Invalid Base64
            // throws and is counted as rejected below.
            var textFrame = frame.Opcode == 1;
            var payload = textFrame
                ? Encoding.UTF8.GetBytes(frame.PayloadData)
                : Convert.FromBase64String(frame.PayloadData);
            lock (_gate)
            {
                // Rechecked after decoding; a stop in between drops the frame uncounted.
                if (_generation != generation || _state != CaptureState.Running) return;
            }
            await context.FrameWriter.WriteAsync(new RawLiveFrame(context.SessionId,
                Mode, frame.Url, payload, context.GetUtcNow(), textFrame, frame.Kind)).ConfigureAwait(false);
            lock (_gate)
            {
                // A stop during the write leaves the frame written but uncounted.
                if (_generation == generation)
                {
                    _accepted++;
                    _lastFrameReceivedAt = context.GetUtcNow();
                }
            }
        }
        catch (Exception exception)
        {
            // Decode and write failures count as rejected and set the last error.
            lock (_gate)
            {
                _rejected++;
                _lastError = exception.Message;
            }
        }
    }
}
