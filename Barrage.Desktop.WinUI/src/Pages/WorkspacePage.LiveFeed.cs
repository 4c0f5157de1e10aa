/*
 * Takes live events from two inputs, filters them, queues them in _incoming, and later drains them
 * on the page's dispatcher into chat rows, gift history, the activity panel and dashboard totals.
 * A qualifying paid TikTok gift can also carry a locally projected game balance. Its charge id
 * stays in _pendingProjectedChargeIds, guarded by _gameBalanceGate, until an acknowledgement or a
 * rejection removes it. Gift history merges combo groups and keeps a wheel-driven index. The chat
 * panel can move into a detached window that is handed the same _chatItems and _giftHistory
 * collections. Refresh, capture-mode switching and one-time application shutdown are handled here
 * as well.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;
using Windows.Graphics;


namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    /// <summary>
    /// Returns the payload unchanged unless every check passes: a PaidGiftText type, a tiktok
    /// platform, a positive GiftCount and GiftPrice, a non-blank charge_event_id, a live game
    /// context and a ready balance for the current process generation. When all pass, it rebuilds
    /// the payload with old_coin and new_coin added to Data.
    /// </summary>
    private object AddLocalBalanceToType4(object payload)
    {
        // Serializing to a JsonElement lets anonymous objects and dictionaries be probed by
        // property name in the same way.
        var json = JsonSerializer.SerializeToElement(payload);
        if (!json.TryGetProperty("Type", out var type) || type.GetInt32() != (int)MessageType.PaidGiftText ||
            !json.TryGetProperty("Data", out var data) ||
            !data.TryGetProperty("platform", out var platform) ||
            !string.Equals(platform.GetString(), "tiktok", StringComparison.OrdinalIgnoreCase) ||
            !data.TryGetProperty("GiftCount", out var giftCount) ||
            !giftCount.TryGetInt64(out var count) || count <= 0 ||
            !data.TryGetProperty("GiftPrice", out var giftPrice) ||
            !giftPrice.TryGetInt64(out var price) || price <= 0 ||
            !data.TryGetProperty("charge_event_id", out var chargeEventId) ||
            string.IsNullOrWhiteSpace(chargeEventId.GetString()))
            return payload;

        // Projection needs an active game connection and a game key. It also needs the tracked
        // game process to be alive, unless the active game allows an untracked process.
        if (_activeGameConnectionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(Volatile.Read(ref _gameKey)) ||
            (!_activeGameAllowsUntrackedProcess && !IsTrackedGameAlive()))
            return payload;
        long deduction;
        // The product is checked. On overflow the gift passes through without coin fields instead
        // of projecting a wrapped value. For example, a count of 3 at a price of 20 gives a
        // deduction of 60.
        try { deduction = checked(count * price); }
        catch (OverflowException) { return payload; }

        long oldBalance;
        long newBalance;
        var paymentId = chargeEventId.GetString()!;
        lock (_gameBalanceGate)
        {
            // A balance loaded for an earlier game process generation is not projected against.
            if (!_gameBalanceReady || _gameBalanceGeneration != _gameProcessGeneration)
                return payload;
            // HashSet.Add returns false for an id that is already pending, so a replayed charge is
            // neither deducted twice nor decorated again.
            if (!_pendingProjectedChargeIds.Add(paymentId))
                return payload;
            oldBalance = _gameBalance;
            // The projected value replaces the stored balance at once. The acknowledgement later
            // only clears the pending id and does not apply the deduction a second time.
            newBalance = GameBalanceProjectionPolicy.ProjectDeduction(oldBalance, deduction);
            _gameBalance = newBalance;
        }
        // The shell is updated outside the lock, so UI work never runs while _gameBalanceGate is
        // held.
        if (App.MainWindowRef is MainWindow shell)
            shell.UpdateProjectedBalance(newBalance);

        // The dictionary uses an ordinal comparer, so keys that differ only in case stay distinct.
        // Cloning detaches each value from the serialized element.
        var decorated = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var item in data.EnumerateObject())
            decorated[item.Name] = item.Value.Clone();
        // Any existing old_coin or new_coin fields in Data are overwritten by the projected
        // values.
        decorated["old_coin"] = oldBalance;
        decorated["new_coin"] = newBalance;
        // Only Type and Data are rebuilt, so other top-level properties of the original payload
        // are not carried into the returned object.
        return new
        {
            Type = (int)MessageType.PaidGiftText,
            Data = decorated
        };
    }

    /// <summary>
    /// Pending game gifts are drained both before and after the acknowledgement is applied. The
    /// balance itself is not changed here, because the deduction was already projected when the
    /// gift was decorated.
    /// </summary>
    private void OnDeductionAcknowledged(GiftDeductionAcknowledgement acknowledgement)
    {
        // This first drain runs even when the acknowledgement is then ignored for another game
        // key, a stale generation or an unknown id.
        DrainPendingGameGiftsAsync(_gameProcessGeneration);
        if (!string.Equals(Volatile.Read(ref _gameKey), acknowledgement.GameKey, StringComparison.Ordinal))
            return;
        long balance;
        int pendingCount;
        lock (_gameBalanceGate)
        {
            if (!_gameBalanceReady || _gameBalanceGeneration != _gameProcessGeneration)
                return;
            // An id that is not pending, for example one already settled or rejected, is logged
            // with at most its first eight characters and then dropped.
            if (!_pendingProjectedChargeIds.Remove(acknowledgement.ChargeEventId))
            {
                RalnoVikLog.Write(
                    "game-balance",
                    "ack ignored: projection is not pending id=" +
                    acknowledgement.ChargeEventId[..Math.Min(8, acknowledgement.ChargeEventId.Length)]);
                return;
            }
            // Server old and new coin values are only logged. The projection stays the source of
            // the displayed balance.
            balance = _gameBalance;
            // Each settled charge re-arms the deferred-refresh log flag.
            _gameBalanceRefreshDeferredLogged = false;
            pendingCount = _pendingProjectedChargeIds.Count;
        }
        if (App.MainWindowRef is MainWindow shell)
            shell.UpdateProjectedBalance(balance);
        RalnoVikLog.Write(
            "game-balance",
            $"deduction settled id={acknowledgement.ChargeEventId[..Math.Min(8, acknowledgement.ChargeEventId.Length)]} " +
            $"serverOld={acknowledgement.OldCoin?.ToString() ?? "-"} serverNew={acknowledgement.NewCoin?.ToString() ?? "-"} " +
            $"projectedNew={acknowledgement.ProjectedNewCoin} currentProjection={balance} pending={pendingCount}");
        DrainPendingGameGiftsAsync(_gameProcessGeneration);
    }

    /// <summary>
    /// A rejected charge's gift is never sent, so it leaves the pending game gifts whichever game
    /// it was for. The charge's pending id is cleared so the wallet can be reconciled; ids not
    /// pending are ignored silently.
    /// </summary>
    private void OnDeductionRejected(GiftDeductionRejection rejection)
    {
        // The store removal is fire-and-forget. The continuation runs only on fault, which is why
        // task.Exception can be dereferenced, and it only logs.
        _ = _pendingGameGiftStore.RemoveAsync(rejection.ChargeEventId, CancellationToken.None).ContinueWith(
            task => RalnoVikLog.Write("game-gift", $"rejected gift not removed id={rejection.ChargeEventId}: {task.Exception!.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
        if (!string.Equals(Volatile.Read(ref _gameKey), rejection.GameKey, StringComparison.Ordinal))
            return;
        lock (_gameBalanceGate)
        {
            // Only the pending id is dropped. The projected balance is left as it is; reconciling
            // the wallet is triggered elsewhere by the cleared pending state.
            if (!_pendingProjectedChargeIds.Remove(rejection.ChargeEventId))
                return;
            _gameBalanceRefreshDeferredLogged = false;
        }
        RalnoVikLog.Write("game-balance", $"deduction rejected; reconciling wallet id={rejection.ChargeEventId} detail={rejection.Detail}");
    }

    /// <summary>
    /// True only for gift events (Type 4) from the tiktok or alvazo platforms, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsSupportedGift(object payload)
    {
        // Unlike the balance projection, Type is read with TryGetInt32, so a non-numeric Type
        // yields false here rather than being read directly.
        var json = JsonSerializer.SerializeToElement(payload);
        return json.TryGetProperty("Type", out var type) &&
               type.TryGetInt32(out var value) && value == (int)MessageType.PaidGiftText &&
               json.TryGetProperty("Data", out var data) &&
               data.TryGetProperty("platform", out var platform) &&
               (string.Equals(platform.GetString(), "tiktok", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(platform.GetString(), "alvazo", StringComparison.OrdinalIgnoreCase));
    }

    private void OnBroadcasted(object? sender, BroadcastRecord record)
    {
        // Events are discarded after disposal or while the TikTok page is not live. FlushIncoming
        // clears the queues in that state as well.
        if (_disposed || !_tiktokPageWasLive) return;
        if (!LiveFeedPayload.TryParse(record, out var payload)) return;
        // Rooms recorded in _endedTikTokRooms are dropped after parsing, so late frames from a
        // finished room never reach the feed.
        if (_endedTikTokRooms.ContainsKey(payload.RoomId)) return;

        // Comment forwarding happens before queuing and does not depend on FlushIncoming running.
        ForwardCommentToCompanionLive(record, payload);
        _incoming.Enqueue(payload);
    }

    /// <summary>
    /// Scopes a AlvaZo event to the current account, fans it out to plugins by kind (gift, then
    /// like, then chat), and always forwards it to the local WebSocket server. Only gifts are
    /// persisted.
    /// </summary>
    private Task OnAlvaZoEventReceivedAsync(JsonElement payload)
    {
        if (_disposed || !_tiktokPageWasLive)
            return Task.CompletedTask;
        // A payload that cannot be scoped to the current platform user and bound TikTok id is
        // dropped completely, including the WebSocket broadcast.
        if (!AlvaZoWebSocketClient.TryCreateAccountScopedPayload(
                payload, _platformUser, _boundTikTokId, out var accountScopedPayload, out var sourceAlias))
            return Task.CompletedTask;
        GameEventDiagnostics.Record("platform-received", accountScopedPayload,
            $"gameId={_trackedGameId} connection={_activeGameConnectionId}");

        // The three factory checks form an else-if chain, so one event is dispatched as at most
        // one kind. Events matching none still reach the broadcast.
        if (Plugins.PluginGiftEventFactory.TryFromAlvaZo(accountScopedPayload, out var pluginGift))
        {
            _pluginRuntimes.DispatchAccountScopedGift(pluginGift);
            // Persistence follows the plugin dispatch.
            PersistGift(accountScopedPayload);
        }
        else if (Plugins.PluginGiftEventFactory.TryLikeFromAlvaZo(accountScopedPayload, out var pluginLike))
        {
            _pluginRuntimes.DispatchAccountScopedLike(pluginLike);
        }
        else if (Plugins.PluginGiftEventFactory.TryChatFromAlvaZo(accountScopedPayload, out var pluginChat))
        {
            _pluginRuntimes.DispatchAccountScopedChat(pluginChat);
        }
        // The returned task is the broadcast's, so the caller's await covers only the WebSocket
        // delivery.
        return _webSocketServer.BroadcastAsync(accountScopedPayload);
    }

    private static void OnAlvaZoConnectionStateChanged(bool connected)
    {
        if (App.MainWindowRef is MainWindow shell)
            shell.UpdateAlvaZoConnectionStatus(connected);
    }

    /// <summary>
    /// Drains at most FlushBudget queued payloads per call and shows at most one new chat row per
    /// call. Every dequeued gift is displayed, but only the last like or welcome event reaches the
    /// activity panel.
    /// </summary>
    private void FlushIncoming()
    {
        // When the page is not live, the queues and activity panel are cleared instead. Chat items
        // and gift history are kept.
        if (!_tiktokPageWasLive)
        {
            ClearEndedLiveFeed();
            return;
        }
        // The early return needs both queues empty, because paced chat rows may still be waiting
        // after _incoming runs dry.
        if (_incoming.IsEmpty && _pendingChatRows.Count == 0) return;

        var gifts = new List<LiveFeedPayload>();
        LiveFeedPayload? latestActivity = null;
        var chatAdded = false;
        // Payloads beyond the budget stay queued for later calls.
        for (var processed = 0; processed < FlushBudget && _incoming.TryDequeue(out var payload); processed++)
        {
            var alvaZo = string.Equals(
                payload.Platform, "alvazo", StringComparison.OrdinalIgnoreCase);
            switch (payload.Type)
            {
                case (int)MessageType.ChatText:
                    // Chat payloads wait in a second queue so they can be released at a paced rate
                    // below.
                    _pendingChatRows.Enqueue(payload);
                    break;
                case (int)MessageType.PaidGiftText:
                    gifts.Add(payload);
                    // Dashboard income, entries and likes only count AlvaZo events; TikTok events
                    // are displayed but not added to the totals.
                    if (alvaZo)
                        _dashboardIncome = SaturatingAdd(
                            _dashboardIncome, SaturatingMultiply(payload.GiftCount, payload.GiftPrice));
                    break;
                case (int)MessageType.LikeText:
                    if (alvaZo)
                        _dashboardLikes = SaturatingAdd(_dashboardLikes, Math.Max(0L, payload.LikeCount));
                    // Later like or welcome payloads in the same batch overwrite this, so only the
                    // newest one is shown.
                    latestActivity = payload;
                    break;
                case (int)MessageType.Welcome:
                    if (alvaZo)
                        _dashboardEntries = SaturatingAdd(_dashboardEntries, 1);
                    latestActivity = payload;
                    break;
            }
        }

        // At most one row is added per call, and never sooner than 50 ms after the previous row.
        // Ten queued chats therefore take at least 450 ms to appear.
        if (_pendingChatRows.Count > 0 && DateTime.UtcNow >= _nextChatRowAtUtc &&
            _pendingChatRows.TryDequeue(out var chatPayload))
        {
            _nextChatRowAtUtc = DateTime.UtcNow.AddMilliseconds(50);
            var item = ChatItem.FromPayload(chatPayload);
            _chatItems.Add(item);
            // The oldest row is dropped once the list exceeds ChatRowCap.
            if (_chatItems.Count > ChatRowCap)
                _chatItems.RemoveAt(0);
            chatAdded = true;
            ChatEmptyState.Visibility = Visibility.Collapsed;
            item.BeginLoadAvatar(DispatcherQueue);
        }

        // Auto-scroll applies only while the user is near the bottom and the chat is not detached.
        if (chatAdded && _chatAutoFollow && _detachedChatWindow is null)
        {
            ChatList.ScrollIntoView(_chatItems[_chatItems.Count - 1]);
        }

        // A frame can contain multiple gifts/likes. Each gift stays visible;
        // only the newest activity event replaces the bottom activity panel.
        foreach (var gift in gifts)
        {
            // Each gift is recorded in history before its overlay animation is queued.
            DisplayGift(gift);
            QueueGiftAnimation(gift);
        }
        UpdateDashboard();
        if (latestActivity is { } activity)
        {
            var item = ActivityItem.FromPayload(activity);
            _displayedActivity = item;
            ActivityPanelHost.Content = item;
            ActivityPanelHost.Visibility = Visibility.Visible;
            // The detached window, if open, mirrors the same activity item.
            _detachedChatWindow?.SetActivity(item);
            item.BeginLoadAvatar(DispatcherQueue);
        }
    }

    /// <summary>
    /// Only the transient feed is reset. _chatItems and gift history survive so they can still be
    /// browsed.
    /// </summary>
    private void ClearEndedLiveFeed()
    {
        _incoming.Clear();
        _pendingChatRows.Clear();
        _displayedActivity = null;
        ActivityPanelHost.Content = null;
        ActivityPanelHost.Visibility = Visibility.Collapsed;
        _detachedChatWindow?.ClearActivity();
    }

    private void DetachChatButton_Click(object sender, RoutedEventArgs e) => OpenDetachedChatWindow(false);

    /// <summary>
    /// Only one detached window exists; a second request just shows or activates it. The new window
    /// receives the live _chatItems and _giftHistory collections plus the current activity.
    /// </summary>
    private void OpenDetachedChatWindow(bool independent)
    {
        if (_detachedChatWindow is not null)
        {
            if (independent)
                _detachedChatWindow.ShowIndependent();
            else
                _detachedChatWindow.Activate();
            return;
        }

        // All three templates must resolve from page resources, otherwise nothing is opened.
        if (Resources["ChatPanelTemplate"] is not DataTemplate chatTemplate ||
            Resources["GiftPanelTemplate"] is not DataTemplate giftTemplate ||
            Resources["ActivityPanelTemplate"] is not DataTemplate activityTemplate)
            return;

        var window = new Windows.DetachedChatWindow(
            _chatItems, chatTemplate, giftTemplate, activityTemplate,
            _giftHistory, _displayedActivity);
        _detachedChatWindow = window;
        LiveEventPanelBorder.Visibility = Visibility.Collapsed;
        DetachedChatPlaceholder.Visibility = Visibility.Visible;
        // The closure captures this window, so the restore step can ignore a close from a window
        // that has already been replaced.
        window.Closed += (_, _) => RestoreDetachedChatState(window);
        if (independent) window.ShowIndependent();
        else window.Activate();
        RalnoVikLog.Write("chat-window", "detached");
    }

    internal void OpenDetachedChatShortcut() => OpenDetachedChatWindow(true);

    /// <summary>
    /// Closing the window raises Closed, which restores the in-page panel through
    /// RestoreDetachedChatState.
    /// </summary>
    private void RestoreChatButton_Click(object sender, RoutedEventArgs e) => _detachedChatWindow?.Close();

    private void RestoreDetachedChatState(Windows.DetachedChatWindow window)
    {
        // A stale window's close must not reset a newer detached window.
        if (!ReferenceEquals(_detachedChatWindow, window)) return;
        _detachedChatWindow = null;
        LiveEventPanelBorder.Visibility = Visibility.Visible;
        DetachedChatPlaceholder.Visibility = Visibility.Collapsed;
        // After the panel returns, the list jumps to the newest row if auto-follow is on.
        if (_chatItems.Count > 0 && _chatAutoFollow)
            ChatList.ScrollIntoView(_chatItems[_chatItems.Count - 1]);
        RalnoVikLog.Write("chat-window", "restored");
    }

    /// <summary>
    /// Gifts that share a platform and a non-zero group id are merged into one running count. A
    /// blank or "0" group always creates a new history entry with its own count.
    /// </summary>
    private void DisplayGift(in LiveFeedPayload payload)
    {
        _giftImageCache.Observe(payload.Platform, payload.GiftId, payload.GiftImage, _accessToken);
        var groupId = string.IsNullOrWhiteSpace(payload.GroupId) ? "0" : payload.GroupId;
        // The platform prefix keeps equal group ids from different platforms apart, for example
        // "tiktok:7" and "alvazo:7".
        var compositeGroup = groupId == "0" ? "0" : $"{payload.Platform}:{groupId}";
        if (compositeGroup != "0")
        {
            _displayedGiftCounts.TryGetValue(compositeGroup, out var accumulated);
            // The accumulated count is checked, so an overflow throws instead of wrapping.
            _displayedGiftCounts[compositeGroup] = checked(accumulated + payload.GiftCount);
        }

        // Continuous gifts in one group update the current count
        // without adding a new history snapshot.
        if (compositeGroup != "0" && compositeGroup == _displayedGiftGroupId && _giftHistory.Count > 0)
        {
            // This path runs only when the group is the latest displayed one. If another gift came
            // in between, the group continues in a new entry: tiktok:7 at 2, then a different
            // gift, then tiktok:7 with 1 creates an entry showing 3.
            _giftHistory[_giftHistory.Count - 1].SetCount(_displayedGiftCounts[compositeGroup]);
            // The panel redraws only if the user is viewing the latest entry.
            if (_giftHistoryIndex == _giftHistory.Count - 1)
                UpdateGiftHistoryDisplay();
            _detachedChatWindow?.RefreshLatestGift();
            return;
        }

        var count = compositeGroup == "0"
            ? payload.GiftCount
            : _displayedGiftCounts[compositeGroup];
        var entry = new GiftHistoryEntry(payload, count);
        _displayedGiftGroupId = compositeGroup == "0" ? null : compositeGroup;
        // This is computed before Add. A user who scrolled back keeps their entry, while an empty
        // history (-1) or a view at the end follows the new gift.
        var followLatest = _giftHistoryIndex < 0 || _giftHistoryIndex >= _giftHistory.Count - 1;
        _giftHistory.Add(entry);
        if (followLatest)
            _giftHistoryIndex = _giftHistory.Count - 1;
        UpdateGiftHistoryDisplay();
        _detachedChatWindow?.SetGift(entry);
    }

    private void GiftPanelBorder_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_giftHistory.Count <= 1)
            return;
        // A zero delta, as with horizontal scrolling, changes nothing and leaves the event
        // unhandled.
        var delta = e.GetCurrentPoint(GiftPanelBorder).Properties.MouseWheelDelta;
        if (delta == 0)
            return;
        // The step size and bounds come from GiftHistoryEntry.WheelStep.
        var next = GiftHistoryEntry.WheelStep(_giftHistoryIndex, _giftHistory.Count, delta);
        if (next != _giftHistoryIndex)
        {
            _giftHistoryIndex = next;
            UpdateGiftHistoryDisplay();
        }
        // The event is marked handled even when the index did not change, so scrolling past either
        // end does not reach the parent.
        e.Handled = true;
    }

    /// <summary>
    /// A fresh item is created from the selected entry on every call, and its images load after it
    /// is placed.
    /// </summary>
    private void UpdateGiftHistoryDisplay()
    {
        if (_giftHistory.Count == 0)
        {
            GiftPanelHost.Content = null;
            GiftPanelHost.Visibility = Visibility.Collapsed;
            GiftEmptyState.Visibility = Visibility.Visible;
            return;
        }

        // Clamping maps the -1 "empty" index to 0. With 3 entries, -1 becomes 0 and 5 becomes 2.
        _giftHistoryIndex = Math.Clamp(_giftHistoryIndex, 0, _giftHistory.Count - 1);
        var item = _giftHistory[_giftHistoryIndex].CreateItem();
        GiftPanelHost.Content = item;
        GiftPanelHost.Visibility = Visibility.Visible;
        GiftEmptyState.Visibility = Visibility.Collapsed;
        item.BeginLoadImages(DispatcherQueue);
    }

    /// <summary>
    /// Resetting the index to -1 makes the next gift be followed as the latest.
    /// </summary>
    private void ClearGiftHistory()
    {
        _displayedGiftCounts.Clear();
        _displayedGiftGroupId = null;
        _giftHistory.Clear();
        _giftHistoryIndex = -1;
        UpdateGiftHistoryDisplay();
        _detachedChatWindow?.ClearGiftHistory();
    }

    private void ChatList_Loaded(object sender, RoutedEventArgs e)
    {
        // The ScrollViewer is found in the list's visual tree, which is why the lookup waits for
        // Loaded.
        _chatScrollViewer = FindDescendant<ScrollViewer>(ChatList);
        if (_chatScrollViewer is null)
            return;
        // Removing the handler before adding it keeps a repeated Loaded from subscribing twice.
        _chatScrollViewer.ViewChanged -= OnChatScrollViewChanged;
        _chatScrollViewer.ViewChanged += OnChatScrollViewChanged;
        UpdateChatAutoFollow();
    }

    private void ChatList_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_chatScrollViewer is not null)
            _chatScrollViewer.ViewChanged -= OnChatScrollViewChanged;
        _chatScrollViewer = null;
    }

    private void OnChatScrollViewChanged(object? sender, ScrollViewerViewChangedEventArgs e) => UpdateChatAutoFollow();

    private void UpdateChatAutoFollow()
    {
        // For example, with ScrollableHeight 1000 and VerticalOffset 980 the gap is 20, so
        // auto-follow stays on. A gap of 30 turns it off.
        if (_chatScrollViewer is not { } scrollViewer)
            return;
        // A 24px tolerance still tracks a caught-up list generously.
        _chatAutoFollow = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 24;
    }

    /// <summary>
    /// Searches depth-first in child order. A matching child is returned before its own descendants
    /// are searched, and null means no match anywhere below root.
    /// </summary>
    internal static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                return match;
            if (FindDescendant<T>(child) is { } descendant)
                return descendant;
        }
        return null;
    }

    private void QueueGiftAnimation(in LiveFeedPayload payload)
    {
        // Animations are skipped while no overlay process is running or after it has exited.
        var process = _overlayProcess;
        if (process is null || process.HasExited)
            return;

        var json = JsonSerializer.Serialize(new
        {
            type = "gift.play",
            source = payload.Platform,
            giftId = payload.GiftId,
            giftName = payload.GiftName,
            giftCount = payload.GiftCount,
            nickname = payload.NickName
        });
        // Not awaited, so gift display never waits on overlay delivery.
        _ = SendGiftAnimationAsync(json);
    }

    private static async Task SendGiftAnimationAsync(string payload)
    {
        try
        {
            // Delivery uses the retry helper with a two-second limit. Any failure is only logged.
            await SendOverlayCommandWithRetryAsync("message", payload, TimeSpan.FromSeconds(2));
        }
        catch (Exception exception)
        {
            // A failed animation must not break continued gift input.
            RalnoVikLog.Write("gift-animation", "delivery ignored: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void UpdateDashboard()
    {
        DashboardIncomeText.Text = FormatCompactCount(_dashboardIncome);
        DashboardEntryText.Text = FormatCompactCount(_dashboardEntries);
        DashboardLikeText.Text = FormatCompactCount(_dashboardLikes);
    }

    /// <summary>
    /// Below 1000 the value prints plainly. Otherwise it is scaled with one optional decimal: 1500
    /// gives "1.5k", 12345 gives "12.3k" and 2340000 gives "2.3m".
    /// </summary>
    private static string FormatCompactCount(long value)
    {
        if (value < 1000)
            return value.ToString(CultureInfo.InvariantCulture);
        var divisor = value >= 1_000_000 ? 1_000_000d : 1000d;
        var suffix = value >= 1_000_000 ? "m" : "k";
        return (value / divisor).ToString("0.#", CultureInfo.InvariantCulture) + suffix;
    }

    // Display-only telemetry uses saturating arithmetic rather than checked addition.
    private static long SaturatingAdd(long left, long right) =>
        right <= 0 ? left : left <= long.MaxValue - right ? left + right : long.MaxValue;
    /// <summary>
    /// A non-positive factor yields 0, so a negative count adds nothing. A product past
    /// long.MaxValue clamps to it.
    /// </summary>
    private static long SaturatingMultiply(long left, long right) =>
        left <= 0 || right <= 0 ? 0L
            : left <= long.MaxValue / right ? left * right : long.MaxValue;

    private void OnWorkspaceStateChanged(object? sender, LiveWorkspaceSnapshot snapshot)
    {
        // Control updates are posted to the page's dispatcher queue rather than applied on the
        // raising thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            RoomStatusText.Text = snapshot.AccountName is null
                ? L("workspace.room.not_requested")
                : "@" + snapshot.AccountName;
            QueueDepthText.Text = snapshot.PipelineMetrics.CurrentDepth.ToString();
            DecodeFailureText.Text = _workspace is null
                ? "0"
                : $"{_workspace.DecodeFailures}/{snapshot.DecodedFrameCount}";
            CaptureModeSwitch.IsEnabled = !snapshot.IsBusy;

            // The first non-null error in this chain is shown. When all are null the info bar
            // closes.
            var error = snapshot.LastError ?? snapshot.DecodeLoopError ?? snapshot.LastDecodeError ?? snapshot.Health.AdapterHealth?.LastError;
            StatusInfoBar.IsOpen = error is not null;
            if (error is not null)
            {
                StatusInfoBar.Title = L("workspace.request.failed");
                StatusInfoBar.Message = error;
            }
        });
    }

    public void SetTikTokInputLocked(bool isLocked)
    {
        _tikTokInputLocked = isLocked;
        _tikTokPageTabStop = !isLocked;
        // The lock flag and tab stop are set before the page chrome is reapplied from them.
        ApplyOriginalTikTokPageChrome();
    }

    /// <summary>
    /// Restarts the page, capture and AlvaZo socket for the current live identity; without any
    /// resolvable id nothing is done.
    /// </summary>
    public async Task RefreshTikTokAsync()
    {
        if (_workspace is null || _disposed)
            return;

        // Use the bound identity, then the anchor; if both are
        // empty, recover the live profile id from the current page.
        var tiktokId = !string.IsNullOrWhiteSpace(_boundTikTokId)
            ? _boundTikTokId
            : _anchor.TiktokId;
        // Recovering the id from the current page is the last fallback. Without any id, the
        // refresh does nothing.
        if (string.IsNullOrWhiteSpace(tiktokId) &&
            _core is not null &&
            TryGetTiktokLiveProfileId(_core.Source, out var liveId))
            tiktokId = liveId;
        if (string.IsNullOrWhiteSpace(tiktokId))
            return;

        RalnoVikLog.Write("wv2", $"manual refresh restarting capture userName={tiktokId}");
        try
        {
            // The order matters: show loading, mark publishing offline, stop the AlvaZo socket,
            // then switch the webcast to the resolved id.
            _offlineBackgroundReload = false;
            ShowTikTokLoading();
            InvalidateLivePublishing("manual TikTok refresh", markOffline: true);
            await _alvaZoWebSocket.StopAsync();
            // Cancellation is swallowed only when shutdown caused it. Any other error is logged
            // and shown in the info bar.
            await SwitchWebcastAsync(tiktokId);
            RalnoVikLog.Write("wv2", $"manual refresh page, capture and AlvaZo WS restarted userName={tiktokId}");
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            RalnoVikLog.Write("wv2", "manual refresh FAILED: " + error.GetType().Name + ": " + error.Message);
            StatusInfoBar.Title = L("workspace.request.failed");
            StatusInfoBar.Message = error.Message;
            StatusInfoBar.IsOpen = true;
        }
    }

    /// <summary>
    /// This is an async void handler, so every failure is caught here. IsOn selects
    /// WebViewDevTools, otherwise SunnyNet.
    /// </summary>
    private async void CaptureModeSwitch_Toggled(object sender, RoutedEventArgs args)
    {
        if (_workspace is null)
            return;

        try
        {
            CaptureModeSwitch.IsEnabled = false;
            await _workspace.SelectModeAsync(CaptureModeSwitch.IsOn ? CaptureMode.WebViewDevTools : CaptureMode.SunnyNet, _shutdown.Token);
        }
        catch (Exception error)
        {
            StatusInfoBar.Title = L("workspace.capture.switch_failed");
            StatusInfoBar.Message = error.Message;
            StatusInfoBar.IsOpen = true;
        }
        finally
        {
            // The switch is re-enabled even after a failure.
            CaptureModeSwitch.IsEnabled = true;
        }
    }

    private Task RunOnUiAsync(Action action)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        // dispatcher callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            try { action(); completion.TrySetResult(); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }))
        {
            // If the dispatcher no longer accepts work, the task faults instead of never
            // completing.
            completion.TrySetException(new InvalidOperationException(L("workspace.window.closing")));
        }

        return completion.Task;
    }

    internal void PrepareForApplicationShutdown()
    {
        // The Interlocked exchange lets only the first caller run the shutdown sequence.
        if (Interlocked.Exchange(ref _applicationShutdownPrepared, 1) != 0)
            return;

        // Cancellation comes first so in-flight refreshes and mode switches stop, and a refresh
        // cancelled this way ends silently.
        _shutdown.Cancel();
        _gameGuardTimer?.Stop();
        // Treat the TikTok surface as gone before any WinUI/native cleanup.
        _tiktokPageWasLive = false;
        // Events are disabled and the deduction handlers unsubscribed before games and the overlay
        // stop, so no late callbacks reach this page.
        _workspace?.SetEventsEnabled(false);
        _giftUploadDispatcher.DeductionAcknowledged -= OnDeductionAcknowledged;
        _giftUploadDispatcher.DeductionRejected -= OnDeductionRejected;
        StopGamesForApplicationShutdown();
        StopOverlayForApplicationShutdown();
        // Each close sits in its own try, so one failing window does not stop the others from
        // closing.
        try { _barrageGameWindow?.Close(); } catch { }
        _barrageGameWindow = null;
        try { _teamBroadcastWindow?.Close(); } catch { }
        try { _detachedChatWindow?.Close(); } catch { }
        try { _rechargeWindow?.Close(); } catch { }
        try { _virtualLiveWindow?.ClosePermanently(); } catch { }
        try { PluginSettingsWindow.CloseAll(); } catch { }
    }

    /// <summary>
    /// Only absolute URIs whose path contains /webcast/im/ match, for example a path like
    /// /webcast/im/fetch/.
    /// </summary>
    private static bool IsLiveMessageEndpoint(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return false;
        return parsed.AbsolutePath.Contains("/webcast/im/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the path's extension is checked, so query strings are ignored:
    /// /live/stream.m3u8?token=x matches.
    /// </summary>
    private static bool IsVideoStream(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return false;
        var path = parsed.AbsolutePath;
        return path.EndsWith(".flv", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".m4s", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase);
    }

    private void TeamBroadcastButton_Click(object sender, RoutedEventArgs e) =>
        OpenTeamBroadcast(false);

}
