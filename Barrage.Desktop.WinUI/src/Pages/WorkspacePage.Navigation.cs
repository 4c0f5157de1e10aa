/*
 * Handles the page's navigation and health reporting. `NavigateAsync` points the TikTok WebView at
 * a room and returns once navigation begins. A timer tick logs transport counters and calls
 * `RefreshDiagnosticHealth`. That method builds snapshots on the calling thread, then on a
 * background task gathers gift-store diagnostics, evaluates alerts, archives the results and posts
 * the top alert back to the UI. Switch-webcast requests are moved onto the dispatcher under the
 * handshake gate, and their reply carries a balance only for the active game connection. The bound
 * TikTok id is started automatically at most once per workspace.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using System.Linq;
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Barrage.Capture;
using Barrage.Desktop.Presentation;
using Barrage.Protocol;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    /// <summary>
    /// Returns when navigation starts, not when it finishes. Cancelling stops only the wait, not
    /// the navigation.
    /// </summary>
    public async Task NavigateAsync(Uri uri, CancellationToken cancellationToken)
    {
        RalnoVikLog.Write("nav", $"NavigateAsync uri={uri}");
        // Hold the caller until the WebView2 begins navigating to the new uri.
        var navStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await RunOnUiAsync(() =>
        {
            // Shows the path text after its last '@'. For example, "/@name/live" shows
            // "name/live", and a path with no '@' is shown whole.
            RoomStatusText.Text = uri.AbsolutePath.Split('@').LastOrDefault() ?? uri.Host;
            StatusInfoBar.Title = L("workspace.status.switching");
            StatusInfoBar.Message = uri.ToString();
            TypedEventHandler<CoreWebView2, CoreWebView2NavigationStartingEventArgs>? starting = null;
            // The handler removes itself so it completes the task only once. It is declared as
            // null first so the lambda can refer to itself.
            starting = (_, _) =>
            {
                CoreWebView2.NavigationStarting -= starting;
                navStarted.TrySetResult();
            };
            CoreWebView2.NavigationStarting += starting;
            // The handler is attached before `Source` is assigned, so the event cannot fire before
            // anyone is listening.
            TikTokWebView.Source = uri;
            RalnoVikLog.Write("nav", "Source assigned, awaiting NavigationStarting");
        }).ConfigureAwait(false);
        await navStarted.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        RalnoVikLog.Write("nav", "NavigationStarting fired, NavigateAsync returning");
    }

    /// <summary>
    /// Refreshes health, then logs one line of transport counters. A missing value appears as 0,
    /// and a missing timestamp or path as "-".
    /// </summary>
    private void OnHealthTimerTick(DispatcherQueueTimer sender, object? args)
    {
        RefreshDiagnosticHealth();
        var diagnostics = _devToolsTransport?.GetDiagnostics();
        var health =
            $"browserPid={_core?.BrowserProcessId ?? 0} " +
            $"network={diagnostics?.NetworkEnabled} wsCreated={diagnostics?.WebSocketCreated ?? 0} " +
            $"liveMatched={diagnostics?.LiveEndpointMatched ?? 0} activeLiveWs={diagnostics?.ActiveLiveWebSockets ?? 0} " +
            $"wsClosed={diagnostics?.LiveWebSocketClosed ?? 0} wsErrors={diagnostics?.LiveWebSocketFrameErrors ?? 0} " +
            $"loadingFailures={diagnostics?.LiveLoadingFailures ?? 0} " +
            $"lastWsCreateSec={AgeSeconds(diagnostics?.LastLiveWebSocketCreatedAt)} " +
            $"lastWsFrameSec={AgeSeconds(diagnostics?.LastLiveWebSocketFrameAt)} " +
            $"lastWsCloseSec={AgeSeconds(diagnostics?.LastLiveWebSocketClosedAt)} " +
            $"lastWsErrorSec={AgeSeconds(diagnostics?.LastLiveWebSocketFrameErrorAt)} " +
            $"lastFetchSec={AgeSeconds(diagnostics?.LastFetchResponseAt)} " +
            $"lastLoadingFailureSec={AgeSeconds(diagnostics?.LastLiveLoadingFailureAt)} " +
            $"fetchMatched={diagnostics?.FetchResponsesMatched ?? 0} " +
            $"bodies={diagnostics?.ResponseBodiesCaptured ?? 0} frames={diagnostics?.FramesDispatched ?? 0} " +
            $"wsPath={diagnostics?.LastWebSocketPath ?? "-"} responsePath={diagnostics?.LastResponsePath ?? "-"} " +
            $"error={diagnostics?.LastError ?? "-"}";
        RalnoVikLog.Write("health", health);
    }

    internal void RefreshDiagnosticHealth()
    {
        // One refresh at a time: ticks that arrive while a background evaluation is still running
        // are skipped. The flag is released either in the synchronous catch or in the background
        // finally.
        if (_disposed || Interlocked.Exchange(ref _diagnosticHealthRunning, 1) != 0)
        {
            return;
        }
        object snapshot;
        object runtime;
        try
        {
            // These reads happen on the calling thread before the work moves to the thread pool.
            var capture = _workspace?.GetDiagnostics();
            var webSocket = _webSocketServer.GetDiagnostics();
            snapshot = new
            {
                capture,
                transport = _devToolsTransport?.GetDiagnostics(),
                webSocket,
                gameEvents = GameEventDiagnostics.Snapshot(),
                trackedGameId = _trackedGameId,
                gameProcessId = _gameProcess?.Id,
                trackedGameStartTime = _trackedGameStartTime,
                activeConnectionId = _activeGameConnectionId,
                balanceReady = _gameBalanceReady,
                creditReady = _creditStatusReady,
                tiktokPageLive = _tiktokPageWasLive
            };
            // The same readings under the names DesktopHealthMonitor.Evaluate reads.
            runtime = new
            {
                Workspace = capture is null ? null : new { PipelineDepth = capture.PipelineMetrics.CurrentDepth, capture.DecodeLoopError },
                LocalSockets = webSocket,
                Live = _tiktokPageWasLive,
                GameId = _trackedGameId
            };
            // The raw snapshot is archived first, and the background step later replaces it with
            // the evaluated version.
            DesktopDiagnosticArchive.UpdateHealth(snapshot);
        }
        catch (Exception exception)
        {
            // The background task never starts after a synchronous failure, so the flag must be
            // released here.
            Interlocked.Exchange(ref _diagnosticHealthRunning, 0);
            RalnoVikLog.Game("health-error", exception.ToString());
            return;
        }
        _diagnosticHealthTask = Task.Run(async () =>
        {
            try
            {
                var uploads = await _giftUploadDispatcher.GetDiagnosticsAsync(_shutdown.Token);
                var pending = await _pendingGameGiftStore.GetDiagnosticsAsync(_shutdown.Token);
                var delivery = await _gameGiftDelivery.GetDiagnosticsAsync(_shutdown.Token);
                var evidence = new
                {
                    Runtime = runtime,
                    Billing = uploads,
                    PendingGameGifts = SummarizePendingGameGifts(pending),
                    snapshot,
                    delivery
                };
                // Log maintenance runs before evaluation, so the available-disk figure read next
                // reflects it.
                RalnoVikLog.Maintain();
                var alerts = _diagnosticHealthMonitor.Evaluate(
                    evidence,
                    AlvaZo.Diagnostics.DiagnosticLogStore.AvailableDiskBytes,
                    GameEventDiagnostics.LastSourceAt,
                    DateTimeOffset.UtcNow);
                DesktopDiagnosticArchive.UpdateHealth(new
                {
                    health = evidence,
                    alerts,
                    availableDiskBytes = AlvaZo.Diagnostics.DiagnosticLogStore.AvailableDiskBytes
                });
                RalnoVikLog.Game("health", JsonSerializer.Serialize(new { health = evidence, alerts }));
                // Alerts are shown on the UI thread because the InfoBar cannot be touched from the
                // thread pool.
                _ = DispatcherQueue.TryEnqueue(() => ShowDiagnosticAlert(alerts));
                // Pruning runs at most once an hour. The next time is set before pruning, so a
                // failed prune is not retried until the hour has passed.
                if (DateTimeOffset.UtcNow >= _nextDiagnosticHistoryCleanup)
                {
                    _nextDiagnosticHistoryCleanup = DateTimeOffset.UtcNow.AddHours(1);
                    await _giftUploadDispatcher.PruneTerminalHistoryAsync(_shutdown.Token);
                    await _pendingGameGiftStore.PruneDeliveredHistoryAsync(_shutdown.Token);
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                RalnoVikLog.Game("health-error", exception.ToString());
            }
            finally
            {
                Interlocked.Exchange(ref _diagnosticHealthRunning, 0);
            }
        });
    }

    private void ShowDiagnosticAlert(System.Collections.Generic.IReadOnlyList<string> alerts)
    {
        if (_disposed) return;
        // Picks one category in priority order: disk, send, billing, capture. For example, alerts
        // {"billing-x", "disk-low"} show "disk". No match yields null and closes the bar.
        var active = alerts.Contains("disk-low") ? "disk"
            : alerts.Any(a => a.StartsWith("game-send-")) ? "send"
            : alerts.Any(a => a.StartsWith("billing-")
                || a.StartsWith("gift-replay-")) ? "billing"
            : alerts.Any(a => a is "DecodeLoopError" or "PublishLoopError" or "capture-queue-backlog")
                ? "capture"
            : null;
        // Skips unchanged states so the bar is not reopened or rewritten on every tick.
        if (active == _displayedDiagnosticAlert) return;
        _displayedDiagnosticAlert = active;
        DiagnosticInfoBar.IsOpen = active is not null;
        if (active is not null)
        {
            DiagnosticInfoBar.Message = L($"workspace.diagnostics.{active}");
        }
    }

    /// <summary>
    /// The pending-gift store reports a row per delivered state; the monitor reads the undelivered
    /// gifts' count and oldest creation time.
    /// </summary>
    internal static object SummarizePendingGameGifts(object storeRows)
    {
        // Serialises the rows to JSON and takes the first one whose `delivered` is false. Each row
        // it reads must have `delivered`, `count` and `oldest` properties.
        var waiting = JsonSerializer.SerializeToElement(storeRows).EnumerateArray()
            .FirstOrDefault(row => !row.GetProperty("delivered").GetBoolean());
        // With no undelivered row, `FirstOrDefault` gives a default element whose kind is
        // Undefined, so the count falls back to zero.
        return waiting.ValueKind == JsonValueKind.Object
            ? new { Count = waiting.GetProperty("count").GetInt64(), OldestCreatedAt = waiting.GetProperty("oldest").GetString() }
            : new { Count = 0L, OldestCreatedAt = (string?)null };
    }

    private static string AgeSeconds(DateTimeOffset? timestamp)
    {
        // Whole seconds, truncated. For example, 12.7 s ago gives "12", and a future timestamp is
        // clamped to "0".
        return timestamp is null
            ? "-"
            : Math.Max(0, (long)(DateTimeOffset.UtcNow - timestamp.Value).TotalSeconds)
                .ToString();
    }

    /// <summary>
    /// Automatically apply the credential-bound TikTok ID once per workspace.
    /// </summary>
    private async Task StartInitialWebcastAsync()
    {
        if (_startupWebcastAttempted)
        {
            return;
        }
        // The flag is set before any await or check, so a skipped or failed start is never
        // retried.
        _startupWebcastAttempted = true;
        if (string.IsNullOrWhiteSpace(_boundTikTokId))
        {
            RalnoVikLog.Write("switch", "automatic start skipped: account has no TikTok ID");
            return;
        }

        try
        {
            RalnoVikLog.Write("switch", $"automatic start userName={_boundTikTokId}");
            await SwitchWebcastAsync(_boundTikTokId);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write(
                "switch",
                $"automatic start FAILED: {exception.GetType().Name}: {exception.Message}");
            StatusInfoBar.Title = L("workspace.capture.auto_start_failed");
            StatusInfoBar.Message = exception.Message;
        }
    }

    /// <summary>
    /// `TryEnqueue` returns false once the dispatcher is shutting down. The caller then receives
    /// the localised "closing" error instead of waiting forever.
    /// </summary>
    private Task OnSwitchWebcastRequestedAsync(
        SwitchWebcastRequestedEventArgs args)
    {
        /*
         * Marshal the switch into the WinUI dispatcher. The returned task
         * completes only after the result data has been assigned.
         */
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
        {
            // Serialize against the handshake gate and hold it through the
            // result-data assignment below.
            await _gameHandshakeGate.WaitAsync();
            try
            {
                var isObserver = await HandleSwitchWebcastCommandAsync(
                    args.UserName, args.Key, args.ConnectionId, args.IsObserver, args.PeerPort);
                // Written before `ResultData` because `CreateSwitchWebcastResult` reads `args`.
                args.IsObserver = isObserver;
                args.ResultData = CreateSwitchWebcastResult(args);
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
            finally
            {
                _gameHandshakeGate.Release();
            }
        }))
        {
            completion.TrySetException(new InvalidOperationException(L("workspace.window.closing")));
        }
        return completion.Task;
    }

    /// <summary>
    /// Includes the balance only for a request that has a key and a nonempty connection id matching
    /// the active connection, with a ready balance from the current game process generation.
    /// Otherwise the balance is null. The lock keeps these fields consistent while they are read
    /// together.
    /// </summary>
    private object? CreateSwitchWebcastResult(SwitchWebcastRequestedEventArgs args)
    {
        long? balance = null;
        lock (_gameBalanceGate)
        {
            if (!string.IsNullOrWhiteSpace(args.Key)
                && args.ConnectionId != Guid.Empty
                && args.ConnectionId == _activeGameConnectionId
                && _gameBalanceReady
                && _gameBalanceGeneration == _gameProcessGeneration)
            {
                balance = _gameBalance;
            }
        }

        return new
        {
            userName = args.UserName,
            biliMinigameVersion = 9,
            balance
        };
    }
}
