using System.Threading.Channels;
using AlvaZo.Diagnostics;
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// One gift-diagnostic.log line per gift the filter decided on. Lines are queued and written off
/// the decode thread; a full queue drops lines and counts them.
/// </summary>
public static class GiftFilterDiagnostics
{
    private const int QueueCapacity = 4096;
    private static long dropped;
    private static long replaysSkipped;
    private static readonly Channel<string> Queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(QueueCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite },
        _ => Interlocked.Increment(ref dropped));

    static GiftFilterDiagnostics() => _ = Task.Run(WriteLoopAsync);

    /// <summary>
    /// Replayed gifts (an exact resend of a message already seen) that the filter did not charge
    /// again.
    /// </summary>
    public static long ReplaysSkipped => Interlocked.Read(ref replaysSkipped);

    public static void Record(GiftEvent gift, DateTimeOffset now, GiftFilterResult result, string reason, long? previous)
    {
        if (reason == "duplicate-message") Interlocked.Increment(ref replaysSkipped);
        Queue.Writer.TryWrite($"at={now:O} reason={reason} msgId={gift.MessageId} user={gift.UserId} gift={gift.GiftId} group={gift.GroupId} "
            + $"count={gift.Count} combo={gift.ComboCount} repeat={gift.RepeatCount} repeatEnd={gift.RepeatEnd} previous={previous?.ToString() ?? "-"} "
            + $"quantity={result.Event?.Quantity.ToString() ?? "-"} charge={result.ChargeEventId ?? "-"} type4={result.EmitType4}");
    }

    /// <summary>
    /// Writes every queued line now, so an export sees them, and returns the number of lines
    /// dropped since the previous call.
    /// </summary>
    public static long FlushForExport()
    {
        while (Queue.Reader.TryRead(out var line)) DiagnosticLogStore.Write("gift-diagnostic.log", "gift-filter", line);
        return Interlocked.Exchange(ref dropped, 0);
    }

    private static async Task WriteLoopAsync()
    {
        await foreach (var line in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
            DiagnosticLogStore.Write("gift-diagnostic.log", "gift-filter", line);
    }
}
