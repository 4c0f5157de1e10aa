using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Dispatching;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// The running game and its billing: which installed game the page tracks, the game connection's
/// delivery state, the game wallet balance, and the gifts charged and delivered to the game.
/// </summary>
public sealed partial class WorkspacePage
{
    private void OnGameGuardTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (_disposed) return;
        try
        {
            ReconcileRunningGames(_gameInstaller.FindRunningGames(), false);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("game-guard", "running game scan failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Releases a tracked game that is gone and, unless cleanupOnly, adopts the one installed game
    /// running untracked (several cannot tell which is meant, so none is adopted). cleanupOnly never
    /// tracks a new process, so the cleanup cannot make a game connection's delivery target current.
    /// Every process in the list that is not adopted is disposed.
    /// </summary>
    private void ReconcileRunningGames(IReadOnlyList<RunningInstalledGame> runningGames, bool cleanupOnly)
    {
        // IsTrackedGameAlive releases a process it cannot query; one that has exited is released here.
        if (!IsTrackedGameAlive() && _gameProcess is not null)
        {
            RalnoVikLog.Write("game-guard", $"tracked game gone gameId={_trackedGameId}");
            ReleaseTrackedGameProcess();
            // The release retires the exit handler, so its billing end and stop report run here.
            EndGameBillingSession("tracked game gone");
            _barrageGameWindow?.SetActiveGame(null);
            _ = ReportGameStoppedLiveAsync(_gameProcessGeneration);
        }
        var adopted = !cleanupOnly && _gameProcess is null && runningGames.Count == 1 ? runningGames[0] : null;
        foreach (var running in runningGames)
        {
            if (!ReferenceEquals(running, adopted)) running.Process.Dispose();
        }
        if (adopted is not null)
            TrackGameProcess(adopted.Process, adopted.GameId, adopted.StartTime, manuallyDetected: true);
    }

    /// <summary>True when the platform launch is the current tracked game and it is alive.</summary>
    private bool TryGetTrustedLaunchProcess([NotNullWhen(true)] out Process? process)
    {
        process = IsLaunchedGameStillTracked(_platformLaunch) ? _gameProcess : null;
        return process is not null;
    }

    /// <summary>
    /// Ends the active game connection's delivery and billing: no connection, key or delivery
    /// target remains, so no gift is projected, charged or sent for it. The platform launch stays,
    /// so the launched client may reconnect; it stops counting once its game is no longer tracked.
    /// </summary>
    private void EndGameBillingSession(string reason)
    {
        var connectionId = _activeGameConnectionId;
        _activeGameConnectionId = Guid.Empty;
        Volatile.Write(ref _gameKey, null);
        _deliveryGameId = null;
        _deliveryGameType = null;
        _deliveryForbidArrears = false;
        _activeGameAllowsUntrackedProcess = false;
        RalnoVikLog.Write("game-guard", $"billing session ended connection={connectionId} reason={reason}");
    }

    /// <summary>
    /// Forgets the game balance. The balance generation is set to one no game has, so a balance
    /// load or refresh still running cannot make the old balance ready again.
    /// </summary>
    private void ResetGameBalance()
    {
        lock (_gameBalanceGate)
        {
            _gameBalanceGeneration = -1;
            _gameBalanceReady = false;
            _gameBalance = 0;
            _pendingProjectedChargeIds.Clear();
            _gameBalanceRefreshDeferredLogged = false;
            _gameBalanceLoadTask = null;
        }
    }

    /// <summary>The wallet balance of the signed-in account, read with the current token.</summary>
    private async Task<long> GetGameWalletBalanceAsync(CancellationToken cancellationToken)
    {
        var accessToken = await GetCurrentAccessTokenAsync(false, cancellationToken).ConfigureAwait(false);
        return await _gameBalanceApi.GetBalanceAsync(accessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts the loop that uploads the queued gift charges; it runs until shutdown.</summary>
    private Task StartGiftUploadDispatcherAsync() => _giftUploadDispatcher.RunAsync(_shutdown.Token);

    /// <summary>
    /// Keeps a gift meant for the game connection: projects its deduction, claims it in the
    /// delivery journal, queues its charge with the claim and retains it for the drain, all before
    /// the caller's send. A gift whose charge was not queued is not retained and its projection is
    /// rolled back. Runs on the capture thread and waits for the stores, so the drain that follows
    /// sees the gift.
    /// </summary>
    private void RetainPendingGameGift(object message)
    {
        var account = _billingUsername;
        var gameId = _deliveryGameId;
        var gameKey = Volatile.Read(ref _gameKey);
        var tiktokId = _boundTikTokId;
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(gameId) ||
            string.IsNullOrWhiteSpace(gameKey) || string.IsNullOrWhiteSpace(tiktokId))
        {
            RalnoVikLog.Write("game-gift", "gift not retained: no billing account, game or TikTok id");
            return;
        }
        var gift = AddLocalBalanceToType4(message);
        var chargeEventId = ProjectedChargeEventId(gift);
        if (chargeEventId is null) return;
        var json = JsonSerializer.Serialize(gift);
        bool queued;
        try
        {
            queued = RetainAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("game-gift", $"gift retain failed id={chargeEventId}: {exception.GetType().Name}: {exception.Message}");
            queued = false;
        }
        if (!queued && TryGetProjectedBalance(gift, out var add, out var balance))
            RollBackProjectedBalance(add, balance, chargeEventId);

        async Task<bool> RetainAsync()
        {
            // False when the gift's broadcast was claimed first; the charge below promotes that claim.
            await _gameGiftDelivery.RetainPrankActivityAsync(json, account, gameId, tiktokId, _shutdown.Token)
                .ConfigureAwait(false);
            if (!await _giftUploadDispatcher.EnqueueAsync(gameKey, json, _shutdown.Token,
                    new GameGiftDeliveryOwner(account, gameId, tiktokId)).ConfigureAwait(false))
            {
                RalnoVikLog.Write("game-gift", $"gift not retained: charge not queued id={chargeEventId}");
                return false;
            }
            await _pendingGameGiftStore.RetainAsync(chargeEventId, account, gameKey, json, _shutdown.Token)
                .ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// Sends the retained gifts of the active game connection, oldest first, each at most once:
    /// the journal's send slot is taken just before the write and the gift is then marked
    /// delivered. Nothing is sent before the balance of this game generation is known. Without
    /// credit, or to a game that forbids arrears, a gift waits until its projected charge is
    /// settled; the acknowledgement drains again. Runs on a worker thread.
    /// </summary>
    private Task DrainPendingGameGiftsAsync(int generation) => Task.Run(async () =>
    {
        if (_disposed) return;
        try
        {
            await _pendingGameGiftDrainLock.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            var connectionId = _activeGameConnectionId;
            var gameId = _deliveryGameId;
            var gameKey = Volatile.Read(ref _gameKey);
            var account = _billingUsername;
            var tiktokId = _boundTikTokId;
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(gameKey) ||
                string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(tiktokId) ||
                !IsGiftDeliveryTargetCurrent(generation, connectionId, gameId, gameKey, account, tiktokId))
                return;
            lock (_gameBalanceGate)
            {
                if (!_gameBalanceReady || _gameBalanceGeneration != generation) return;
            }
            foreach (var gift in await _pendingGameGiftStore.GetPendingAsync(account, gameKey, _shutdown.Token)
                         .ConfigureAwait(false))
            {
                if (!_creditEnabled || _deliveryForbidArrears)
                {
                    lock (_gameBalanceGate)
                    {
                        if (_pendingProjectedChargeIds.Contains(gift.ChargeEventId)) continue;
                    }
                }
                var delivery = new GameGiftDelivery(gift);
                var result = await _webSocketServer.SendTrackedGiftAsync(
                    connectionId,
                    JsonSerializer.Deserialize<JsonElement>(delivery.PayloadJson),
                    token => TryBeginGiftDeliveryAsync(delivery, generation, connectionId, gameId, gameKey, account, tiktokId, token))
                    .ConfigureAwait(false);
                // NotAttempted took no send slot, so the gift stays for a later drain; after Sent or
                // Unknown the slot is gone and the gift is never sent again.
                if (result == GameGiftSendResult.NotAttempted) continue;
                await _pendingGameGiftStore.MarkDeliveredAsync(delivery.EventId, _shutdown.Token).ConfigureAwait(false);
                RalnoVikLog.Game("game-gift-delivered", $"charge={delivery.EventId} connection={connectionId} result={result}");
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("game-gift", $"pending gift drain failed: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            _pendingGameGiftDrainLock.Release();
        }
    });

    /// <summary>
    /// Queues the gift's charge in the gift upload outbox under the current game key. False when
    /// there is no game key or the outbox did not take the charge. Callers run on the capture and
    /// AlvaZo threads and wait for the answer.
    /// </summary>
    private bool PersistGift(object payload)
    {
        var gameKey = Volatile.Read(ref _gameKey);
        if (string.IsNullOrWhiteSpace(gameKey)) return false;
        try
        {
            return _giftUploadDispatcher.EnqueueAsync(gameKey, payload, _shutdown.Token).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("game-balance", $"gift charge not persisted: {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the projection AddLocalBalanceToType4 wrote into the payload's Data: add is the amount
    /// deducted (old_coin less new_coin), balance the projected new_coin.
    /// </summary>
    private static bool TryGetProjectedBalance(object payload, out long add, out long balance)
    {
        add = 0;
        balance = 0;
        var json = JsonSerializer.SerializeToElement(payload);
        if (!json.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("old_coin", out var oldCoin) || !oldCoin.TryGetInt64(out var oldBalance) ||
            !data.TryGetProperty("new_coin", out var newCoin) || !newCoin.TryGetInt64(out balance))
            return false;
        add = oldBalance - balance;
        return true;
    }

    /// <summary>
    /// Undoes a projection whose charge was not persisted: the deducted amount is added back and the
    /// charge id leaves the pending set. A projection no longer pending (settled, or dropped by a
    /// balance reload) is left alone.
    /// </summary>
    private void RollBackProjectedBalance(long add, long balance, string? chargeEventId)
    {
        long restored;
        lock (_gameBalanceGate)
        {
            if (chargeEventId is null || !_pendingProjectedChargeIds.Remove(chargeEventId)) return;
            _gameBalance += add;
            restored = _gameBalance;
        }
        if (App.MainWindowRef is MainWindow shell)
            shell.UpdateProjectedBalance(restored);
        RalnoVikLog.Write("game-balance", $"projection rolled back id={chargeEventId} projectedNew={balance} restored={restored}");
    }

    private static string? ProjectedChargeEventId(object payload)
    {
        var json = JsonSerializer.SerializeToElement(payload);
        return json.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object &&
               data.TryGetProperty("charge_event_id", out var id) && id.ValueKind == JsonValueKind.String &&
               !string.IsNullOrWhiteSpace(id.GetString())
            ? id.GetString()
            : null;
    }
}
