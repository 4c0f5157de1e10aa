/*
 * Counts enqueued, emitted, aggregated and failed events with Interlocked updates. Enqueued and
 * Emitted also move a running depth up or down by one, and the highest depth reached is kept.
 * Snapshot reads each counter separately into a record.
 */
namespace Barrage.Collector;

public sealed record PipelineMetricsSnapshot(
    long Enqueued,
    long Emitted,
    long Aggregated,
    long Failed,
    int CurrentDepth,
    int MaxDepth);

public sealed class PipelineMetrics
{
    private long _enqueued;
    private long _emitted;
    private long _aggregated;
    private long _failed;
    private long _currentDepth;
    private long _maxDepth;

    internal void Enqueued()
    {
        Interlocked.Increment(ref _enqueued);
        DepthChanged(1);
    }

    internal void Emitted()
    {
        Interlocked.Increment(ref _emitted);
        DepthChanged(-1);
    }

    internal void Aggregated() => Interlocked.Increment(ref _aggregated);
    internal void Failed() => Interlocked.Increment(ref _failed);

    private void DepthChanged(int delta)
    {
        var depth = Interlocked.Add(ref _currentDepth, delta);
        long observedMax;
        // Loops until the stored maximum is at least this depth, rereading after a lost
        // compare-exchange race; depth 5 over a maximum of 4 stores 5, while depth 3 leaves it.
        do
        {
            observedMax = Volatile.Read(ref _maxDepth);
        }
        while (depth > observedMax && Interlocked.CompareExchange(ref _maxDepth, depth, observedMax) != observedMax);
    }

    public PipelineMetricsSnapshot Snapshot() => new(
        Volatile.Read(ref _enqueued),
        Volatile.Read(ref _emitted),
        Volatile.Read(ref _aggregated),
        Volatile.Read(ref _failed),
        (int)Volatile.Read(ref _currentDepth),
        (int)Volatile.Read(ref _maxDepth));
}
