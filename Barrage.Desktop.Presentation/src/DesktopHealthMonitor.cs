/*
 * Turns a health snapshot object into a sorted list of alert codes, and logs a health-alert record
 * whenever that list differs from the previous call's list. Evaluate serializes the snapshot to
 * JSON and reads fields by name, so the caller's property names must match. Missing Runtime,
 * LocalSockets, Billing or PendingGameGifts sections make GetProperty throw. Two fields carry
 * state between calls, the last alert label and the last total of dropped socket messages, so
 * results depend on the sequence of calls on one instance.
 */
using AlvaZo.Diagnostics;
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

public sealed class DesktopHealthMonitor
{
    /// <summary>
    /// Stands in for the last event time when none has been seen, so live-event-idle can fire two
    /// minutes after construction.
    /// </summary>
    private readonly DateTimeOffset startedAt = DateTimeOffset.UtcNow;
    private string previousAlerts = string.Empty;
    /// <summary>
    /// Total of Dropped across sockets at the previous call; game-send-dropped fires only when the
    /// total grows (3 then 5 alerts, 5 then 5 doesn't), and the first call alerts on any nonzero
    /// total because this starts at 0.
    /// </summary>
    private long previousDropped;
    // The caller (WorkspacePage health check) must pass new { Runtime = new { Workspace = <capture
    // diagnostics: PipelineDepth, DecodeLoopError, PublishLoopError>, LocalSockets =
    // _webSocketServer.GetDiagnostics(), Live = _tiktokPageWasLive, GameId = _trackedGameId },
    // Billing = uploads, PendingGameGifts = <pending as { Count, OldestCreatedAt }> }.
    public IReadOnlyList<string> Evaluate(object health, long availableDiskBytes, DateTimeOffset? lastEventAt, DateTimeOffset now)
    {
        var alerts = new List<string>();
        var root = JsonSerializer.SerializeToElement(health);
        var runtime = root.GetProperty("Runtime");
        // A negative value is treated as unknown and skips the disk check.
        if (availableDiskBytes >= 0 && availableDiskBytes < 256L*1024*1024) alerts.Add("disk-low");
        if (runtime.TryGetProperty("Workspace", out var workspace) && workspace.ValueKind == JsonValueKind.Object)
        {
            if (Number(workspace,"PipelineDepth") >= 1000) alerts.Add("capture-queue-backlog");
            foreach (var name in new[]{"DecodeLoopError","PublishLoopError"})
                if (workspace.TryGetProperty(name, out var error) && !string.IsNullOrWhiteSpace(error.ToString())) alerts.Add(name);
        }
        long dropped=0;
        foreach (var socket in runtime.GetProperty("LocalSockets").EnumerateArray())
        {
            dropped += Number(socket,"Dropped");
            if (Number(socket,"QueueDepth") >= 768) alerts.Add("game-send-backlog");
            if (Number(socket,"SocketSendAgeMs") >= 30_000) alerts.Add("game-send-stalled");
        }
        if (dropped > previousDropped) alerts.Add("game-send-dropped"); previousDropped = dropped;
        foreach (var row in root.GetProperty("Billing").EnumerateArray())
        {
            var status = row.GetProperty("status").GetString();
            // Only pending or blocked billing rows are checked; several rows raising the same code
            // still yield it once after Distinct.
            if (status is "pending" or "blocked")
            {
                if (Number(row,"count") >= 1000) alerts.Add("billing-backlog");
                if (Number(row,"maxAttempts") >= 5) alerts.Add("billing-retrying");
                if (row.TryGetProperty("oldest", out var oldest) && DateTimeOffset.TryParse(oldest.GetString(), out var created) && now-created >= TimeSpan.FromMinutes(10)) alerts.Add("billing-pending-too-long");
            }
        }
        var pendingGift = root.GetProperty("PendingGameGifts");
        if (Number(pendingGift, "Count") >= 1000) alerts.Add("gift-replay-backlog");
        if (pendingGift.TryGetProperty("OldestCreatedAt", out var oldestGift) && DateTimeOffset.TryParse(oldestGift.GetString(), out var giftCreated) && now-giftCreated >= TimeSpan.FromMinutes(10)) alerts.Add("gift-replay-pending-too-long");
        // Live must be a JSON boolean, since GetBoolean throws otherwise; a null lastEventAt
        // measures idleness from construction.
        if (runtime.GetProperty("Live").GetBoolean() && runtime.GetProperty("GameId").ValueKind == JsonValueKind.String && now-(lastEventAt ?? startedAt)>=TimeSpan.FromMinutes(2)) alerts.Add("live-event-idle");

        // Removing duplicates and sorting keep the label stable, so the change check isn't fooled
        // by the order in which alerts were added.
        var result = alerts.Distinct().Order().ToArray(); var label = string.Join(",", result);
        if (label != previousAlerts) { RalnoVikLog.Game("health-alert",$"active={label} previous={previousAlerts} idleMeaning=no events observed; quiet rooms can also be idle"); previousAlerts=label; }
        return result;
    }
    /// <summary>
    /// Missing or non-integer values read as 0, so absent fields never cross a threshold.
    /// </summary>
    static long Number(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
}
