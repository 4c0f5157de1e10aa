/*
 * Opens the team-broadcast, virtual-live and barrage-game tool windows, pushes virtual-live face
 * and body state to an aggregator plugin and the overlay process, and launches catalog games with
 * live-session reporting. Each tool window is built on first open and cached in a field, and its
 * Closed handler clears that field so the next open builds a new one. Virtual-live state events
 * are coalesced under a lock, so a single drain loop applies only the latest state. Game launches
 * are serialized by a named mutex, re-checked against a freshly fetched catalog, and handed to
 * TrackGameProcess. Live-start reports then run one at a time under _liveStartReportLock, and
 * generation checks drop stale ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Services;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Xaml;
#pragma warning disable CA1416

namespace Barrage.Desktop.WinUI.Pages
{
    public sealed partial class WorkspacePage
    {
        // Open the team-broadcast tool from the workspace toolbar
        // button. The window is lazily created on first use and reused until it is closed.
        private void OpenTeamBroadcast(bool independent)
        {
            if (_teamBroadcastWindow is null)
            {
                _teamBroadcastWindow = new TeamBroadcastWindow(
                    CreatePluginSettingsRuntime,
                    RefreshUpdatedPluginAsync);
                // Clearing the field on close means a later open builds a new window instead of
                // activating a closed one.
                _teamBroadcastWindow.Closed += (_, _) => _teamBroadcastWindow = null;
            }

            if (independent)
            {
                // Detaching applies to a cached window as well, so a window first opened attached
                // becomes detached when it is opened again through this path.
                _teamBroadcastWindow.DetachFromMainWindow();
            }

            _teamBroadcastWindow.Activate();
        }
        internal void OpenTeamBroadcastShortcut()
        {
            // The shortcut does nothing while the toolbar button is hidden, so keyboard access
            // follows the same visibility gating as the button.
            if (TeamBroadcastButton.Visibility != Visibility.Visible)
            {
                return;
            }

            OpenTeamBroadcast(independent: true);
        }
        // Open the "Virtual Live" window, driven by the page's shared VirtualLiveController.
        private void VirtualLiveButton_Click(object sender, RoutedEventArgs e)
        {
            OpenVirtualLive(independent: false);
        }

        private void OpenVirtualLive(bool independent)
        {
            if (_virtualLiveWindow is null)
            {
                _virtualLiveWindow = new VirtualLiveWindow(_virtualLiveController);
                _virtualLiveWindow.Closed += (_, _) => _virtualLiveWindow = null;
            }
            if (independent)
            {
                _virtualLiveWindow.DetachFromMainWindow();
            }
            // This window is brought up through ShowSettings rather than Activate.
            _virtualLiveWindow.ShowSettings();
        }
        internal void OpenVirtualLiveShortcut()
        {
            if (VirtualLiveButton.Visibility != Visibility.Visible)
            {
                return;
            }

            OpenVirtualLive(independent: true);
        }

        private void OnVirtualLiveStateChanged(object? sender, VirtualLiveDisplayState state)
        {
            // _virtualLiveUpdateGate guards the pending state, the overlay-start flag and the
            // pump-running flag, because state events can arrive while an earlier apply is still
            // awaiting.
            lock (_virtualLiveUpdateGate)
            {
                // A newer state overwrites any pending one that has not been applied yet, so only
                // the latest state is sent.
                _pendingVirtualLiveState = state;
                // The flag is OR-ed, so a hidden-to-visible transition survives being overwritten.
                // For example, a visible state after a hidden one sets it to true, and a second
                // visible state computes false but leaves it true until the drain consumes it.
                _pendingVirtualLiveMayStartOverlay |= state.IsVisible && !_lastVirtualLiveVisible;
                _lastVirtualLiveVisible = state.IsVisible;
                // A running drain loop will pick up this pending state on its next pass, so no
                // second loop is started.
                if (_virtualLiveUpdatePumpRunning)
                {
                    return;
                }
                _virtualLiveUpdatePumpRunning = true;
            }
            // The loop is started without awaiting and reads the pending state itself, outside
            // this lock.
            DrainVirtualLiveUpdatesAsync();
        }

        private async Task DrainVirtualLiveUpdatesAsync()
        {
            while (true)
            {
                VirtualLiveDisplayState state;
                bool mayStartOverlay;
                lock (_virtualLiveUpdateGate)
                {
                    // The running flag is cleared under the same lock that sets pending state, so
                    // an event arriving after this point starts a new pump instead of being
                    // stranded.
                    if (_pendingVirtualLiveState is null)
                    {
                        _virtualLiveUpdatePumpRunning = false;
                        break;
                    }

                    state = _pendingVirtualLiveState;
                    _pendingVirtualLiveState = null;
                    mayStartOverlay = _pendingVirtualLiveMayStartOverlay;
                    _pendingVirtualLiveMayStartOverlay = false;
                }

                // Applying happens outside the lock, so states queued during this await are merged
                // into one later pass.
                await ApplyVirtualLiveStateAsync(state, mayStartOverlay);
            }
        }

        private async Task ApplyVirtualLiveStateAsync(
            VirtualLiveDisplayState state,
            bool mayStartOverlay)
        {
            // Updates that arrive after the page is disposed are dropped.
            if (_disposed)
            {
                return;
            }

            try
            {
                // One payload is built for both the plugin and the overlay, and its type is set to
                // update or hide. The model name is the model file name with a ".model3.json"
                // suffix removed, case-insensitively, so "Hiyori.model3.json" becomes "Hiyori".
                // Blank paths give null names.
                var payload = JsonSerializer.Serialize(new
                {
                    type = state.IsVisible ? "virtual-live.update" : "virtual-live.hide",
                    state = new
                    {
                        angleX = state.AngleX,
                        angleY = state.AngleY,
                        angleZ = state.AngleZ,
                        eyeOpen = state.EyeOpen,
                        eyeLeftOpen = state.EyeLeftOpen,
                        eyeRightOpen = state.EyeRightOpen,
                        eyeBallX = state.EyeBallX,
                        eyeBallY = state.EyeBallY,
                        eyeSmileLeft = state.EyeSmileLeft,
                        eyeSmileRight = state.EyeSmileRight,
                        browLeftY = state.BrowLeftY,
                        browRightY = state.BrowRightY,
                        mouthOpen = state.MouthOpen,
                        mouthForm = state.MouthForm,
                        mouthFunnel = state.MouthFunnel,
                        mouthPress = state.MouthPress,
                        mouthX = state.MouthX,
                        mouthShrug = state.MouthShrug,
                        mouthPuckerWiden = state.MouthPuckerWiden,
                        cheekPuff = state.CheekPuff,
                        tongueOut = state.TongueOut,
                        bodyAngleX = state.BodyAngleX,
                        bodyAngleY = state.BodyAngleY,
                        bodyAngleZ = state.BodyAngleZ,
                        armLeftUpper = state.ArmLeftUpper,
                        armLeftLower = state.ArmLeftLower,
                        armLeftWrist = state.ArmLeftWrist,
                        armRightUpper = state.ArmRightUpper,
                        armRightLower = state.ArmRightLower,
                        armRightWrist = state.ArmRightWrist,
                        motionMappingJson = state.MotionMappingJson,
                        cameraName = state.CameraName,
                        useBackground = state.UseBackground,
                        modelPath = state.ModelPath,
                        modelName = string.IsNullOrWhiteSpace(state.ModelPath)
                            ? null
                            : Path.GetFileName(state.ModelPath).Replace(".model3.json", "", StringComparison.OrdinalIgnoreCase),
                        backgroundPath = state.BackgroundPath,
                        backgroundName = string.IsNullOrWhiteSpace(state.BackgroundPath)
                            ? null
                            : Path.GetFileName(state.BackgroundPath),
                    },
                });
                // The plugin is looked up before branching so the hide path can use it. If no
                // plugin is found, hiding is a no-op.
                var plugin = FindAggregatorPlugin("virtual-live", "default");
                if (state.IsVisible)
                {
                    // The factory builds the plugin item when needed. The last argument is true
                    // only when the last command was an explicit Show. A false result stops before
                    // the overlay is touched.
                    if (!ShowAggregatorPlugin(
                            plugin,
                            () => new AggregatorPluginItem("virtual-live", "default", L("workspace.virtual_live"), true),
                            payload,
                            state.LastCommandKind == VirtualLiveDisplayCommandKind.Show))
                    {
                        return;
                    }
                }
                else
                {
                    plugin?.SetVisible(false);
                }

                // The overlay process is started only on a hidden-to-visible transition, so a
                // closed overlay is not relaunched by every routine update.
                if (mayStartOverlay && state.IsVisible &&
                    (_overlayProcess is null || _overlayProcess.HasExited))
                {
                    StartOverlay();
                }
                // If no overlay is running, for example because starting failed or the state is a
                // hide, there is nothing to send.
                if (_overlayProcess is null || _overlayProcess.HasExited) return;
                await SendOverlayCommandWithRetryAsync(
                    "message",
                    payload,
                    TimeSpan.FromSeconds(2));
            }
            catch (Exception e)
            {
                // Every failure is logged and swallowed, so the drain loop keeps running for later
                // states.
                RalnoVikLog.Write("virtual-live", "aggregator update failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
        // Open the barrage-controlled game window from the toolbar popup menu. The window is lazily
        // created on first use and reused until it is closed; a still-running game is passed in so the
        // window can re-attach to it.
        private void BarrageGameButton_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar button opens the window attached to the main window. The shortcut path
            // opens it detached.
            OpenBarrageGame(independent: false);
        }

        private void OpenBarrageGame(bool independent)
        {
            // Card visibility is permission-gated; opening remains identity-gated and still requires a
            // fresh launch authorization from the server.
            if (string.IsNullOrWhiteSpace(_accessToken) || string.IsNullOrWhiteSpace(_platformUser))
            {
                return;
            }
            if (_barrageGameWindow is null)
            {
                // The window receives both the current token and a token provider, so later calls
                // can obtain a newer token.
                _barrageGameWindow = new BarrageGameWindow(
                    LaunchGameAsync,
                    HandleInvalidGameCatalogSessionAsync,
                    IsTrackedGameAlive() ? _trackedGameId : null,
                    _accessToken,
                    _platformUser,
                    GetCurrentAccessTokenAsync);
                _barrageGameWindow.Closed += (_, _) => _barrageGameWindow = null;
            }
            if (independent)
            {
                _barrageGameWindow.DetachFromMainWindow();
            }
            _barrageGameWindow.Activate();
            // Catalog refresh and the notice start after Activate without being awaited, so the
            // window appears while they load.
            _ = _barrageGameWindow.RefreshCatalogAsync();
            _ = _barrageGameWindow.ShowMarketingNoticeAsync();
        }
        internal void OpenBarrageGameShortcut()
        {
            if (BarrageGameButton.Visibility != Visibility.Visible)
            {
                return;
            }

            OpenBarrageGame(independent: true);
        }

        private async Task HandleInvalidGameCatalogSessionAsync()
        {
            // The game window is closed and forgotten before the main window handles the invalid
            // session.
            _barrageGameWindow?.Close();
            _barrageGameWindow = null;
            if (App.MainWindowRef is MainWindow window)
            {
                await window.HandleInvalidSessionAsync();
            }
        }

        // Launch a catalog item from the barrage-controlled game window once the server catalog still
        // authorizes it, track its process and report the running game to the live session.
        private async Task LaunchGameAsync(GameCatalogItem game)
        {
            // The name uses the Local\ namespace, so the lock is shared by every process in the
            // same session. This keeps two instances from launching at once.
            using var launchMutex = new Mutex(false, "Local\\RalnoVik.BarrageGameLaunch.v1");
            var mutexHeld = false;
            try
            {
                try
                {
                    // A zero timeout never waits: if another holder owns the mutex, the launch
                    // fails at once with the already-running error.
                    mutexHeld = launchMutex.WaitOne(TimeSpan.Zero);
                }
                catch (AbandonedMutexException)
                {
                    // The lock has no protected payload, so abandonment can safely grant ownership.
                    mutexHeld = true;
                }
                if (!mutexHeld)
                {
                    throw new InvalidOperationException(App.Localization.Get("game.error.already_running"));
                }

                // Tracked state is reconciled with the processes actually running before the alive
                // check.
                ReconcileRunningGames(_gameInstaller.FindRunningGames(), false);
                if (IsTrackedGameAlive())
                {
                    // A different active game rejects the launch. The same game falls through and
                    // is restarted.
                    if (!string.Equals(_trackedGameId, game.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        RalnoVikLog.Write(
                            "game",
                            "launch rejected: another game is active requested="
                                + game.Id
                                + " active="
                                + _trackedGameId);
                        throw new InvalidOperationException(App.Localization.Get("game.error.already_running"));
                    }

                    // Relaunching the active game kills the current instance and waits for it to
                    // exit first.
                    await StopTrackedGameForRestartAsync(game.Id);
                }

                // The account is captured before the catalog await, so a switch of _platformUser
                // during the fetch is caught by the check below.
                var launchAccount = _platformUser;
                using var catalogClient = new GameCatalogClient(
                    _accessToken,
                    launchAccount,
                    tokenProvider: GetCurrentAccessTokenAsync);
                // The catalog is fetched again at launch, so an item no longer authorized since
                // the window loaded is refused.
                var latestCatalog = await catalogClient.GetGamesAsync(_shutdown.Token);
                // SingleOrDefault throws if the catalog lists the same id twice.
                var authorizedGame = latestCatalog.SingleOrDefault(x => x.Id == game.Id);
                // The launch proceeds only if the game is still listed, has a delivery policy, the
                // account is unchanged, and the page is not disposed.
                if (authorizedGame is null ||
                    WebSocketDeliveryPolicy.FromLaunchCatalog(authorizedGame) is null ||
                    string.IsNullOrWhiteSpace(launchAccount) ||
                    launchAccount != _platformUser ||
                    _disposed)
                {
                    throw new InvalidOperationException("当前账号未获准启动此游戏。");
                }
                // Keep the lease in a pending non-live state until the launched process is tracked.
                _allocationContext?.SetState("unknown");
                Process process;
                try
                {
                    process = _gameInstaller.Launch(game);
                }
                catch
                {
                    // The restart path does not clear the external URL, so a failed launch clears
                    // it here to avoid leaving the previous game's URL in place.
                    Volatile.Write(ref _activeGameExternalSiteUrl, null);
                    throw;
                }
                // TrackGameProcess increments _gameProcessGeneration, so the value read on the
                // next lines is the new game's generation.
                TrackGameProcess(
                    process,
                    game.Id,
                    process.StartTime,
                    false,
                    game.ExternalSiteUrl);
                _platformLaunch = (authorizedGame, _gameProcessGeneration, launchAccount);
                // The report is not awaited. It carries this generation so it can skip itself if
                // the game exits before the report lock is acquired.
                _ = ReportGameLiveAsync(game, process.Id, _gameProcessGeneration);
            }
            finally
            {
                // Release happens only when the mutex was acquired, because releasing an unowned
                // mutex throws.
                if (mutexHeld)
                {
                    launchMutex.ReleaseMutex();
                }
            }
        }

        private async Task StopTrackedGameForRestartAsync(string gameId)
        {
            // Nothing happens unless a process is tracked and it belongs to the requested game.
            if (_gameProcess is not { } process ||
                !string.Equals(_trackedGameId, gameId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _allocationContext?.SetState("unknown");
            // Invalidate old timers, then wait for exit before launching the refreshed runtime.
            _gameProcessGeneration++;
            // Fields are cleared before the await, so the old process's Exited handler sees a
            // generation mismatch and only disposes.
            _gameProcess = null;
            _trackedGameId = null;
            _trackedGameStartTime = DateTime.MinValue;
            EndGameBillingSession($"game restart requested gameId={gameId}");
            ResetGameBalance();
            try
            {
                if (!process.HasExited)
                {
                    // The whole tree is killed, then the method waits up to 10 seconds or until
                    // shutdown.
                    process.Kill(entireProcessTree: true);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        _shutdown.Token,
                        timeout.Token);
                    await process.WaitForExitAsync(linked.Token);
                }
            }
            catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
            {
                // A timeout, as distinct from shutdown, becomes the restart-timeout error, which
                // propagates out of LaunchGameAsync and aborts the launch.
                throw new InvalidOperationException(App.Localization.Get("game.error.restart_timeout"));
            }
            finally
            {
                // The process is always disposed, because _gameProcess no longer refers to it.
                process.Dispose();
            }
        }

        private async Task ReportGameLiveAsync(
            GameCatalogItem game,
            int processId,
            int generation)
        {
            // Reporting happens only while live publishing is active. The captured generation and
            // cancellation are rechecked after each wait.
            if (!TryGetLivePublishingContext(
                out var liveGeneration,
                out var liveCancellation))
            {
                return;
            }
            // Fields are snapshotted before any await, so one report uses a consistent identity.
            var token = _accessToken;
            var tiktokId = _boundTikTokId;
            var client = _liveStartClient;
            if (string.IsNullOrWhiteSpace(token) ||
                string.IsNullOrWhiteSpace(tiktokId) ||
                client is null)
            {
                RalnoVikLog.Write("game-live-start", $"skipped gameId={game.Id}: live identity unavailable");
                return;
            }
            // One request number per report is included in both the success and failure logs.
            var requestNo = CompanionLiveStartClient.CreateRequestNo(DateTimeOffset.UtcNow, Guid.NewGuid());
            try
            {
                // Start and stop reports are serialized, so they are sent to the service one at a
                // time in the order they win the lock.
                await _liveStartReportLock.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                CompanionLiveStartResult result;
                try
                {
                    // Work can queue across stop/start cycles. Let only the exact live generation report.
                    if (!IsLivePublishingCurrent(liveGeneration, liveCancellation) ||
                        generation != _gameProcessGeneration ||
                        !string.Equals(_trackedGameId, game.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        RalnoVikLog.Write(
                            "game-live-start",
                            $"skipped stale report gameId={game.Id} processId={processId} generation={generation} currentGeneration={_gameProcessGeneration}");
                        return;
                    }
                    // The URL is read at send time, after the staleness checks.
                    var gameUrl = Volatile.Read(in _activeGameExternalSiteUrl);
                    result = await ReportCompanionStreamStateAsync(
                        client,
                        token,
                        tiktokId,
                        requestNo,
                        liveGeneration,
                        liveCancellation,
                        gameUrl,
                        false).ConfigureAwait(false);
                    // If live publishing ended during the call, the result is not logged.
                    if (!IsLivePublishingCurrent(liveGeneration, liveCancellation)) return;
                    RalnoVikLog.Write(
                        "game-live-start",
                        $"acknowledged gameId={game.Id} processId={processId} generation={generation} liveId={result.Id} alreadyActive={result.AlreadyActive} nextHeartbeatAt={_nextLiveStartHeartbeatAtUtc:O} workerUrlRefreshAt={_nextPlaybackUrlRefreshAtUtc:O} gameUrl={(gameUrl is null ? "none" : gameUrl.Host)} requestNo={requestNo}");
                }
                finally
                {
                    _liveStartReportLock.Release();
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failure after live publishing ended is ignored. Otherwise a heartbeat retry is
                // scheduled so the state is sent again later.
                if (!IsLivePublishingCurrent(liveGeneration, liveCancellation))
                {
                    return;
                }
                ScheduleLiveStartHeartbeatRetry();
                RalnoVikLog.Write(
                    "game-live-start",
                    $"failed gameId={game.Id} processId={processId} generation={generation}; heartbeatRetryAt={_nextLiveStartHeartbeatAtUtc:O}: {ex.GetType().Name}: {ex.Message} requestNo={requestNo}");
            }
        }

        private async Task ReportGameStoppedLiveAsync(int generation)
        {
            if (!TryGetLivePublishingContext(
                out var liveGeneration,
                out var liveCancellation))
            {
                return;
            }
            var token = _accessToken;
            var tiktokId = _boundTikTokId;
            var client = _liveStartClient;
            if (string.IsNullOrWhiteSpace(token) ||
                string.IsNullOrWhiteSpace(tiktokId) ||
                client is null)
            {
                RalnoVikLog.Write("game-live-stop", "skipped: live identity unavailable");
                return;
            }
            var requestNo = CompanionLiveStartClient.CreateRequestNo(DateTimeOffset.UtcNow, Guid.NewGuid());
            try
            {
                await _liveStartReportLock.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                CompanionLiveStartResult result;
                try
                {
                    // The stop report is skipped if a newer game has been tracked or a URL set
                    // since the exit. This keeps it from overwriting a newer start report.
                    if (!IsLivePublishingCurrent(liveGeneration, liveCancellation) ||
                        generation != _gameProcessGeneration ||
                        _gameProcess is not null ||
                        Volatile.Read(in _activeGameExternalSiteUrl) is not null)
                    {
                        RalnoVikLog.Write(
                            "game-live-stop",
                            $"skipped stale report generation={generation} currentGeneration={_gameProcessGeneration}");
                        return;
                    }
                    // A null game URL reports that no game is running.
                    result = await ReportCompanionStreamStateAsync(
                        client,
                        token,
                        tiktokId,
                        requestNo,
                        liveGeneration,
                        liveCancellation,
                        null,
                        false).ConfigureAwait(false);
                    if (!IsLivePublishingCurrent(liveGeneration, liveCancellation)) return;
                    RalnoVikLog.Write(
                        "game-live-stop",
                        $"acknowledged generation={generation} liveId={result.Id} alreadyActive={result.AlreadyActive} nextHeartbeatAt={_nextLiveStartHeartbeatAtUtc:O} workerUrlRefreshAt={_nextPlaybackUrlRefreshAtUtc:O} gameUrl=empty requestNo={requestNo}");
                }
                finally
                {
                    _liveStartReportLock.Release();
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (!IsLivePublishingCurrent(liveGeneration, liveCancellation))
                {
                    return;
                }
                // As with start reports, failure falls back to the next heartbeat retry.
                ScheduleLiveStartHeartbeatRetry();
                RalnoVikLog.Write(
                    "game-live-stop",
                    $"failed generation={generation}; heartbeatRetryAt={_nextLiveStartHeartbeatAtUtc:O}: {ex.GetType().Name}: {ex.Message} requestNo={requestNo}");
            }
        }
    }
}
