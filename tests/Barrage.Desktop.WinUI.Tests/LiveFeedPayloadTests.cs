/*
 * Checks that messages produced by LegacyLiveEventSerializer parse back into LiveFeedPayload,
 * using type 1 for welcome, 2 for chat, 3 for like and 4 for gift, and that a message without a
 * numeric Type is refused.
 */
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Pages;

namespace Barrage.Desktop.WinUI.Tests;

public class LiveFeedPayloadTests
{
    /// <summary>
    /// One timestamp is shared by the events and the wrapping records.
    /// </summary>
    private static readonly DateTimeOffset At = DateTimeOffset.UtcNow;

    /// <summary>
    /// Serializes one event for host "host", wraps each message in a BroadcastRecord, and keeps
    /// only the messages TryParse accepts.
    /// </summary>
    private static LiveFeedPayload[] Parse(LiveEvent liveEvent, GiftEventFilter? filter = null) =>
        LegacyLiveEventSerializer.Serialize(liveEvent, filter, "host", "Host")
            .Select(message => LiveFeedPayload.TryParse(new BroadcastRecord(message, "", 0, 0, At), out var p) ? p : (LiveFeedPayload?)null)
            .Where(p => p is not null).Select(p => p!.Value).ToArray();

    [Fact]
    public void TheSerializersChatLikeGiftAndWelcomeMessagesGiveTheFeedFields()
    {
        var chat = Assert.Single(Parse(new ChatEvent("s", "r1", At, "m1", "u1", "Ann", "hello",
            Avatar: "https://p.example/a.jpg", UserMetadata: new UserLiveMetadata(PayGrade: 12))));
        // PayGrade is taken from the user metadata, here 12.
        Assert.Equal((2, "tiktok", "r1", "Ann", "https://p.example/a.jpg", "hello", 12L),
            (chat.Type, chat.Platform, chat.RoomId, chat.NickName, chat.Avatar, chat.Content, chat.PayGrade));

        var like = Assert.Single(Parse(new LikeEvent("s", "r1", At, "u2", "Bob", 15)));
        // A like carries its count in LikeCount and leaves Content empty.
        Assert.Equal((3, "Bob", 15L, ""), (like.Type, like.NickName, like.LikeCount, like.Content));

        // The filter adds the charged type-4 message; the plain type-5 message is not shown.
        var gift = Assert.Single(Parse(new GiftEvent("s", "r1", At, "m3", "u3", "Cy", "5655", "Rose", 3, 1,
            GroupId: "g1", GiftImage: "https://p.example/rose.png"), new GiftEventFilter()));
        Assert.Equal((4, "5655", "Rose", "https://p.example/rose.png", 3L, 1L, "g1"),
            (gift.Type, gift.GiftId, gift.GiftName, gift.GiftImage, gift.GiftCount, gift.GiftPrice, gift.GroupId));

        var welcome = Assert.Single(Parse(new MemberEvent("s", "r1", At, "m4", "u4", "Dee")));
        // Non-gift payloads report a GiftCount of 0.
        Assert.Equal((1, "Dee", "r1", 0L), (welcome.Type, welcome.NickName, welcome.RoomId, welcome.GiftCount));
    }

    [Fact]
    public void AMessageWithoutANumericTypeIsRefused()
    {
        Assert.False(LiveFeedPayload.TryParse(new BroadcastRecord(new { Data = new { NickName = "Ann" } }, "", 0, 0, At), out _));
        // A Type given as the string "2" is refused just like a missing Type, so the type must be
        // a JSON number.
        Assert.False(LiveFeedPayload.TryParse(new BroadcastRecord(new { Type = "2", Data = new { NickName = "Ann" } }, "", 0, 0, At), out _));
    }
}
