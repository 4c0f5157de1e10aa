/*
 * Drives LiveWorkspaceController end to end with test transports and a recording navigator.
 * Switching to a webcast navigates to its live page. A captured push frame is then decoded, passed
 * through the event pipeline and raised through EventsDecoded, with the gift ahead of the likes.
 * While events are disabled nothing is raised, though the pipeline keeps emitting. Switching again
 * starts a new session, so ids from the earlier session no longer count as current.
 */
using System.Threading.Channels;
using Barrage.Capture;
using Barrage.Collector;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Protocol.Protobuf;
using Barrage.WebViewCapture;
using Google.Protobuf;

namespace Barrage.Tests;

public class LiveWorkspaceTests
{
    private sealed class TestNavigator : ILiveRoomNavigator
    {
        public List<Uri> Visited { get; } = [];

        public Task NavigateAsync(Uri uri, CancellationToken cancellationToken)
        {
            Visited.Add(uri);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Each like gets its own user id so the two are not merged, which makes three events in total.
    /// </summary>
    private static Message Like(ulong userId) => new()
    {
        Method = "WebcastLikeMessage",
        Payload = new LikeMessage { Common = new Common { RoomId = 7001 }, User = new User { UserId = userId }, Count = 2 }.ToByteString()
    };

    private static Message Gift(ulong id) => new() { Method = "WebcastGiftMessage", Payload = ProtocolTests.Gift(id).ToByteString() };

    [Fact]
    public async Task SwitchWebcast_ThenACapturedPushFrame_RaisesTheGiftBeforeTheLikes_OnlyWhileEnabled_ForTheCurrentSession()
    {
        var transport = new TestDevToolsTransport();
        var navigator = new TestNavigator();
        ILiveCaptureAdapter[] adapters =
        [
            new WebViewDevToolsCaptureAdapter(transport),
            new SunnyNetCaptureAdapter(new TestSunnyNetTransport(), new SunnyNetCaptureOptions(["game.exe"]))
        ];
        await using var workspace = new LiveWorkspaceController(
            new CaptureCoordinator(adapters), new EventPipeline(new EventPipelineOptions()), navigator);
        var batches = Channel.CreateUnbounded<IReadOnlyList<LiveEvent>>();
        // Batches go into an unbounded channel so the test can await them under a timeout.
        workspace.EventsDecoded += (_, batch) => batches.Writer.TryWrite(batch);
        workspace.SetEventsEnabled(false);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await workspace.SwitchWebcastAsync("@ann_1", timeout.Token);
        // The handle "@ann_1" becomes the live-page URL, visited exactly once.
        Assert.Equal(new Uri("https://www.tiktok.com/@ann_1/live"), Assert.Single(navigator.Visited));
        await transport.Raise("wss://webcast.tiktok.com/ws",
            ProtocolTests.PushFrameBytes(new Response { MessagesList = { Like(1), Like(2), Gift(21) } }), LiveFrameKind.PushFrame);

        var events = new List<LiveEvent>();
        while (events.Count < 3) events.AddRange(await batches.Reader.ReadAsync(timeout.Token));
        // The gift was last in the frame but comes out first because gifts are read ahead of
        // likes.
        var gift = Assert.IsType<GiftEvent>(events[0]);
        Assert.Equal(("21", "Rose"), (gift.MessageId, gift.GiftName));
        Assert.All(events.Skip(1), e => Assert.IsType<LikeEvent>(e));
        Assert.True(workspace.IsCurrentEventSession(gift.SessionId));
        // No decode failures and exactly one decoded frame.
        Assert.Equal((0L, 1L), (workspace.DecodeFailures, workspace.GetDiagnostics().DecodedFrameCount));

        workspace.SetEventsEnabled(false);
        await transport.Raise("wss://webcast.tiktok.com/ws",
            ProtocolTests.PushFrameBytes(new Response { MessagesList = { Gift(22) } }), LiveFrameKind.PushFrame);
        while (workspace.GetDiagnostics().PipelineMetrics.Emitted < 4) await Task.Delay(10, timeout.Token);
        await Task.Delay(200, timeout.Token);
        // Nothing was raised while events were disabled.
        Assert.False(batches.Reader.TryRead(out _));

        await workspace.SwitchWebcastAsync("bob", timeout.Token);
        // The switch opens a new session, so the earlier gift's session is no longer current.
        Assert.False(workspace.IsCurrentEventSession(gift.SessionId));
        Assert.True(workspace.IsCurrentEventSession(workspace.GetDiagnostics().SessionId!));
    }
}
