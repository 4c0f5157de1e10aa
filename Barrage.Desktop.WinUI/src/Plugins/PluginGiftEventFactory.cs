/*
 * Turns chat, like and gift events into JSON elements for plugins. TikTok events arrive as typed
 * records and are copied field by field into anonymous objects, with pay grade and fan club level
 * defaulting to 0 when metadata is absent. AlvaZo events arrive as raw payloads. Each Try method
 * first checks the envelope: an object whose numeric Type matches one message type and whose Data
 * is an object. It then reads each field through lenient helpers that turn missing or mistyped
 * values into empty strings or 0 instead of throwing. AlvaZo timestamps are normalised by
 * OccurredAt.
 */
using System.Text.Json;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// Builds plugin event JSON; live TikTok events and relayed AlvaZo events use different field
/// names, so plugins must handle both shapes.
/// </summary>
internal static class PluginGiftEventFactory
{
    /// <summary>
    /// Chat and like use PascalCase keys such as Uid and NickName, while the gift variant below
    /// uses snake_case keys throughout. A plugin must not assume one key style across TikTok event
    /// kinds.
    /// </summary>
    public static JsonElement FromTikTok(ChatEvent chat, string anchorTiktokId) =>
        JsonSerializer.SerializeToElement(new
        {
            platform = "tiktok", anchor_tiktok_id = anchorTiktokId,
            session_id = chat.SessionId, room_id = chat.RoomId,
            occurred_at = chat.OccurredAt,
            message_id = chat.MessageId,
            Uid = chat.UserId, NickName = chat.NickName, Content = chat.Content,
            secUid = chat.SecUid, avatar = chat.Avatar,
            TimeSpan = chat.LegacyTimeSpan, player_tiktok_id = chat.PlayerTiktokId,
            pay_grade = chat.UserMetadata?.PayGrade ?? 0,
            fans_club_level = chat.UserMetadata?.FansClubLevel ?? 0
        });

    public static JsonElement FromTikTok(LikeEvent like, string anchorTiktokId) =>
        JsonSerializer.SerializeToElement(new
        {
            platform = "tiktok", anchor_tiktok_id = anchorTiktokId,
            session_id = like.SessionId, room_id = like.RoomId,
            occurred_at = like.OccurredAt,
            message_id = like.MessageId,
            Uid = like.UserId, NickName = like.NickName, LikeCount = like.Count,
            secUid = like.SecUid, avatar = like.Avatar,
            TimeSpan = like.LegacyTimeSpan, player_tiktok_id = like.PlayerTiktokId,
            pay_grade = like.UserMetadata?.PayGrade ?? 0,
            fans_club_level = like.UserMetadata?.FansClubLevel ?? 0
        });

    public static JsonElement FromTikTok(GiftEvent gift, string anchorTiktokId) =>
        JsonSerializer.SerializeToElement(new
        {
            platform = "tiktok", anchor_tiktok_id = anchorTiktokId,
            session_id = gift.SessionId, room_id = gift.RoomId,
            occurred_at = gift.OccurredAt,
            message_id = gift.MessageId,
            user_id = gift.UserId, nick_name = gift.NickName, gift_id = gift.GiftId,
            recipient = gift.ToUser, gift_name = gift.GiftName,
            gift_count = gift.Count, gift_value = gift.Price, sec_uid = gift.SecUid,
            avatar = gift.Avatar, timestamp = gift.LegacyTimeSpan,
            combo_count = gift.ComboCount, group_count = gift.GroupCount,
            repeat_count = gift.RepeatCount, repeat_end = gift.RepeatEnd,
            gift_type = gift.GiftType, group_id = gift.GroupId, trace_id = gift.TraceId,
            gift_image = gift.GiftImage,
            player_tiktok_id = gift.PlayerTiktokId,
            pay_grade = gift.UserMetadata?.PayGrade ?? 0,
            fans_club_level = gift.UserMetadata?.FansClubLevel ?? 0
        });

    /// <summary>
    /// Performs the same envelope check as TryData, inline, for PaidGiftText.
    /// </summary>
    public static bool TryFromAlvaZo(JsonElement payload, out JsonElement gift)
    {
        // A default JsonElement has an undefined kind, so callers must check the return value
        // before reading the element.
        gift = new JsonElement();
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("Type", out var type)
            || type.ValueKind != JsonValueKind.Number
            || !type.TryGetInt32(out var eventType)
            || eventType != (int)MessageType.PaidGiftText
            || !payload.TryGetProperty("Data", out var data)
            || data.ValueKind != JsonValueKind.Object)
            return false;

        var timestamp = Int64(data, "TimeSpan");
        // The raw timestamp is kept separately because OccurredAt substitutes the current time for
        // missing values.
        var occurredAt = OccurredAt(timestamp);
        var platform = String(data, "platform", "alvazo");
        var anchorTiktokId = String(data, "anchor_tiktok_id");
        var recipientId = String(data, "recipient_id");
        var recipientUsername = String(data, "recipient_username");
        var recipientName = String(data, "recipient_name");
        // ToUser is passed through in whatever JSON shape it arrived in, and becomes null in the
        // output when absent.
        JsonElement? toUser = data.TryGetProperty("ToUser", out var rawRecipient)
            ? rawRecipient
            : null;
        var groupId = String(data, "GroupId");
        var roomId = String(data, "RoomId");
        var messageId = String(data, "MsgId");
        var userId = String(data, "Uid");
        var nickName = String(data, "NickName");
        var giftId = String(data, "GiftId");
        var giftName = String(data, "GiftName");
        var giftCount = Int64(data, "GiftCount");
        var giftValue = Int64(data, "GiftPrice");
        var secUid = String(data, "secUid");
        var avatar = ImageField(data, "Avatar", "avatar");
        // Zero or negative timestamps serialise TimeSpan as null rather than 0, while T still gets
        // a usable time from OccurredAt.
        long? legacyTimestamp = timestamp <= 0 ? null : timestamp;

        // GroupId is emitted twice, as GroupId and group_id. GiftType accepts either a string or a
        // number, so a numeric 3 becomes "3".
        gift = JsonSerializer.SerializeToElement(new
        {
            platform, anchor_tiktok_id = anchorTiktokId,
            recipient_id = recipientId,
            recipient_username = recipientUsername,
            recipient_name = recipientName,
            ToUser = toUser, GroupId = groupId, RoomId = roomId,
            T = occurredAt,
            MsgId = messageId, Uid = userId,
            NickName = nickName, GiftId = giftId, GiftName = giftName,
            GiftCount = giftCount, GiftPrice = giftValue, secUid = secUid,
            avatar,
            TimeSpan = legacyTimestamp,
            ComboCount = Int64(data, "ComboCount"), GroupCount = Int64(data, "GroupCount"),
            RepeatCount = Int64(data, "RepeatCount"),
            RepeatEnd = Int32(data, "RepeatEnd"),
            GiftType = ScalarString(data, "GiftType"), group_id = String(data, "GroupId"),
            trace_id = String(data, "TraceId"),
            GiftImage = ImageField(data, "GiftImage", "giftImage", "gift_image"),
            player_tiktok_id = String(data, "player_tiktok_id")
        });
        return true;
    }

    /// <summary>
    /// Mirrors the gift path for ChatText without recipient or gift fields. It returns false for
    /// any other Type.
    /// </summary>
    public static bool TryChatFromAlvaZo(JsonElement payload, out JsonElement chat)
    {
        chat = new JsonElement();
        if (!TryData(payload, (int)MessageType.ChatText, out var data))
            return false;
        var timestamp = Int64(data, "TimeSpan");
        var platform = String(data, "platform", "alvazo");
        var anchorTiktokId = String(data, "anchor_tiktok_id");
        var groupId = String(data, "GroupId");
        var roomId = String(data, "RoomId");
        var occurredAt = OccurredAt(timestamp);
        var messageId = String(data, "MsgId");
        var userId = String(data, "Uid");
        var nickName = String(data, "NickName");
        var content = String(data, "Content");
        var secUid = String(data, "secUid");
        var avatar = ImageField(data, "Avatar", "avatar");
        long? legacyTimestamp = timestamp <= 0 ? null : timestamp;
        chat = JsonSerializer.SerializeToElement(new
        {
            platform, anchor_tiktok_id = anchorTiktokId, GroupId = groupId, RoomId = roomId,
            T = occurredAt,
            MsgId = messageId, Uid = userId,
            NickName = nickName, Content = content,
            secUid = secUid, avatar,
            TimeSpan = legacyTimestamp,
            player_tiktok_id = String(data, "player_tiktok_id")
        });
        return true;
    }

    /// <summary>
    /// Same shape as the chat path, for LikeText, carrying LikeCount instead of Content.
    /// </summary>
    public static bool TryLikeFromAlvaZo(JsonElement payload, out JsonElement like)
    {
        like = new JsonElement();
        if (!TryData(payload, (int)MessageType.LikeText, out var data))
            return false;
        var timestamp = Int64(data, "TimeSpan");
        var platform = String(data, "platform", "alvazo");
        var anchorTiktokId = String(data, "anchor_tiktok_id");
        var groupId = String(data, "GroupId");
        var roomId = String(data, "RoomId");
        var occurredAt = OccurredAt(timestamp);
        var messageId = String(data, "MsgId");
        var userId = String(data, "Uid");
        var nickName = String(data, "NickName");
        var likeCount = Int64(data, "LikeCount");
        var secUid = String(data, "secUid");
        var avatar = ImageField(data, "Avatar", "avatar");
        long? legacyTimestamp = timestamp <= 0 ? null : timestamp;
        like = JsonSerializer.SerializeToElement(new
        {
            platform, anchor_tiktok_id = anchorTiktokId, GroupId = groupId, RoomId = roomId,
            T = occurredAt,
            MsgId = messageId, Uid = userId,
            NickName = nickName, LikeCount = likeCount,
            secUid = secUid, avatar,
            TimeSpan = legacyTimestamp,
            player_tiktok_id = String(data, "player_tiktok_id")
        });
        return true;
    }

    /// <summary>
    /// Conditions short-circuit, so a fractional or out-of-range Type fails TryGetInt32 and returns
    /// false. On false, data may still hold a non-object Data value, which callers ignore.
    /// </summary>
    private static bool TryData(JsonElement payload, int expectedType, out JsonElement data)
    {
        data = new JsonElement();
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("Type", out var type)
            && type.ValueKind == JsonValueKind.Number
            && type.TryGetInt32(out var eventType)
            && eventType == expectedType
            && payload.TryGetProperty("Data", out data)
            && data.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// Values at or above 100_000_000_000 are read as milliseconds and smaller ones as seconds. For
    /// example, 1_700_000_000 goes through FromUnixTimeSeconds, and 1_700_000_000_000 goes through
    /// FromUnixTimeMilliseconds. Zero or negative values fall back to now.
    /// </summary>
    private static DateTimeOffset OccurredAt(long timeSpan)
    {
        if (timeSpan <= 0) return DateTimeOffset.UtcNow;
        try
        {
            return timeSpan >= 100_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(timeSpan)
                : DateTimeOffset.FromUnixTimeSeconds(timeSpan);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Only the milliseconds path can exceed the DateTimeOffset range here, because
            // positive seconds below the threshold are always representable.
            return DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Anything that is not a JSON string yields the fallback. A numeric Uid therefore becomes ""
    /// rather than its digits.
    /// </summary>
    private static string String(JsonElement data, string name, string fallback = "") =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Names are tried in order. The first one present as a string, object or array decides the
    /// result, while a present null or number is skipped in favour of the next name. Objects and
    /// arrays are returned as raw JSON text.
    /// </summary>
    private static string ImageField(JsonElement data, params string[] names)
    {
        foreach (var name in names)
        {
            if (!data.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? string.Empty;
            if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                return value.GetRawText();
        }
        return string.Empty;
    }

    /// <summary>
    /// Numbers keep their raw text, so 12.5 stays "12.5". Booleans, null and missing values give
    /// "".
    /// </summary>
    private static string ScalarString(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) switch
        {
            false => "",
            _ when value.ValueKind == JsonValueKind.String => value.GetString() ?? "",
            _ when value.ValueKind == JsonValueKind.Number => value.GetRawText(),
            _ => "",
        };

    /// <summary>
    /// Non-numbers, fractions such as 2.5 and values beyond the long range all read as 0.
    /// </summary>
    private static long Int64(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// Booleans map to 1 or 0, so RepeatEnd accepts either true/false or an integer. Integers
    /// outside the int range read as 0.
    /// </summary>
    private static int Int32(JsonElement data, string name)
    {
        if (data.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return value.GetBoolean() ? 1 : 0;
        var integer = Int64(data, name);
        return integer is >= int.MinValue and <= int.MaxValue ? (int)integer : 0;
    }
}
