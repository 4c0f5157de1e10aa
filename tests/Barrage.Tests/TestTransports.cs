using Barrage.WebViewCapture;

namespace Barrage.Tests;

/// <summary>DevTools transport driven by the test: Raise hands a frame to the subscribed adapter.</summary>
public sealed class TestDevToolsTransport : IWebViewDevToolsTransport
{
    public event Func<DevToolsWebSocketFrame, Task>? WebSocketFrameReceived;
    public int Subscribed { get; private set; }

    public Task EnableNetworkAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public void Subscribe() => Subscribed++;
    public void Unsubscribe() => Subscribed--;

    public Task Raise(string url, byte[] payload, Barrage.Contracts.LiveFrameKind kind) =>
        WebSocketFrameReceived?.Invoke(new DevToolsWebSocketFrame(url, 2, Convert.ToBase64String(payload), kind))
        ?? Task.CompletedTask;
}

/// <summary>Proxy transport driven by the test, as the library's caller would hand one in.</summary>
public sealed class TestSunnyNetTransport : ISunnyNetCaptureTransport
{
    public event Func<SunnyNetCapturedFrame, Task>? FrameReceived;
    public IReadOnlyCollection<string>? Processes { get; private set; }
    public bool Running { get; private set; }
    /// <summary>Awaited by each start before the proxy runs, so a test can hold a start or fail it.</summary>
    public Task StartGate { get; set; } = Task.CompletedTask;

    public async Task StartAsync(IReadOnlyCollection<string> processNames, CancellationToken cancellationToken)
    {
        Processes = processNames;
        await StartGate;
        Running = true;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Running = false;
        return Task.CompletedTask;
    }

    public Task Raise(string url, byte[] payload) =>
        FrameReceived?.Invoke(new SunnyNetCapturedFrame(url, payload, Barrage.Contracts.LiveFrameKind.PushFrame))
        ?? Task.CompletedTask;
}
