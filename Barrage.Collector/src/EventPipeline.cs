/*
 * Carries live events from many producers to batch consumers through two bounded queues that wait
 * when full instead of dropping anything. Gifts and room-status events go to a critical queue that
 * readers always drain first. With a positive aggregation window, likes from the same viewer are
 * summed in a shared dictionary and written to the normal queue as one event when the window
 * passes, a later like finds the window over, or shutdown forces them out. CompleteAsync or
 * DisposeAsync stops the background flush loop, writes the remaining likes and completes both
 * queues, after which the batch stream ends once it is drained.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Barrage.Contracts;

namespace Barrage.Collector;

/// <summary>
/// 将高频运行时事件转换为有界、可追踪和可优雅取消的异步批处理。
/// 关键事件独立排队，禁止通过丢弃保证成功上报。
/// </summary>
public sealed class EventPipeline : IAsyncDisposable
{
    private readonly EventPipelineOptions _options;
    /// <summary>
    /// Holds GiftEvent and RoomStatusEvent only; the normal queue takes everything else, including
    /// merged likes.
    /// </summary>
    private readonly Channel<LiveEvent> _critical;
    private readonly Channel<LiveEvent> _normal;
    private readonly Task _flushTask;
    private readonly PipelineMetrics _metrics = new();
    /// <summary>
    /// One accumulator per viewer key; entries are removed before being written, so two writers
    /// never send the same sum.
    /// </summary>
    private readonly ConcurrentDictionary<LikeKey, LikeAccumulator> _likes = new();
    /// <summary>
    /// Linked into every write, so cancelling it on disposal aborts any write still waiting for
    /// queue space.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Cancelled only at completion or disposal to stop the flush loop and its in-flight write.
    /// </summary>
    private readonly CancellationTokenSource _flushStop = new();
    /// <summary>
    /// Held while enqueue checks _completed and while completion sets it, so no enqueue can begin
    /// after the flag is set.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// Set by the flush loop on any error other than its own stop; every later
    /// FlushPendingLikesAsync call rethrows it.
    /// </summary>
    private Exception? _flushFailure;
    /// <summary>
    /// 0 while accepting events, 1 once completion or disposal has begun; it is never reset.
    /// </summary>
    private int _completed;
    /// <summary>
    /// Ensures _shutdown is cancelled and disposed at most once.
    /// </summary>
    private int _shutdownDisposed;

    public EventPipeline(EventPipelineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Validate();
        _critical = CreateChannel(_options.CriticalCapacity);
        _normal = CreateChannel(_options.NormalCapacity);
        // A zero window merges nothing, so likes are queued as they come and no flush loop runs.
        _flushTask = _options.LikeAggregationWindow > TimeSpan.Zero ? FlushLoopAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// 成功返回表示事件已被统一 pipeline 接受并跟踪。
    /// 达到有界队列上限时异步等待，绝不静默丢弃或覆盖任何事件。
    /// </summary>
    public ValueTask EnqueueAsync(
        LiveEvent liveEvent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(liveEvent);
        lock (_lifecycleGate)
        {
            // Rejection is returned as a faulted task rather than thrown, so callers see it when
            // they await.
            if (_completed != 0)
            {
                return ValueTask.FromException(
                    new InvalidOperationException("Pipeline is complete."));
            }

            // Likes are merged only when a window is set; every other event, and likes with a zero
            // window, is written straight to a queue chosen by IsCritical.
            return liveEvent switch
            {
                LikeEvent like when _options.LikeAggregationWindow > TimeSpan.Zero =>
                    EnqueueLikeAsync(like, cancellationToken),
                _ => WriteAsync(
                    IsCritical(liveEvent)
                        ? _critical.Writer
                        : _normal.Writer,
                    liveEvent,
                    cancellationToken)
            };
        }
    }

    public PipelineMetricsSnapshot GetMetrics() => _metrics.Snapshot();

    /// <summary>可在独立线程中按批消费这些事件，关键事件优先。</summary>
    public async IAsyncEnumerable<IReadOnlyList<LiveEvent>> ReadBatchesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // The only normal exit is ReadOneAsync throwing ChannelClosedException, which happens once
        // both queues are completed and empty.
        while (true)
        {
            LiveEvent first;
            try
            {
                first = await ReadOneAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                yield break;
            }

            var batch = new List<LiveEvent>(_options.BatchSize) { first };
            _metrics.Emitted();
            // Skipped when BatchSize is 1, since the single event already fills the batch.
            if (_options.BatchWait > TimeSpan.Zero &&
                batch.Count < _options.BatchSize)
            {
                // Linked so the timer and both wait tasks left pending after WhenAny can be
                // cancelled together below.
                using var linked = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                var deadline = Task.Delay(_options.BatchWait, linked.Token);
                // Returns when the timer fires or as soon as either queue has data or completes,
                // so the wait does not run the full BatchWait once anything arrives.
                var completed = await Task.WhenAny(
                        deadline,
                        _critical.Reader.WaitToReadAsync(linked.Token).AsTask(),
                        _normal.Reader.WaitToReadAsync(linked.Token).AsTask())
                    .ConfigureAwait(false);
                // A cancelled reader still gets the events it already took; the next read throws.
                if (completed != deadline && !cancellationToken.IsCancellationRequested)
                {
                    // Awaiting the finished wait rethrows a queue's completion error or a
                    // cancellation instead of ignoring it.
                    await completed.ConfigureAwait(false);
                }

                linked.Cancel();
                // Takes only what is already queued, critical first. Example: BatchSize 100 with
                // 30 events waiting gives a batch of 31.
                while (batch.Count < _options.BatchSize &&
                    TryReadPriority(out var next))
                {
                    batch.Add(next);
                    _metrics.Emitted();
                }
            }

            yield return batch;
        }
    }

    /// <summary>停止接收、刷新剩余事件、完成写端并等待后台 flush 结束。</summary>
    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        lock (_lifecycleGate)
        {
            // Only the first caller does the work; a later call returns at once without waiting
            // for that work to finish.
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }
        }

        Exception? failure = null;
        try
        {
            // The flush loop is stopped and waited for first: a write it was waiting on puts its
            // accumulator back for the final flush, and it cannot write into a completed channel.
            _flushStop.Cancel();
            await _flushTask.ConfigureAwait(false);
            // Forced, so every accumulator is written whatever its age; the caller's token can
            // stop it, leaving the failing accumulator back in the dictionary.
            await FlushPendingLikesAsync(cancellationToken, force: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // Completing with the failure lets ReadOneAsync raise it to consumers; a null failure
        // completes the queues normally.
        _critical.Writer.TryComplete(failure);
        _normal.Writer.TryComplete(failure);
        try
        {
            await _flushTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (failure is null)
        {
            failure = ex;
        }

        if (failure != null)
        {
            // Rethrows with the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    public async ValueTask DisposeAsync()
    {
        bool alreadyCompleted;
        lock (_lifecycleGate)
        {
            // Completion may already have run or still be running; either way only the final
            // cleanup is done here.
            alreadyCompleted = Interlocked.Exchange(ref _completed, 1) != 0;
        }

        if (alreadyCompleted)
        {
            await FinishDisposeAsync().ConfigureAwait(false);
            return;
        }

        Exception? failure = null;
        try
        {
            _flushStop.Cancel();
            await _flushTask.ConfigureAwait(false);
            // Disposal uses no token, so the final flush is never cut short by the caller. It
            // writes what the queue has room for; the shutdown source is then cancelled, which
            // aborts a write left waiting on a full queue that no reader may ever drain.
            var finalFlush = FlushPendingLikesAsync(CancellationToken.None, force: true);
            // Also aborts any EnqueueAsync write still waiting, because every write is linked to
            // this source.
            _shutdown.Cancel();
            await finalFlush.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        _critical.Writer.TryComplete(failure);
        _normal.Writer.TryComplete(failure);
        try
        {
            await _flushTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (failure is null)
        {
            failure = ex;
        }

        // Runs before the rethrow so the shutdown source is released even when the flush failed.
        await FinishDisposeAsync().ConfigureAwait(false);
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Records a flush-task error if none is stored yet. When CompleteAsync ran first, cancelling
    /// _shutdown here aborts any of its writes still waiting.
    /// </summary>
    private async Task FinishDisposeAsync()
    {
        try
        {
            await _flushTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (_flushFailure is null)
        {
            _flushFailure = ex;
        }

        if (Interlocked.Exchange(ref _shutdownDisposed, 1) == 0)
        {
            _shutdown.Cancel();
            _shutdown.Dispose();
        }
    }

    private async ValueTask EnqueueLikeAsync(
        LikeEvent like,
        CancellationToken cancellationToken)
    {
        // Without a user id, the nickname tells viewers apart.
        var key = new LikeKey(like.SessionId, like.RoomId, like.UserId, like.UserId is null ? like.NickName : null);
        // Retries until the like is merged, starts a new accumulator, or a write throws. Example
        // with a one-second window: a like of 3 at 0 s starts a sum, a like of 2 at 0.4 s makes it
        // 5, and a like at 1.2 s finds the window over, writes the 5, then starts a new sum.
        while (true)
        {
            var now = DateTimeOffset.UtcNow;
            // An accumulator already taken for writing refuses the like, which then goes to a new
            // one.
            if (_likes.TryGetValue(key, out var current) &&
                now - current.StartedAt <= _options.LikeAggregationWindow &&
                current.Add(like))
            {
                // Merged likes are counted as aggregated; the sum is counted as enqueued only when
                // it is written.
                _metrics.Aggregated();
                return;
            }

            // Adding fails only if an entry for this key already exists but its window has passed,
            // or a failed write put it back. That entry is removed, written out, and the loop tries
            // again.
            if (_likes.TryAdd(key, new LikeAccumulator(like)))
            {
                return;
            }

            // If another thread removed the entry first, nothing is written here and the loop
            // looks again.
            if (_likes.TryRemove(key, out var expired))
            {
                try
                {
                    await WriteAsync(
                            _normal.Writer,
                            expired.ToEvent(),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Tries to put the sum back so a later flush can write it.
                    _likes.TryAdd(key, expired);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Every window it sleeps, then writes out accumulators that have reached their age; it ends
    /// only through the stop source, completion or an error.
    /// </summary>
    private async Task FlushLoopAsync()
    {
        try
        {
            while (!_flushStop.IsCancellationRequested &&
                Volatile.Read(ref _completed) == 0)
            {
                await Task.Delay(_options.LikeAggregationWindow, _flushStop.Token)
                    .ConfigureAwait(false);
                // Uses the stop token, so a write blocked on a full queue is cancelled at shutdown
                // and its accumulator put back for the final forced flush.
                await FlushPendingLikesAsync(_flushStop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_flushStop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The loop ends here and no longer flushes on a timer; expired sums are then written
            // only by EnqueueLikeAsync or the final flush.
            _flushFailure = ex;
        }
    }

    private async ValueTask FlushPendingLikesAsync(
        CancellationToken cancellationToken,
        bool force = false)
    {
        // A snapshot, so enqueues can change the dictionary while this pass runs.
        foreach (var pair in _likes.ToArray())
        {
            // A cancelled token counts every entry as due.
            var expired = force ||
                DateTimeOffset.UtcNow - pair.Value.StartedAt >=
                _options.LikeAggregationWindow ||
                cancellationToken.IsCancellationRequested;
            // Failing removal means another writer took the entry.
            if (!expired || !_likes.TryRemove(pair.Key, out var accumulator))
            {
                continue;
            }

            try
            {
                await WriteAsync(
                        _normal.Writer,
                        accumulator.ToEvent(),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Puts the accumulator back and stops the pass; later entries stay in place.
                _likes.TryAdd(pair.Key, accumulator);
                throw;
            }
        }

        // Lets completion and disposal report a failure the background loop recorded.
        if (_flushFailure != null)
        {
            ExceptionDispatchInfo.Capture(_flushFailure).Throw();
        }
    }

    private async ValueTask WriteAsync(
        ChannelWriter<LiveEvent> writer,
        LiveEvent value,
        CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        try
        {
            // Waits while the queue is full and throws if the writer is already completed.
            await writer.WriteAsync(value, linked.Token).ConfigureAwait(false);
            _metrics.Enqueued();
        }
        catch
        {
            // Each event counts once, as enqueued or failed.
            _metrics.Failed();
            throw;
        }
    }

    private async ValueTask<LiveEvent> ReadOneAsync(CancellationToken token)
    {
        // Checks cancellation before draining, so a cancelled reader takes no further events.
        token.ThrowIfCancellationRequested();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (TryReadPriority(out var item))
            {
                return item;
            }

            // Both queues must be completed, and the TryRead above must have found nothing, before
            // the stream ends. Remaining events are drained first; a completion error is raised.
            if (_critical.Reader.Completion.IsCompleted &&
                _normal.Reader.Completion.IsCompleted)
            {
                await Task.WhenAll(_critical.Reader.Completion, _normal.Reader.Completion)
                    .ConfigureAwait(false);
                throw new ChannelClosedException();
            }

            var criticalWait = _critical.Reader.WaitToReadAsync(token).AsTask();
            var normalWait = _normal.Reader.WaitToReadAsync(token).AsTask();
            await Task.WhenAny(criticalWait, normalWait).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Awaiting a finished wait rethrows errors; a false result loops back so the
            // completion check runs.
            if (criticalWait.IsCompleted)
            {
                await criticalWait.ConfigureAwait(false);
            }

            if (normalWait.IsCompleted)
            {
                await normalWait.ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Critical first; false only when both queues are empty at this moment.
    /// </summary>
    private bool TryReadPriority(out LiveEvent? item)
        => _critical.Reader.TryRead(out item) || _normal.Reader.TryRead(out item);

    private static bool IsCritical(LiveEvent value)
        => value is GiftEvent or RoomStatusEvent;

    /// <summary>
    /// Writers wait when the queue is full. Multiple readers and writers are allowed because
    /// enqueue callers and the flush loop write concurrently.
    /// </summary>
    private static Channel<LiveEvent> CreateChannel(int capacity)
        => Channel.CreateBounded<LiveEvent>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = false
            });

    /// <summary>
    /// Value equality groups likes; NickName is null whenever UserId is set, so a user's nickname
    /// change does not split their sum.
    /// </summary>
    private readonly record struct LikeKey(
        string SessionId,
        string RoomId,
        string? UserId,
        string? NickName);

    /// <summary>
    /// Sums the counts of one viewer's likes; the result carries every other field from the first
    /// like.
    /// </summary>
    private sealed class LikeAccumulator
    {
        private readonly object _gate = new();
        private LikeEvent _initial;
        private long _count;
        private bool _taken;

        public LikeAccumulator(LikeEvent initial)
        {
            _initial = initial;
            _count = initial.Count;
            // The window runs from this first like, not the latest, so steady liking is still
            // written at least once per window.
            StartedAt = DateTimeOffset.UtcNow;
        }

        public DateTimeOffset StartedAt { get; }

        /// <summary>
        /// Concurrent enqueues for the same viewer may add at once, hence the lock. Once ToEvent
        /// has read the count, an add is refused, as that event may already be written.
        /// </summary>
        public bool Add(LikeEvent value)
        {
            lock (_gate)
            {
                if (_taken) return false;
                _count += value.Count;
                return true;
            }
        }

        /// <summary>
        /// After this the accumulator is closed to further adds; it returns a copy of the first
        /// like with the summed count.
        /// </summary>
        public LikeEvent ToEvent()
        {
            lock (_gate)
            {
                _taken = true;
                return _initial with { Count = _count };
            }
        }
    }
}
