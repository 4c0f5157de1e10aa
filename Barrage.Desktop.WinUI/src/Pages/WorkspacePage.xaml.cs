/*
 * Switches a WebView2 between a video-focused TikTok view and TikTok's own page, and reads or
 * toggles the page's playback through DevTools, all on the UI dispatcher. Both view changes share
 * one semaphore gate. A generation counter makes stale timer checks give up. A one-second monitor
 * restores the video view once its injected script returns true. A separate one-second poller
 * evaluates a playback script with Runtime.evaluate and feeds the paused state to the main
 * window's Play/Pause button. The constructor wires the local WebSocket and HTTP servers, gift
 * upload events, localization and dispatcher timers, and the HTTP callbacks answer from cached
 * room info and stream snapshots.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Barrage.Capture;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Localization;
using Barrage.Desktop.WinUI.Windows;
using Barrage.Protocol;
using Barrage.WebViewCapture;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator, IAsyncDisposable
{
    private async Task RestoreTikTokVideoViewAsync()
    {
        // Bumping the generation makes any monitor tick that captured the old value drop its
        // result instead of restoring a second time.
        _originalTikTokPageGeneration++;
        _showOriginalTikTokPage = false;
        ApplyOriginalTikTokPageChrome();
        // The monitor is torn down before the script runs, so no further tick can start a restore
        // while this one is in progress.
        StopOriginalTikTokPageMonitor();
        try
        {
            // Setting media back to 'all' re-enables the focus stylesheet that
            // ShowOriginalTikTokPageAsync disabled. The call is bounded to three seconds and
            // cancelled on shutdown. A failure propagates to the caller, but the finally block
            // still re-applies overlay visibility.
            await _core.ExecuteScriptAsync("(() => { const s = document.getElementById('ralnovik-video-focus-style'); if (s) s.media = 'all'; window.__ralnovikVideoFocusController?.apply(); })()")
                .AsTask(_shutdown.Token).WaitAsync(TimeSpan.FromSeconds(3), _shutdown.Token);
        }
        finally
        {
            if (!_disposed)
            {
                // The synchronized flag is cleared and the stored login-hidden value is
                // re-applied, so overlay visibility is set again for the restored view.
                _overlayLoginVisibilitySynchronized = false;
                await SetOverlayHiddenForTikTokLoginAsync(_overlayHiddenForTikTokLogin);
            }
        }
    }

    private async Task ShowOriginalTikTokPageAsync()
    {
        if (_disposed || _core is null) return;
        _originalTikTokPageGeneration++;
        _showOriginalTikTokPage = true;
        ApplyOriginalTikTokPageChrome();
        _overlayLoginVisibilitySynchronized = false;
        await SetOverlayHiddenForTikTokLoginAsync(_overlayHiddenForTikTokLogin);
        if (_disposed) return;
        try
        {
            // Media 'not all' turns the focus stylesheet off without removing it, so the restore
            // can switch it back by id.
            await _core.ExecuteScriptAsync("(() => { const s = document.getElementById('ralnovik-video-focus-style'); if (s) s.media = 'not all'; })()")
                .AsTask(_shutdown.Token).WaitAsync(TimeSpan.FromSeconds(3), _shutdown.Token);
        }
        catch (Exception exception)
        {
            // A script failure is only logged. The page stays in original mode and the monitor
            // still starts below.
            RalnoVikLog.Write("tiktok-page", "show original page: " + exception.GetType().Name + ": " + exception.Message);
        }
        if (_disposed) return;
        // The timer is created lazily. Calling Stop and then Start restarts the one-second
        // interval from now.
        _originalTikTokPageTimer ??= CreateOriginalTikTokPageTimer();
        _originalTikTokPageTimer.Stop();
        _originalTikTokPageTimer.Start();
    }
    /// <summary>
    /// The user's toggle (MainWindow's account menu): shows TikTok's own page, or restores the
    /// video view when it is shown, under the same gate as the timer's transitions.
    /// </summary>
    public async Task ToggleOriginalTikTokPageAsync()
    {
        try
        {
            // This takes the same gate as the monitor tick, so a user toggle and an automatic
            // restore never interleave. Cancellation is swallowed only when it comes from
            // shutdown.
            await _originalTikTokPageTransition.WaitAsync(_shutdown.Token);
            try
            {
                if (_disposed || _core is null) return;
                if (_showOriginalTikTokPage) await RestoreTikTokVideoViewAsync();
                else await ShowOriginalTikTokPageAsync();
            }
            finally { _originalTikTokPageTransition.Release(); }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception exception)
        {
            RalnoVikLog.Write("tiktok-page", "original page toggle: " + exception.GetType().Name + ": " + exception.Message);
        }
    }
    /// <summary>
    /// The timer comes from the page's DispatcherQueue, so its ticks, and the WebView and UI calls
    /// they make, run on the UI thread.
    /// </summary>
    private DispatcherQueueTimer CreateOriginalTikTokPageTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.IsRepeating = true;
        timer.Tick += OnOriginalTikTokPageTimerTick;
        return timer;
    }
    /// <summary>
    /// This is async void, and each check can await up to three seconds. The running flag makes
    /// overlapping ticks return at once instead of stacking checks.
    /// </summary>
    private async void OnOriginalTikTokPageTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (_disposed || !_showOriginalTikTokPage || _core is null ||
            _originalTikTokPageCheckRunning) return;
        _originalTikTokPageCheckRunning = true;
        try
        {
            // The page generation, navigation generation and WebView source are snapshotted. If
            // any of them changes while the script runs, the result is treated as stale.
            var generation = _originalTikTokPageGeneration;
            var navigationGeneration = _profileExtractionGeneration;
            var source = _core.Source;
            // For a bound id of "ExampleHost", this yields the JSON string literal
            // "/@examplehost/live", which is spliced into the script as a quoted JavaScript
            // string.
            var boundPathLiteral = JsonSerializer.Serialize(("/@" + _boundTikTokId + "/live").ToLowerInvariant());
            var script = OriginalTikTokPageScript.Replace(
                "__BOUND_LIVE_PATH__", boundPathLiteral, StringComparison.Ordinal);
            var raw = await _core.ExecuteScriptAsync(script)
                .AsTask(_shutdown.Token).WaitAsync(TimeSpan.FromSeconds(3), _shutdown.Token);
            // ExecuteScriptAsync returns the result as JSON, so only a script that evaluates to
            // boolean true gives "true". False, null or any other value leaves TikTok's page shown
            // and rechecks on the next tick.
            if (_disposed || !_showOriginalTikTokPage || raw != "true" ||
                generation != _originalTikTokPageGeneration ||
                navigationGeneration != _profileExtractionGeneration ||
                source != _core.Source)
                return;
            // Serialized through the transition gate; the state is re-checked once the
            // gate is held, since another transition may have run while waiting.
            await _originalTikTokPageTransition.WaitAsync(_shutdown.Token);
            try
            {
                if (_disposed || !_showOriginalTikTokPage ||
                    generation != _originalTikTokPageGeneration ||
                    navigationGeneration != _profileExtractionGeneration ||
                    source != _core.Source)
                    return;
                // The restore runs while the gate is held. It stops this timer and resets the
                // check state for the next time the original page is shown.
                await RestoreTikTokVideoViewAsync();
            }
            finally { _originalTikTokPageTransition.Release(); }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (TimeoutException)
        {
        }
        catch (Exception exception)
        {
            // Timeouts are ignored above because the check simply repeats on the next tick. Other
            // failures are logged, and the finally block re-arms the tick.
            RalnoVikLog.Write("tiktok-page", "original page playback check: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally { _originalTikTokPageCheckRunning = false; }
    }
    /// <summary>
    /// In original-page mode the loading overlay becomes transparent and click-through, the input
    /// shield is collapsed, and the WebView is always a tab stop. In video mode the shield and tab
    /// stop follow _tikTokInputLocked and _tikTokPageTabStop.
    /// </summary>
    private void ApplyOriginalTikTokPageChrome()
    {
        TikTokLoadingOverlay.Opacity = _showOriginalTikTokPage ? 0 : 1;
        TikTokLoadingOverlay.IsHitTestVisible = !_showOriginalTikTokPage;
        TikTokInputShield.Visibility = _tikTokInputLocked && !_showOriginalTikTokPage
            ? Visibility.Visible : Visibility.Collapsed;
        TikTokWebView.IsTabStop = _showOriginalTikTokPage || _tikTokPageTabStop;
    }
    /// <summary>
    /// Unsubscribing and nulling the field means the next ShowOriginalTikTokPageAsync call builds a
    /// fresh timer through the ??= assignment.
    /// </summary>
    private void StopOriginalTikTokPageMonitor()
    {
        if (_originalTikTokPageTimer is null) return;
        _originalTikTokPageTimer.Stop();
        _originalTikTokPageTimer.Tick -= OnOriginalTikTokPageTimerTick;
        _originalTikTokPageTimer = null;
    }
    public void RefreshTikTokPlaybackButton()
    {
        // Nothing is updated when the main window reference is not a MainWindow.
        if (App.MainWindowRef is MainWindow window)
            window.UpdateTikTokPlaybackButton(_tikTokPreviewPaused, _tikTokPlaybackBusy);
    }
    // The lightweight monitor keeps the desktop Play/Pause button aligned with the TikTok page.
    private void StartTikTokPlaybackMonitor()
    {
        // The method is idempotent: a running monitor is reused rather than duplicated.
        if (_tikTokPlaybackTimer is not null) return;
        _tikTokPlaybackTimer = DispatcherQueue.CreateTimer();
        _tikTokPlaybackTimer.Interval = TimeSpan.FromSeconds(1);
        _tikTokPlaybackTimer.Tick += OnTikTokPlaybackTick;
        _tikTokPlaybackTimer.Start();
    }
    private async void OnTikTokPlaybackTick(DispatcherQueueTimer sender, object args)
    {
        await ReadOrToggleTikTokPlaybackAsync(false);
    }
    public Task ToggleTikTokPlaybackAsync() => ReadOrToggleTikTokPlaybackAsync(true);
    /// <summary>
    /// Reads and toggles share one busy flag, so a toggle requested while a periodic read is in
    /// flight is dropped rather than queued.
    /// </summary>
    private async Task ReadOrToggleTikTokPlaybackAsync(bool toggle)
    {
        if (_disposed || _core is null || _tikTokPlaybackBusy) return;
        _tikTokPlaybackBusy = true;
        // A toggle refreshes the button before awaiting, so it can reflect the busy state at once.
        if (toggle) RefreshTikTokPlaybackButton();
        var source = _core.Source;
        var generation = _tikTokPlaybackGeneration;
        try
        {
            // Control the browser element itself through DevTools instead of emitting keyboard input.
            var script = TikTokPlaybackScript
                .Replace("__BOUND_LIVE_PATH__", JsonSerializer.Serialize(("/@" + _boundTikTokId + "/live").ToLowerInvariant()), StringComparison.Ordinal)
                .Replace("__TOGGLE__", toggle ? "true" : "false", StringComparison.Ordinal);
            // Runtime.evaluate awaits the script's promise and returns its value by value.
            // userGesture is set only for a toggle, so only user-initiated calls are evaluated as
            // a user gesture.
            var raw = await _core.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true, userGesture = toggle }))
                .AsTask(_shutdown.Token).WaitAsync(TimeSpan.FromSeconds(3), _shutdown.Token);
            // A result that arrives after navigation or after StopTikTokPlaybackMonitor is
            // discarded. The finally block still clears the busy flag.
            if (_disposed || source != _core.Source || generation != _tikTokPlaybackGeneration) return;
            using var response = JsonDocument.Parse(raw);
            // An exception thrown inside the page becomes an exception here. The catch below then
            // sets the state to unknown and reports a failed toggle.
            if (response.RootElement.TryGetProperty("exceptionDetails", out _))
                throw new InvalidOperationException("native-playback-control-failed");
            JsonElement value = default;
            // The paused state is taken only from a boolean result.value, for example
            // {"result":{"type":"boolean","value":true}} gives paused = true. Any other shape
            // gives null, meaning unknown.
            var result = response.RootElement
                .TryGetProperty("result", out var evaluation) &&
                evaluation.TryGetProperty("value", out value) &&
                value.ValueKind is JsonValueKind.True or JsonValueKind.False;
            _tikTokPreviewPaused = result ? value.GetBoolean() : null;
            if (toggle)
            {
                RalnoVikLog.Write("video-preview", "native control paused=" + (_tikTokPreviewPaused?.ToString() ?? "unavailable"));
                // A toggle that ends in an unknown state is reported to the user in the status
                // bar. Periodic reads stay silent.
                if (_tikTokPreviewPaused is null) ShowTikTokPlaybackFailure();
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _tikTokPreviewPaused = null;
            if (toggle)
            {
                RalnoVikLog.Write("video-preview", "native control failed: " + exception.GetType().Name);
                ShowTikTokPlaybackFailure();
            }
        }
        finally
        {
            // The busy flag is released on every path, including early returns, so the next tick
            // or click can proceed.
            _tikTokPlaybackBusy = false;
            if (!_disposed) RefreshTikTokPlaybackButton();
        }
    }
    private void ShowTikTokPlaybackFailure()
    {
        StatusInfoBar.Title = L("workspace.request.failed");
        StatusInfoBar.Message = L("main.tiktok.preview_failed");
        StatusInfoBar.IsOpen = true;
    }
    private void StopTikTokPlaybackMonitor()
    {
        // Bumping the generation makes an in-flight read discard its result. The paused state is
        // reset to unknown so the button stops showing a stale state.
        _tikTokPlaybackGeneration++;
        _tikTokPreviewPaused = null;
        RefreshTikTokPlaybackButton();
        if (_tikTokPlaybackTimer is null) return;
        _tikTokPlaybackTimer.Stop();
        _tikTokPlaybackTimer.Tick -= OnTikTokPlaybackTick;
        _tikTokPlaybackTimer = null;
    }
    /// <summary>
    /// This exposes the current health-refresh task so callers can await it.
    /// </summary>
    internal Task DiagnosticHealthRefresh => _diagnosticHealthTask;
    private readonly GiftImageCacheSync _giftImageCache = new(StaticGiftCachePath, LoadGiftCacheImageAsync);
    /// <summary>
    /// This is the single-slot gate shared by ToggleOriginalTikTokPageAsync and the original-page
    /// monitor tick.
    /// </summary>
    private readonly SemaphoreSlim _originalTikTokPageTransition = new(1, 1);
    private readonly LegacyLocalWebSocketServer _webSocketServer = new();
    private TiktokLiveStreamInfo[] _latestLiveStreams = Array.Empty<TiktokLiveStreamInfo>();
    private TiktokLiveStreamInfo[] _playingLiveStreams = Array.Empty<TiktokLiveStreamInfo>();
    private readonly TiktokRoomInfoSession _roomInfoSession = new();
    private readonly AlvaZoWebSocketClient _alvaZoWebSocket = new(
        AlvaZoWebSocketOptions.Resolve(), GetCompanionAuthBaseUrl());
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _switchWebcastLock = new(1, 1);
    private readonly ObservableCollection<ChatItem> _chatItems = new();
    private readonly Queue<LiveFeedPayload> _pendingChatRows = new();
    /// <summary>
    /// The dictionary is used as a concurrent set of room ids. The byte values are not meaningful.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _endedTikTokRooms = new(StringComparer.Ordinal);
    private readonly ObservableCollection<AggregatorPluginItem> _aggregatorPlugins = new();
    private readonly GiftEventFilter _giftFilter = new();
    private readonly PkSessionCoordinator _pkSession = new();
    private readonly TikTokProfileLookupService _tiktokProfileLookup = new();
    private readonly GameInstaller _gameInstaller = new();
    private readonly PendingGameGiftStore _pendingGameGiftStore = new();
    private readonly GameGiftDeliveryJournal _gameGiftDelivery = new();
    private readonly SemaphoreSlim _pendingGameGiftDrainLock = new(1, 1);
    private readonly CoinApiClient _gameBalanceApi = new();
    private readonly object _gameBalanceGate = new();
    private readonly HashSet<string> _pendingProjectedChargeIds = new(StringComparer.Ordinal);
    // Volatile: written on the UI thread, read on the pending-gift drain's worker thread.
    private volatile bool _creditEnabled = true;
    private readonly Dictionary<string, long> _displayedGiftCounts = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gameHandshakeGate = new(1, 1);
    private volatile AnchorContext _anchor = AnchorContext.Empty;
    private readonly List<GiftHistoryEntry> _giftHistory = new();
    private int _giftHistoryIndex = -1;
    private DateTimeOffset _nextLiveStartHeartbeatAtUtc = DateTimeOffset.MaxValue;
    private DateTimeOffset _nextPlaybackUrlRefreshAtUtc = DateTimeOffset.MaxValue;
    private readonly SemaphoreSlim _liveStartReportLock = new(1, 1);
    private readonly SemaphoreSlim _companionLiveStopLock = new(1, 1);
    /// <summary>
    /// This queue is drained on the UI thread by FlushIncoming, which the 16 ms flush timer calls.
    /// </summary>
    private readonly ConcurrentQueue<LiveFeedPayload> _incoming = new();
    private readonly SemaphoreSlim _tiktokBindingGate = new(1, 1);
    private int _videoFocusAttemptGeneration = -1;
    private Task _diagnosticHealthTask = Task.CompletedTask;
    private readonly DesktopHealthMonitor _diagnosticHealthMonitor = new();
    private bool _chatAutoFollow = true;
    private readonly IVirtualLiveDisplayController _virtualLiveController = new LocalVirtualLiveDisplayController();
    private readonly object _virtualLiveUpdateGate = new();

    /// <summary>
    /// All WebSocket server handlers are attached before Start, so the server does not start with
    /// any of them still missing.
    /// </summary>
    public WorkspacePage()
    {
        InitializeComponent();
        // The username lambda is evaluated on each use, so the dispatcher always sees the current
        // _billingUsername.
        _giftUploadDispatcher = new(
            new GiftUploadOutbox(),
            new GiftEventUploader(),
            () => _billingUsername);
        // The HTTP server answers on port 5679 through the fetch callbacks defined below.
        _tiktokInfoHttpServer = new LocalTiktokInfoHttpServer(
            FetchTiktokInfoForHttpAsync, FetchTiktokStreamsForHttpAsync, FetchBalanceForHttpAsync,
            GetBalanceUserForHttp, 5679);
        DataContext = App.Localization.Strings;
        FlowDirection = App.Localization.FlowDirection;
        App.Localization.LanguageChanged += OnLanguageChanged;
        // The locale factory rebuilds the tag and text direction on every call, so plugins see
        // language changes. For a right-to-left language it reports "rtl".
        _pluginRuntimes = new PluginRuntimeRegistry(
            RoutePluginOverlayRequest,
            LookupTikTokAvatarAsync,
            null,
            () => new PluginHostLocale(
                App.Localization.CurrentLanguage.Tag,
                App.Localization.CurrentLanguage.IsRightToLeft ? "rtl" : "ltr"));
        _pkSession.OverlayMessageRequested += OnOverlayMessageRequested;
        _virtualLiveController.StateChanged += OnVirtualLiveStateChanged;
        ChatList.ItemsSource = _chatItems;
        AggregatorPluginList.ItemsSource = _aggregatorPlugins;
        _webSocketServer.ClientCountChanged += OnClientCountChanged;
        _webSocketServer.ClientDisconnected += OnGameClientDisconnected;
        _webSocketServer.GameHandshakeRejected += OnGameHandshakeRejected;
        _webSocketServer.GameHandshakeAccepted += OnGameHandshakeAccepted;
        _webSocketServer.SwitchWebcastRequested += OnSwitchWebcastRequestedAsync;
        // The diagnostics payload holds null entries when the workspace or the DevTools transport
        // has not been created.
        _webSocketServer.DiagnosticsRequested += () => new
        {
            workspace = (object?)_workspace?.GetDiagnostics(),
            devToolsTransport = _devToolsTransport?.GetDiagnostics()
        };
        _webSocketServer.Broadcasted += OnBroadcasted;
        _giftUploadDispatcher.DeductionAcknowledged += OnDeductionAcknowledged;
        _giftUploadDispatcher.DeductionRejected += OnDeductionRejected;
        _webSocketServer.Start();
        _gameGuardTimer = DispatcherQueue.CreateTimer();
        _gameGuardTimer.Interval = TimeSpan.FromSeconds(2);
        _gameGuardTimer.IsRepeating = true;
        _gameGuardTimer.Tick += OnGameGuardTimerTick;
        _gameGuardTimer.Start();
        _tiktokInfoHttpServer.Start();
        // The monitor task is stored rather than awaited, so the constructor returns while
        // monitoring continues.
        _liveStreamMonitorTask = MonitorLiveStreamAsync();
        _alvaZoWebSocket.EventReceived += OnAlvaZoEventReceivedAsync;
        _alvaZoWebSocket.ConnectionStateChanged += OnAlvaZoConnectionStateChanged;
        _alvaZoWebSocket.SessionEnded += OnAlvaZoSessionEnded;
        StartGiftUploadDispatcherAsync();
        _flushTimer = DispatcherQueue.CreateTimer();
        // A 16 ms interval flushes incoming feed items roughly sixty times a second.
        _flushTimer.Interval = TimeSpan.FromMilliseconds(16);
        _flushTimer.IsRepeating = true;
        _flushTimer.Tick += (_, _) => FlushIncoming();
        _flushTimer.Start();
        _overlayAnchorTimer = DispatcherQueue.CreateTimer();
        _overlayAnchorTimer.Interval = TimeSpan.FromMilliseconds(50);
        _overlayAnchorTimer.IsRepeating = true;
        // The overlay anchor timer is configured here but not started in this constructor.
        _overlayAnchorTimer.Tick += OnOverlayAnchorTimerTick;
    }

    private Task<TiktokLiveRoomInfo?> FetchTiktokInfoForHttpAsync(string tiktokId, CancellationToken cancellationToken)
    {
        // Cached room info for the current session generation is returned first. Otherwise the
        // current fetcher is used, and null is returned when no fetcher exists.
        var cached = _roomInfoSession.Get(
            _roomInfoSession.Generation,
            tiktokId);
        if (cached is not null) return Task.FromResult<TiktokLiveRoomInfo?>(cached);
        var fetcher = _liveRoomInfoFetcher;
        return fetcher is null
            ? Task.FromResult<TiktokLiveRoomInfo?>(null)
            : fetcher.FetchAsync(tiktokId, cancellationToken);
    }

    private Task<TiktokLiveStreamInfo[]> FetchTiktokStreamsForHttpAsync(string tiktokId, CancellationToken cancellationToken)
    {
        var snapshot = GetLatestLiveStreams();
        if (snapshot.Length == 0)
            return Task.FromResult(Array.Empty<TiktokLiveStreamInfo>());

        // An empty id falls back to the bound account, and an input of " @name " becomes "name".
        var requested = string.IsNullOrWhiteSpace(tiktokId) ? _boundTikTokId : tiktokId.Trim().TrimStart('@');
        // Streams with a matching id or no id are kept and relabelled with the requested id. For
        // example, with requested "host", streams tagged "HOST" and "" both come back tagged
        // "host", and one tagged "other" is dropped. An empty request keeps every stream
        // unchanged.
        var requestedStreams = snapshot
            .Where(stream =>
                string.IsNullOrWhiteSpace(requested)
                || string.IsNullOrWhiteSpace(stream.TiktokId)
                || string.Equals(stream.TiktokId, requested, StringComparison.OrdinalIgnoreCase))
            .Select(stream => string.IsNullOrWhiteSpace(requested)
                ? stream
                : stream with { TiktokId = requested })
            .ToArray();

        // When nothing matches, the whole snapshot is returned rather than an empty array.
        return Task.FromResult(requestedStreams.Length == 0 ? snapshot : requestedStreams);
    }

    private TiktokLiveStreamInfo[] GetLatestLiveStreams()
    {
        // Both arrays are read with Volatile.Read because the fields are replaced wholesale and
        // read from HTTP request handlers.
        return CompanionLiveStreamSnapshot.SelectSources(
            Volatile.Read(ref _latestLiveStreams),
            Volatile.Read(ref _playingLiveStreams),
            _boundTikTokId ?? string.Empty,
            _anchor.RoomId,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Accessing the WebView core before initialization throws instead of returning null.
    /// </summary>
    public CoreWebView2 CoreWebView2 => _core ?? throw new InvalidOperationException("WebView2 is not initialized.");
    public string BoundTikTokId => _boundTikTokId;

    internal void UpdateAccessToken(string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        _accessToken = accessToken;
    }

}
