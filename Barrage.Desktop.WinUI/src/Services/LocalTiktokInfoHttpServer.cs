using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// The local HTTP server games query on 127.0.0.1 for the streamer's TikTok room info
/// (GET /tiktok/info?tiktokId=), the captured live streams (GET /tiktok/streams?tiktokId=) and the
/// coin balance (GET /balance?user=). Each answer comes from the caller's callbacks; a null answer
/// is 404, an unknown path 404, another method 405.
/// </summary>
public sealed class LocalTiktokInfoHttpServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Func<string, CancellationToken, Task<TiktokLiveRoomInfo?>> _fetchInfo;
    private readonly Func<string, CancellationToken, Task<TiktokLiveStreamInfo[]>> _fetchStreams;
    private readonly Func<string, CancellationToken, Task<long?>> _fetchBalance;
    private readonly Func<string?> _getBalanceUser;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _shutdown = new();
    private bool _disposed;

    public LocalTiktokInfoHttpServer(
        Func<string, CancellationToken, Task<TiktokLiveRoomInfo?>> fetchInfo,
        Func<string, CancellationToken, Task<TiktokLiveStreamInfo[]>> fetchStreams,
        Func<string, CancellationToken, Task<long?>> fetchBalance,
        Func<string?> getBalanceUser,
        int port)
    {
        _fetchInfo = fetchInfo;
        _fetchStreams = fetchStreams;
        _fetchBalance = fetchBalance;
        _getBalanceUser = getBalanceUser;
        // Bound to the loopback address only, so nothing outside this machine reaches it.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Starts listening; a port already in use is logged and leaves the server off.
    /// </summary>
    public void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException ex)
        {
            RalnoVikLog.Write("tiktok-http", $"start failed: {ex.Message}");
            return;
        }
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_shutdown.IsCancellationRequested || !_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            if (request.HttpMethod != "GET")
            {
                response.StatusCode = 405;
                return;
            }
            var token = _shutdown.Token;
            object? body = request.Url?.AbsolutePath.TrimEnd('/') switch
            {
                "/tiktok/info" => await _fetchInfo(request.QueryString["tiktokId"] ?? "", token).ConfigureAwait(false),
                "/tiktok/streams" => LocalTiktokLiveStreamPayload.From(
                    await _fetchStreams(request.QueryString["tiktokId"] ?? "", token).ConfigureAwait(false),
                    request.QueryString["tiktokId"]),
                "/balance" => await _fetchBalance(request.QueryString["user"] ?? "", token).ConfigureAwait(false) is { } balance
                    ? new { user = _getBalanceUser(), balance }
                    : null,
                _ => null
            };
            if (body is null)
            {
                response.StatusCode = 404;
                return;
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonOptions);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RalnoVikLog.Write("tiktok-http", $"request failed: {ex.GetType().Name}: {ex.Message}");
            try { response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _shutdown.Cancel();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
