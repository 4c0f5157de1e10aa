/*
 * Helper members of the workspace page. It holds guards that decide whether a launched game, a
 * gift delivery target or a stream is still current, small copy-with transforms of TikTok stream
 * info, process-exit handler factories that hand work to the UI thread, overlay plugin state
 * handling, and the page's asynchronous teardown. Many guards compare values captured earlier (a
 * generation, a connection id, a user or account) with the page's current fields. This way work
 * begun for an older game launch or connection is dropped instead of acting on the new one. The
 * gift icon loader reads a manifest shipped beside the app and maps gift ids to icon paths.
 */
using System.Diagnostics;
using System.IO.Pipes;

using System.Net.Http;

using System.Reflection;

using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using System.Security.Principal;
using Barrage.Protocol;
using Barrage.Desktop.WinUI.Localization;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, IAsyncDisposable, ILiveRoomNavigator
{
    private static bool IsStreamUsableNow(TiktokLiveStreamInfo stream)
    {
        // Checks usability against the current UTC time, so the same stream can pass now and fail
        // on a later call.
        return stream.IsUsableAt(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns gift id to icon path mappings for downloaded TikTok gifts. Any exception is caught
    /// and logged by type name only. Entries added before the failure are kept, so a bad manifest
    /// gives a partial or empty map, never a thrown error.
    /// </summary>
    private static Dictionary<string, string> LoadLocalGiftIconPaths()
    {
        // Ordinal comparison, so ids match only when every character is identical.
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", "Gifts", "manifest.json"));
            using var document = JsonDocument.Parse(stream);
            foreach (var gift in document.RootElement.GetProperty("gifts").EnumerateArray())
            {
                // Only entries marked as TikTok and as downloaded are used; everything else is
                // skipped silently.
                if (gift.GetProperty("platform").GetString() != "tiktok")
                {
                    continue;
                }

                if (gift.GetProperty("download_status").GetString() != "downloaded")
                {
                    continue;
                }

                // A null JSON string becomes empty, which then fails the length checks below.
                var giftId = gift.GetProperty("gift_id").GetString() ?? "";
                var sha256 = gift.GetProperty("sha256").GetString() ?? "";
                // The extension is lowercased so that ".PNG" or ".JPEG" still pass the allow-list
                // below.
                var extension = Path.GetExtension(gift.GetProperty("exported_file").GetString() ?? "").ToLowerInvariant();
                // A gift id is a decimal number: 1 to 19 ASCII digits, as many as a long holds; any
                // entry that fails a check is skipped rather than aborting the whole catalog.
                var valid = giftId.Length > 0
                    && giftId.Length <= 19
                    && giftId.All(char.IsAsciiDigit)
                    && sha256.Length == 64
                    && sha256.All(char.IsAsciiHexDigit);
                if (valid)
                {
                    valid = extension == ".png" || extension == ".webp" || extension == ".jpg" || extension == ".jpeg";
                }

                if (valid)
                {
                    // Example: id "5655", a 64-character hash and ".webp" give
                    // "/gift-icons/tiktok-5655-" + the first 16 hash characters + ".webp". A
                    // repeated id overwrites the earlier entry.
                    paths[giftId] = $"/gift-icons/tiktok-{giftId}-{sha256.Substring(0, 16)}{extension}";
                }
            }
        }
        catch (Exception ex)
        {
            RalnoVikLog.Write("gift-image-cache", "local catalog unavailable: " + ex.GetType().Name);
        }

        return paths;
    }

    /// <summary>
    /// A null launch gives false. Otherwise the page must not be disposed, and the generation,
    /// platform user and game id captured at launch must all still match. Only then is the tracked
    /// process asked whether it is alive.
    /// </summary>
    private bool IsLaunchedGameStillTracked((CloudGameCatalogItem Game, int Generation, string User)? launch)
    {
        if (launch is not { } current)
        {
            return false;
        }

        if (!_disposed
            && current.Generation == _gameProcessGeneration
            && current.User == _platformUser
            && current.Game.Id == _trackedGameId)
        {
            return IsTrackedGameAlive();
        }

        return false;
    }

    private static bool IsDecisionGame(CloudGameCatalogItem game, GameAccessDecision accessDecision)
    {
        return game.Id == accessDecision.GameId;
    }

    /// <summary>
    /// The finally block resets the attempt marker to -1 even on exception or cancellation.
    /// CompareExchange does this only while the marker still holds this attempt's generation, so a
    /// newer attempt that stored its own generation keeps it.
    /// </summary>
    private async Task RunTikTokVideoFocusAttemptAsync(CoreWebView2 core, int generation, CancellationToken cancellationToken)
    {
        try
        {
            await EnterTikTokVideoFocusAsync(core, generation, cancellationToken);
        }
        finally
        {
            Interlocked.CompareExchange(ref _videoFocusAttemptGeneration, -1, generation);
        }
    }

    private static TiktokLiveStreamInfo BindStreamToTiktokId(TiktokLiveStreamInfo stream, string boundTiktokId)
    {
        // The with-expression returns a copy; only TiktokId differs and the passed record is left
        // as is.
        return stream with { TiktokId = boundTiktokId };
    }

    private static TiktokLiveStreamInfo ApplyRoomInfo(TiktokLiveStreamInfo stream, TiktokLiveRoomInfo info, string boundTiktokId)
    {
        // Room id prefers the user's roomId and falls back to liveRoom.roomID. Both fields, and
        // the cover URL, are overwritten with null when the info lacks them.
        return stream with
        {
            RoomId = info.user?.roomId ?? info.liveRoom?.roomID,
            TiktokId = boundTiktokId,
            CoverUrl = info.liveRoom?.coverUrl,
        };
    }

    /// <summary>
    /// Every captured value must equal the page's current one, shutdown must not be requested and
    /// the connection must still have a client. The tracked process must also be alive unless the
    /// active game allows an untracked process. A single mismatch, such as a reconnect that changed
    /// the connection id, rejects the delivery.
    /// </summary>
    private bool IsGiftDeliveryTargetCurrent(int generation, Guid connectionId, string gameId, string gameKey, string account, string tiktokId)
    {
        return !_shutdown.IsCancellationRequested
            && generation == _gameProcessGeneration
            && connectionId == _activeGameConnectionId
            && gameId == _deliveryGameId
            && gameKey == Volatile.Read(ref _gameKey)
            && account == _billingUsername
            && tiktokId == _boundTikTokId
            && _webSocketServer.HasClient(connectionId)
            && (_activeGameAllowsUntrackedProcess || IsTrackedGameAlive());
    }

    /// <summary>
    /// Checks the target, reserves the send for this event id, then checks again. The second check
    /// is needed because the target can change while the reservation is awaited. If the first check
    /// fails, TryBeginSendAsync is never called.
    /// </summary>
    private async Task<bool> TryBeginGiftDeliveryAsync(
        GameGiftDelivery pending,
        int generation,
        Guid connectionId,
        string gameId,
        string gameKey,
        string account,
        string tiktokId,
        CancellationToken token)
    {
        var current = IsGiftDeliveryTargetCurrent(generation, connectionId, gameId, gameKey, account, tiktokId);
        if (current)
        {
            current = await _gameGiftDelivery.TryBeginSendAsync(pending.EventId, token).ConfigureAwait(false);
        }

        return current && IsGiftDeliveryTargetCurrent(generation, connectionId, gameId, gameKey, account, tiktokId);
    }

    /// <summary>
    /// The local function hands itself to HandleGameExited, so the handler gets the exact delegate
    /// that was attached. Exited is raised off the UI thread, so the work is queued to the
    /// dispatcher. If the queue refuses it, the process object is disposed here instead.
    /// </summary>
    private EventHandler CreateGameExitedHandler(Process process, int generation)
    {
        void OnExited(object? exitedSender, EventArgs exitedArgs)
        {
            if (!DispatcherQueue.TryEnqueue(() => HandleGameExited(process, generation, OnExited)))
            {
                process.Dispose();
            }
        }

        return OnExited;
    }

    /// <summary>
    /// Same pattern as the game handler, for the overlay process and HandleOverlayExited.
    /// </summary>
    private EventHandler CreateOverlayExitedHandler(Process process, int generation)
    {
        void OnExited(object? sender, EventArgs args)
        {
            if (!DispatcherQueue.TryEnqueue(() => HandleOverlayExited(process, generation, OnExited)))
            {
                process.Dispose();
            }
        }

        return OnExited;
    }

    private void MarkOverlayControllerReady(object? sender)
    {
        // A signal from any process other than the current overlay, such as one already replaced,
        // is ignored.
        if (sender is not Process process || process != _overlayProcess)
        {
            return;
        }

        _overlayControllerReady = true;
        // The sync flag and cached window bounds are cleared so that nothing from a previous
        // controller counts as already applied to this one.
        _overlayLoginVisibilitySynchronized = false;
        _lastOverlayWindowBounds = null;
        _overlayAnchorTimer?.Start();
        RalnoVikLog.Write("aggregator", "overlay controller ready; window anchoring enabled");
        SetOverlayHiddenForTikTokLoginAsync(_overlayHiddenForTikTokLogin);
    }

    private void RemoveOverlayPlugin(string? pluginId, string? instanceId)
    {
        // Null ids become empty strings; when no plugin matches, nothing happens.
        var plugin = FindAggregatorPlugin(pluginId ?? "", instanceId ?? "");
        if (plugin is not null)
        {
            RemoveAggregatorPluginAsync(plugin, true);
        }
    }

    private void ApplyOverlayPluginState(string? pluginId, string? instanceId, bool userInitiated, bool visible, bool locked)
    {
        var plugin = FindAggregatorPlugin(pluginId ?? "", instanceId ?? "");
        if (plugin is null)
        {
            return;
        }

        // Visibility and the manual-hide flag change only for user-initiated updates; the lock
        // state is always applied. Example: a non-user update with visible false and locked true
        // only locks the plugin.
        if (userInitiated)
        {
            plugin.WasManuallyHidden = !visible;
            plugin.SetVisible(visible);
        }

        plugin.SetLocked(locked);
    }

    /// <summary>
    /// Handlers are detached before the disposed check, so a second call still unhooks them. The
    /// rest runs once, and the order matters: the companion live stop runs before
    /// PrepareForApplicationShutdown cancels _shutdown, with its own 3-second limit (it never uses
    /// _shutdown's token, so it also runs when the window prepared the shutdown first), and
    /// background tasks are awaited before the services they use are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        App.Localization.LanguageChanged -= OnLanguageChanged;
        _virtualLiveController.StateChanged -= OnVirtualLiveStateChanged;
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopOriginalTikTokPageMonitor();
        StopTikTokPlaybackMonitor();
        _tiktokPageWasLive = false;
        // A positive id means a companion live session is active; Interlocked.Read gives an atomic
        // read of the long.
        if (Interlocked.Read(ref _activeCompanionLiveId) > 0)
        {
            using (var stopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            {
                await StopThirdPartyLiveAsync("application closing", stopTimeout.Token);
            }
        }

        PrepareForApplicationShutdown();
        StopOverlayForApplicationShutdown();
        // Raising the generation marks any running profile extraction as stale. Exchange takes the
        // token source out so it is cancelled and disposed only by the caller that got it.
        Interlocked.Increment(ref _profileExtractionGeneration);
        var profileExtraction = Interlocked.Exchange(ref _profileExtractionCancellation, null);
        profileExtraction?.Cancel();
        profileExtraction?.Dispose();
        _shutdown.Cancel();
        await _liveComments.DisposeAsync();

        _giftImageCache.Dispose();
        StopOnlineCountPolling(false);
        _flushTimer?.Stop();
        _flushTimer = null;
        // Each timer is stopped, its Tick handler detached and the field nulled, so a stray tick
        // cannot run on a torn-down page.
        if (_healthTimer is not null)
        {
            _healthTimer.Stop();
            _healthTimer.Tick -= OnHealthTimerTick;
            _healthTimer = null;
        }

        if (_gameGuardTimer is not null)
        {
            _gameGuardTimer.Stop();
            _gameGuardTimer.Tick -= OnGameGuardTimerTick;
            _gameGuardTimer = null;
        }

        if (_overlayAnchorTimer is not null)
        {
            _overlayAnchorTimer.Stop();
            _overlayAnchorTimer.Tick -= OnOverlayAnchorTimerTick;
            _overlayAnchorTimer = null;
        }

        if (_core is not null)
        {
            _core.NavigationStarting -= OnTikTokNavigationStarting;
            _core.NavigationCompleted -= OnTikTokNavigationCompleted;
            _core.SourceChanged -= OnTikTokSourceChanged;
            _core.ContainsFullScreenElementChanged -= OnTikTokFullScreenElementChanged;
        }

        if (_devToolsTransport is not null)
        {
            _devToolsTransport.LiveWebSocketFrameObserved -= OnLiveWebSocketFrameObserved;
            _devToolsTransport.PlayingVideoStreamsChanged -= OnPlayingVideoStreamsChanged;
            _devToolsTransport.VideoStreamObserved -= OnVideoStreamObserved;
        }

        _webSocketServer.Broadcasted -= OnBroadcasted;
        _webSocketServer.ClientDisconnected -= OnGameClientDisconnected;
        _webSocketServer.GameHandshakeRejected -= OnGameHandshakeRejected;
        _webSocketServer.GameHandshakeAccepted -= OnGameHandshakeAccepted;
        _alvaZoWebSocket.EventReceived -= OnAlvaZoEventReceivedAsync;
        _alvaZoWebSocket.ConnectionStateChanged -= OnAlvaZoConnectionStateChanged;
        _alvaZoWebSocket.SessionEnded -= OnAlvaZoSessionEnded;
        // Only cancellation caused by _shutdown is swallowed. Any other exception from these tasks
        // escapes DisposeAsync and skips the remaining cleanup.
        if (_liveStartTask is not null)
        {
            try
            {
                await _liveStartTask;
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
        }

        if (_liveStreamMonitorTask is not null)
        {
            try
            {
                await _liveStreamMonitorTask;
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
        }

        if (_onlineCountPollTask is not null)
        {
            try
            {
                await _onlineCountPollTask;
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
        }

        await _alvaZoWebSocket.DisposeAsync();
        _tiktokInfoHttpServer.Dispose();
        _webSocketServer.Dispose();
        if (_workspace is not null)
        {
            await _workspace.DisposeAsync();
        }

        _devToolsTransport?.Dispose();
        _liveRoomInfoFetcher?.Dispose();
        _liveStartClient?.Dispose();
        _featureApi?.Dispose();
        await _giftUploadDispatcher.DisposeAsync();
        _gameBalanceApi.Dispose();
        _liveStartReportLock.Dispose();
        _companionLiveStopLock.Dispose();
        // _shutdown is disposed only after the awaits above, whose exception filters read its
        // IsCancellationRequested.
        _shutdown.Dispose();
        // Each window close sits in its own empty catch, so a failure closing one window does not
        // stop the others or the disposals that follow.
        try
        {
            TikTokWebView.Close();
        }
        catch
        {
        }

        try
        {
            _teamBroadcastWindow?.Close();
        }
        catch
        {
        }

        try
        {
            _detachedChatWindow?.Close();
        }
        catch
        {
        }

        try
        {
            _rechargeWindow?.Close();
        }
        catch
        {
        }

        try
        {
            _virtualLiveWindow?.ClosePermanently();
        }
        catch
        {
        }

        // The handler is detached before the session is disposed.
        _pkSession.OverlayMessageRequested -= OnOverlayMessageRequested;
        _pluginRuntimes.Dispose();
        await _tiktokProfileLookup.DisposeAsync();
        _pkSession.Dispose();
        try
        {
            _barrageGameWindow?.Close();
        }
        catch
        {
        }
    }
}
