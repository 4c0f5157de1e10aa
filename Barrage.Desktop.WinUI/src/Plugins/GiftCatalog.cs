using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.WinUI.Plugins;

internal sealed record GiftCatalogEntry(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("giftId")] string GiftId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("iconUrl")] string IconUrl);

/// <summary>
/// The gifts the app ships, read once from Assets/Gifts/manifest.json (the file the workspace page
/// reads for its icons). An icon is served from the settings window's gifts.ralnovik.local host
/// only when it was downloaded and its file is there; otherwise IconUrl is "" and the page shows a
/// blank placeholder.
/// </summary>
internal sealed class GiftCatalog
{
    private const string IconHost = "https://gifts.ralnovik.local/";
    private readonly Lazy<IReadOnlyList<GiftCatalogEntry>> _gifts;

    public GiftCatalog(string? manifestPath = null)
    {
        var path = manifestPath ?? Path.Combine(AppContext.BaseDirectory, "Assets", "Gifts", "manifest.json");
        _gifts = new(() => Load(path));
    }

    /// <summary>
    /// gifts.list and gifts.query: an optional "platform" (case ignored) and an optional "search"
    /// matched against the gift id or name; a payload without them lists every gift.
    /// </summary>
    public object Query(JsonElement payload)
    {
        var platform = OptionalString(payload, "platform");
        var search = OptionalString(payload, "search");
        var gifts = _gifts.Value.Where(gift =>
            (platform is null || string.Equals(gift.Platform, platform, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(search)
                || gift.GiftId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || gift.Name.Contains(search, StringComparison.OrdinalIgnoreCase))).ToArray();
        return new { callId = OptionalString(payload, "callId"), gifts };
    }

    /// <summary>
    /// gifts.get: "giftId" is required; "platform" defaults to tiktok.
    /// </summary>
    public object Get(JsonElement payload)
    {
        var giftId = OptionalString(payload, "giftId");
        if (string.IsNullOrWhiteSpace(giftId))
            throw new InvalidDataException("Gift id is required.");
        var platform = OptionalString(payload, "platform") ?? "tiktok";
        var gift = _gifts.Value.FirstOrDefault(candidate =>
            string.Equals(candidate.GiftId, giftId, StringComparison.Ordinal)
            && string.Equals(candidate.Platform, platform, StringComparison.OrdinalIgnoreCase));
        return new { callId = OptionalString(payload, "callId"), giftId, found = gift is not null, gift };
    }

    private static IReadOnlyList<GiftCatalogEntry> Load(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var gifts = new List<GiftCatalogEntry>();
        foreach (var gift in document.RootElement.GetProperty("gifts").EnumerateArray())
        {
            var giftId = OptionalString(gift, "gift_id");
            if (string.IsNullOrEmpty(giftId))
                continue;
            var file = OptionalString(gift, "exported_file") ?? "";
            var hasIcon = OptionalString(gift, "download_status") == "downloaded"
                && file.Length > 0 && File.Exists(Path.Combine(folder, file));
            gifts.Add(new GiftCatalogEntry(
                OptionalString(gift, "platform") ?? "",
                giftId,
                OptionalString(gift, "name") ?? "",
                hasIcon ? IconHost + string.Join('/', file.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString)) : ""));
        }
        return gifts;
    }

    private static string? OptionalString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
