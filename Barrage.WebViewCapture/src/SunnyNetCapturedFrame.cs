/*
 * Declares the records passed out of a WebView DevTools capture: raw payload frames, WebSocket
 * frames with their opcode and text payload, and a snapshot of capture counters and timestamps,
 * plus the transport contract that raises WebSocket frames through an async event.
 */
using Barrage.Contracts;

namespace Barrage.WebViewCapture;

public sealed record SunnyNetCapturedFrame(string Url, ReadOnlyMemory<byte> Payload, LiveFrameKind Kind);

public sealed record DevToolsWebSocketFrame(string Url, int Opcode, string PayloadData, LiveFrameKind Kind);

/// <summary>
/// Only the first seven values are required; the rest default to zero or null.
/// </summary>
public sealed record DevToolsCaptureDiagnostics(
    bool NetworkEnabled,
    long WebSocketCreated,
    long LiveEndpointMatched,
    long FetchResponsesMatched,
    long ResponseBodiesCaptured,
    long FramesDispatched,
    string? LastError,
    string? LastWebSocketPath = null,
    string? LastResponsePath = null,
    int ActiveLiveWebSockets = 0,
    long LiveWebSocketClosed = 0,
    long LiveWebSocketFrameErrors = 0,
    long LiveLoadingFailures = 0,
    DateTimeOffset? LastLiveWebSocketCreatedAt = null,
    DateTimeOffset? LastLiveWebSocketFrameAt = null,
    DateTimeOffset? LastLiveWebSocketClosedAt = null,
    DateTimeOffset? LastLiveWebSocketFrameErrorAt = null,
    DateTimeOffset? LastFetchResponseAt = null,
    DateTimeOffset? LastLiveLoadingFailureAt = null);

public interface IWebViewDevToolsTransport
{
    /// <summary>
    /// Handlers return a Task, so the raiser can await each one.
    /// </summary>
    event Func<DevToolsWebSocketFrame, Task>? WebSocketFrameReceived;

    Task EnableNetworkAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Default implementation: a transport that does not override it reports network disabled,
    /// every counter zero and no error.
    /// </summary>
    DevToolsCaptureDiagnostics GetDiagnostics() => new(
        NetworkEnabled: false,
        WebSocketCreated: 0,
        LiveEndpointMatched: 0,
        FetchResponsesMatched: 0,
        ResponseBodiesCaptured: 0,
        FramesDispatched: 0,
        LastError: null);

    void Subscribe();

    void Unsubscribe();
}
