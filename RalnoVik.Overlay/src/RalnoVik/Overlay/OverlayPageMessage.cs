using System.Text.Json;

namespace RalnoVik.Overlay;

/// <summary>
/// Turns a message of the overlay page into the line the app reads on this program's standard
/// output. The page posts the same shapes the app reads:
/// {"type":"ready"},
/// {"type":"plugin.remove","pluginId":"..","instanceId":".."} and
/// {"type":"plugin.state","pluginId":"..","instanceId":"..","userInitiated":b,"visible":b,"locked":b}.
/// Each is rebuilt from its fields, so the page cannot put anything else on the app's input.
/// </summary>
internal static class OverlayPageMessage
{
    internal const string Ready = "ready";
    internal static readonly string ReadyLine = JsonSerializer.Serialize(new { type = Ready });

    /// <summary>The line to write, or null for a message the app does not read.</summary>
    internal static string? ToOutputLine(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type))
            {
                return null;
            }

            switch (type.ValueKind == JsonValueKind.String ? type.GetString() : null)
            {
                case Ready:
                    return ReadyLine;
                case "plugin.remove" when Text(root, "pluginId") is { } pluginId && Text(root, "instanceId") is { } instanceId:
                    return JsonSerializer.Serialize(new { type = "plugin.remove", pluginId, instanceId });
                case "plugin.state" when Text(root, "pluginId") is { } pluginId && Text(root, "instanceId") is { } instanceId
                    && Flag(root, "userInitiated") is { } userInitiated && Flag(root, "visible") is { } visible && Flag(root, "locked") is { } locked:
                    return JsonSerializer.Serialize(new { type = "plugin.state", pluginId, instanceId, userInitiated, visible, locked });
                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool? Flag(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}
