/*
 * Binds the workspace page to a TikTok account and its live room, routes decoded live events to
 * plugins, game connections and WebSocket clients, and tracks captured video stream URLs that gate
 * third-party live publishing. SwitchWebcastCoreAsync resets the anchor, gift filter and stream
 * caches, asks the workspace to switch, then fetches room metadata guarded by a room-info
 * generation. Decoded events count as the anchor's only when their room id matches, and a capture
 * may rebind the anchor to a new room first. Stream observers update shared arrays through
 * Volatile and may call TryStartThirdPartyLive, while InvalidateLivePublishing bumps the
 * publishing generation so older runs fail IsLivePublishingCurrent.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Protocol;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator
{
    /// <summary>
    /// Order matters here: the room-info generation is begun before any await, so a later switch
    /// makes this call's fetch result stale, and the anchor is emptied before the workspace switch,
    /// so events arriving meanwhile match no room. Throws when the workspace is not ready or the
    /// switch fails; a failed metadata fetch other than cancellation is only logged.
    /// </summary>
    private async Task SwitchWebcastCoreAsync(string userName)
    {
        // Observers are revoked only when the normalized id differs from the current anchor's id,
        // ignoring case; a refresh of the same account keeps them.
        if (!string.Equals(NormalizeTiktokId(userName), _anchor.TiktokId, StringComparison.OrdinalIgnoreCase))
            _webSocketServer.RevokeObservers();
        // Playing-stream observations are dropped on every switch, including same-account
        // refreshes; only the captured list below may survive.
        Volatile.Write(ref _playingLiveStreams, []);
        RalnoVikLog.Write("switch", $"received userName={userName} workspaceReady={_workspace is not null}");

        // 一个房间流程里的规则同样有效：换房（含之后手动连接）后该房的第一组真礼物重新赠送一次，不沿用旧房的已赠送状态。
        _giftFilter.Reset();

        // 输入框里的 TikTok ID 就是本次远端抓取的用户 ID。
        var boundTiktokId = NormalizeTiktokId(userName) ?? string.Empty;
        // The returned generation is compared with _roomInfoSession.Generation after the fetch to
        // discard results from a switch that has since been superseded.
        var roomInfoGeneration = _roomInfoSession.Begin(boundTiktokId);
        var previousAnchor = _anchor;
        var previousLiveStreams = Volatile.Read(ref _latestLiveStreams);
        // The previous capture account comes from the first captured stream's TiktokId, falling
        // back to the previous anchor when there is no stream or it carries no id.
        var previousCaptureTiktokId = NormalizeTiktokId(previousLiveStreams.FirstOrDefault()?.TiktokId) ??
                                      NormalizeTiktokId(previousAnchor.TiktokId);
        // Streams survive only when at least one passes the resolver and the previous capture
        // account equals the new id ignoring case; for example "abc" to "ABC" keeps accepted
        // streams, while "abc" to "xyz" clears them.
        var matchingCapturedStreams = previousLiveStreams.Where(LivePublishingCandidateResolver.Accepts).ToArray();
        var preserveCapturedStreams = matchingCapturedStreams.Length > 0 &&
                                      string.Equals(previousCaptureTiktokId, boundTiktokId, StringComparison.OrdinalIgnoreCase);

        // 新账号没有房间前不能继续使用旧房间的礼物历史补偿规则。同账户刷新不能清空刚成功抓到的流。
        _anchor = AnchorContext.Empty;
        if (preserveCapturedStreams)
        {
            // Kept streams are re-stamped with the newly normalized id so later account filters,
            // such as the one in RefreshLiveProxySourceAsync, still match them.
            Volatile.Write(ref _latestLiveStreams, matchingCapturedStreams
                .Select(stream => stream with { TiktokId = boundTiktokId })
                .ToArray());
            RalnoVikLog.Write("live-stream", $"preserved during same-account refresh tiktokId={boundTiktokId}");
        }
        else
        {
            // 页面即将作为新账号重载，旧账号的观察事实绝不允许继续进入推断。
            Volatile.Write(ref _latestLiveStreams, []);
            // The cover URL is cleared as well because OnVideoStreamObserved stamps every new
            // stream with it.
            Volatile.Write(ref _liveCoverUrl, null);
            RalnoVikLog.Write("live-stream", $"cleared for account switch tiktokId={boundTiktokId}");
        }

        // Gift history is cleared whenever the previous account is unknown or different, so an
        // empty previous id always clears it.
        if (string.IsNullOrWhiteSpace(previousCaptureTiktokId) ||
            !string.Equals(previousCaptureTiktokId, boundTiktokId, StringComparison.OrdinalIgnoreCase))
            ClearGiftHistory();

        // This check runs after the resets above, so even when it throws the anchor is empty and
        // the caches are already cleared.
        if (_workspace is null)
        {
            RalnoVikLog.Write("switch", "abort: WV2/workspace not ready");
            throw new InvalidOperationException(L("workspace.webview.not_initialized"));
        }

        try
        {
            RalnoVikLog.Write("switch", $"SwitchWebcastAsync begin userName={userName}");
            await _workspace.SwitchWebcastAsync(userName, _shutdown.Token);
            // Never graft previous metadata onto the newly requested account.
            _anchor = new AnchorContext(string.Empty, boundTiktokId, string.Empty);
            RalnoVikLog.Write("switch", $"SwitchWebcastAsync OK userName={userName}");
        }
        catch (Exception ex)
        {
            RalnoVikLog.Write("switch", $"SwitchWebcastAsync FAILED: {ex.GetType().Name}: {ex.Message}");
            throw;
        }

        // 用同一账户查询当前 room/cover 信息；旧账户的结果按代数丢弃。
        if (_liveRoomInfoFetcher is not null)
        {
            try
            {
                // With ConfigureAwait(false) the rest of this method may continue off the
                // dispatcher thread.
                var info = await _liveRoomInfoFetcher.FetchAsync(userName, _shutdown.Token).ConfigureAwait(false);
                // A newer switch has begun meanwhile, so this result belongs to an old account and
                // is dropped without touching state.
                if (roomInfoGeneration != _roomInfoSession.Generation) return;
                if (info is not null)
                {
                    Volatile.Write(ref _liveCoverUrl, info.liveRoom?.coverUrl);
                    var streams = Volatile.Read(ref _latestLiveStreams);
                    // Streams captured so far take the fetched cover URL so consumers of the
                    // stream list see the current cover.
                    if (streams.Length > 0) Volatile.Write(ref _latestLiveStreams, streams.Select(stream => stream with { CoverUrl = info.liveRoom?.coverUrl }).ToArray());
                    // The room id prefers user.roomId, then liveRoom.roomID, then empty; an empty
                    // room id leaves event ownership to a later capture rebind.
                    _anchor = new AnchorContext(info.user?.roomId ?? info.liveRoom?.roomID ?? string.Empty, boundTiktokId, info.user?.nickname ?? string.Empty);
                    if (App.MainWindowRef is MainWindow window)
                        window.UpdateStreamerProfile(info.user?.nickname, info.user?.avatarThumb, boundTiktokId);
                    // Room info is published only when the session accepts it for this generation.
                    if (_roomInfoSession.Update(roomInfoGeneration, info))
                        PublishCurrentRoomInfo(roomInfoGeneration, boundTiktokId, "http");
                }
                else
                {
                    RalnoVikLog.Write("switch", "anchor info fetch returned null (see live-room-info.log)");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, for example from the shutdown token, propagates; any other fetch
                // error is logged and the switch still counts as done.
                throw;
            }
            catch (Exception ex)
            {
                RalnoVikLog.Write("switch", $"anchor fetch threw: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 客户端连接数变化时刷新状态栏；有新客户端连入时补发当前房间信息。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="count"></param>
    private void OnClientCountChanged(object sender, int count)
    {
        // The count can arrive on any thread, so the comparison, the field update and the status
        // bar changes are queued onto the page's dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            // The new count is compared with the stored one before it is overwritten; going from 1
            // to 2 republishes room info, going from 2 to 1 does not.
            if (count > _connectedClientCount)
                PublishCurrentRoomInfo(_roomInfoSession.Generation, _anchor.TiktokId, "client-connected");

            _connectedClientCount = count;
            WebSocketStatusText.Text = count == 0 ? L("workspace.websocket.waiting") : App.Localization.Format("workspace.websocket.connected", count);
            StatusInfoBar.Title = count == 0
                ? L("workspace.websocket.preparing")
                : L("workspace.websocket.client_connected");
            StatusInfoBar.Message = "ws://127.0.0.1:5678";
        });
    }

    /// <summary>
    /// Room info is sent only when the session holds it for this generation and account; otherwise
    /// this logs and waits for a later trigger such as the HTTP fetch, a capture rebind or a new
    /// client. The broadcast is not awaited.
    /// </summary>
    private void PublishCurrentRoomInfo(long generation, string account, string source)
    {
        var info = _roomInfoSession.Get(generation, account);
        if (info is null)
        {
            RalnoVikLog.Write("room-info", $"Type=9 waiting for current room metadata source={source} generation={generation}");
            return;
        }

        _webSocketServer.BroadcastAsync(TiktokRoomInfoSession.ToMessage(info, _platformUser), Guid.Empty, false);
        RalnoVikLog.Write("room-info", $"Type=9 queued source={source} generation={generation} roomId={info.user.roomId}");
    }

    /// <summary>将解码后的直播事件按房间归属分发给插件和 WebSocket 客户端。</summary>
    private void OnEventsDecoded(object? sender, IReadOnlyList<LiveEvent> events)
    {
        foreach (var ev in events)
        {
            // Events are dropped after dispose, while the page is not live, or when their session
            // is not the workspace's current one; a null workspace yields null, which `!= true`
            // also treats as not current.
            if (_disposed || !_tiktokPageWasLive || _workspace?.IsCurrentEventSession(ev.SessionId) != true)
            {
                GameEventDiagnostics.Record(
                    "filtered-session",
                    ev is GiftEvent ? (int)MessageType.PaidGiftText : 0,
                    new RoomGiftIdentity(ev.RoomId, (ev as GiftEvent)?.MessageId),
                    $"session={ev.SessionId}");
                continue;
            }
            // Events from rooms recorded as ended are dropped before any rebinding, so an ended
            // room cannot become the anchor again.
            if (_endedTikTokRooms.ContainsKey(ev.RoomId))
            {
                GameEventDiagnostics.Record(
                    "filtered-ended-room",
                    ev is GiftEvent ? (int)MessageType.PaidGiftText : 0,
                    new RoomGiftIdentity(ev.RoomId, (ev as GiftEvent)?.MessageId));
                continue;
            }

            var anchor = _anchor;
            // When the policy allows, the anchor moves to the room seen in capture, the session
            // binds that room under the current generation and room info is republished; the local
            // copy is updated so the rest of this event uses the new room.
            if (LiveRoomBindingPolicy.ShouldRebindFromCurrentCapture(anchor.RoomId, ev.RoomId, anchor.TiktokId))
            {
                var previousRoomId = anchor.RoomId;
                anchor = anchor with { RoomId = ev.RoomId };
                _anchor = anchor;
                var generation = _roomInfoSession.Generation;
                _roomInfoSession.BindRoom(generation, anchor.TiktokId, ev.RoomId);
                PublishCurrentRoomInfo(generation, anchor.TiktokId, "capture");
                RalnoVikLog.Write("anchor",
                    $"bound current capture roomId={ev.RoomId} previousRoomId={previousRoomId} tiktokId={anchor.TiktokId}");
            }

            // 只有 roomId 与锚点一致的事件才归属当前主播。
            var eventBelongsToAnchor = !string.IsNullOrWhiteSpace(anchor.RoomId) &&
                                       string.Equals(anchor.RoomId, ev.RoomId, StringComparison.Ordinal);

            if (eventBelongsToAnchor)
            {
                // Owned gifts go to the PK session and owned likes and chats go to plugins; other
                // event types are only serialized below.
                switch (ev)
                {
                    case GiftEvent gift:
                        _pkSession.ProcessGift(gift);
                        break;
                    case LikeEvent like:
                        _pluginRuntimes.DispatchLike(ev.RoomId, anchor.RoomId,
                            PluginGiftEventFactory.FromTikTok(like, anchor.TiktokId));
                        break;
                    case ChatEvent chat:
                        _pluginRuntimes.DispatchChat(ev.RoomId, anchor.RoomId,
                            PluginGiftEventFactory.FromTikTok(chat, anchor.TiktokId));
                        break;
                }
            }
            else if (ev is GiftEvent rejectedGift)
            {
                RalnoVikLog.Write("plugin-gift",
                    $"room mismatch giftId={rejectedGift.GiftId} eventRoom={ev.RoomId} anchorRoom={anchor.RoomId}");
            }

            // Events from other rooms are still serialized and broadcast, but carry an empty
            // account id and nickname.
            foreach (var message in LegacyLiveEventSerializer.Serialize(ev, _giftFilter,
                         eventBelongsToAnchor ? anchor.TiktokId : string.Empty,
                         eventBelongsToAnchor ? anchor.Nickname : string.Empty, "tiktok"))
            {
                GameEventDiagnostics.Record(
                    "source-decoded",
                    message,
                    $"session={ev.SessionId} gameId={_trackedGameId} connection={_activeGameConnectionId} matchesRoom={eventBelongsToAnchor}");
                // Only owned gifts are re-read from their serialized JSON into an account-scoped
                // plugin gift.
                if (ev is GiftEvent gift && eventBelongsToAnchor &&
                    PluginGiftEventFactory.TryFromAlvaZo(
                        JsonSerializer.SerializeToElement(message), out var accountGift))
                {
                    _pluginRuntimes.DispatchAccountScopedGift(accountGift);
                }

                // 主播本人收到的礼物只广播，不转发给游戏。
                if (ev is GiftEvent giftForHost &&
                    GameGiftRecipientPolicy.IsHostGift(giftForHost, _roomInfoSession.GetHostUid(ev.RoomId)))
                {
                    _webSocketServer.BroadcastAsync(message);
                    continue;
                }

                // For unsupported gifts, arrears retention runs only when the forbid flag is set
                // and username, game id and TikTok id are all non-empty; it is fire-and-forget,
                // and the gift is broadcast either way.
                if (ev is GiftEvent && !IsSupportedGift(message))
                {
                    if (_deliveryForbidArrears)
                    {
                        var username = _billingUsername;
                        var deliveryGameId = _deliveryGameId;
                        var tiktokId = _boundTikTokId;
                        if (!string.IsNullOrWhiteSpace(username) &&
                            !string.IsNullOrWhiteSpace(deliveryGameId) &&
                            !string.IsNullOrWhiteSpace(tiktokId))
                        {
                            _ = _gameGiftDelivery.RetainPrankActivityAsync(
                                message, username, deliveryGameId, tiktokId, _shutdown.Token);
                        }
                    }
                    _webSocketServer.BroadcastAsync(message);
                }
                else if (ev is GiftEvent && _activeGameConnectionId != Guid.Empty)
                {
                    // 游戏中的礼物先暂存，再投递给游戏连接并排空暂存队列。
                    var targetConnectionId = _activeGameConnectionId;
                    RetainPendingGameGift(message);
                    _webSocketServer.BroadcastAsync(
                        message, targetConnectionId);
                    _ = DrainPendingGameGiftsAsync(_gameProcessGeneration);
                }
                else
                {
                    // 不在游戏中就看礼物体验。
                    var broadcast = ev is GiftEvent
                        ? AddLocalBalanceToType4(message)
                        : message;
                    if (ev is GiftEvent && !PersistGift(broadcast) && TryGetProjectedBalance(
                            broadcast, out var projectedEntryAdd, out var projectedEntryBalance))
                        RollBackProjectedBalance(projectedEntryAdd, projectedEntryBalance,
                            ProjectedChargeEventId(broadcast));
                    _webSocketServer.BroadcastAsync(broadcast);
                }
            }
        }
    }

    /// <summary>LiveConnection 的抓包脚本报告页面上的 WebSocket；这是 PC 抓取第一触发源。</summary>
    private void OnLiveWebSocketFrameObserved(string url)
    {
        // Frames seen while the page is not live are ignored; the flag only goes back to 0 in
        // InvalidateLivePublishing.
        if (!_tiktokPageWasLive) return;
        Interlocked.Exchange(ref _liveSourceWebSocketObserved, 1);
        TryStartThirdPartyLive();
    }

    /// <summary>WebView2 CDP 观察直播页播放器真正加载的视频 URL。</summary>
    private void OnPlayingVideoStreamsChanged(IReadOnlyList<string> urls)
    {
        // Each URL becomes an observation with protocol "hls" when the path ends in ".m3u8" and
        // "flv" otherwise, plus the anchor's room id, _boundTikTokId, the cover URL, no expiry and
        // one shared timestamp.
        var anchor = _anchor;
        var now = DateTimeOffset.UtcNow;
        var previous = Volatile.Read(ref _playingLiveStreams);
        var currentObservations = urls.Select(url =>
        {
            var uri = new Uri(url);
            return new TiktokLiveStreamInfo(
                url,
                uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ? "hls" : "flv",
                uri.Host,
                anchor.RoomId, _boundTikTokId,
                Volatile.Read(ref _liveCoverUrl),
                null,
                now);
        }).ToArray();
        // The whole array is replaced rather than merged, so URLs that stop playing disappear at
        // once.
        Volatile.Write(ref _playingLiveStreams, currentObservations);
        // URL sequences are compared in order, so the same URLs in another order count as a
        // change; logging and the playback refresh run only on a change.
        if (!previous.Select(stream => stream.StreamUrl)
                .SequenceEqual(currentObservations.Select(stream => stream.StreamUrl)))
        {
            RalnoVikLog.Write("live-stream", $"rendered playback sources={currentObservations.Length}");
            // The live start client is offered the streams only while the publishing context is
            // current and an account is bound.
            if (currentObservations.Length > 0 && TryGetLivePublishingContext(out var liveGeneration, out var liveToken) &&
                IsLivePublishingCurrent(liveGeneration, liveToken) && !string.IsNullOrWhiteSpace(_boundTikTokId))
            {
                _liveStartClient?.RefreshCurrentPlaybackSource(_boundTikTokId, GetLatestLiveStreams());
                RalnoVikLog.Write("live-stream",
                    $"rendered fallback offered sourceRoom={anchor.RoomId} generation={liveGeneration} sources={currentObservations.Length}");
            }
        }

        // Any non-empty observation retries the start, whether or not the URLs changed.
        if (currentObservations.Length > 0) TryStartThirdPartyLive();
    }

    /// <summary>CDP 观察到的 TikTok 媒体流 URL；存储 roomId/tiktokId 用于 Type=3.data.streams。</summary>
    private void OnVideoStreamObserved(string url, string mimeType)
    {
        // Relative or malformed URLs are ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        var anchor = _anchor;
        // expire 只从 query 中读取。
        long? expireMs = null;
        // The first query parameter named "expire" ends the scan whether or not it parses;
        // segments without '=' or starting with '=' are skipped. For "?a=1&expire=123" the value
        // is 123, stored as parsed with no unit conversion.
        foreach (var segment in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var assignment = segment.IndexOf('=');
            if (assignment <= 0) continue;
            var name = segment[..assignment];
            var value = segment[(assignment + 1)..];
            if (!name.Equals("expire", StringComparison.OrdinalIgnoreCase)) continue;
            if (long.TryParse(Uri.UnescapeDataString(value), out var expireUnix)) expireMs = expireUnix;
            break;
        }

        // A ".m3u8" path or a MIME type containing "mpegurl" means HLS; everything else, including
        // a null MIME type, means FLV.
        var protocol = uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
                       || mimeType?.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) == true
            ? "hls" : "flv";
        var observed = new TiktokLiveStreamInfo(
            url,
            protocol,
            uri.Host,
            string.IsNullOrWhiteSpace(anchor.RoomId) ? null : anchor.RoomId,
            string.IsNullOrWhiteSpace(anchor.TiktokId) ? null : anchor.TiktokId,
            Volatile.Read(ref _liveCoverUrl),
            expireMs,
            DateTimeOffset.UtcNow);
        var streams = Volatile.Read(ref _latestLiveStreams);
        var now = DateTimeOffset.UtcNow;
        // The merge drops expired entries and any entry with the same URL, appends the new one,
        // then sorts by protocol ordinally ("flv" before "hls") and newest first; a new FLV plus
        // an older HLS stream gives [flv, hls].
        Volatile.Write(ref _latestLiveStreams, streams
            .Where(stream => stream.IsUsableAt(now))
            .Where(stream => !string.Equals(stream.StreamUrl, observed.StreamUrl, StringComparison.Ordinal))
            .Append(observed)
            .OrderBy(stream => stream.Protocol, StringComparer.Ordinal)
            .ThenByDescending(stream => stream.CapturedAt)
            .ToArray());
        RalnoVikLog.Write("live-stream", $"captured protocol={protocol} host={uri.Host}");

        if (TryGetLivePublishingContext(out var observedGeneration, out var observedToken) &&
            IsLivePublishingCurrent(observedGeneration, observedToken) && !string.IsNullOrWhiteSpace(_boundTikTokId))
        {
            _liveStartClient?.RefreshCurrentPlaybackSource(_boundTikTokId, GetLatestLiveStreams());
        }
        TryStartThirdPartyLive();
    }

    /// <summary>
    /// Worker 请求时重新扫描当前页面的 PC 直播源，只返回属于该账户的流。
    /// </summary>
    private async Task<IReadOnlyList<TiktokLiveStreamInfo>> RefreshLiveProxySourceAsync(
        string tiktokId, CancellationToken cancellationToken)
    {
        // The transport is read once so a concurrent reset cannot null it between the check and
        // the call.
        var transport = _devToolsTransport;
        if (transport is null)
        {
            RalnoVikLog.Write("live-proxy", $"Worker requested PC source refresh before WebView capture was ready tiktok_id={tiktokId}");
            return [];
        }
        var pageStreamUrls = await transport.DiscoverVideoStreamsFromPageAsync(cancellationToken).ConfigureAwait(false);
        // Routing the scan through OnPlayingVideoStreamsChanged updates _playingLiveStreams, logs
        // changes and may trigger the live start.
        OnPlayingVideoStreamsChanged(pageStreamUrls);
        // Candidates come from the playing observations only; when none qualify, the captured list
        // is used instead.
        var candidates = CompanionLiveStreamSnapshot.SelectSources(
            [],
            Volatile.Read(ref _playingLiveStreams),
            _boundTikTokId ?? string.Empty,
            _anchor.RoomId,
            DateTimeOffset.UtcNow);
        // Streams without a TiktokId are kept; others must match after trimming and removing
        // leading '@', ignoring case, so "@Foo " matches "foo".
        var result = (candidates.Length > 0 ? candidates : GetLatestLiveStreams())
            .Where(stream => string.IsNullOrWhiteSpace(stream.TiktokId) ||
                             string.Equals(stream.TiktokId.Trim().TrimStart('@'), tiktokId.Trim().TrimStart('@'),
                                 StringComparison.OrdinalIgnoreCase))
            .ToArray();
        RalnoVikLog.Write("live-proxy", $"Worker-requested PC page scan completed tiktok_id={tiktokId} urls={pageStreamUrls.Count} usable={result.Length}");
        return result;
    }

    /// <summary>
    /// 启动三方直播服务的唯一触发点：TikTok 页面直播 + LiveConnection 抓到 WebSocket 帧 + 已知房间 ID。
    /// </summary>
    private void TryStartThirdPartyLive()
    {
        // Publishing needs the feature enabled, a live page, an observed WebSocket frame and a
        // known room id; a missing one returns and a later observer call retries.
        if (!ExternalLiveTransmissionEnabled) return;
        if (!_tiktokPageWasLive || Volatile.Read(ref _liveSourceWebSocketObserved) == 0 ||
            string.IsNullOrWhiteSpace(_anchor.RoomId))
            return;
        // The flag flips from 0 to 1 only once, so later triggers return until
        // InvalidateLivePublishing resets it.
        if (Interlocked.CompareExchange(ref _liveStartTriggered, 1, 0) != 0) return;

        // 该算法在每次抓到 PC 推流时都会执行, 若房间 A 结束并启动 B 的过程中 A 的流迟到, 此代号与令牌会拒绝它.
        var generation = Interlocked.Increment(ref _livePublishingGeneration);
        _livePublishingSourceRoomId = _anchor.RoomId;
        var source = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var old = Interlocked.Exchange(ref _livePublishingCancellation, source);
        if (old is not null)
        {
            try { old.Cancel(); }
            finally { old.Dispose(); }
        }
        RalnoVikLog.Write("live-start", $"eligible: pageLive=true websocket=true pcStreams={GetLatestLiveStreams().Length} sourceRoom={_livePublishingSourceRoomId} stage=waiting generation={generation}");
        // The task is stored, not awaited; the run checks IsLivePublishingCurrent with this
        // generation and token.
        _liveStartTask = StartThirdPartyLiveAsync(generation, source.Token);
    }

    /// <summary>
    /// All six conditions must hold; for example, if the anchor rebinds to another room after the
    /// start, the source room no longer matches and the run is stale even with the same generation.
    /// </summary>
    private bool IsLivePublishingCurrent(int generation, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested &&
        generation == Volatile.Read(ref _livePublishingGeneration) &&
        _tiktokPageWasLive &&
        string.Equals(_livePublishingSourceRoomId, _anchor.RoomId, StringComparison.Ordinal) &&
        Volatile.Read(ref _liveSourceWebSocketObserved) != 0 &&
        Volatile.Read(ref _liveStartTriggered) != 0;

    /// <summary>
    /// The generation is bumped and the token cancelled before the flags are reset, so a running
    /// start already sees itself stale; passing markOffline as false leaves the main window's live
    /// status untouched.
    /// </summary>
    private void InvalidateLivePublishing(string reason, bool markOffline = true)
    {
        Volatile.Write(ref _playingLiveStreams, []);
        var generation = Interlocked.Increment(ref _livePublishingGeneration);
        var old = Interlocked.Exchange(ref _livePublishingCancellation, null);
        if (old is not null)
        {
            try { old.Cancel(); }
            finally { old.Dispose(); }
        }

        Interlocked.Exchange(ref _liveSourceWebSocketObserved, 0);
        Interlocked.Exchange(ref _liveStartTriggered, 0);
        // Clearing the request number, stream lists and cover means the next start collects all of
        // them again from fresh observations.
        _liveStartRequestNo = null;
        Volatile.Write(ref _latestLiveStreams, []);
        Volatile.Write(ref _liveCoverUrl, null);
        StopOnlineCountPolling(true);
        ResetLiveStartReportSchedule();
        if (markOffline)
        {
            (App.MainWindowRef as MainWindow)?.UpdateLiveStatus(false);
        }
        RalnoVikLog.Write("live-start", $"publishing invalidated generation={generation} reason={reason}");
    }
}
