/*
 * Taps the WebView's DevTools Network domain to pick up live push WebSocket frames and fetch
 * response bodies from a fixed set of hosts, and forwards each one to WebSocketFrameReceived
 * subscribers as a DevToolsWebSocketFrame. Separately, it tracks which accepted video stream
 * requests are still receiving data and, once a second while subscribed, evaluates a page script
 * to report the playing streams. Subscribe attaches all handlers and starts the probe timer, and
 * Unsubscribe detaches them and clears the per-request maps; Network events also need
 * EnableNetworkAsync to have sent Network.enable. WebView calls are marshalled to the dispatcher
 * thread through RunOnUiAsync. Counters and timestamps go through Interlocked or Volatile so
 * GetDiagnostics can read them from any thread, and generation counters discard async results that
 * finish after a navigation or resubscribe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.WebViewCapture;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;

namespace Barrage.Desktop.WinUI;

/// <summary>
/// Holds per-request maps that the DevTools handlers and the probe share, plus counters that exist
/// only to be reported by GetDiagnostics.
/// </summary>
internal sealed class CoreWebView2DevToolsTransport : IWebViewDevToolsTransport, IDisposable
{
    private readonly CoreWebView2 _webView;
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Each receiver is obtained once in the constructor; its handler is attached only while
    /// subscribed.
    /// </summary>
    private readonly CoreWebView2DevToolsProtocolEventReceiver _webSocketCreated;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _webSocketFrameReceived;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _webSocketClosed;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _webSocketFrameError;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _responseReceived;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _requestWillBeSent;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _videoDataReceived;
    /// <summary>
    /// Repeating one-second timer created from the dispatcher queue, so OnVideoProbeTick runs on
    /// that queue's thread; Subscribe starts it and Unsubscribe stops it.
    /// </summary>
    private readonly DispatcherQueueTimer _videoTimer;
    /// <summary>
    /// Request id maps to the stream URL and the TickCount64 of its last data chunk. A LastDataAt
    /// of 0 means the response headers arrived but no data has been seen yet.
    /// </summary>
    private readonly Dictionary<string, (string Url, long LastDataAt)> _videoRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Prevents overlapping probes, since a single evaluation may wait up to 3 seconds while the
    /// timer fires every second.
    /// </summary>
    private bool _videoProbeBusy;
    /// <summary>
    /// Last logged diagnosis and the TickCount64 at which it was written; LogVideoProbe uses both
    /// to suppress repeats.
    /// </summary>
    private string? _lastVideoProbeDiagnosis;
    private long _lastVideoProbeLogAt;
    /// <summary>
    /// Bumped on every navigation start and on Unsubscribe; a probe compares the value it captured
    /// before awaiting so it can drop results that belong to an earlier page.
    /// </summary>
    private long _videoGeneration;
    /// <summary>
    /// Request id to URL for every created WebSocket, live or not; frame events are resolved
    /// through this map, and entries go on close or on Unsubscribe.
    /// </summary>
    private readonly Dictionary<string, string> _webSocketUrls = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of created sockets whose URL matched a live endpoint; its size is mirrored into
    /// _activeLiveWebSocketCount for diagnostics.
    /// </summary>
    private readonly HashSet<string> _activeLiveWebSockets = new(StringComparer.Ordinal);
    /// <summary>
    /// Fetch requests classified as LiveFrameKind.Response that are waiting for loadingFinished or
    /// loadingFailed; whichever arrives first removes the entry.
    /// </summary>
    private readonly Dictionary<string, string> _fetchUrls = new(StringComparer.Ordinal);
    private readonly CoreWebView2DevToolsProtocolEventReceiver _loadingFinished;
    private readonly CoreWebView2DevToolsProtocolEventReceiver _loadingFailed;
    /// <summary>
    /// Read and written inside UI-thread code; _subscribedState mirrors it as an int for
    /// CaptureFetchResponseAsync, whose continuation runs off the UI thread.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Set once Network.enable completes and never reset; it is only reported in diagnostics.
    /// </summary>
    private bool _networkEnabled;
    private long _webSocketCreatedCount;
    /// <summary>
    /// Incremented both when a live socket is created and for every live frame, so it counts
    /// matches rather than sockets.
    /// </summary>
    private long _liveEndpointMatchedCount;
    private long _fetchResponseMatchedCount;
    private long _responseBodyCapturedCount;
    private long _framesDispatchedCount;
    private int _activeLiveWebSocketCount;
    private long _liveWebSocketClosedCount;
    private long _liveWebSocketFrameErrorCount;
    private long _liveLoadingFailureCount;
    /// <summary>
    /// Most recent error text from any handler, overwritten each time; handlers write it directly
    /// and GetDiagnostics reads it with Volatile.
    /// </summary>
    private string? _lastError;
    private string? _lastWebSocketPath;
    private string? _lastResponsePath;
    /// <summary>
    /// These Unix-millisecond timestamps stay 0 until the first matching event, and
    /// UnixMsToTimestamp reports 0 as null.
    /// </summary>
    private long _lastLiveWebSocketCreatedUnixMs;
    private long _lastLiveWebSocketFrameUnixMs;
    private long _lastLiveWebSocketClosedUnixMs;
    private long _lastLiveWebSocketFrameErrorUnixMs;
    private long _lastFetchResponseUnixMs;
    private long _lastLiveLoadingFailureUnixMs;
    /// <summary>
    /// Incremented on each Subscribe and Unsubscribe. For example, a capture started at generation
    /// 3, followed by Unsubscribe (4) and Subscribe (5), fails the 3 != 5 check and is dropped even
    /// though the transport is subscribed again.
    /// </summary>
    private long _subscriptionGeneration;
    private int _subscribedState;

    /// <summary>
    /// Both arguments are required; receivers and the timer are created here, but nothing is
    /// attached or started until Subscribe.
    /// </summary>
    public CoreWebView2DevToolsTransport(CoreWebView2 webView, DispatcherQueue dispatcherQueue)
    {
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        _dispatcherQueue = dispatcherQueue ?? throw new ArgumentNullException(nameof(dispatcherQueue));
        _webSocketCreated = _webView.GetDevToolsProtocolEventReceiver("Network.webSocketCreated");
        _webSocketFrameReceived = _webView.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived");
        _webSocketClosed = _webView.GetDevToolsProtocolEventReceiver("Network.webSocketClosed");
        _webSocketFrameError = _webView.GetDevToolsProtocolEventReceiver("Network.webSocketFrameError");
        _responseReceived = _webView.GetDevToolsProtocolEventReceiver("Network.responseReceived");
        _requestWillBeSent = _webView.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
        _videoDataReceived = _webView.GetDevToolsProtocolEventReceiver("Network.dataReceived");
        _videoTimer = _dispatcherQueue.CreateTimer();
        _videoTimer.Interval = TimeSpan.FromSeconds(1);
        _videoTimer.IsRepeating = true;
        // The tick handler is attached once for the object's lifetime; starting and stopping the
        // timer controls whether it fires.
        _videoTimer.Tick += OnVideoProbeTick;
        _loadingFinished = _webView.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
        _loadingFailed = _webView.GetDevToolsProtocolEventReceiver("Network.loadingFailed");
    }

    /// <summary>
    /// Receives live push frames and captured fetch bodies alike; DispatchAsync awaits each
    /// subscriber in turn.
    /// </summary>
    public event Func<DevToolsWebSocketFrame, Task>? WebSocketFrameReceived;
    /// <summary>
    /// Raised with the socket URL for every live frame before its payload is read; a throwing
    /// observer only sets _lastError.
    /// </summary>
    public event Action<string>? LiveWebSocketFrameObserved;
    /// <summary>
    /// Carries probe results on each tick, and an empty list on navigation, on Unsubscribe and when
    /// a probe throws.
    /// </summary>
    public event Action<IReadOnlyList<string>>? PlayingVideoStreamsChanged;
    /// <summary>
    /// Raised with the URL and the MIME type for responses, or null for outgoing requests, that
    /// pass IsTrustedVideoStream.
    /// </summary>
    public event Action<string, string?>? VideoStreamObserved;

    /// <summary>
    /// Supplies the bound TikTok id and the current room id. Probing is skipped while either is
    /// blank, and it is called again after the await to detect a room change.
    /// </summary>
    public Func<(string TiktokId, string RoomId)>? VideoContextProvider { get; set; }

    /// <summary>
    /// Each field is read on its own, so the snapshot is not atomic across fields; _networkEnabled
    /// is read without a barrier.
    /// </summary>
    public DevToolsCaptureDiagnostics GetDiagnostics()
    {
        return new DevToolsCaptureDiagnostics(
            _networkEnabled,
            Interlocked.Read(ref _webSocketCreatedCount),
            Interlocked.Read(ref _liveEndpointMatchedCount),
            Interlocked.Read(ref _fetchResponseMatchedCount),
            Interlocked.Read(ref _responseBodyCapturedCount),
            Interlocked.Read(ref _framesDispatchedCount),
            Volatile.Read(ref _lastError),
            Volatile.Read(ref _lastWebSocketPath),
            Volatile.Read(ref _lastResponsePath),
            Volatile.Read(ref _activeLiveWebSocketCount),
            Interlocked.Read(ref _liveWebSocketClosedCount),
            Interlocked.Read(ref _liveWebSocketFrameErrorCount),
            Interlocked.Read(ref _liveLoadingFailureCount),
            UnixMsToTimestamp(Interlocked.Read(ref _lastLiveWebSocketCreatedUnixMs)),
            UnixMsToTimestamp(Interlocked.Read(ref _lastLiveWebSocketFrameUnixMs)),
            UnixMsToTimestamp(Interlocked.Read(ref _lastLiveWebSocketClosedUnixMs)),
            UnixMsToTimestamp(Interlocked.Read(ref _lastLiveWebSocketFrameErrorUnixMs)),
            UnixMsToTimestamp(Interlocked.Read(ref _lastFetchResponseUnixMs)),
            UnixMsToTimestamp(Interlocked.Read(ref _lastLiveLoadingFailureUnixMs)));
    }

    /// <summary>
    /// Cancellation is checked only before the protocol call is sent; once it is in flight, the
    /// token has no effect.
    /// </summary>
    public Task EnableNetworkAsync(CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _webView.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            _networkEnabled = true;
        });
    }

    /// <summary>
    /// Must run on the dispatcher thread because it reads _videoRequests and calls the WebView;
    /// RunOnUiAsync queues it there when called from elsewhere.
    /// </summary>
    public Task<IReadOnlyList<string>> DiscoverVideoStreamsFromPageAsync(CancellationToken cancellationToken)
    {
        return RunOnUiAsync<IReadOnlyList<string>>(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var context = VideoContextProvider?.Invoke();
            // An unsubscribed transport, or a context with a blank id, returns an empty list
            // without evaluating anything.
            if (!_subscribed || string.IsNullOrWhiteSpace(context?.TiktokId) ||
                string.IsNullOrWhiteSpace(context?.RoomId))
            {
                LogVideoProbe("missing-room-context");
                return Array.Empty<string>();
            }

            // Captured before the await so a navigation that happens during evaluation can be
            // detected afterwards.
            var generation = _videoGeneration;
            var now = Environment.TickCount64;
            // Keeps only requests whose last chunk arrived less than 5000 ms ago; LastDataAt 0
            // (headers only) is excluded. With now = 100000, an entry at 96000 (4000 ms old) is
            // kept and one at 94000 (6000 ms old) is not.
            var receiving = _videoRequests.Values
                .Where(value => value.LastDataAt > 0 && now - value.LastDataAt < 5000)
                .Select(value => value.Url)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // The room context and the currently receiving URLs are passed into the script text so
            // the page side can match them against its player.
            var expression = PlayingLiveVideoProbe.CreateExpression(
                context.Value.TiktokId, context.Value.RoomId, receiving);
            // returnByValue makes the script's result arrive inline as JSON; WaitAsync limits the
            // wait to 3 seconds and throws a TimeoutException beyond that, which the tick handler
            // logs as a probe-error.
            var response = await _webView.CallDevToolsProtocolMethodAsync(
                    "Runtime.evaluate",
                    JsonSerializer.Serialize(new
                    {
                        expression,
                        returnByValue = true
                    }))
                .AsTask(cancellationToken)
                .WaitAsync(TimeSpan.FromSeconds(3), cancellationToken);
            // Results are discarded silently if the transport was unsubscribed, a navigation
            // bumped the generation, or the provider now reports a different id or room.
            if (!_subscribed || generation != _videoGeneration ||
                VideoContextProvider?.Invoke() is not { } current ||
                current.TiktokId != context.Value.TiktokId ||
                current.RoomId != context.Value.RoomId)
            {
                return Array.Empty<string>();
            }

            // The protocol reply is expected to hold result.value as a string; anything else is
            // logged as evaluate-no-value.
            using var evaluation = JsonDocument.Parse(response);
            if (!evaluation.RootElement.TryGetProperty("result", out var result) ||
                !result.TryGetProperty("value", out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                LogVideoProbe("evaluate-no-value");
                return Array.Empty<string>();
            }

            // The string value is itself JSON produced by the script; a missing reason or urls
            // property makes GetProperty throw, and that surfaces as probe-error in the tick
            // handler.
            using var outcome = JsonDocument.Parse(value.GetString() ?? "{}");
            var reason = outcome.RootElement.GetProperty("reason").GetString() ?? "unknown";
            var diagnostics = outcome.RootElement.TryGetProperty("diagnostics", out var diagnosticsElement)
                ? diagnosticsElement.GetRawText()
                : "{}";
            LogVideoProbe($"{reason} receiving={receiving.Length} player={diagnostics}");
            // IsTrustedVideoStream is given no MIME or resource type here, so a URL passes only on
            // its host plus a .flv or .m3u8 path ending.
            return (outcome.RootElement.GetProperty("urls").Deserialize<string[]>() ?? Array.Empty<string>())
                .Where(url => !string.IsNullOrWhiteSpace(url) && IsTrustedVideoStream(url, null, null))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        });
    }

    /// <summary>
    /// async void timer callback; every exception is caught inside, so none escape to the
    /// dispatcher.
    /// </summary>
    private async void OnVideoProbeTick(DispatcherQueueTimer sender, object args)
    {
        if (_videoProbeBusy)
        {
            return;
        }

        _videoProbeBusy = true;
        try
        {
            // No token is passed; the 3-second WaitAsync inside the discovery call bounds how long
            // this await can last.
            var urls = await DiscoverVideoStreamsFromPageAsync(CancellationToken.None);
            // Checked again after the await because Unsubscribe may have run meanwhile and already
            // published its empty list.
            if (_subscribed)
            {
                PlayingVideoStreamsChanged?.Invoke(urls);
            }
        }
        catch (Exception exception)
        {
            LogVideoProbe("probe-error:" + exception.GetType().Name);
            if (_subscribed)
            {
                PlayingVideoStreamsChanged?.Invoke(Array.Empty<string>());
            }
        }
        finally
        {
            // Reset in finally so the next tick can probe even after a failed one.
            _videoProbeBusy = false;
        }
    }

    /// <summary>
    /// A diagnosis identical to the previous one is written at most once per 60000 ms, while a
    /// different diagnosis is written immediately. For example, missing-room-context at 0 and 30000
    /// writes once, and writes again at 61000.
    /// </summary>
    private void LogVideoProbe(string diagnosis)
    {
        var now = Environment.TickCount64;
        if (string.Equals(_lastVideoProbeDiagnosis, diagnosis, StringComparison.Ordinal) &&
            now - _lastVideoProbeLogAt < 60000)
        {
            return;
        }

        _lastVideoProbeDiagnosis = diagnosis;
        _lastVideoProbeLogAt = now;
        RalnoVikLog.Write("live-stream", "probe " + diagnosis);
    }

    /// <summary>
    /// Bumping the generation makes any probe still in flight discard its result, and clearing the
    /// map means old-page requests no longer count as receiving.
    /// </summary>
    private void OnVideoNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        _videoGeneration++;
        _videoRequests.Clear();
        PlayingVideoStreamsChanged?.Invoke(Array.Empty<string>());
    }

    /// <summary>
    /// Only refreshes ids already in _videoRequests, which OnResponseReceived adds for 2xx video
    /// responses, and only for chunks with a positive dataLength; JsonException is ignored.
    /// </summary>
    private void OnVideoDataReceived(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var root = document.RootElement;
            var requestId = root.GetProperty("requestId").GetString();
            if (requestId is not null && root.GetProperty("dataLength").GetInt64() > 0 &&
                _videoRequests.TryGetValue(requestId, out var value))
            {
                _videoRequests[requestId] = (value.Url, Environment.TickCount64);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Attached to both loadingFinished and loadingFailed, so any ended request stops counting as a
    /// receiving stream.
    /// </summary>
    private void OnVideoRequestEnded(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var requestId = document.RootElement.GetProperty("requestId").GetString();
            if (requestId is not null)
            {
                _videoRequests.Remove(requestId);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Calling this while already subscribed does nothing; the caller blocks until the dispatcher
    /// thread has run the attachment.
    /// </summary>
    public void Subscribe()
    {
        RunOnUiAsync(() =>
        {
            if (_subscribed)
            {
                return;
            }

            _webSocketCreated.DevToolsProtocolEventReceived += OnWebSocketCreated;
            _webSocketFrameReceived.DevToolsProtocolEventReceived += OnWebSocketFrameReceived;
            _webSocketClosed.DevToolsProtocolEventReceived += OnWebSocketClosed;
            _webSocketFrameError.DevToolsProtocolEventReceived += OnWebSocketFrameError;
            _responseReceived.DevToolsProtocolEventReceived += OnResponseReceived;
            _requestWillBeSent.DevToolsProtocolEventReceived += OnRequestWillBeSent;
            _videoDataReceived.DevToolsProtocolEventReceived += OnVideoDataReceived;
            // loadingFinished and loadingFailed each carry two handlers: one updates video
            // tracking and the other handles fetch bodies, and both receive every event.
            _loadingFinished.DevToolsProtocolEventReceived += OnVideoRequestEnded;
            _loadingFailed.DevToolsProtocolEventReceived += OnVideoRequestEnded;
            _webView.NavigationStarting += OnVideoNavigationStarting;
            _loadingFinished.DevToolsProtocolEventReceived += OnLoadingFinished;
            _loadingFailed.DevToolsProtocolEventReceived += OnLoadingFailed;
            // The generation is incremented before the state flag becomes 1, so a capture that
            // sees state 1 also sees the new generation.
            Interlocked.Increment(ref _subscriptionGeneration);
            Volatile.Write(ref _subscribedState, 1);
            _subscribed = true;
            // Started last, after _subscribed is true, because the probe returns early while
            // unsubscribed.
            _videoTimer.Start();
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Calling this while not subscribed does nothing; otherwise it detaches every handler, clears
    /// all per-request maps, and bumps both generations so in-flight probes and body captures drop
    /// their results.
    /// </summary>
    public void Unsubscribe()
    {
        RunOnUiAsync(() =>
        {
            if (!_subscribed)
            {
                return;
            }

            _webSocketCreated.DevToolsProtocolEventReceived -= OnWebSocketCreated;
            _webSocketFrameReceived.DevToolsProtocolEventReceived -= OnWebSocketFrameReceived;
            _webSocketClosed.DevToolsProtocolEventReceived -= OnWebSocketClosed;
            _webSocketFrameError.DevToolsProtocolEventReceived -= OnWebSocketFrameError;
            _responseReceived.DevToolsProtocolEventReceived -= OnResponseReceived;
            _requestWillBeSent.DevToolsProtocolEventReceived -= OnRequestWillBeSent;
            _videoDataReceived.DevToolsProtocolEventReceived -= OnVideoDataReceived;
            _loadingFinished.DevToolsProtocolEventReceived -= OnVideoRequestEnded;
            _loadingFailed.DevToolsProtocolEventReceived -= OnVideoRequestEnded;
            _webView.NavigationStarting -= OnVideoNavigationStarting;
            // Stopping the timer does not cancel a probe already awaiting; that probe is caught by
            // the generation check after its await.
            _videoTimer.Stop();
            _videoRequests.Clear();
            _videoGeneration++;
            // Listeners are told no stream is playing because tracking stops here.
            PlayingVideoStreamsChanged?.Invoke(Array.Empty<string>());
            _loadingFinished.DevToolsProtocolEventReceived -= OnLoadingFinished;
            _loadingFailed.DevToolsProtocolEventReceived -= OnLoadingFailed;
            _webSocketUrls.Clear();
            _activeLiveWebSockets.Clear();
            // Reset together with the set it mirrors, so diagnostics show no active sockets after
            // unsubscribing.
            Volatile.Write(ref _activeLiveWebSocketCount, 0);
            _fetchUrls.Clear();
            Interlocked.Increment(ref _subscriptionGeneration);
            Volatile.Write(ref _subscribedState, 0);
            _subscribed = false;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Delegates to Unsubscribe, so a second call does nothing more.
    /// </summary>
    public void Dispose()
    {
        Unsubscribe();
    }

    /// <summary>
    /// Already on the dispatcher thread, the action runs inline and any exception is thrown
    /// directly rather than through the task; otherwise the work is queued, and a refused
    /// TryEnqueue faults the task with InvalidOperationException.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside
        // TrySetResult on the dispatcher thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            }))
        {
            completion.TrySetException(new InvalidOperationException("窗口正在关闭，无法访问 WebView2。"));
        }

        return completion.Task;
    }

    /// <summary>
    /// On the dispatcher thread, the action's own task is returned; otherwise the action is started
    /// from a queued async lambda and its outcome is copied to the returned task.
    /// </summary>
    private Task RunOnUiAsync(Func<Task> action)
    {
        if (_dispatcherQueue.HasThreadAccess)
        {
            return action();
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_dispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    // ConfigureAwait(true) keeps the action's continuation on the dispatcher
                    // thread, where the WebView must be used.
                    await action().ConfigureAwait(true);
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            }))
        {
            completion.TrySetException(new InvalidOperationException("窗口正在关闭，无法访问 WebView2。"));
        }

        return completion.Task;
    }

    /// <summary>
    /// Same pattern with a result; the discovery method and the body capture use this overload.
    /// </summary>
    private Task<T> RunOnUiAsync<T>(Func<Task<T>> action)
    {
        if (_dispatcherQueue.HasThreadAccess)
        {
            return action();
        }

        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_dispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    completion.TrySetResult(await action().ConfigureAwait(true));
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            }))
        {
            completion.TrySetException(new InvalidOperationException("窗口正在关闭，无法访问 WebView2。"));
        }

        return completion.Task;
    }

    /// <summary>
    /// Records every created socket so later frames can be resolved, but only live-endpoint sockets
    /// join the active set and update the live timestamp.
    /// </summary>
    private void OnWebSocketCreated(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var root = document.RootElement;
            var requestId = root.GetProperty("requestId").GetString();
            var url = root.GetProperty("url").GetString();
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            _webSocketUrls[requestId] = url;
            // SanitizedPath keeps only host and path, so query strings never reach diagnostics.
            _lastWebSocketPath = SanitizedPath(url);
            Interlocked.Increment(ref _webSocketCreatedCount);
            if (GetLiveFrameKind(url) is null)
            {
                return;
            }

            Interlocked.Increment(ref _liveEndpointMatchedCount);
            // HashSet.Add returns false for an id already present, so a repeated creation event
            // leaves the count unchanged.
            if (_activeLiveWebSockets.Add(requestId))
            {
                Volatile.Write(ref _activeLiveWebSocketCount, _activeLiveWebSockets.Count);
            }

            Interlocked.Exchange(ref _lastLiveWebSocketCreatedUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception exception)
        {
            _lastError = "DevTools WebSocket notification: " + exception.Message;
        }
    }

    /// <summary>
    /// Copies the event delegate once so the same subscriber list is used for the whole frame; with
    /// no subscriber, the event is not parsed and no counters move.
    /// </summary>
    private void OnWebSocketFrameReceived(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        var handler = WebSocketFrameReceived;
        if (handler is null)
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var root = document.RootElement;
            var requestId = root.GetProperty("requestId").GetString();
            // Frames from sockets created before Subscribe, or cleared by Unsubscribe, have no URL
            // here and are ignored.
            if (string.IsNullOrWhiteSpace(requestId) || !_webSocketUrls.TryGetValue(requestId, out var url))
            {
                return;
            }

            var kind = GetLiveFrameKind(url);
            if (kind is null)
            {
                return;
            }

            Interlocked.Increment(ref _liveEndpointMatchedCount);
            Interlocked.Exchange(ref _lastLiveWebSocketFrameUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            try
            {
                LiveWebSocketFrameObserved?.Invoke(url);
            }
            catch (Exception observerException)
            {
                _lastError = "Live WebSocket observer: " + observerException.Message;
            }

            // The payload string is passed on as received, together with the opcode, so downstream
            // code decides how to decode it.
            var response = root.GetProperty("response");
            var opcode = response.GetProperty("opcode").GetInt32();
            var payloadData = response.GetProperty("payloadData").GetString() ?? string.Empty;
            Interlocked.Increment(ref _framesDispatchedCount);
            // Fire and forget, so the DevTools event handler never waits on downstream processing.
            // Frames can therefore be handled concurrently; a handler failure is still recorded.
            _ = DispatchAsync(handler, new DevToolsWebSocketFrame(url, opcode, payloadData, kind.Value)).ContinueWith(
                task => _lastError = "DevTools WebSocket frame handler: " + task.Exception!.GetBaseException().Message,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            _lastError = "DevTools WebSocket frame: " + exception.Message;
        }
    }

    /// <summary>
    /// Every closed socket leaves the URL map, but only live sockets change the active count and
    /// the close counters.
    /// </summary>
    private void OnWebSocketClosed(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var requestId = document.RootElement.GetProperty("requestId").GetString();
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }

            _webSocketUrls.Remove(requestId);
            if (_activeLiveWebSockets.Remove(requestId))
            {
                Volatile.Write(ref _activeLiveWebSocketCount, _activeLiveWebSockets.Count);
                Interlocked.Increment(ref _liveWebSocketClosedCount);
                Interlocked.Exchange(ref _lastLiveWebSocketClosedUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        }
        catch (Exception exception)
        {
            _lastError = "DevTools WebSocket close: " + exception.Message;
        }
    }

    /// <summary>
    /// Only errors on active live sockets are counted; errors on other sockets are ignored.
    /// </summary>
    private void OnWebSocketFrameError(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var requestId = document.RootElement.GetProperty("requestId").GetString();
            if (string.IsNullOrWhiteSpace(requestId) || !_activeLiveWebSockets.Contains(requestId))
            {
                return;
            }

            Interlocked.Increment(ref _liveWebSocketFrameErrorCount);
            Interlocked.Exchange(ref _lastLiveWebSocketFrameErrorUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _lastError = "TikTok live WebSocket frame error";
        }
        catch (Exception exception)
        {
            _lastError = "DevTools WebSocket frame error: " + exception.Message;
        }
    }

    /// <summary>
    /// Three independent checks share one parse: announce any accepted video URL, track 2xx video
    /// responses for the probe, and queue live fetch responses for body capture.
    /// </summary>
    private void OnResponseReceived(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var root = document.RootElement;
            var requestId = root.GetProperty("requestId").GetString();
            var response = root.GetProperty("response");
            var url = response.GetProperty("url").GetString();
            var mimeType = response.TryGetProperty("mimeType", out var mimeTypeElement)
                ? mimeTypeElement.GetString()
                : null;
            var resourceType = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
            if (!string.IsNullOrWhiteSpace(url) && IsTrustedVideoStream(url, mimeType, resourceType))
            {
                VideoStreamObserved?.Invoke(url, mimeType);
            }

            if (!string.IsNullOrWhiteSpace(requestId))
            {
                // Removed first so that a repeated id whose new response is non-2xx or not video
                // no longer keeps a stale entry.
                _videoRequests.Remove(requestId);
            }

            if (!string.IsNullOrWhiteSpace(requestId) && !string.IsNullOrWhiteSpace(url) &&
                response.TryGetProperty("status", out var statusElement))
            {
                // The status is read as a double because it arrives as a JSON number; 200 to 299
                // qualify, so 206 is tracked and 304 is not.
                var status = statusElement.GetDouble();
                if (status >= 200 && status < 300 && IsTrustedVideoStream(url, mimeType, resourceType))
                {
                    // LastDataAt 0 marks headers seen with no data yet; OnVideoDataReceived stamps
                    // the first chunk.
                    _videoRequests[requestId] = (url, 0);
                }
            }

            if (!string.IsNullOrWhiteSpace(requestId) && !string.IsNullOrWhiteSpace(url) &&
                GetLiveFrameKind(url) == LiveFrameKind.Response)
            {
                _fetchUrls[requestId] = url;
                _lastResponsePath = SanitizedPath(url);
                Interlocked.Exchange(ref _lastFetchResponseUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Interlocked.Increment(ref _fetchResponseMatchedCount);
            }
        }
        catch (Exception exception)
        {
            _lastError = "DevTools response notification: " + exception.Message;
        }
    }

    /// <summary>
    /// No MIME type exists yet for an outgoing request, so a URL qualifies only by a .flv or .m3u8
    /// path, or as a Media request with sign= or expire= in its query.
    /// </summary>
    private void OnRequestWillBeSent(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var root = document.RootElement;
            var url = root.GetProperty("request").GetProperty("url").GetString();
            var resourceType = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
            if (!string.IsNullOrWhiteSpace(url) && IsTrustedVideoStream(url, null, resourceType))
            {
                VideoStreamObserved?.Invoke(url, null);
            }
        }
        catch (Exception exception)
        {
            _lastError = "DevTools request notification: " + exception.Message;
        }
    }

    private void OnLoadingFinished(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        // The delegate is copied before parsing so the body capture uses the subscriber list
        // present when loading finished.
        var handler = WebSocketFrameReceived;
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var requestId = document.RootElement.GetProperty("requestId").GetString();
            // Remove with out makes each fetch body captured at most once. loadingFailed removes
            // the same entry, so a request never gets both paths. The entry goes even with no
            // handler, so finished fetches never pile up.
            if (string.IsNullOrWhiteSpace(requestId) || !_fetchUrls.Remove(requestId, out var url) || handler is null)
            {
                return;
            }

            // The generation captured now lets the capture drop its body if Unsubscribe or
            // Subscribe runs before the body returns.
            var generation = Interlocked.Read(ref _subscriptionGeneration);
            // The task is discarded deliberately; CaptureFetchResponseAsync catches every
            // exception itself and records it in _lastError.
            _ = CaptureFetchResponseAsync(handler, requestId, url, generation);
        }
        catch (Exception exception)
        {
            _lastError = "DevTools loading finished: " + exception.Message;
        }
    }

    /// <summary>
    /// Only fetch requests queued by OnResponseReceived are counted as live loading failures; other
    /// failed requests are ignored here.
    /// </summary>
    private void OnLoadingFailed(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
            var requestId = document.RootElement.GetProperty("requestId").GetString();
            if (string.IsNullOrWhiteSpace(requestId) || !_fetchUrls.Remove(requestId, out var url))
            {
                return;
            }

            _lastResponsePath = SanitizedPath(url);
            Interlocked.Exchange(ref _lastLiveLoadingFailureUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Interlocked.Increment(ref _liveLoadingFailureCount);
            _lastError = "TikTok live fetch loading failed";
        }
        catch (Exception exception)
        {
            _lastError = "DevTools loading failure: " + exception.Message;
        }
    }

    /// <summary>
    /// Checks subscription state and generation both before and after fetching the body, because
    /// the await can span an Unsubscribe or a resubscribe.
    /// </summary>
    private async Task CaptureFetchResponseAsync(Func<DevToolsWebSocketFrame, Task> handler, string requestId, string url, long generation)
    {
        try
        {
            if (Volatile.Read(ref _subscribedState) == 0 || generation != Interlocked.Read(ref _subscriptionGeneration))
            {
                return;
            }
            // ConfigureAwait(false) lets the rest of the method run on a pool thread, which is why
            // the later checks use Volatile and Interlocked.
            string response = await RunOnUiAsync<string>(() =>
            {
                return _webView.CallDevToolsProtocolMethodAsync(
                    "Network.getResponseBody",
                    JsonSerializer.Serialize(new
                    {
                        requestId
                    })).AsTask();
            }).ConfigureAwait(false);
            if (Volatile.Read(ref _subscribedState) == 0 || generation != Interlocked.Read(ref _subscriptionGeneration))
            {
                return;
            }

            using var bodyDocument = JsonDocument.Parse(response);
            string payloadData = bodyDocument.RootElement.GetProperty("body").GetString() ?? string.Empty;
            // Normalises the body to base64: an already encoded body passes through, and text is
            // UTF-8 encoded first, so "ab" becomes "YWI=".
            string base64 = bodyDocument.RootElement.GetProperty("base64Encoded").GetBoolean()
                ? payloadData
                : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadData));

            Interlocked.Increment(ref _responseBodyCapturedCount);
            Interlocked.Increment(ref _framesDispatchedCount);
            // Opcode 2, the WebSocket binary opcode, with a base64 payload gives a fetch body the
            // same shape as a binary push frame.
            await DispatchAsync(handler, new DevToolsWebSocketFrame(url, 2, base64, LiveFrameKind.Response))
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            _lastError = "DevTools response body: " + exception.Message;
        }
        catch (InvalidOperationException exception)
        {
            _lastError = "DevTools response body unavailable: " + exception.Message;
        }
        catch (Exception exception)
        {
            _lastError = "DevTools response body: " + exception.Message;
        }
    }

    /// <summary>
    /// 0 is the "never happened" value of the timestamp fields.
    /// </summary>
    private static DateTimeOffset? UnixMsToTimestamp(long unixMs)
    {
        return unixMs == 0
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
    }

    /// <summary>
    /// Unparsable URLs yield null instead of throwing.
    /// </summary>
    private static string? SanitizedPath(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.Host + uri.AbsolutePath
            : null;
    }

    /// <summary>
    /// The host must pass IsTrustedTikTokHost; push paths are checked before the fetch path, and
    /// the path tests match substrings anywhere, ignoring case. An im-ws- prefixed host counts only
    /// with the exact path /ws/v2.
    /// </summary>
    private static LiveFrameKind? GetLiveFrameKind(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !IsTrustedTikTokHost(uri.Host))
        {
            return null;
        }

        if (uri.AbsolutePath.Contains("/webcast/im/push", StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath.Contains("/webcast/im/ws_proxy/ws_reuse_supplement", StringComparison.OrdinalIgnoreCase) ||
            (uri.Host.StartsWith("im-ws-", StringComparison.OrdinalIgnoreCase) &&
             uri.AbsolutePath.Equals("/ws/v2", StringComparison.OrdinalIgnoreCase)))
        {
            return LiveFrameKind.PushFrame;
        }

        return uri.AbsolutePath.Contains("/webcast/im/fetch", StringComparison.OrdinalIgnoreCase)
            ? LiveFrameKind.Response
            : null;
    }

    /// <summary>
    /// Matches the bare domain exactly or any subdomain through the leading dot, so a host that
    /// ends with the same letters without a dot boundary does not match.
    /// </summary>
    private static bool IsTrustedTikTokHost(string host)
    {
        return host.Equals("tiktok.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".tiktok.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("tiktokv.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".tiktokv.com", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// After the host check, a URL qualifies by its path ending, by a video-like MIME type, or as a
    /// Media resource with sign= or expire= in its query.
    /// </summary>
    private static bool IsTrustedVideoStream(string url, string? mimeType, string? resourceType)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host;
        var trustedHost = IsTrustedTikTokHost(host) ||
            host.Equals("tiktokcdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("tiktokcdn-us.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".tiktokcdn-us.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("tiktokcdn-eu.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".tiktokcdn-eu.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("muscdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".muscdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("byteoversea.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".byteoversea.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("ibytedtos.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".ibytedtos.com", StringComparison.OrdinalIgnoreCase);
        if (!trustedHost)
        {
            return false;
        }

        var path = uri.AbsolutePath;
        if (path.EndsWith(".flv", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The MIME checks match substrings, so for example "video/mp4" passes on "video" and
        // "application/vnd.apple.mpegurl" passes on "mpegurl".
        if (!string.IsNullOrWhiteSpace(mimeType) &&
            (mimeType.Contains("video", StringComparison.OrdinalIgnoreCase) ||
             mimeType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
             mimeType.Contains("mp2t", StringComparison.OrdinalIgnoreCase) ||
             mimeType.Contains("flv", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return string.Equals(resourceType, "Media", StringComparison.OrdinalIgnoreCase) &&
            (uri.Query.Contains("sign=", StringComparison.OrdinalIgnoreCase) ||
             uri.Query.Contains("expire=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Subscribers run one after another, each awaited; the first one that throws stops the rest
    /// and faults the returned task.
    /// </summary>
    private static async Task DispatchAsync(Func<DevToolsWebSocketFrame, Task> handler, DevToolsWebSocketFrame frame)
    {
        foreach (var callback in handler.GetInvocationList().Cast<Func<DevToolsWebSocketFrame, Task>>())
        {
            await callback(frame).ConfigureAwait(false);
        }
    }
}
