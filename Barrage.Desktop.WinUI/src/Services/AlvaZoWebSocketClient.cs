using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// How the service's event socket is used: whether gift events (Type 4) are asked for, and how
/// long one connection attempt may take.
/// </summary>
public sealed record AlvaZoWebSocketOptions(bool ReceiveGifts, TimeSpan ConnectTimeout)
{
    /// <summary>
    /// The workspace bills and shows AlvaZo gifts, so it asks for them.
    /// </summary>
    public static AlvaZoWebSocketOptions Resolve() => new(ReceiveGifts: true, ConnectTimeout: TimeSpan.FromSeconds(10));
}

/// <summary>
/// The service's event socket for the signed-in account's companion live, on the page's base URL.
/// CompanionViewerEventClient runs the sessions (resume, de-duplication, ended and expired
/// frames); this client starts them from the live start result and raises the page's events.
/// StopAsync ends the running session and leaves the client ready for the next Update.
/// </summary>
public sealed class AlvaZoWebSocketClient : IAsyncDisposable
{
    private readonly AlvaZoWebSocketOptions _options;
    private readonly Uri _baseUri;
    private readonly object _gate = new();
    private CompanionViewerEventClient _events;
    private bool _disposed;

    public AlvaZoWebSocketClient(AlvaZoWebSocketOptions options, string baseUrl)
    {
        _options = options;
        _baseUri = new Uri(baseUrl, UriKind.Absolute);
        _events = CreateEvents();
    }

    /// <summary>The {Type, Data} payload of each accepted event.</summary>
    public event Func<JsonElement, Task>? EventReceived;
    public event Action<bool>? ConnectionStateChanged;
    /// <summary>Raised when the service ends the live session.</summary>
    public event Action? SessionEnded;

    public void Update(CompanionLiveStartResult result, string tiktokId, int generation, CancellationToken cancellation)
    {
        lock (_gate)
        {
            if (!_disposed) _events.Update(result, tiktokId, generation, cancellation);
        }
    }

    public async Task StopAsync()
    {
        CompanionViewerEventClient stopped;
        lock (_gate)
        {
            if (_disposed) return;
            stopped = _events;
            _events = CreateEvents();
        }
        await stopped.DisposeAsync().ConfigureAwait(false);
        ConnectionStateChanged?.Invoke(false);
    }

    public async ValueTask DisposeAsync()
    {
        CompanionViewerEventClient events;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            events = _events;
        }
        await events.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// True for an AlvaZo {Type 1-4, Data} event whose anchor is the bound TikTok ID, while an
    /// account is signed in. The copy carries the bound ID as this side writes it and the platform
    /// account (platform_user); sourceAlias is the anchor ID as the service wrote it.
    /// </summary>
    public static bool TryCreateAccountScopedPayload(
        JsonElement payload,
        string? platformUser,
        string? tiktokId,
        out JsonElement accountScopedPayload,
        out string sourceAlias)
    {
        accountScopedPayload = default;
        sourceAlias = string.Empty;
        if (string.IsNullOrWhiteSpace(platformUser) || string.IsNullOrWhiteSpace(tiktokId) ||
            payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("Type", out var type) || type.ValueKind != JsonValueKind.Number ||
            !type.TryGetInt32(out var kind) || kind is < (int)MessageType.Welcome or > (int)MessageType.PaidGiftText ||
            !payload.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("platform", out var platform) || platform.ValueKind != JsonValueKind.String ||
            !string.Equals(platform.GetString(), "alvazo", StringComparison.OrdinalIgnoreCase) ||
            !data.TryGetProperty("anchor_tiktok_id", out var anchor) || anchor.ValueKind != JsonValueKind.String ||
            !TiktokLiveRoomInfoFetcher.MatchesRequestedUser(tiktokId, anchor.GetString()))
            return false;

        sourceAlias = anchor.GetString()!;
        var scoped = JsonNode.Parse(payload.GetRawText())!.AsObject();
        var scopedData = scoped["Data"]!.AsObject();
        scopedData["anchor_tiktok_id"] = tiktokId.Trim().TrimStart('@');
        scopedData["platform_user"] = platformUser.Trim();
        accountScopedPayload = JsonSerializer.SerializeToElement(scoped);
        return true;
    }

    private CompanionViewerEventClient CreateEvents() => new(
        DeliverAsync,
        ConnectAsync,
        _options.ReceiveGifts,
        connected => ConnectionStateChanged?.Invoke(connected),
        () => SessionEnded?.Invoke());

    private async Task DeliverAsync(CompanionViewerMessage message, CancellationToken cancellation)
    {
        if (EventReceived is not { } handlers) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<JsonElement, Task>>())
            await handler(message.Payload).ConfigureAwait(false);
    }

    /// <summary>
    /// The session's socket path and query on the page's base URL: ws for http, wss otherwise.
    /// </summary>
    private async Task<WebSocket> ConnectAsync(Uri endpoint, string token, CancellationToken cancellation)
    {
        var uri = new UriBuilder(endpoint)
        {
            Scheme = _baseUri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Host = _baseUri.Host,
            Port = _baseUri.IsDefaultPort ? -1 : _baseUri.Port
        }.Uri;
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(_options.ConnectTimeout);
        try
        {
            await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
