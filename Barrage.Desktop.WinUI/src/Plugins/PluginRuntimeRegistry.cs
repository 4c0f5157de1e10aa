/*
 * Keeps one settings runtime per plugin id and instance id and routes traffic between those
 * runtimes and the host. Each runtime is built with callbacks into this registry, which it uses to
 * join the gift, like and chat streams, to use a topic bus, and to send overlay requests to the
 * injected router. Live events come in through the Dispatch methods, which drop events from a room
 * other than the authoritative one and fan out to subscribed runtimes. Gifts with a message id are
 * delivered once per room and message for about three minutes. Bus events are accepted once per
 * publishing plugin and event id.
 */
using Barrage.Desktop.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Barrage.Desktop.WinUI.Plugins;

internal sealed partial class PluginRuntimeRegistry : IDisposable
{
    /// <summary>
    /// Every subscription set below uses this same key, and a subscription only takes effect while
    /// a runtime with that key is present here.
    /// </summary>
    private readonly Dictionary<(string PluginId, string InstanceId), GenericPluginSettingsRuntime> _runtimes = [];
    private readonly HashSet<(string PluginId, string InstanceId)> _giftSubscriptions = [];
    private readonly HashSet<(string PluginId, string InstanceId)> _likeSubscriptions = [];
    private readonly HashSet<(string PluginId, string InstanceId)> _chatSubscriptions = [];
    private readonly object _giftDeliveryGate = new();
    private readonly Dictionary<string, DateTimeOffset> _recentGiftDeliveries = new(StringComparer.Ordinal);
    /// <summary>
    /// This stays at its default until the first gift with a message id arrives, which forces an
    /// immediate sweep. After that, sweeps run at most once every 5 seconds.
    /// </summary>
    private DateTimeOffset _nextGiftDeliverySweepAt;
    private readonly Dictionary<(string PluginId, string InstanceId), HashSet<string>> _busSubscriptions = [];
    /// <summary>
    /// Holds the last 4096 published (plugin id, event id) pairs. The queue keeps them in insertion
    /// order so the oldest is evicted first.
    /// </summary>
    private readonly HashSet<(string PluginId, string EventId)> _recentBusEvents = [];
    private readonly Queue<(string PluginId, string EventId)> _recentBusEventOrder = new();
    private readonly Func<PluginOverlayRequest, PluginRuntimeRequestResult> _overlayRouter;
    private readonly Func<string, CancellationToken, Task<string?>>? _tiktokAvatarLookup;
    private readonly PluginSharedStorage _sharedStorage;
    private readonly Func<PluginHostLocale> _localeProvider;
    private readonly GiftCatalog _giftCatalog = new();

    public PluginRuntimeRegistry(
        Func<PluginOverlayRequest, PluginRuntimeRequestResult> overlayRouter,
        Func<string, CancellationToken, Task<string?>>? tiktokAvatarLookup = null,
        PluginSharedStorage? sharedStorage = null,
        Func<PluginHostLocale>? localeProvider = null)
    {
        _overlayRouter = overlayRouter ?? throw new ArgumentNullException(nameof(overlayRouter));
        _tiktokAvatarLookup = tiktokAvatarLookup;
        _sharedStorage = sharedStorage ?? new PluginSharedStorage();
        _localeProvider = localeProvider ?? (() => new PluginHostLocale("zh-CN", "ltr"));
    }

    public GenericPluginSettingsRuntime GetOrCreate(PluginManifest manifest, string instanceId)
    {
        // Only the instance id is validated here. An existing runtime for the key is returned
        // unchanged, even if a different manifest object is passed.
        var key = (manifest.Id, PluginProtocol.ValidateSafeId(instanceId, "Plugin instance id"));
        if (_runtimes.TryGetValue(key, out var existing))
            return existing;

        var runtime = new GenericPluginSettingsRuntime(
            manifest,
            instanceId,
            RouteOverlay,
            RouteLiveSubscription,
            RouteBus,
            _tiktokAvatarLookup,
            _giftCatalog,
            sharedStorage: _sharedStorage,
            localeProvider: _localeProvider);
        _runtimes.Add(key, runtime);
        return runtime;
    }

    public void NotifyLocaleChanged()
    {
        foreach (var runtime in _runtimes.Values.ToArray())
            runtime.NotifyLocaleChanged();
    }

    public bool Remove(string pluginId, string instanceId)
    {
        var key = (pluginId, instanceId);
        // Subscriptions are dropped even when no runtime is registered under the key; in that case
        // the method still returns false.
        _giftSubscriptions.Remove(key);
        _likeSubscriptions.Remove(key);
        _chatSubscriptions.Remove(key);
        _busSubscriptions.Remove(key);
        if (!_runtimes.Remove(key, out var runtime))
            return false;
        runtime.Dispose();
        RalnoVikLog.Write("plugin-runtime", $"removed plugin={pluginId} instance={instanceId}");
        return true;
    }

    public void DispatchGift(string roomId, string? authoritativeRoomId, JsonElement payload)
    {
        // The event is dropped when no authoritative room is known or when the room differs by
        // ordinal comparison. The AccountScoped methods skip this room check.
        if (string.IsNullOrWhiteSpace(authoritativeRoomId)
            || !string.Equals(roomId, authoritativeRoomId, StringComparison.Ordinal))
        {
            return;
        }
        DispatchAccountScopedGift(payload);
    }

    public void DispatchAccountScopedGift(JsonElement payload)
    {
        // Takes a snapshot so that subscription changes made during delivery do not invalidate the
        // enumeration.
        var subscribers = _giftSubscriptions.ToArray();
        // Service events write GiftId/MsgId/RoomId, TikTok ones gift_id/message_id/room_id.
        var giftId = DiagnosticString(payload, "GiftId", "gift_id");
        var messageId = DiagnosticString(payload, "MsgId", "message_id");
        var roomId = DiagnosticString(payload, "RoomId", "room_id");
        // With no subscribers, the gift is not recorded for dedupe, so a later copy of the same
        // message can still be delivered once someone subscribes.
        if (subscribers.Length == 0)
        {
            RalnoVikLog.Write("plugin-gift", $"dispatch skipped giftId={giftId} messageId={messageId} subscribers=0");
            return;
        }
        // The dedupe check runs once per event before the loop, so either every current subscriber
        // receives a given message or none does.
        if (!TryBeginGiftDelivery(roomId, messageId))
        {
            RalnoVikLog.Write("plugin-gift", $"duplicate suppressed giftId={giftId} messageId={messageId} roomId={roomId}");
            return;
        }
        RalnoVikLog.Write("plugin-gift", $"dispatch giftId={giftId} messageId={messageId} subscribers={subscribers.Length}");
        foreach (var subscriber in subscribers)
            if (_runtimes.TryGetValue(subscriber, out var runtime))
                runtime.DeliverGift(payload);
    }

    /// <summary>
    /// Gives the first of the named properties present, or "" when the payload is not an object or
    /// none is there; a non-string value is written as its raw JSON text.
    /// </summary>
    private static string DiagnosticString(JsonElement payload, params string[] propertyNames)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || propertyNames.FirstOrDefault(name => payload.TryGetProperty(name, out _)) is not { } propertyName)
        {
            return string.Empty;
        }
        var value = payload.GetProperty(propertyName);
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.ToString();
    }

    private bool TryBeginGiftDelivery(string? roomId, string? messageId)
    {
        // A gift without a message id cannot be matched to earlier copies, so it is always
        // delivered and nothing is recorded.
        if (string.IsNullOrWhiteSpace(messageId))
            return true;
        var now = DateTimeOffset.UtcNow;
        // DiagnosticString returns an empty string rather than null, so a gift without a room is
        // keyed on its message id alone. Both parts are trimmed, and the unit separator keeps room
        // "ab" with message "c" distinct from room "a" with message "bc".
        var key = roomId!.Trim() + "\u001f" + messageId.Trim();
        lock (_giftDeliveryGate)
        {
            // Entries older than 3 minutes are swept at most every 5 seconds. Example: a gift
            // delivered at t=0s is suppressed when a copy arrives at t=179s. At t=190s a sweep has
            // removed the entry, so that copy passes.
            if (_nextGiftDeliverySweepAt == default || now >= _nextGiftDeliverySweepAt)
            {
                var expiresBefore = now - TimeSpan.FromMinutes(3);
                foreach (var stale in _recentGiftDeliveries
                    .Where(pair => pair.Value < expiresBefore)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _recentGiftDeliveries.Remove(stale);
                }
                _nextGiftDeliverySweepAt = now + TimeSpan.FromSeconds(5);
            }
            // The check and the insert happen under the same lock, so of two concurrent calls with
            // the same key only one returns true.
            if (_recentGiftDeliveries.ContainsKey(key))
                return false;
            _recentGiftDeliveries.Add(key, now);
            return true;
        }
    }

    public void DispatchLike(string roomId, string? authoritativeRoomId, JsonElement payload)
    {
        if (string.IsNullOrWhiteSpace(authoritativeRoomId)
            || !string.Equals(roomId, authoritativeRoomId, StringComparison.Ordinal))
        {
            return;
        }
        DispatchAccountScopedLike(payload);
    }

    public void DispatchAccountScopedLike(JsonElement payload)
    {
        // Likes and chat have no dedupe; every call is delivered to each subscriber whose runtime
        // is still registered.
        foreach (var subscriber in _likeSubscriptions.ToArray())
            if (_runtimes.TryGetValue(subscriber, out var runtime))
                runtime.DeliverLike(payload);
    }

    public void DispatchChat(string roomId, string? authoritativeRoomId, JsonElement payload)
    {
        if (string.IsNullOrWhiteSpace(authoritativeRoomId)
            || !string.Equals(roomId, authoritativeRoomId, StringComparison.Ordinal))
        {
            return;
        }
        DispatchAccountScopedChat(payload);
    }

    public void DispatchAccountScopedChat(JsonElement payload)
    {
        foreach (var subscriber in _chatSubscriptions.ToArray())
            if (_runtimes.TryGetValue(subscriber, out var runtime))
                runtime.DeliverChat(payload);
    }

    private PluginRuntimeRequestResult RouteOverlay(PluginOverlayRequest request)
        => _overlayRouter(request);

    /// <summary>
    /// Handles a runtime's subscribe or unsubscribe for the "gifts", "likes" or "chat" stream.
    /// Adding a key that is already present, or removing one that is absent, still returns Ok.
    /// </summary>
    private PluginRuntimeRequestResult RouteLiveSubscription(PluginLiveSubscriptionRequest request)
    {
        var key = (request.PluginId, request.InstanceId);
        if (!_runtimes.ContainsKey(key))
            return PluginRuntimeRequestResult.Reject("Plugin runtime is not registered.");

        var subscriptions = request.Stream switch
        {
            "gifts" => _giftSubscriptions,
            "likes" => _likeSubscriptions,
            "chat" => _chatSubscriptions,
            _ => null,
        };
        if (subscriptions is null)
            return PluginRuntimeRequestResult.Reject("Live event stream is not supported.");

        if (request.Subscribe)
            subscriptions.Add(key);
        else
            subscriptions.Remove(key);
        RalnoVikLog.Write("plugin-live", $"{(request.Subscribe ? "subscribed" : "unsubscribed")} stream={request.Stream} plugin={request.PluginId} instance={request.InstanceId} total={subscriptions.Count}");
        return PluginRuntimeRequestResult.Ok();
    }

    private PluginRuntimeRequestResult RouteBus(PluginBusRequest request)
    {
        var key = (request.PluginId, request.InstanceId);
        if (!_runtimes.ContainsKey(key))
            return PluginRuntimeRequestResult.Reject("Plugin runtime is not registered.");
        // The topic is checked before the action, so subscribe and unsubscribe also need a valid
        // topic. Any action other than those two is treated as a publish.
        if (!TryReadTopic(request.Payload, out var topic, out var topicError))
            return PluginRuntimeRequestResult.Reject(topicError);

        if (request.Action is "subscribe" or "unsubscribe")
        {
            if (request.Action == "subscribe")
            {
                if (!_busSubscriptions.TryGetValue(key, out var topics))
                    _busSubscriptions[key] = topics = new HashSet<string>(StringComparer.Ordinal);
                topics.Add(topic);
            }
            else if (_busSubscriptions.TryGetValue(key, out var topics))
            {
                topics.Remove(topic);
                // An empty topic set is removed so the publish loop no longer visits that
                // instance.
                if (topics.Count == 0)
                    _busSubscriptions.Remove(key);
            }
            return PluginRuntimeRequestResult.Ok();
        }

        if (!request.Payload.TryGetProperty("eventId", out var eventIdElement)
                || eventIdElement.ValueKind != JsonValueKind.String
                || !ValidEventId(eventIdElement.GetString()))
        {
            return PluginRuntimeRequestResult.Reject("Bus eventId is invalid.");
        }
        if (!request.Payload.TryGetProperty("data", out var data)
            || data.ValueKind == JsonValueKind.Undefined)
        {
            return PluginRuntimeRequestResult.Reject("Bus data is required.");
        }
        // Size is measured by re-serializing the data to UTF-8, so anything over 65,536 bytes is
        // rejected however the sender formatted it.
        if (JsonSerializer.SerializeToUtf8Bytes(data).Length > 64 * 1024)
            return PluginRuntimeRequestResult.Reject("Bus data exceeds 64 KiB.");
        var eventId = eventIdElement.GetString()!;
        var eventKey = (request.PluginId, eventId);
        // The duplicate check runs only after validation, so a rejected publish does not use up
        // its event id. Event ids are scoped per publishing plugin, not per instance.
        if (!_recentBusEvents.Add(eventKey))
            return PluginRuntimeRequestResult.Reject("Duplicate bus event.");
        _recentBusEventOrder.Enqueue(eventKey);
        // Adding the 4097th id evicts the oldest one, so an old id can be published again once
        // 4096 newer ones have been added.
        while (_recentBusEventOrder.Count > 4096)
            _recentBusEvents.Remove(_recentBusEventOrder.Dequeue());
        var timestamp = DateTimeOffset.UtcNow;
        // The publisher's own instance also receives the event if it subscribes to the topic. All
        // receivers share one timestamp, and each gets its own Clone of data, detached from the
        // request's JSON document.
        foreach (var subscription in _busSubscriptions.ToArray())
        {
            if (!subscription.Value.Contains(topic)
                || !_runtimes.TryGetValue(subscription.Key, out var runtime)) continue;
            runtime.DeliverBusEvent(new
            {
                topic,
                sourcePluginId = request.PluginId,
                sourceInstanceId = request.InstanceId,
                eventId,
                timestamp,
                data = data.Clone(),
            });
        }
        return PluginRuntimeRequestResult.Ok();
    }

    private static bool TryReadTopic(JsonElement payload, out string topic, out string error)
    {
        topic = "";
        error = "Bus topic is invalid.";
        if (!payload.TryGetProperty("topic", out var topicElement)
            || topicElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        topic = topicElement.GetString() ?? "";
        // A topic needs 2 to 8 dot-separated lowercase segments of letters, digits and hyphens,
        // each starting with a letter. "scores.update" passes; "scores" and "Scores.update" fail.
        return TopicRegex().IsMatch(topic);
    }

    [GeneratedRegex("^[a-z][a-z0-9-]*(?:[.][a-z][a-z0-9-]*){1,7}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TopicRegex();

    private static bool ValidEventId(string? value)
        => value is { Length: > 0 and <= 128 }
           && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':');

    public void Dispose()
    {
        foreach (var runtime in _runtimes.Values)
            runtime.Dispose();
        _runtimes.Clear();
        _giftSubscriptions.Clear();
        _likeSubscriptions.Clear();
        _chatSubscriptions.Clear();
        _busSubscriptions.Clear();
        _recentBusEvents.Clear();
        _recentBusEventOrder.Clear();
    }
}
