/*
 * Checks the two live capture adapters and the CaptureCoordinator that switches between them,
 * using test transports in place of the DevTools and SunnyNet sources. Each adapter starts with a
 * CaptureContext holding the session id, a URI filter and a channel writer. Accepted frames are
 * written to the channel tagged with session and mode, while rejected ones are only counted in
 * health. The tests cover stopping, a stop racing a slow transport start, mode switches, and a
 * failed start that leaves the coordinator free for another mode.
 */
using System.Threading.Channels;
using Barrage.Capture;
using Barrage.Contracts;
using Barrage.WebViewCapture;

namespace Barrage.Tests;

public class CaptureTests
{
    /// <summary>
    /// Accepts a source only when its host ends with the given suffix, compared ordinally, so case
    /// must match.
    /// </summary>
    private static CaptureContext Context(string session, Channel<RawLiveFrame> channel) =>
        new(session, uri => uri.Host.EndsWith("tiktok.com", StringComparison.Ordinal), channel.Writer);

    [Fact]
    public async Task WebViewAdapter_ForwardsOnlyAcceptedSources_AndStops()
    {
        var transport = new TestDevToolsTransport();
        var adapter = new WebViewDevToolsCaptureAdapter(transport);
        var channel = Channel.CreateUnbounded<RawLiveFrame>();
        await adapter.StartAsync(Context("s1", channel), CancellationToken.None);

        await transport.Raise("wss://webcast.tiktok.com/ws", [1, 2, 3], LiveFrameKind.PushFrame);
        // This host fails the filter: it is counted as rejected and never written to the channel.
        await transport.Raise("wss://evil.example/ws", [9], LiveFrameKind.PushFrame);

        Assert.True(channel.Reader.TryRead(out var frame));
        Assert.Equal(("s1", CaptureMode.WebViewDevTools, LiveFrameKind.PushFrame), (frame!.SessionId, frame.Mode, frame.Kind));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload.ToArray());
        Assert.False(channel.Reader.TryRead(out _));
        var health = adapter.GetHealth();
        Assert.Equal((CaptureState.Running, 1L, 1L), (health.State, health.AcceptedFrameCount, health.RejectedFrameCount));

        await adapter.StopAsync(CancellationToken.None);
        // After stop, a frame from an accepted source is no longer forwarded and the adapter has
        // dropped its subscription.
        await transport.Raise("wss://webcast.tiktok.com/ws", [4], LiveFrameKind.PushFrame);
        Assert.False(channel.Reader.TryRead(out _));
        Assert.Equal(0, transport.Subscribed);
        Assert.Equal(CaptureState.Stopped, adapter.GetHealth().State);
    }

    [Fact]
    public async Task SunnyNetAdapter_StartsTransportForApprovedProcesses_ForwardsAcceptedFrames_AndStops()
    {
        var transport = new TestSunnyNetTransport();
        // The process list holds a padded duplicate differing only in case; the transport receives
        // just Game.exe, the first entry trimmed.
        var adapter = new SunnyNetCaptureAdapter(transport, new SunnyNetCaptureOptions([" Game.exe", "game.exe"]));
        var channel = Channel.CreateUnbounded<RawLiveFrame>();
        await adapter.StartAsync(Context("s1", channel), CancellationToken.None);
        Assert.True(transport.Running);
        Assert.Equal(["Game.exe"], transport.Processes!);

        await transport.Raise("https://webcast.tiktok.com/im/fetch", [5]);
        // A source that is not a URI is counted as rejected rather than thrown on.
        await transport.Raise("not a url", [6]);

        Assert.True(channel.Reader.TryRead(out var frame));
        Assert.Equal(CaptureMode.SunnyNet, frame!.Mode);
        Assert.Equal(new byte[] { 5 }, frame.Payload.ToArray());
        Assert.False(channel.Reader.TryRead(out _));
        Assert.Equal(1, adapter.GetHealth().RejectedFrameCount);

        await adapter.StopAsync(CancellationToken.None);
        Assert.False(transport.Running);
        Assert.Equal(CaptureState.Stopped, adapter.GetHealth().State);
    }

    [Fact]
    public async Task SunnyNetAdapter_StoppedWhileItsTransportStarts_LeavesTheTransportToTheNextSession()
    {
        var transport = new TestSunnyNetTransport();
        var adapter = new SunnyNetCaptureAdapter(transport, new SunnyNetCaptureOptions(["game.exe"]));
        var channel = Channel.CreateUnbounded<RawLiveFrame>();
        // The transport start waits on this gate, holding the s1 start open while the stop and the
        // next start are issued.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        transport.StartGate = gate.Task;
        var staleStart = adapter.StartAsync(Context("s1", channel), CancellationToken.None);
        // Reset so the s2 start does not wait on the gate.
        transport.StartGate = Task.CompletedTask;

        // The next session starts as soon as the stop completes.
        var next = StartWhenStopped(adapter.StopAsync(CancellationToken.None));
        // Releasing the gate lets the stale s1 start finish after its stop; it must complete
        // without taking over the transport.
        gate.SetResult();
        await staleStart;
        await next;

        // The transport ends up running for s2, and the final stop shuts it down.
        Assert.True(transport.Running);
        Assert.Equal(("s2", CaptureState.Running), (adapter.GetHealth().SessionId, adapter.GetHealth().State));
        await adapter.StopAsync(CancellationToken.None);
        Assert.False(transport.Running);

        async Task StartWhenStopped(Task stop)
        {
            await stop;
            await adapter.StartAsync(Context("s2", channel), CancellationToken.None);
        }
    }

    [Fact]
    public async Task Coordinator_StartsSwitchesAndStops_WithBothAdapters()
    {
        var devTools = new TestDevToolsTransport();
        var sunny = new TestSunnyNetTransport();
        await using var coordinator = new CaptureCoordinator(new ILiveCaptureAdapter[]
        {
            new WebViewDevToolsCaptureAdapter(devTools),
            new SunnyNetCaptureAdapter(sunny, new SunnyNetCaptureOptions(["game.exe"]))
        });
        var channel = Channel.CreateUnbounded<RawLiveFrame>();

        await coordinator.StartAsync(CaptureMode.WebViewDevTools, Context("s1", channel), CancellationToken.None);
        var health = coordinator.GetHealth();
        Assert.Equal((CaptureState.Running, CaptureMode.WebViewDevTools, "s1"), (health.State, health.ActiveMode!.Value, health.SessionId));
        Assert.Equal(CaptureState.Running, health.AdapterHealth!.State);
        // Starting while a mode is running is refused; changing mode goes through SwitchModeAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            coordinator.StartAsync(CaptureMode.SunnyNet, Context("s2", channel), CancellationToken.None));

        // Switching stops the DevTools adapter, dropping its subscription, and starts SunnyNet
        // under session s2.
        await coordinator.SwitchModeAsync(CaptureMode.SunnyNet, Context("s2", channel), CancellationToken.None);
        Assert.Equal(0, devTools.Subscribed);
        Assert.True(sunny.Running);
        Assert.Equal((CaptureMode.SunnyNet, "s2"), (coordinator.GetHealth().ActiveMode!.Value, coordinator.GetHealth().SessionId));

        await coordinator.StopAsync(CancellationToken.None);
        Assert.False(sunny.Running);
        health = coordinator.GetHealth();
        Assert.Equal((CaptureState.Stopped, (CaptureMode?)null, (CaptureHealth?)null), (health.State, health.ActiveMode, health.AdapterHealth));
    }

    [Fact]
    public async Task Coordinator_FailedStart_RecordsNoActiveMode_SoAnotherStartRuns()
    {
        var devTools = new TestDevToolsTransport();
        // The faulted start gate makes the SunnyNet transport fail with IOException.
        var sunny = new TestSunnyNetTransport { StartGate = Task.FromException(new IOException("port in use")) };
        await using var coordinator = new CaptureCoordinator(new ILiveCaptureAdapter[]
        {
            new WebViewDevToolsCaptureAdapter(devTools),
            new SunnyNetCaptureAdapter(sunny, new SunnyNetCaptureOptions(["game.exe"]))
        });
        var channel = Channel.CreateUnbounded<RawLiveFrame>();

        await Assert.ThrowsAsync<IOException>(() =>
            coordinator.StartAsync(CaptureMode.SunnyNet, Context("s1", channel), CancellationToken.None));
        var health = coordinator.GetHealth();
        // The failure is recorded as Failed with the exception message and no active mode, so the
        // next start is not blocked.
        Assert.Equal((CaptureState.Failed, (CaptureMode?)null, "port in use"), (health.State, health.ActiveMode, health.LastError));

        await coordinator.StartAsync(CaptureMode.WebViewDevTools, Context("s2", channel), CancellationToken.None);
        Assert.Equal((CaptureMode.WebViewDevTools, 1), (coordinator.GetHealth().ActiveMode!.Value, devTools.Subscribed));
    }

    [Fact]
    public void Coordinator_RequiresOneAdapterPerMode()
    {
        // Only the WebView adapter is given, leaving SunnyNet mode without one, so construction
        // throws.
        Assert.Throws<ArgumentException>(() => new CaptureCoordinator(
            [new WebViewDevToolsCaptureAdapter(new TestDevToolsTransport())]));
    }
}
