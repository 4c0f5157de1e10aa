/*
 * Holds pipeline tuning settings with defaults. Validate throws ArgumentOutOfRangeException for a
 * capacity or batch size of zero or less, or for a negative time span.
 */
namespace Barrage.Collector;

public sealed record EventPipelineOptions
{
    public int NormalCapacity { get; init; } = 4096;
    public int CriticalCapacity { get; init; } = 1024;
    public TimeSpan LikeAggregationWindow { get; init; } = TimeSpan.FromMilliseconds(100);
    public int BatchSize { get; init; } = 128;
    public TimeSpan BatchWait { get; init; } = TimeSpan.FromMilliseconds(50);

    internal void Validate()
    {
        if (NormalCapacity <= 0 || CriticalCapacity <= 0 || BatchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(NormalCapacity));
        }

        // A zero window or wait passes this check.
        if (LikeAggregationWindow < TimeSpan.Zero || BatchWait < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(LikeAggregationWindow));
        }
    }
}
