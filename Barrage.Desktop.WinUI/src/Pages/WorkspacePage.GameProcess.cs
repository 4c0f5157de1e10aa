/*
 * Tracks the one game process this page owns. _gameProcessGeneration is incremented on every
 * claim, release, restart and shutdown, so late exit events, balance loops and reports from an
 * earlier game see a mismatch and stop. TrackGameProcess claims a process and starts the wallet
 * balance load. HandleGameExited, ReleaseTrackedGameProcess and StopGamesForApplicationShutdown
 * clear the tracked fields, and the shutdown path also terminates the tracked game and any others
 * the installer finds. Balance state sits under _gameBalanceGate: a baseline load retries with
 * backoff until it succeeds, then a two-second loop applies server balances only when the
 * projection policy allows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI.Pages
{
    public sealed partial class WorkspacePage
    {
        private void TrackGameProcess(
            Process process,
            string gameId,
            DateTime startTime,
            bool manuallyDetected,
            Uri? externalSiteUrl = null)
        {
            // The pre-increment gives this claim a generation that differs from every handler and
            // loop of earlier games.
            var generation = ++_gameProcessGeneration;
            _gameProcess = process;
            _trackedGameId = gameId;
            // The state is "game" with the id as lease only when gameId parses as a non-empty GUID
            // in D format. For a non-GUID id such as "chess", TryParseExact leaves lease as
            // Guid.Empty, giving "unknown" with a null lease.
            _allocationContext?.SetState(
                Guid.TryParseExact(gameId, "D", out var lease) && lease != Guid.Empty
                    ? "game"
                    : "unknown",
                lease == Guid.Empty ? null : lease.ToString("D"));
            Volatile.Write(ref _activeGameExternalSiteUrl, externalSiteUrl);
            _trackedGameStartTime = startTime;
            _barrageGameWindow?.SetActiveGame(gameId);
            // Exited is raised on a worker thread; the handler marshals to the UI thread, where the
            // tracked fields and the game window are touched.
            process.Exited += CreateGameExitedHandler(process, generation);
            // The handler is attached before events are enabled, so an exit right after enabling
            // is not missed.
            process.EnableRaisingEvents = true;
            RalnoVikLog.Write("game-guard", $"active game claimed gameId={gameId} pid={process.Id} start={startTime:O} manual={manuallyDetected} gameUrl={(externalSiteUrl is null ? "none" : externalSiteUrl.Host)}");
            // The balance load is tied to this generation, so it stops once another claim or
            // release moves the counter.
            StartGameBalanceLoad(generation);
        }

        private void HandleGameExited(Process process, int generation, EventHandler exitedHandler)
        {
            // The handler detaches itself first, so it runs at most once per process.
            process.Exited -= exitedHandler;
            // An exit from a stale generation, a replaced process or a disposed page only frees
            // the handle.
            if (_disposed || generation != _gameProcessGeneration || process != _gameProcess)
            {
                process.Dispose();
                return;
            }
            try
            {
                // ExitCode can throw, so the exit log is guarded and cleanup still runs. Duration
                // is local now minus the recorded start time.
                RalnoVikLog.Game("game-exit", $"gameId={_trackedGameId} pid={process.Id} exitCode={process.ExitCode} startedAt={_trackedGameStartTime:O} durationSeconds={(DateTime.Now - _trackedGameStartTime).TotalSeconds:0}");
            }
            catch (Exception ex)
            {
                RalnoVikLog.Game("game-exit", $"exit status unavailable: {ex.Message}");
            }
            _gameProcess = null;
            _trackedGameId = null;
            Volatile.Write(ref _activeGameExternalSiteUrl, null);
            // A natural exit sets "entertainment", whereas release, restart and shutdown set
            // "unknown".
            _allocationContext?.SetState("entertainment");
            _trackedGameStartTime = DateTime.MinValue;
            EndGameBillingSession($"game process exited generation={generation}");
            ResetGameBalance();
            process.Dispose();
            _barrageGameWindow?.SetActiveGame(null);
            // The stop report carries this generation and is skipped if another game was tracked
            // in the meantime.
            _ = ReportGameStoppedLiveAsync(generation);
        }

        private void ReleaseTrackedGameProcess()
        {
            _allocationContext?.SetState("unknown");
            // This drops tracking without killing the process. Bumping the generation invalidates
            // its exit handler and balance loops.
            _gameProcessGeneration++;
            ResetGameBalance();
            var process = Interlocked.Exchange(ref _gameProcess, null);
            _trackedGameId = null;
            Volatile.Write(ref _activeGameExternalSiteUrl, null);
            _trackedGameStartTime = DateTime.MinValue;
            process?.Dispose();
        }

        private void StopGamesForApplicationShutdown()
        {
            _allocationContext?.SetState("unknown");
            _gameProcessGeneration++;
            // No game session survives RalnoVik itself. End the billing session before any game
            // process is terminated below.
            EndGameBillingSession("application shutdown");
            ResetGameBalance();
            // Process ids already handled are collected, so a game that is both tracked and found
            // by the scan is terminated once.
            var terminatedProcessIds = new HashSet<int>();

            var tracked = Interlocked.Exchange(ref _gameProcess, null);
            var trackedId = _trackedGameId;
            _trackedGameId = null;
            Volatile.Write(ref _activeGameExternalSiteUrl, null);
            _trackedGameStartTime = DateTime.MinValue;
            if (tracked is not null)
            {
                // "tracked" labels the log entry when no game id was recorded.
                TerminateGameForApplicationShutdown(tracked, trackedId ?? "tracked", terminatedProcessIds);
            }

            try
            {
                // A scan failure is only logged, since the tracked game was already handled above.
                foreach (var running in _gameInstaller.FindRunningGames())
                {
                    TerminateGameForApplicationShutdown(running.Process, running.GameId, terminatedProcessIds);
                }
            }
            catch (Exception ex)
            {
                RalnoVikLog.Write(
                    "game-shutdown",
                    $"running game scan failed: {ex.GetType().Name}: {ex.Message}");
            }

            _barrageGameWindow?.SetActiveGame(null);
        }

        private static void TerminateGameForApplicationShutdown(
            Process process,
            string gameId,
            ISet<int> terminatedProcessIds)
        {
            var processId = 0;
            try
            {
                processId = process.Id;
                // A duplicate pid returns early, but the finally block still disposes this Process
                // instance.
                if (!terminatedProcessIds.Add(processId)) return;
                var stopped = GameProcessTermination.TerminateTree(process, TimeSpan.FromSeconds(2));
                RalnoVikLog.Write(
                    "game-shutdown",
                    stopped
                        ? $"game process tree terminated gameId={gameId} pid={processId}"
                        : $"game process already exited gameId={gameId} pid={processId}");
            }
            catch (Exception ex)
            {
                RalnoVikLog.Write(
                    "game-shutdown",
                    $"game termination failed gameId={gameId} pid={processId}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                process.Dispose();
            }
        }

        private bool IsTrackedGameAlive()
        {
            var process = _gameProcess;
            if (process is null)
            {
                return false;
            }

            try
            {
                // The process is alive only if it has not exited and its start time still matches
                // the one recorded at tracking.
                return !process.HasExited && process.StartTime == _trackedGameStartTime;
            }
            catch
            {
                // Any failure to query the process drops tracking and reports it as not alive.
                ReleaseTrackedGameProcess();
                return false;
            }
        }

        private void StartGameBalanceLoad(int generation)
        {
            lock (_gameBalanceGate)
            {
                // Resetting under the gate and replacing the load task means an older load notices
                // the generation change and returns without writing.
                _gameBalanceGeneration = generation;
                _gameBalanceReady = false;
                _gameBalance = 0;
                _pendingProjectedChargeIds.Clear();
                _gameBalanceRefreshDeferredLogged = false;
                _gameBalanceLoadTask = LoadGameBalanceUntilReadyAsync(generation);
            }
        }

        private async Task EnsureGameBalanceReadyAsync(int generation)
        {
            Task loadTask;
            lock (_gameBalanceGate)
            {
                // A balance that is already loaded for this generation returns immediately.
                if (_gameBalanceReady && _gameBalanceGeneration == generation)
                {
                    return;
                }

                // A load is started if none exists or the current one belongs to another
                // generation. The gate is re-entrant, so the nested lock is fine.
                if (_gameBalanceGeneration != generation || _gameBalanceLoadTask is null)
                {
                    StartGameBalanceLoad(generation);
                }
                loadTask = _gameBalanceLoadTask!;
            }
            // The load is awaited outside the lock so other balance updates are not blocked.
            await loadTask;
            lock (_gameBalanceGate)
            {
                // A load can end without a balance, for example on shutdown or a generation
                // change, and callers then get an exception.
                if (!_gameBalanceReady || _gameBalanceGeneration != generation)
                {
                    throw new InvalidOperationException("The game coin balance is unavailable.");
                }
            }
        }

        private async Task LoadGameBalanceUntilReadyAsync(int generation)
        {
            var retryDelay = TimeSpan.FromSeconds(1);
            // The loop retries until a baseline loads, shutdown begins, or the game generation
            // moves on.
            while (!_shutdown.IsCancellationRequested && generation == _gameProcessGeneration)
            {
                // With no platform user the loop only waits and retries.
                if (!string.IsNullOrWhiteSpace(_platformUser))
                {
                    try
                    {
                        var refreshedBalance = await GetGameWalletBalanceAsync(_shutdown.Token)
                            .ConfigureAwait(false);
                        lock (_gameBalanceGate)
                        {
                            if (generation != _gameProcessGeneration || generation != _gameBalanceGeneration)
                            {
                                return;
                            }
                            _gameBalance = refreshedBalance;
                            _pendingProjectedChargeIds.Clear();
                            _gameBalanceRefreshDeferredLogged = false;
                            _gameBalanceReady = true;
                        }
                        if (App.MainWindowRef is MainWindow shellWindow)
                        {
                            shellWindow.BeginProjectedBalance(refreshedBalance);
                        }
                        RalnoVikLog.Write("game-balance", $"baseline loaded generation={generation}");
                        DrainPendingGameGiftsAsync(generation);
                        // The periodic refresh starts only after a baseline exists.
                        _ = RefreshGameBalanceAsync(generation);
                        return;
                    }
                    catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        RalnoVikLog.Write(
                            "game-balance",
                            $"baseline load failed, retrying: {ex.GetType().Name}: {ex.Message}");
                    }
                }

                try
                {
                    await Task.Delay(retryDelay, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // The backoff doubles up to 10 seconds: 1, 2, 4, 8, 10, 10…
                retryDelay = TimeSpan.FromSeconds(Math.Min(retryDelay.TotalSeconds * 2, 10));
            }
        }

        private async Task RefreshGameBalanceAsync(int generation)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // The loop ends as soon as a newer game generation exists.
                if (generation != _gameProcessGeneration)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(_platformUser))
                {
                    continue;
                }
                try
                {
                    var refreshedBalance = await GetGameWalletBalanceAsync(_shutdown.Token)
                        .ConfigureAwait(false);
                    var changed = false;
                    var pendingProjectedCharges = 0;
                    var shouldLogDeferred = false;
                    lock (_gameBalanceGate)
                    {
                        if (generation != _gameProcessGeneration || generation != _gameBalanceGeneration)
                        {
                            return;
                        }
                        pendingProjectedCharges = _pendingProjectedChargeIds.Count;
                        // The policy decides from the count of unsettled projected charges whether
                        // the server value may replace the local one. Otherwise the refresh is
                        // deferred and logged once per deferral stretch.
                        if (GameBalanceProjectionPolicy.ShouldApplyRemoteBalance(pendingProjectedCharges))
                        {
                            _gameBalance = refreshedBalance;
                            _gameBalanceReady = true;
                            _gameBalanceRefreshDeferredLogged = false;
                            changed = true;
                        }
                        else if (!_gameBalanceRefreshDeferredLogged)
                        {
                            _gameBalanceRefreshDeferredLogged = true;
                            shouldLogDeferred = true;
                        }
                    }
                    if (changed && App.MainWindowRef is MainWindow shellWindow)
                    {
                        shellWindow.UpdateProjectedBalance(refreshedBalance);
                    }
                    else if (shouldLogDeferred)
                    {
                        RalnoVikLog.Write(
                            "game-balance",
                            $"remote refresh deferred while projected deductions are unsettled pending={pendingProjectedCharges}");
                    }
                    // Pending gifts are drained on every successful tick, whether or not the
                    // balance was applied.
                    DrainPendingGameGiftsAsync(generation);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Refresh failures log only the exception type, and the loop continues on the
                    // next tick.
                    RalnoVikLog.Write(
                        "game-balance",
                        $"refresh failed: {ex.GetType().Name}");
                }
            }
        }
    }
}
