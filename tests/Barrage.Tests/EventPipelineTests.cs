/*
 * Tests an event pipeline that queues live events and hands them out in batches. Gifts and room
 * status are read ahead of normal events, likes from one viewer merge within a time window,
 * batches are cut by size or by a wait time, and dispose and cancellation end without hanging.
 * Each test builds its own pipeline from options and enqueues events. Most tests then drain it
 * through DrainAsync and check the order or the metrics afterwards.
 */
using Barrage.Collector;
using Barrage.Contracts;

namespace Barrage.Tests;

public class EventPipelineTests
{
    /// <summary>
    /// One fixed time for every event, so any order seen in the assertions comes from the pipeline
    /// and not from timestamps.
    /// </summary>
    private static readonly DateTimeOffset At = DateTimeOffset.UnixEpoch;

    private static ChatEvent Chat(string id) => new("s", "r", At, id, "u", "n", "hi");

    /// <summary>
    /// A null userId stands for a viewer without an id; the like test shows such viewers are not
    /// merged with each other.
    /// </summary>
    private static LikeEvent Like(string? userId, string nick, long count) => new("s", "r", At, userId, nick, count);

    /// <summary>
    /// Completes the pipeline before reading so the await foreach ends once everything queued has
    /// been emitted. Without this, ReadBatchesAsync would keep waiting for more events. Returns the
    /// batches in the order they were emitted.
    /// </summary>
    private static async Task<List<IReadOnlyList<LiveEvent>>> DrainAsync(EventPipeline pipeline)
    {
        await pipeline.CompleteAsync();
        var batches = new List<IReadOnlyList<LiveEvent>>();
        await foreach (var batch in pipeline.ReadBatchesAsync())
        {
            batches.Add(batch);
        }
        return batches;
    }

    [Fact]
    public async Task GiftsAndRoomStatus_AreReadBeforeNormalEvents_AndMetricsFollow()
    {
        await using var pipeline = new EventPipeline(new EventPipelineOptions());
        var chat = Chat("c1");
        var member = new MemberEvent("s", "r", At, "m1", "u", "n");
        var gift = new GiftEvent("s", "r", At, "g1", "u", "n", "5655", "Rose", 1, 1);
        var status = new RoomStatusEvent("s", "r", At, 4, "ended");
        foreach (var e in new LiveEvent[] { chat, member, gift, status })
        {
            await pipeline.EnqueueAsync(e);
        }
        // Nothing has been read yet, so all four events are still counted as queued.
        Assert.Equal(4, pipeline.GetMetrics().CurrentDepth);

        var batches = await DrainAsync(pipeline);

        // With default options all four fit in one batch. Gift and status come first in their
        // enqueue order, then chat and member in theirs.
        Assert.Equal(new LiveEvent[] { gift, status, chat, member }, Assert.Single(batches));
        var metrics = pipeline.GetMetrics();
        // Four enqueued and four emitted, depth back to 0, and MaxDepth keeps the peak of 4
        // reached before the drain.
        Assert.Equal((4L, 4L, 0, 4), (metrics.Enqueued, metrics.Emitted, metrics.CurrentDepth, metrics.MaxDepth));
    }

    [Fact]
    public async Task Likes_MergePerViewerWithinTheWindow_AndViewersWithoutIdStayApart()
    {
        // A one-minute window keeps both of ann's likes inside one merge window.
        await using var pipeline = new EventPipeline(new EventPipelineOptions { LikeAggregationWindow = TimeSpan.FromMinutes(1) });
        await pipeline.EnqueueAsync(Like("1", "ann", 5));
        await pipeline.EnqueueAsync(Like("1", "ann", 3));
        await pipeline.EnqueueAsync(Like("2", "ben", 7));
        await pipeline.EnqueueAsync(Like(null, "alice", 5));
        await pipeline.EnqueueAsync(Like(null, "bob", 7));

        // Sorting by nick makes the comparison independent of emission order.
        var likes = (await DrainAsync(pipeline)).SelectMany(b => b).Cast<LikeEvent>()
            .Select(l => (l.UserId, l.NickName, l.Count)).OrderBy(l => l.NickName).ToArray();

        // ann's 5 and 3 merge into 8, while alice and bob, both without an id, stay as separate
        // events.
        Assert.Equal(new (string?, string, long)[] { (null, "alice", 5), ("1", "ann", 8), ("2", "ben", 7), (null, "bob", 7) }, likes);
        // Only one merge happened: ann's second like was folded into her first.
        Assert.Equal(1, pipeline.GetMetrics().Aggregated);
    }

    [Fact]
    public async Task Dispose_WithTheNormalQueueFullAndNoReader_EndsAndReportsTheUnwrittenLikes()
    {
        // NormalCapacity 1 lets the chat fill the normal queue, so the held like has nowhere to go
        // when disposal flushes it, and no reader drains anything.
        var pipeline = new EventPipeline(new EventPipelineOptions { NormalCapacity = 1, LikeAggregationWindow = TimeSpan.FromMinutes(1) });
        await pipeline.EnqueueAsync(Chat("c1"));
        await pipeline.EnqueueAsync(Like("1", "ann", 5));

        var dispose = pipeline.DisposeAsync().AsTask();

        // Disposal must finish within 10 s instead of blocking on the full queue.
        Assert.Same(dispose, await Task.WhenAny(dispose, Task.Delay(TimeSpan.FromSeconds(10))));
        // The unwritten likes surface as an OperationCanceledException from disposal.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dispose);
    }

    [Fact]
    public async Task ZeroLikeWindow_StartsAndQueuesEachLike()
    {
        // Built on another thread with a timeout so that a zero window that hung construction
        // fails the test instead of stalling it.
        var create = Task.Run(() => new EventPipeline(new EventPipelineOptions { LikeAggregationWindow = TimeSpan.Zero }));
        Assert.Same(create, await Task.WhenAny(create, Task.Delay(TimeSpan.FromSeconds(10))));
        await using var pipeline = await create;
        await pipeline.EnqueueAsync(Like("1", "ann", 5));
        await pipeline.EnqueueAsync(Like("1", "ann", 3));

        // With no window each like is queued alone, so 5 and 3 arrive unmerged and in order.
        Assert.Equal(new long[] { 5, 3 }, (await DrainAsync(pipeline)).SelectMany(b => b).Cast<LikeEvent>().Select(l => l.Count));
    }

    [Fact]
    public async Task Batches_AreCutBySize_AndWaitForLateEvents()
    {
        await using var pipeline = new EventPipeline(new EventPipelineOptions { BatchSize = 2, BatchWait = TimeSpan.FromSeconds(5) });
        await using var reader = pipeline.ReadBatchesAsync().GetAsyncEnumerator();
        await pipeline.EnqueueAsync(Chat("1"));
        // Only one of the two events for a batch is queued, so this read stays pending until the
        // batch fills or the 5 s wait runs out.
        var first = reader.MoveNextAsync().AsTask();
        await Task.Delay(100);
        // 100 ms is well under the 5 s wait, so the read must still be pending here.
        Assert.False(first.IsCompleted);
        await pipeline.EnqueueAsync(Chat("2"));
        await pipeline.EnqueueAsync(Chat("3"));

        // The second event fills the batch of 2. The third is left for the next read.
        Assert.True(await first);
        Assert.Equal(["1", "2"], reader.Current.Cast<ChatEvent>().Select(c => c.MessageId));
        // Completing flushes the leftover event without waiting out BatchWait.
        await pipeline.CompleteAsync();
        Assert.True(await reader.MoveNextAsync());
        Assert.Equal("3", Assert.IsType<ChatEvent>(Assert.Single(reader.Current)).MessageId);
        // After completion, with nothing left, the enumerator ends.
        Assert.False(await reader.MoveNextAsync());
    }

    [Fact]
    public async Task ReaderCancelledDuringTheBatchWait_StillGetsTheEventsItTook()
    {
        // A 30 s wait makes sure the 200 ms cancellation lands while the reader is still waiting
        // for more events.
        await using var pipeline = new EventPipeline(new EventPipelineOptions { BatchWait = TimeSpan.FromSeconds(30) });
        var gift = new GiftEvent("s", "r", At, "g1", "u", "n", "5655", "Rose", 1, 1);
        await pipeline.EnqueueAsync(gift);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await using var reader = pipeline.ReadBatchesAsync(cts.Token).GetAsyncEnumerator();

        // The gift taken before cancellation is still handed out as a batch instead of being lost.
        Assert.True(await reader.MoveNextAsync());
        Assert.Same(gift, Assert.Single(reader.Current));
        // The token is already cancelled, so the next read throws.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader.MoveNextAsync().AsTask());
    }
}
