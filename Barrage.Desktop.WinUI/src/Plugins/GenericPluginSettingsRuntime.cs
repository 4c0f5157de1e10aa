/*
 * Hosts one plugin instance's side of a JSON message protocol. HandleMessage parses each inbound
 * envelope and checks the capability its type needs against the manifest. It then routes the
 * message to per-plugin settings, shared storage, the gift catalog, the overlay, live-subscription
 * and bus routers, or an asynchronous avatar lookup. Every reply and pushed event leaves through
 * Send, which serializes it with the manifest id and instance id and raises OutboundMessage.
 * Shared-storage changes arrive through an event attached in the constructor and are filtered by
 * the prefixes this instance subscribed to. Dispose detaches that event and cancels pending
 * lookups.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;

namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// Implements IDisposable because the constructor attaches a handler to the shared storage's
/// Changed event; until Dispose detaches it, the storage holds a reference to this instance and
/// keeps calling it.
/// </summary>
internal sealed class GenericPluginSettingsRuntime : IPluginSettingsRuntime, IDisposable
{
    private readonly PluginManifest _manifest;
    private readonly string _instanceId;
    private readonly PluginSettingsStore _store;
    /// <summary>
    /// Capabilities granted by the manifest, compared ordinally, so "Overlay" does not satisfy
    /// "overlay"; Require checks every gated message against this set.
    /// </summary>
    private readonly HashSet<string> _capabilities;
    private readonly Func<PluginOverlayRequest, PluginRuntimeRequestResult> _overlayRouter;
    private readonly Func<PluginLiveSubscriptionRequest, PluginRuntimeRequestResult> _liveSubscriptionRouter;
    private readonly Func<PluginBusRequest, PluginRuntimeRequestResult> _busRouter;
    private readonly GiftCatalog _giftCatalog;
    private readonly Func<string, CancellationToken, Task<string?>>? _tiktokAvatarLookup;
    private readonly PluginSharedStorage _sharedStorage;
    private readonly Func<PluginHostLocale> _localeProvider;
    /// <summary>
    /// Prefixes this instance subscribed to. As a set, repeated subscribes to one prefix register
    /// it once, and a single unsubscribe removes it.
    /// </summary>
    private readonly HashSet<string> _sharedStoragePrefixes = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by Dispose so that pending avatar lookups receive a cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    public GenericPluginSettingsRuntime(
        PluginManifest manifest,
        string instanceId,
        Func<PluginOverlayRequest, PluginRuntimeRequestResult> overlayRouter,
        Func<PluginLiveSubscriptionRequest, PluginRuntimeRequestResult> liveSubscriptionRouter,
        Func<PluginBusRequest, PluginRuntimeRequestResult> busRouter,
        Func<string, CancellationToken, Task<string?>>? tiktokAvatarLookup = null,
        GiftCatalog? giftCatalog = null,
        PluginSettingsStore? store = null,
        PluginSharedStorage? sharedStorage = null,
        Func<PluginHostLocale>? localeProvider = null)
    {
        // Only schema version 3 manifests are accepted; any other version throws before any field
        // is set or any event is attached.
        if (manifest.SchemaVersion != 3)
        {
            throw new InvalidOperationException("Generic settings runtime requires schema version 3.");
        }

        _manifest = manifest;
        // The validated instance id is stamped on every outbound envelope and every router request
        // made for this instance.
        _instanceId = PluginProtocol.ValidateSafeId(instanceId, "Plugin instance id");
        _overlayRouter = overlayRouter ?? throw new ArgumentNullException(nameof(overlayRouter));
        _liveSubscriptionRouter = liveSubscriptionRouter ?? throw new ArgumentNullException(nameof(liveSubscriptionRouter));
        _busRouter = busRouter ?? throw new ArgumentNullException(nameof(busRouter));
        _tiktokAvatarLookup = tiktokAvatarLookup;
        _giftCatalog = giftCatalog ?? new GiftCatalog();
        _store = store ?? new PluginSettingsStore();
        _sharedStorage = sharedStorage ?? new PluginSharedStorage();
        // Without a provider, the host locale defaults to a fixed language tag with left-to-right
        // direction.
        _localeProvider = localeProvider ?? (() => new PluginHostLocale("zh-CN", "ltr"));
        // The handler is attached from construction on, but OnSharedStorageChanged drops every
        // change until a prefix has been subscribed.
        _sharedStorage.Changed += OnSharedStorageChanged;
        // A manifest without capabilities yields an empty set, so every Require call then fails
        // with capability_denied.
        _capabilities = new HashSet<string>(manifest.Capabilities ?? [], StringComparer.Ordinal);
    }

    public event EventHandler<string>? OutboundMessage;

    /// <summary>
    /// Errors are reported to the plugin as messages rather than thrown. The caller sees only
    /// ObjectDisposedException or exception types outside the two catch filters, and only avatar
    /// lookups continue after this returns.
    /// </summary>
    public void HandleMessage(string json)
    {
        ThrowIfDisposed();
        PluginProtocolEnvelope envelope;
        try
        {
            envelope = PluginProtocol.Parse(json, _manifest.Id, _instanceId);
        }
        catch (Exception exception) when (exception is InvalidDataException or UnauthorizedAccessException)
        {
            // Parse failures of the two listed kinds are answered with invalid_envelope, and no
            // handler runs.
            SendError("invalid_envelope", exception.Message);
            return;
        }

        try
        {
            switch (envelope.Type)
            {
                case "host.ready":
                    // Gives the same ready and locale payload that NotifyReady pushes, so the
                    // plugin gets identical information whether it asks or the host announces it.
                    Send("host.ready", new { ready = true, locale = _localeProvider() });
                    break;
                case "host.locale.get":
                    Send("host.locale", _localeProvider());
                    break;
                case "settings.get":
                    // Settings are loaded and saved by manifest id, not instance id, so every
                    // instance of one plugin reads and writes the same map.
                    Require("storage.settings");
                    GetSettings(envelope.Payload);
                    break;
                case "settings.set":
                    Require("storage.settings");
                    SetSetting(envelope.Payload);
                    break;
                case "settings.remove":
                    Require("storage.settings");
                    RemoveSetting(envelope.Payload);
                    break;
                case "shared.storage.get":
                case "shared.storage.set":
                case "shared.storage.remove":
                case "shared.storage.list":
                case "shared.storage.increment":
                case "shared.storage.subscribe":
                case "shared.storage.unsubscribe":
                    // Shared storage does its own capability check and error reporting, so
                    // failures come back as the request's .result carrying the caller's callId
                    // instead of as host.error.
                    HandleSharedStorageRequest(envelope.Type, envelope.Payload);
                    break;
                case "overlay.show":
                case "overlay.hide":
                case "overlay.update":
                    // Both capabilities are checked before the payload shape, so a plugin lacking
                    // them gets capability_denied even when its payload is malformed.
                    Require("overlay");
                    Require("overlay.presentation");
                    RequireObject(envelope.Payload);
                    // The action is the type after the prefix, e.g. overlay.update becomes update.
                    // The payload is cloned so the router's copy does not depend on the envelope's
                    // JSON document.
                    var overlayResult = _overlayRouter(new PluginOverlayRequest(
                        _manifest.Id,
                        _instanceId,
                        envelope.Type["overlay.".Length..],
                        envelope.Payload.Clone()));
                    SendRequestResult(envelope.Type, overlayResult);
                    break;
                case "overlay.instance.show":
                case "overlay.instance.hide":
                case "overlay.instance.update":
                    Require("overlay");
                    Require("overlay.presentation");
                    RequireObject(envelope.Payload);
                    // The request goes to the instance named in targetInstanceId, and only the
                    // optional data object is forwarded. For example, overlay.instance.hide with
                    // targetInstanceId main and no data routes action hide to instance main with
                    // an empty object.
                    var targetId = RequiredTargetInstanceId(envelope.Payload);
                    var instancePayload = OptionalInstancePayload(envelope.Payload);
                    var instanceResult = _overlayRouter(new PluginOverlayRequest(
                        _manifest.Id,
                        targetId,
                        envelope.Type["overlay.instance.".Length..],
                        instancePayload));
                    SendRequestResult(envelope.Type, instanceResult);
                    break;
                case "live.chat.unsubscribe":
                case "live.chat.subscribe":
                case "live.gifts.subscribe":
                case "live.likes.subscribe":
                case "live.gifts.unsubscribe":
                case "live.likes.unsubscribe":
                    // The second dot-separated segment names both the API and its capability, e.g.
                    // live.gifts.unsubscribe gives api gifts and requires live.gifts.
                    var api = envelope.Type.Split('.')[1];
                    Require("live." + api);
                    RequireObject(envelope.Payload);
                    // The subscribe flag needs both tests because "unsubscribe" also ends with
                    // "subscribe": live.chat.subscribe gives true, and live.chat.unsubscribe gives
                    // false.
                    var subscriptionResult = _liveSubscriptionRouter(new PluginLiveSubscriptionRequest(
                        _manifest.Id,
                        _instanceId,
                        api,
                        envelope.Type.EndsWith("subscribe", StringComparison.Ordinal)
                            && !envelope.Type.EndsWith("unsubscribe", StringComparison.Ordinal),
                        envelope.Payload.Clone()));
                    SendRequestResult(envelope.Type, subscriptionResult);
                    break;
                case "gifts.list":
                case "gifts.query":
                    Require("gift.catalog");
                    // gifts.list and gifts.query run the same catalog query and differ only in the
                    // reply type, gifts.list.result or gifts.query.result.
                    Send(envelope.Type + ".result", _giftCatalog.Query(envelope.Payload));
                    break;
                case "gifts.get":
                    Require("gift.catalog");
                    Send("gifts.get.result", _giftCatalog.Get(envelope.Payload));
                    break;
                case "bus.publish":
                    Require("bus.publish");
                    RequireObject(envelope.Payload);
                    SendRequestResult(envelope.Type, _busRouter(new PluginBusRequest(
                        _manifest.Id, _instanceId, "publish", envelope.Payload.Clone())));
                    break;
                case "bus.unsubscribe":
                case "bus.subscribe":
                    Require("bus.subscribe");
                    RequireObject(envelope.Payload);
                    // bus.unsubscribe maps to the unsubscribe action, and the only other type
                    // reaching here, bus.subscribe, maps to subscribe.
                    SendRequestResult(envelope.Type, _busRouter(new PluginBusRequest(
                        _manifest.Id, _instanceId,
                        envelope.Type.EndsWith("unsubscribe", StringComparison.Ordinal) ? "unsubscribe" : "subscribe",
                        envelope.Payload.Clone())));
                    break;
                case "tiktok.avatar.get":
                    Require("tiktok.avatar");
                    RequireObject(envelope.Payload);
                    var callId = RequiredCallId(envelope.Payload);
                    var tiktokId = RequiredTikTokId(envelope.Payload);
                    // The lookup is not awaited, so this call returns at once; the task catches
                    // its own errors and replies later with the same callId.
                    _ = LookupTikTokAvatarAsync(callId, tiktokId);
                    break;
                default:
                    SendError("unsupported_type", $"Message type '{envelope.Type}' is not supported.");
                    break;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only a missing capability maps to capability_denied; validation, state and
            // missing-key errors all become invalid_payload.
            SendError(exception is UnauthorizedAccessException ? "capability_denied" : "invalid_payload", exception.Message);
        }
    }

    public void NotifyReady()
    {
        ThrowIfDisposed();
        Send("host.ready", new { ready = true, locale = _localeProvider() });
    }

    public void NotifyLocaleChanged()
    {
        ThrowIfDisposed();
        Send("host.locale.changed", _localeProvider());
    }

    /// <summary>
    /// Live events are cloned before sending so the outgoing message does not depend on the
    /// caller's JSON document.
    /// </summary>
    internal void DeliverGift(JsonElement payload)
    {
        ThrowIfDisposed();
        Send("live.gifts.event", payload.Clone());
    }

    internal void DeliverLike(JsonElement payload)
    {
        ThrowIfDisposed();
        Send("live.likes.event", payload.Clone());
    }

    internal void DeliverChat(JsonElement payload)
    {
        ThrowIfDisposed();
        Send("live.chat.event", payload.Clone());
    }

    /// <summary>
    /// Bus payloads are handed to serialization as given, without cloning.
    /// </summary>
    internal void DeliverBusEvent(object payload)
    {
        ThrowIfDisposed();
        Send("bus.event", payload);
    }

    /// <summary>
    /// An accepted request is answered with &lt;type&gt;.result and accepted true. A rejection
    /// becomes host.error with code request_rejected, carrying the router's error text or a default
    /// message.
    /// </summary>
    private void SendRequestResult(string requestType, PluginRuntimeRequestResult result)
    {
        if (result.Accepted)
        {
            Send(requestType + ".result", new { accepted = true });
            return;
        }

        SendError("request_rejected", result.Error ?? "Workspace rejected the request.");
    }

    /// <summary>
    /// The target must be a string property and pass the same safe-id validation as this instance's
    /// own id; missing, non-string or null values all get the same message.
    /// </summary>
    private static string RequiredTargetInstanceId(JsonElement payload)
    {
        if (!payload.TryGetProperty("targetInstanceId", out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Overlay target instance id is required.");
        }

        return PluginProtocol.ValidateSafeId(value.GetString()
            ?? throw new InvalidDataException("Overlay target instance id is required."),
            "Overlay target instance id");
    }

    /// <summary>
    /// A missing data property yields an empty JSON object, while any present value that is not an
    /// object, including null, is rejected.
    /// </summary>
    private static JsonElement OptionalInstancePayload(JsonElement payload)
    {
        if (!payload.TryGetProperty("data", out var value))
        {
            return JsonSerializer.SerializeToElement(new { });
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Overlay instance data must be an object.");
        }

        return value.Clone();
    }

    /// <summary>
    /// Replies with found false and a null value when the key is absent, so the plugin can tell a
    /// missing key from one stored as JSON null.
    /// </summary>
    private void GetSettings(JsonElement payload)
    {
        var key = RequiredKey(payload);
        Send("settings.get.result", _store.Load(_manifest.Id).TryGetValue(key, out var value)
            ? new { key, found = true, value = (object)value }
            : new { key, found = false, value = (object?)null });
    }

    private void SetSetting(JsonElement payload)
    {
        var key = RequiredKey(payload);
        // Only an absent value property is rejected; JSON null is stored like any other value.
        if (!payload.TryGetProperty("value", out var value) || value.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidDataException("Settings value is required.");
        }

        // The loaded map is read-only, so it is copied into a mutable ordinal dictionary with
        // cloned values, updated and written back whole. The store validates on save, so a key
        // outside its character pattern, or a 65th key, fails here as invalid_payload.
        var settings = _store.Load(_manifest.Id).ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
        settings[key] = value.Clone();
        _store.Save(_manifest.Id, settings);
        Send("settings.set.result", new { key, accepted = true });
    }

    private void RemoveSetting(JsonElement payload)
    {
        var key = RequiredKey(payload);
        var settings = _store.Load(_manifest.Id).ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
        // The map is saved even when the key was absent; removed reports whether anything was
        // deleted.
        var removed = settings.Remove(key);
        _store.Save(_manifest.Id, settings);
        Send("settings.remove.result", new { key, removed });
    }

    private void HandleSharedStorageRequest(string type, JsonElement payload)
    {
        // callId is read leniently before any validation, so even a rejected request gets an error
        // reply carrying its string callId, or an empty one.
        var callId = payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("callId", out var callIdValue)
            && callIdValue.ValueKind == JsonValueKind.String
                ? callIdValue.GetString() ?? ""
                : "";
        try
        {
            Require("storage.shared");
            HandleSharedStorage(type, payload);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or UnauthorizedAccessException or OverflowException)
        {
            // Errors go back as the request's own .result with an error object. Exception types
            // outside this filter, such as KeyNotFoundException, propagate to HandleMessage's
            // handler and become host.error.
            Send(type + ".result", new
            {
                callId,
                error = new
                {
                    code = exception is UnauthorizedAccessException ? "capability_denied" : "invalid_payload",
                    message = exception.Message,
                },
            });
        }
    }

    private void HandleSharedStorage(string type, JsonElement payload)
    {
        RequireObject(payload);
        // Strict callId validation runs only after the capability check. A callId outside 1 to 128
        // characters is rejected here, and the error reply still echoes the leniently read value.
        var callId = RequiredStorageCallId(payload);
        switch (type)
        {
            case "shared.storage.get":
            {
                var key = RequiredSharedKey(payload);
                var value = _sharedStorage.Get(key);
                Send(type + ".result", new
                {
                    callId,
                    key,
                    found = value.Exists,
                    value = value.Value,
                });
                break;
            }
            case "shared.storage.set":
            {
                var key = RequiredSharedKey(payload);
                if (!payload.TryGetProperty("value", out var value) || value.ValueKind == JsonValueKind.Undefined)
                {
                    throw new InvalidDataException("Shared storage value is required.");
                }

                _sharedStorage.Set(key, value, _manifest.Id);
                Send(type + ".result", new { callId, key, accepted = true });
                break;
            }
            case "shared.storage.remove":
            {
                var key = RequiredSharedKey(payload);
                Send(type + ".result", new { callId, key, removed = _sharedStorage.Remove(key, _manifest.Id) });
                break;
            }
            case "shared.storage.list":
            {
                var prefix = OptionalSharedPrefix(payload);
                var entries = _sharedStorage.List(prefix).Select(pair => new
                {
                    key = pair.Key,
                    value = pair.Value,
                }).ToArray();
                Send(type + ".result", new { callId, prefix, entries });
                break;
            }
            case "shared.storage.increment":
            {
                var key = RequiredSharedKey(payload);
                // The amount must be a JSON number that fits in decimal: 1.5 is accepted, while
                // the string "1" or a number beyond decimal's range is rejected.
                if (!payload.TryGetProperty("amount", out var amountValue)
                    || amountValue.ValueKind != JsonValueKind.Number
                    || !amountValue.TryGetDecimal(out var amount))
                {
                    throw new InvalidDataException("Shared storage increment amount must be a number.");
                }

                var value = _sharedStorage.Increment(key, amount, _manifest.Id);
                Send(type + ".result", new { callId, key, value });
                break;
            }
            case "shared.storage.subscribe":
            case "shared.storage.unsubscribe":
            {
                var prefix = OptionalSharedPrefix(payload);
                // Unsubscribing a prefix that was never subscribed still replies accepted true.
                if (type.EndsWith("unsubscribe", StringComparison.Ordinal))
                {
                    _sharedStoragePrefixes.Remove(prefix);
                }
                else
                {
                    _sharedStoragePrefixes.Add(prefix);
                }

                Send(type + ".result", new { callId, prefix, accepted = true });
                break;
            }
        }
    }

    /// <summary>
    /// A change is forwarded when its key starts with any subscribed prefix. For example, with
    /// prefix score. subscribed, key score.red is sent and team.red is dropped. A subscribed empty
    /// prefix matches every key.
    /// </summary>
    private void OnSharedStorageChanged(object? sender, PluginSharedStorageChange change)
    {
        // Dispose sets _disposed before detaching the handler, so a change raised in between is
        // dropped here.
        if (_disposed || !_sharedStoragePrefixes.Any(prefix => change.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            return;
        }

        Send("shared.storage.changed", new
        {
            key = change.Key,
            operation = change.Operation,
            value = change.Value,
            sourcePluginId = change.SourcePluginId,
        });
    }

    private static string RequiredSharedKey(JsonElement payload)
    {
        if (!payload.TryGetProperty("key", out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } key)
        {
            throw new InvalidDataException("Shared storage key is required.");
        }

        PluginSharedStorage.ValidateKey(key);
        return key;
    }

    /// <summary>
    /// An absent or non-string prefix becomes the empty string before validation.
    /// </summary>
    private static string OptionalSharedPrefix(JsonElement payload)
    {
        var prefix = payload.TryGetProperty("prefix", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        PluginSharedStorage.ValidatePrefix(prefix);
        return prefix;
    }

    /// <summary>
    /// Any string of 1 to 128 characters passes, including one made only of whitespace; a missing
    /// or non-string callId is rejected.
    /// </summary>
    private static string RequiredStorageCallId(JsonElement payload)
    {
        if (!payload.TryGetProperty("callId", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Shared storage call id is required.");
        }

        var callId = value.GetString() ?? "";
        if (callId.Length is < 1 or > 128)
        {
            throw new InvalidDataException("Shared storage call id is invalid.");
        }

        return callId;
    }

    private static void RequireObject(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Message payload must be an object.");
        }
    }

    /// <summary>
    /// Checks the payload kind itself because the settings handlers skip RequireObject.
    /// Whitespace-only keys are rejected here, but the character rules are enforced only when the
    /// store saves.
    /// </summary>
    private static string RequiredKey(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("key", out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { } key
            || string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidDataException("Settings key is required.");
        }

        return key;
    }

    private static string RequiredTikTokId(JsonElement payload)
    {
        if (!payload.TryGetProperty("tiktokId", out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("TikTok id is required.");
        }

        // Surrounding whitespace and all leading at-signs are stripped, so " @some.user " becomes
        // some.user. The result must be 1 to 24 ASCII letters, digits, dots or underscores.
        var id = (value.GetString() ?? "").Trim().TrimStart('@');
        if (id.Length is < 1 or > 24
            || id.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('.' or '_')))
        {
            throw new InvalidDataException("TikTok id is invalid.");
        }

        return id;
    }

    /// <summary>
    /// Unlike the shared-storage call id, a whitespace-only id is rejected here; the upper limit is
    /// the same 128 characters.
    /// </summary>
    private static string RequiredCallId(JsonElement payload)
    {
        if (!payload.TryGetProperty("callId", out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("TikTok avatar call id is required.");
        }

        var callId = value.GetString();
        if (string.IsNullOrWhiteSpace(callId) || callId.Length > 128)
        {
            throw new InvalidDataException("TikTok avatar call id is invalid.");
        }

        return callId;
    }

    /// <summary>
    /// Unless the runtime is disposed, each outcome sends tiktok.avatar.get.result with the callId.
    /// On success it carries the possibly null URL; otherwise it carries an avatar_lookup_failed
    /// error, which also covers a missing lookup delegate.
    /// </summary>
    private async Task LookupTikTokAvatarAsync(string callId, string tiktokId)
    {
        try
        {
            if (_tiktokAvatarLookup is null)
            {
                throw new InvalidOperationException("TikTok avatar lookup is unavailable.");
            }

            var avatarUrl = await _tiktokAvatarLookup(tiktokId, _lifetime.Token);
            // Dispose may run while the lookup is awaited; no reply is sent then.
            if (_disposed)
            {
                return;
            }

            Send("tiktok.avatar.get.result", new { callId, tiktokId, avatarUrl });
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation requested by Dispose is swallowed by the filter above. Any other
            // failure, including a cancellation this runtime did not request, is reported unless
            // the runtime is disposed.
            if (_disposed)
            {
                return;
            }

            Send("tiktok.avatar.get.result", new
            {
                callId,
                tiktokId,
                error = new { code = "avatar_lookup_failed", message = exception.Message },
            });
        }
    }

    private void Require(string capability)
    {
        if (!_capabilities.Contains(capability))
        {
            throw new UnauthorizedAccessException($"Plugin capability '{capability}' is required.");
        }
    }

    private void SendError(string code, string message) =>
        Send("host.error", new { code, message });

    /// <summary>
    /// Nothing is sent when no handler is attached to OutboundMessage.
    /// </summary>
    private void Send(string type, object payload) =>
        OutboundMessage?.Invoke(this, PluginProtocol.Serialize(_manifest.Id, _instanceId, type, payload));

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(GenericPluginSettingsRuntime));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before detaching and cancelling, so a storage event or lookup that
        // finishes in the meantime sees it and sends nothing. A second Dispose call returns early.
        _disposed = true;
        _sharedStorage.Changed -= OnSharedStorageChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
