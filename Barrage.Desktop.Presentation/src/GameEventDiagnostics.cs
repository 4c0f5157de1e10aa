using System.Collections.Concurrent;
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Follows live messages through the stages towards the games: a count per stage, game.log lines
/// for gifts and for stages that went wrong, and the time the last source event was seen.
/// </summary>
public static class GameEventDiagnostics
{
    private static readonly ConcurrentDictionary<string, long> Stages = new(StringComparer.Ordinal);
    private static long lastSourceTicks;

    /// <summary>
    /// When a decoded TikTok event or a platform event was last recorded; null before the first.
    /// </summary>
    public static DateTimeOffset? LastSourceAt
    {
        get
        {
            var ticks = Interlocked.Read(ref lastSourceTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    public static void Record(string stage, object message, string? detail = null) =>
        RecordJson(stage, message as string ?? JsonSerializer.Serialize(message), detail, false);

    /// <summary>
    /// For events dropped before they were serialized: type is 4 for gifts and 0 otherwise.
    /// </summary>
    public static void Record(string stage, int type, object identity, string? detail = null)
    {
        Count(stage);
        if (type == (int)MessageType.PaidGiftText) RalnoVikLog.Game(stage, $"type={type} {identity} {detail}");
    }

    /// <summary>
    /// failed marks a stage that did not go as planned; such a line is always logged.
    /// </summary>
    public static void RecordJson(string stage, string json, string? detail, bool failed)
    {
        Count(stage);
        var description = Describe(json);
        if (failed || description.StartsWith("type=4 ", StringComparison.Ordinal))
            RalnoVikLog.Game(stage, $"{description} {detail}");
    }

    /// <summary>
    /// A one-line summary of a {Type, Data} message: its type, message id, charge id, gift and count.
    /// </summary>
    public static string Describe(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Type", out var typeElement) ? typeElement.ToString() : "?";
            var data = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object ? dataElement : default;
            string Field(string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) ? value.ToString() : "-";
            return $"type={type} msgId={Field("MsgId")} charge={Field("charge_event_id")} gift={Field("GiftId")} count={Field("GiftCount")}";
        }
        catch (JsonException)
        {
            return $"unparsed chars={json.Length}";
        }
    }

    public static object Snapshot() => new
    {
        LastSourceAt,
        Stages = Stages.ToArray().OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value)
    };

    private static void Count(string stage)
    {
        Stages.AddOrUpdate(stage, 1, (_, count) => count + 1);
        if (stage is "source-decoded" or "platform-received") Interlocked.Exchange(ref lastSourceTicks, DateTimeOffset.UtcNow.UtcTicks);
    }
}
