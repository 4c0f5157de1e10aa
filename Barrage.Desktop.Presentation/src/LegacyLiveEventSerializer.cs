/*
 * Turns chat, gift, like and member live events into anonymous { Type, Data } messages whose field
 * names follow the legacy message shapes. Serialize dispatches on the event type: each non-gift
 * type yields one message, and unknown types yield none. Gifts go through GiftEvents, which builds
 * dictionary payloads with GiftData. When a filter is given, GiftEvents may add a charge id and a
 * leading paid-gift message. Timestamp supplies the TimeSpan of every message.
 */
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

/// <summary>Serializes live events as they were on the deployed C++ line.</summary>
public static class LegacyLiveEventSerializer
{
    public const string TikTokPlatform = "tiktok";

    public static IEnumerable<object> Serialize(
        LiveEvent liveEvent,
        GiftEventFilter? giftFilter = null,
        string anchorTiktokId = "",
        string anchorNickname = "",
        string platform = TikTokPlatform)
    {
        // Chat, like and member payloads share the same identity and metadata fields, and a
        // missing UserMetadata sends 0 for PayGrade and FansClubLevel.
        return liveEvent switch
        {
            ChatEvent chat => new object[]
            {
                new
                {
                    Type = (int)MessageType.ChatText,
                    Data = new
                    {
                        platform, MsgId = chat.MessageId, Uid = chat.UserId,
                        chat.PlayerTiktokId, anchor_tiktok_id = anchorTiktokId,
                        anchor_nickname = anchorNickname, RoomId = chat.RoomId, chat.SecUid,
                        NickName = chat.NickName, Avatar = chat.Avatar,
                        PayGrade = chat.UserMetadata?.PayGrade ?? 0,
                        FansClubLevel = chat.UserMetadata?.FansClubLevel ?? 0,
                        Content = chat.Content,
                        TimeSpan = Timestamp(chat)
                    }
                }
            },
            GiftEvent gift => GiftEvents(gift, giftFilter, anchorTiktokId, anchorNickname, platform),
            LikeEvent like => new object[]
            {
                new
                {
                    Type = (int)MessageType.LikeText,
                    Data = new
                    {
                        platform, MsgId = like.MessageId, Uid = like.UserId,
                        like.PlayerTiktokId, anchor_tiktok_id = anchorTiktokId,
                        anchor_nickname = anchorNickname, RoomId = like.RoomId, like.SecUid,
                        NickName = like.NickName, Avatar = like.Avatar,
                        PayGrade = like.UserMetadata?.PayGrade ?? 0,
                        FansClubLevel = like.UserMetadata?.FansClubLevel ?? 0, LikeCount = like.Count,
                        TimeSpan = Timestamp(like)
                    }
                }
            },
            MemberEvent member => new object[]
            {
                new
                {
                    Type = (int)MessageType.Welcome,
                    Data = new
                    {
                        platform, MsgId = member.MessageId, Uid = member.UserId,
                        member.PlayerTiktokId, anchor_tiktok_id = anchorTiktokId,
                        anchor_nickname = anchorNickname, RoomId = member.RoomId, member.SecUid,
                        NickName = member.NickName, Avatar = member.Avatar,
                        PayGrade = member.UserMetadata?.PayGrade ?? 0,
                        FansClubLevel = member.UserMetadata?.FansClubLevel ?? 0,
                        TimeSpan = Timestamp(member)
                    }
                }
            },
            _ => Array.Empty<object>()
        };
    }

    private static IEnumerable<object> GiftEvents(GiftEvent gift, GiftEventFilter? filter,
        string anchorTiktokId, string anchorNickname, string platform)
    {
        var data = GiftData(gift, gift.Count, anchorTiktokId, anchorNickname, platform);
        // Without a filter, the gift is sent once as a gift-text message carrying the event's own
        // Count and no charge id.
        if (filter == null) return new object[] { new { Type = (int)MessageType.GiftText, Data = data } };
        // The filter is given the gift together with the current UTC time.
        var result = filter.Process(gift, DateTimeOffset.UtcNow);
        // The outer projection already contains the exact cost for the leading
        // cost snapshot. The main process must charge it, but a 2 || 8 pair
        // still sends only 8 to games; a direct type-4 charges the same quantity.
        if (result.ChargeEventId!=null) data["charge_event_id"]=result.ChargeEventId;
        var outer=new { Type = (int)MessageType.GiftText, Data = data };
        // The paid-gift message is emitted only when the filter asks for it and supplies an event.
        // Otherwise only the gift-text message goes out, still tagged with the charge id when one
        // was set.
        if (!result.EmitType4 || result.Event == null) return new object[]{ outer };
        // This copy uses the filter's quantity instead of gift.Count, and the returned array lists
        // it before the outer gift-text message.
        var charge = GiftData(gift, result.Event.Quantity, anchorTiktokId, anchorNickname, platform);
        charge.Add("charge_event_id",result.ChargeEventId);
        return new object[]{ new { Type = (int)MessageType.PaidGiftText, Data = charge }, outer };
    }

    /// <summary>
    /// A dictionary, unlike an anonymous type, lets GiftEvents add charge_event_id after
    /// construction. The ordinal comparer keeps keys case-sensitive, so names such as
    /// player_tiktok_id and secUid are sent exactly as written.
    /// </summary>
    private static Dictionary<string, object> GiftData(GiftEvent gift, long giftCount,
        string anchorTiktokId, string anchorNickname, string platform=TikTokPlatform)
    {
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["platform"] = platform, ["MsgId"] = gift.MessageId, ["Uid"] = gift.UserId,
            ["ToUser"] = gift.ToUser, ["player_tiktok_id"] = gift.PlayerTiktokId,
            ["anchor_tiktok_id"] = anchorTiktokId, ["anchor_nickname"] = anchorNickname,
            ["RoomId"] = gift.RoomId,
            ["secUid"] = gift.SecUid, ["NickName"] = gift.NickName, ["Avatar"] = gift.Avatar,
            ["PayGrade"] = gift.UserMetadata?.PayGrade ?? 0,
            ["FansClubLevel"] = gift.UserMetadata?.FansClubLevel ?? 0,
            ["GiftId"] = gift.GiftId, ["GiftName"] = gift.GiftName, ["GiftCount"] = giftCount,
            ["GiftPrice"] = gift.Price, ["ComboCount"] = gift.ComboCount,
            ["GroupCount"] = gift.GroupCount, ["RepeatCount"] = gift.RepeatCount,
            ["RepeatEnd"] = gift.RepeatEnd, ["GiftType"] = gift.GiftType,
            ["GiftImage"] = gift.GiftImage, ["GroupId"] = gift.GroupId,
            ["TraceId"] = gift.TraceId,
            ["TimeSpan"] = Timestamp(gift)
        };
    }

    /// <summary>
    /// The event's LegacyTimeSpan is used when set. Otherwise OccurredAt is converted to Unix
    /// seconds, which is also the result for any other event type.
    /// </summary>
    private static long Timestamp(LiveEvent liveEvent) => liveEvent switch
    {
        ChatEvent chat => chat.LegacyTimeSpan ?? liveEvent.OccurredAt.ToUnixTimeSeconds(),
        GiftEvent gift => gift.LegacyTimeSpan ?? liveEvent.OccurredAt.ToUnixTimeSeconds(),
        LikeEvent like => like.LegacyTimeSpan ?? liveEvent.OccurredAt.ToUnixTimeSeconds(),
        MemberEvent member => member.LegacyTimeSpan ?? liveEvent.OccurredAt.ToUnixTimeSeconds(),
        _ => liveEvent.OccurredAt.ToUnixTimeSeconds()
    };
}
