using System.Text.Json;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// Safe projection of a <see cref="BroadcastRecord"/> into the small set of fields the live
/// activity feed needs. Produced on the projection thread so the UI/adapter layer never
/// touches <see cref="System.Text.Json.JsonElement"/>. Only payload Types 1 through 4 are
/// represented; other packet types are filtered out by <see cref="TryParse"/>.
/// </summary>
internal readonly struct LiveFeedPayload
{
    public string Platform { get; init; }
    public string RoomId { get; init; }
    public int Type { get; init; }
    public string NickName { get; init; }
    public string Avatar { get; init; }
    public string Content { get; init; }
    public string GiftId { get; init; }
    public string GiftName { get; init; }
    public string GiftImage { get; init; }
    public long GiftCount { get; init; }
    public long GiftPrice { get; init; }
    public string GroupId { get; init; }
    public long LikeCount { get; init; }
    public long PayGrade { get; init; }

    public static bool TryParse(BroadcastRecord record, out LiveFeedPayload payload)
    {
        payload = default;

        // Payload is serialized through object so its runtime type's properties are captured, not
        // those of its declared type.
        JsonElement root = JsonSerializer.SerializeToElement<object>(record.Payload);
        if (!root.TryGetProperty("Type", out var typeEl) || typeEl.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        // GetInt32 throws if the number is fractional or outside the Int32 range; it is not caught
        // here.
        int type = typeEl.GetInt32();
        if (type is not (int)MessageType.Welcome and not (int)MessageType.ChatText and not (int)MessageType.LikeText and not (int)MessageType.PaidGiftText)
        {
            return false;
        }

        // A missing Data gives a default element (Undefined kind), so every getter below returns
        // empty or zero.
        JsonElement data = root.TryGetProperty("Data", out var dataEl) ? dataEl : default;

        payload = new LiveFeedPayload
        {
            Platform = GetString(data, "platform"),
            RoomId = GetString(data, "RoomId"),
            Type = type,
            NickName = GetString(data, "NickName"),
            Avatar = GetImageField(data, "Avatar", "avatar"),
            Content = type == (int)MessageType.ChatText ? GetString(data, "Content") : string.Empty,
            // Gift / group fields are only populated for Type 4 to avoid coercing unrelated
            // payloads.
            GiftId = type == (int)MessageType.PaidGiftText ? GetString(data, "GiftId") : string.Empty,
            GiftName = type == (int)MessageType.PaidGiftText ? GetString(data, "GiftName") : string.Empty,
            GiftImage = type == (int)MessageType.PaidGiftText ? GetImageField(data, "GiftImage", "giftImage", "gift_image") : string.Empty,
            GiftCount = type == (int)MessageType.PaidGiftText ? GetInt64(data, "GiftCount") : 0,
            GiftPrice = type == (int)MessageType.PaidGiftText ? GetInt64(data, "GiftPrice") : 0,
            GroupId = type == (int)MessageType.PaidGiftText ? GetString(data, "GroupId") : string.Empty,
            LikeCount = type == (int)MessageType.LikeText ? GetInt64(data, "LikeCount") : 0,
            PayGrade = GetInt64(data, "PayGrade"),
        };
        return true;
    }

    /// <summary>
    /// Non-string values, such as numbers, yield empty strings and are never converted.
    /// </summary>
    private static string GetString(JsonElement data, string name)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(name, out var el))
        {
            return string.Empty;
        }

        return el.ValueKind == JsonValueKind.String ? el.GetString() ?? string.Empty : string.Empty;
    }

    private static string GetImageField(JsonElement data, params string[] names)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        // Names are tried in order; a match with an unusable kind (null, number) falls through to
        // the next name.
        foreach (var name in names)
        {
            if (!data.TryGetProperty(name, out var el))
            {
                continue;
            }

            if (el.ValueKind == JsonValueKind.String)
            {
                return el.GetString() ?? string.Empty;
            }

            if (el.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                // Some adapters emit the image URL as an object or as an array of endpoints.
                // Surface the raw JSON text and let the avatar loader decide how to interpret it.
                return el.GetRawText();
            }
        }

        return string.Empty;
    }

    private static long GetInt64(JsonElement data, string name)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(name, out var el))
        {
            return 0;
        }

        // GetInt64 throws on fractional or out-of-range numbers, so such a value aborts the whole
        // parse.
        return el.ValueKind == JsonValueKind.Number ? el.GetInt64() : 0;
    }
}
