/*
 * Handles the local game client's handshake and the binding of the streamer's TikTok ID. A game
 * key is checked either against the launch this page started or against a backend access check.
 * Only one controlling connection and one key may be active, and the accepted game's delivery
 * settings are then recorded. The handshake's user name then drives a binding change, which is
 * either applied at once or submitted for review and polled in the background; every binding
 * change waits on _tiktokBindingGate. The WebView2 handlers cancel foreign profile pages, and on
 * live pages they start profile extraction and video focus under a generation counter so older
 * work can be cancelled.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Services;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.Services.Store;
using WinRT.Interop;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator
{
    private Task<long?> FetchBalanceForHttpAsync(string user, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var balanceUser = GetBalanceUserForHttp();
        // && binds tighter than ||, so the result is null when there is no balance user, or when a
        // non-blank user names someone else.
        if (string.IsNullOrWhiteSpace(balanceUser) || !string.IsNullOrWhiteSpace(user) && !string.Equals(balanceUser, user.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<long?>(null);
        lock (_gameBalanceGate) if (_gameBalanceReady) return Task.FromResult<long?>(_gameBalance);
        return (App.MainWindowRef as MainWindow) is { } window && window.TryGetCurrentBalance(out var balance) ? Task.FromResult<long?>(balance) : Task.FromResult<long?>(null);
    }

    private string? GetBalanceUserForHttp() => (_billingUsername ?? _platformUser)?.Trim().TrimStart('@');

    /// <summary>
    /// Returns true only for an authorized observer, which stops before the bind step. A
    /// controlling client gets false after binding and gift draining, and every rejection is
    /// thrown. A blank key skips all key checks and goes straight to binding.
    /// </summary>
    private async Task<bool> HandleSwitchWebcastCommandAsync(string userName, string key, Guid connectionId = default, bool wasObserver = false, int peerPort = 0)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            var normalizedKey = key.Trim();
            var launch = _platformLaunch;
            // The very client that received a platform launch may be connecting
            // after the short training benefit has already expired. Reconnect only
            // that already-launched client; never let a new client create this path.
            var reuse = !wasObserver && (_activeGameConnectionId == Guid.Empty || _activeGameConnectionId == connectionId) &&
                        TryGetTrustedLaunchProcess(out _) &&
                        LoopbackGamePeer.Matches(peerPort, 5678, _gameProcess!.Id);
            // On reuse the key must begin with the launched game's id plus "_": id "g1" accepts
            // "g1_abc" but rejects "g2_abc".
            if (reuse && !normalizedKey.StartsWith(launch!.Value.Game.Id + "_", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("游戏 Key 与本次启动的游戏不一致。");
            // Reuse builds the decision from the launch catalog entry with no network call.
            // Otherwise the backend is asked, and that call returns null on failure or missing
            // credentials; HasValidKey then decides.
            var accessDecision = reuse ? WebSocketDeliveryPolicy.FromLaunchCatalog(launch!.Value.Game) : await GetCurrentGameAccessAsync(normalizedKey);
            if (!WebSocketDeliveryPolicy.HasValidKey(accessDecision))
                throw new InvalidOperationException("游戏 Key 无效、无访问权限或暂时无法验证，请重试。");
            // A shared viewer must first prove that its token is bound to the
            // game key. That lets it observe without taking game control.
            if (wasObserver || (_activeGameConnectionId != Guid.Empty && connectionId != _activeGameConnectionId))
            {
                // Observers return before touching _gameKey, the active connection id or any
                // delivery setting.
                if (!WebSocketDeliveryPolicy.CanObserve(accessDecision, NormalizeTiktokId(userName), _boundTikTokId))
                    throw new InvalidOperationException("接收授权失败：请使用有权限的有效游戏 Key 和当前直播间账号。");
                RalnoVikLog.Write("ws", $"observer authorized connection={connectionId}");
                return true;
            }
            // The internal_test mode with a game id skips the running-process checks below but
            // still waits for the balance.
            var testAccess = accessDecision is { Allowed: true, Mode: "internal_test" } &&
                             !string.IsNullOrWhiteSpace(accessDecision.GameId);
            if (!testAccess)
            {
                var runningGames = _gameInstaller.FindRunningGames();
                // The count is taken before reconciling, so the rejection is based on the process
                // list as it was observed.
                var multipleRunningGames = runningGames.Count > 1;
                // Remove stale records before deciding, but never let the cleanup
                // activate gift/event delivery. Multiple processes cannot identify
                // the intended game deterministically, so fail closed instead.
                ReconcileRunningGames(runningGames, true);
                if (multipleRunningGames)
                {
                    RalnoVikLog.Write("game-guard", "game key rejected while multiple game processes were present");
                    throw new InvalidOperationException(App.Localization.Get("game.error.already_running"));
                }
                if (!IsTrackedGameAlive())
                {
                    RalnoVikLog.Write("game-guard", "game key rejected: no installed game process is running");
                    throw new InvalidOperationException(App.Localization.Get("game.error.not_running"));
                }
                // The balance for the current process generation must be ready before any delivery
                // state below is written.
                await EnsureGameBalanceReadyAsync(_gameProcessGeneration);
            }
            else
            {
                RalnoVikLog.Write("game-guard", "installed-process check bypassed for current game's allowlisted test account");
                StartGameBalanceLoad(_gameProcessGeneration);
                await EnsureGameBalanceReadyAsync(_gameProcessGeneration);
            }
            // Read before the catalog await, so the comparison further down uses the key as it
            // stood at this point.
            var activeKey = Volatile.Read(ref _gameKey);
            using var gameCatalog = new GameCatalogClient(_accessToken, _platformUser, null, GetCurrentAccessTokenAsync);
            // Takes the first catalog game that matches the access decision or whose id plus "_"
            // prefixes the key.
            var gameMetadata = reuse
                ? launch!.Value.Game
                : (await gameCatalog.GetGamesAsync(_shutdown.Token)).FirstOrDefault(candidate =>
                    IsDecisionGame(candidate, accessDecision!) ||
                    normalizedKey.StartsWith(candidate.Id + "_", StringComparison.OrdinalIgnoreCase));
            if (gameMetadata is null) throw new InvalidOperationException("无法确认游戏分类，请刷新游戏目录后重试。");
            // Checked after the awaits above, so a connection that became active while they ran
            // keeps control.
            if (_activeGameConnectionId != Guid.Empty && connectionId != _activeGameConnectionId)
            {
                RalnoVikLog.Write("game-guard", $"second game connection rejected connection={connectionId}");
                throw new InvalidOperationException(App.Localization.Get("game.error.already_running"));
            }
            // An established key cannot be swapped; resending the identical key passes, and the
            // comparison is ordinal and case-sensitive.
            if (!string.IsNullOrWhiteSpace(activeKey) && !string.Equals(activeKey, normalizedKey, StringComparison.Ordinal))
            {
                RalnoVikLog.Write("game-guard", "active connection attempted to replace game key");
                throw new InvalidOperationException(App.Localization.Get("game.error.already_running"));
            }
            // With an empty connection id, the active connection and gift key resolution are left
            // unchanged; only the delivery settings and key below are recorded.
            if (connectionId != Guid.Empty)
            {
                // The launcher and this handshake belong to the same host. A
                // second process request during the slower authorization probe
                // is already eliminated above and cannot replace this client.
                if (reuse && !TryGetTrustedLaunchProcess(out _)) throw new InvalidOperationException("游戏已退出，请重新连接。");
                // Key resolution for gift delivery needs both a backend game id and a billing
                // username; otherwise it is skipped.
                if (!string.IsNullOrWhiteSpace(accessDecision?.GameId) && !string.IsNullOrWhiteSpace(_billingUsername))
                {
                    // This key was just authenticated by the backend against the
                    // account currently logged in here.
                    await _gameGiftDelivery.ResolveVerifiedKeyAsync(
                        _billingUsername, normalizedKey, accessDecision.GameId!, _shutdown.Token);
                }
                _deliveryGameType = gameMetadata.GameType;
                _deliveryForbidArrears = gameMetadata.DisallowsArrears;
                _activeGameConnectionId = connectionId;
            }
            // A second handshake from an orphaned browser tab must not be able to
            // re-key a deadline that expired while it was connecting.
            if (reuse && !TryGetTrustedLaunchProcess(out _)) throw new InvalidOperationException("游戏已退出，请重新连接。");
            if (reuse) RalnoVikLog.Write("game-guard", $"platform launch authorized gameId={gameMetadata.Id} connection={connectionId}");
            // The existing single-account whitelist remains reserved for the dedicated
            // training game. Every arbitrary platform key must enter the same supervised
            // process-bound delivery path, including the first legacy smoke test.
            _activeGameAllowsUntrackedProcess = testAccess && !reuse;
            _deliveryGameType = gameMetadata.GameType;
            _deliveryForbidArrears = gameMetadata.DisallowsArrears;
            // A key with no catalog mapping can still launch in proof mode, but a
            // settlement is accepted only when the backend supplies a real game id.
            _deliveryGameId = !string.IsNullOrWhiteSpace(accessDecision?.GameId)
                ? accessDecision!.GameId
                : "key:" + normalizedKey;
            // Written last, after every check has passed, so a rejected handshake leaves the
            // previous key in place.
            Volatile.Write(ref _gameKey, normalizedKey);
        }

        // Follow the remote BIND command. The game WebSocket is the single source
        // for adding and changing a bound account, so no extra button is required.
        var targetTikTokId = NormalizeTiktokId(userName);
        // The user name is checked only here, after any key has already been stored.
        if (string.IsNullOrWhiteSpace(targetTikTokId)) throw new ArgumentException("TikTok ID cannot be empty.", nameof(userName));
        await ChangeBoundTikTokIdAsync(targetTikTokId, "ws");
        DrainPendingGameGiftsAsync(_gameProcessGeneration);
        // False tells the caller this was a controlling client, not an observer.
        return false;
    }

    /// <summary>
    /// Returns null without a request when the token or platform user is missing. The API client is
    /// created on first use and kept in _featureApi.
    /// </summary>
    private async Task<GameAccessDecision?> GetCurrentGameAccessAsync(string gameKey)
    {
        if (string.IsNullOrWhiteSpace(_accessToken) || string.IsNullOrWhiteSpace(_platformUser)) return null;
        try
        {
            _featureApi ??= CreateApiClient();
            return await _featureApi.CheckGameTestAccessAsync(_accessToken, gameKey, _platformUser, _shutdown.Token);
        }
        catch (Exception ex) when (ex is AuthApiException or AuthProtocolException or HttpRequestException or TaskCanceledException)
        {
            // The known-user/key access combination is an exception. Any failure
            // still leaves the strict key and installed-game gates in force.
            RalnoVikLog.Write("game-guard", "test access lookup failed; strict process check retained: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs on the UI thread. Only the currently active connection ends the billing session, so
    /// observer and rejected-client disconnects change nothing. If the queue refuses the work, only
    /// a log line is written.
    /// </summary>
    private void OnGameClientDisconnected(object? sender, Guid connectionId)
    {
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            if (connectionId != _activeGameConnectionId) return;
            EndGameBillingSession($"connection closed connection={connectionId}");
        }))
            RalnoVikLog.Write("game-guard", "active game disconnect ignored during shutdown");
    }

    /// <summary>
    /// Shows the rejection text in the status bar, switching to the UI thread first.
    /// </summary>
    private void OnGameHandshakeRejected(object? sender, string message) => DispatcherQueue.TryEnqueue(() =>
    {
        StatusInfoBar.Title = L("workspace.request.failed");
        StatusInfoBar.Message = message;
        StatusInfoBar.IsOpen = true;
    });

    /// <summary>
    /// Checks again on the UI thread that the client is still connected before publishing room info
    /// and draining queued gifts.
    /// </summary>
    private void OnGameHandshakeAccepted(object? sender, Guid connectionId) => DispatcherQueue.TryEnqueue(() =>
    {
        if (_webSocketServer.HasClient(connectionId))
        {
            PublishCurrentRoomInfo(_roomInfoSession.Generation, _anchor.TiktokId, "game-handshake");
            DrainPendingGameGiftsAsync(_gameProcessGeneration);
        }
    });

    /// <summary>
    /// Public entry used by the account menu, tagged with that source for the logs.
    /// </summary>
    public Task ChangeBoundTikTokIdAsync(string tiktokId) => ChangeBoundTikTokIdAsync(tiktokId, "account-menu");

    /// <summary>
    /// Indicates whether the most recent bind change requested an
    /// administrator review instead of applying the binding directly.
    /// </summary>
    public bool LastTikTokBindingChangeRequiresReview { get; private set; }

    /// <summary>
    /// The review flag is reset first, so a failure or an unchanged ID reports false. Validation
    /// and the session check run before the gate is taken. An unchanged ID skips the backend
    /// entirely and only re-runs SwitchWebcastAsync.
    /// </summary>
    private async Task ChangeBoundTikTokIdAsync(string tiktokId, string source)
    {
        LastTikTokBindingChangeRequiresReview = false;
        var normalized = NormalizeTiktokId(tiktokId);
        if (!IsValidTikTokId(normalized))
            throw new ArgumentException("TikTok ID must contain 2-24 letters, numbers, underscores, or periods.", nameof(tiktokId));
        if (string.IsNullOrWhiteSpace(_accessToken))
            throw new InvalidOperationException("The current login session is unavailable.");
        await _tiktokBindingGate.WaitAsync(_shutdown.Token);
        try
        {
            // No local WebSocket route or configuration is changed. The current game process
            // keeps its existing connection while the backend binding, player state, and
            // official WebSocket are switched together.
            if (!string.Equals(normalized, _boundTikTokId, StringComparison.OrdinalIgnoreCase))
            {
                _featureApi ??= CreateApiClient();
                var bindingPolicy = await _featureApi.GetTikTokBindingPolicyAsync(_accessToken, _shutdown.Token);
                // In review mode the bound ID and live feed stay as they are. The approval poll is
                // started without being awaited, and the gate is released on return.
                if (string.Equals(bindingPolicy.Mode, "review", StringComparison.OrdinalIgnoreCase))
                {
                    var changeRequest = await _featureApi.CreateTikTokBindingRequestAsync(_accessToken, _boundTikTokId, normalized, _shutdown.Token);
                    LastTikTokBindingChangeRequiresReview = true;
                    RalnoVikLog.Write("binding", "review requested id=" + changeRequest.Id + " tiktokId=" + normalized);
                    _ = AwaitTikTokBindingApprovalAsync(changeRequest.Id, normalized);
                    return;
                }

                // Events, the live feed, third-party live and the socket are stopped before the
                // backend update. If the update throws, they stay stopped, SwitchWebcastAsync is
                // not reached, and finally still releases the gate.
                _tiktokPageWasLive = false;
                _workspace?.SetEventsEnabled(false);
                ClearEndedLiveFeed();
                await StopThirdPartyLiveAsync("TikTok binding changed", _shutdown.Token);
                InvalidateLivePublishing("TikTok binding changed", true);
                await _alvaZoWebSocket.StopAsync();
                RalnoVikLog.Write("binding", "backend update begin source=" + source + " tiktokId=" + normalized);
                var updated = await _featureApi.UpdateTikTokIdAsync(_accessToken, normalized, _shutdown.Token);
                // A response with Bound false or a blank ID throws before _boundTikTokId is
                // touched.
                var confirmed = updated.Bound ? NormalizeTiktokId(updated.TiktokId) : null;
                if (string.IsNullOrWhiteSpace(confirmed))
                    throw new AuthProtocolException("The binding response did not contain a TikTok ID.");
                _boundTikTokId = confirmed;
                // The generation is incremented each time a binding is applied, here or by the
                // approval loop.
                Interlocked.Increment(ref _tiktokBindingGeneration);
                (App.MainWindowRef as MainWindow)?.UpdateBoundTikTokId(confirmed);
                RalnoVikLog.Write("binding", "backend update OK source=" + source + " tiktokId=" + confirmed);
            }

            // Runs for unchanged IDs as well, switching to whatever is currently bound.
            await SwitchWebcastAsync(_boundTikTokId);
        }
        finally
        {
            _tiktokBindingGate.Release();
        }
    }

    /// <summary>
    /// Polls every 15 seconds until shutdown, rejection, or a successful apply. Any other status
    /// keeps the loop going, and so does any error, which only logs its type. Cancellation caused
    /// by shutdown returns quietly.
    /// </summary>
    private async Task AwaitTikTokBindingApprovalAsync(string requestId, string requestedTikTokId)
    {
        while (!_shutdown.IsCancellationRequested)
        {
            var gated = false;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), _shutdown.Token);
                var request = await _featureApi!.GetTikTokBindingRequestAsync(_accessToken!, requestId, _shutdown.Token);
                if (request.Status == "rejected")
                {
                    RalnoVikLog.Write("binding", "review rejected id=" + requestId);
                    break;
                }
                // Continuing still runs finally, but gated is false, so nothing is released.
                if (request.Status != "approved") continue;

                // The approved change takes the gate, so it cannot interleave with a change from the menu.
                await _tiktokBindingGate.WaitAsync(_shutdown.Token);
                // Set right after acquiring, so finally releases the gate exactly once even if a
                // later step throws.
                gated = true;
                var updated = await _featureApi.UpdateTikTokIdAsync(_accessToken!, requestedTikTokId, _shutdown.Token);
                var confirmed = updated.Bound ? NormalizeTiktokId(updated.TiktokId) : null;
                if (string.IsNullOrWhiteSpace(confirmed))
                    throw new AuthProtocolException("The binding response did not contain a TikTok ID.");
                _boundTikTokId = confirmed;
                Interlocked.Increment(ref _tiktokBindingGeneration);
                (App.MainWindowRef as MainWindow)?.UpdateBoundTikTokId(confirmed);
                // Marked applied only after local state is updated. If marking or switching fails,
                // the next poll still sees "approved" and applies the binding again.
                await _featureApi.MarkTikTokBindingAppliedAsync(_accessToken!, requestId, _shutdown.Token);
                await SwitchWebcastAsync(confirmed);
                RalnoVikLog.Write("binding", "approved binding applied id=" + requestId + " tiktokId=" + confirmed);
                break;
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Once a binding is submitted, the desktop keeps waiting quietly until
                // an administrator approves or rejects it; no extra confirmation button exists.
                RalnoVikLog.Write("binding", "approval poll failed id=" + requestId + ": " + ex.GetType().Name);
            }
            finally
            {
                if (gated) _tiktokBindingGate.Release();
            }
        }
    }

    /// <summary>
    /// The loading overlay is skipped during offline background reloads. Other navigations stop the
    /// playback monitor; a foreign profile navigation is cancelled and the bound webcast is
    /// restored instead.
    /// </summary>
    private void OnTikTokNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!_offlineBackgroundReload)
            ShowTikTokLoading();
        if (!TryGetForeignTiktokProfileId(args.Uri, out var foreignProfileId))
        {
            StopTikTokPlaybackMonitor();
            return;
        }
        args.Cancel = true;
        RestoreBoundWebcast(foreignProfileId, "navigation");
    }

    /// <summary>
    /// Failed navigations only log. For a live profile page, each completion increments the
    /// generation and installs a new linked cancellation source. The previous source is cancelled
    /// and disposed, which stops earlier extraction and focus work.
    /// </summary>
    private void OnTikTokNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (_disposed) return;
        if (args.IsSuccess) RalnoVikLog.Write("nav", "NavigationCompleted success source=" + sender.Source);
        else { RalnoVikLog.Write("nav", "NavigationCompleted failed status=" + args.WebErrorStatus); return; }
        if (!TryGetTiktokLiveProfileId(sender.Source, out var profileId))
            return;
        StartTikTokPlaybackMonitor();
        var generation = Interlocked.Increment(ref _profileExtractionGeneration);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // The exchange happens atomically, so two overlapping completions cannot both keep the
        // same older source.
        var previous = Interlocked.Exchange(ref _profileExtractionCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        _ = ExtractPageProfileAsync(sender, profileId, generation, _roomInfoSession.Generation, cancellation.Token);
        StartTikTokVideoFocus(sender, generation, cancellation.Token);
    }

    /// <summary>
    /// Reuses the current generation and token instead of incrementing them, so extraction is not
    /// cancelled. Focus is only retried if it has not yet run for that generation.
    /// </summary>
    private void OnTikTokFullScreenElementChanged(CoreWebView2 sender, object? args)
    {
        if (_disposed || !TryGetTiktokLiveProfileId(sender.Source, out _)) return;
        ShowTikTokLoading();
        if (Volatile.Read(ref _profileExtractionCancellation) is { } cancellation)
            StartTikTokVideoFocus(sender, Volatile.Read(ref _profileExtractionGeneration), cancellation.Token);
    }

    /// <summary>
    /// A compare-and-swap loop claims the generation and returns if it was already claimed. For
    /// example, with the field at 3 and generation 4, the swap sets 4 and starts an attempt, and a
    /// second call with 4 reads 4 and returns. If another thread writes between the read and the
    /// swap, the loop retries.
    /// </summary>
    private void StartTikTokVideoFocus(CoreWebView2 core, int generation, CancellationToken cancellationToken)
    {
        int requestedGeneration;
        do
        {
            requestedGeneration = Volatile.Read(ref _videoFocusAttemptGeneration);
            if (requestedGeneration == generation) return;
        } while (Interlocked.CompareExchange(
                     ref _videoFocusAttemptGeneration,
                     generation,
                     requestedGeneration) != requestedGeneration);

        _ = RunTikTokVideoFocusAttemptAsync(core, generation, cancellationToken);
    }
}
