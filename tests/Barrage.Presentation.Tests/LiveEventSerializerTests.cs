/*
 * Checks how LegacyLiveEventSerializer turns chat, like and gift events into the typed messages
 * sent to readers, with a shared GiftEventFilter deciding what a gift charges. Each message is
 * serialized through its runtime type, so the assertions see the same fields a reader would. The
 * combo test feeds one filter a sequence of gifts to show that only growth in a group's count is
 * charged and that a resent message keeps its charge id.
 */
using System.Text.Json;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;

namespace Barrage.Presentation.Tests;

public sealed class LiveEventSerializerTests
{
    private static readonly DateTimeOffset At = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

    // Readers take a message as the JSON of its runtime shape.
    private static JsonElement[] Wire(LiveEvent ev, GiftEventFilter filter) =>
        LegacyLiveEventSerializer.Serialize(ev, filter, "anchor", "Anchor")
            .Select(message => JsonSerializer.SerializeToElement<object>(message)).ToArray();

    /// <summary>
    /// Every gift shares group combo-1 and price 5; only the message id, repeat count and end flag
    /// vary.
    /// </summary>
    private static GiftEvent Gift(string messageId, long repeatCount, int repeatEnd = 0) =>
        new("s", "room", At, messageId, "user-1", "Viewer", "rose", "Rose", 1, 5,
            RepeatCount: repeatCount, RepeatEnd: repeatEnd, GroupId: "combo-1");

    [Fact]
    public void ChatLikeAndGift_BecomeTheTypedMessagesReadersParse()
    {
        // A new filter per test, since it remembers what has already been charged.
        var filter = new GiftEventFilter();
        var chat = Wire(new ChatEvent("s", "room", At, "m1", "user-1", "Viewer", "hello"), filter).Single();
        Assert.Equal(2, chat.GetProperty("Type").GetInt32());
        Assert.Equal("hello", chat.GetProperty("Data").GetProperty("Content").GetString());

        var like = Wire(new LikeEvent("s", "room", At, "user-1", "Viewer", 7, "m2"), filter).Single();
        Assert.Equal(3, like.GetProperty("Type").GetInt32());
        Assert.Equal(7, like.GetProperty("Data").GetProperty("LikeCount").GetInt64());

        var gift = Wire(Gift("m3", 2), filter);
        var charged = gift.Where(message => message.GetProperty("Type").GetInt32() == 4).Single().GetProperty("Data");
        // Repeat count 2 at price 5 becomes GiftCount 2 and GiftPrice 5 in the charged message.
        Assert.Equal((2L, 5L, "tiktok"), (charged.GetProperty("GiftCount").GetInt64(), charged.GetProperty("GiftPrice").GetInt64(), charged.GetProperty("platform").GetString()));
        Assert.False(string.IsNullOrEmpty(charged.GetProperty("charge_event_id").GetString()));
    }

    [Fact]
    public void ComboGift_IsChargedOnlyForItsGrowth_Once()
    {
        var filter = new GiftEventFilter();
        // Collects GiftCount from the Type 4 messages only, the charged ones.
        long[] Charged(GiftEvent gift) => Wire(gift, filter)
            .Where(message => message.GetProperty("Type").GetInt32() == 4)
            .Select(message => message.GetProperty("Data").GetProperty("GiftCount").GetInt64()).ToArray();

        Assert.Equal([2L], Charged(Gift("m1", 2)));
        // The combo grows from 2 to 8, so only the difference, 6, is charged.
        Assert.Equal([6L], Charged(Gift("m2", 8)));
        // A resend of the same message, a lower count and the combo's end charge nothing more.
        Assert.Empty(Charged(Gift("m2", 8)));
        Assert.Empty(Charged(Gift("m3", 5)));
        Assert.Empty(Charged(Gift("m4", 8, repeatEnd: 1)));
        // A resent message keeps its charge id, so the billing side sees the same charge.
        var first = Wire(Gift("m5", 1) with { GroupId = "" }, filter);
        var again = Wire(Gift("m5", 1) with { GroupId = "" }, filter);
        Assert.Equal(
            first.Single(message => message.GetProperty("Type").GetInt32() == 4).GetProperty("Data").GetProperty("charge_event_id").GetString(),
            again.Single().GetProperty("Data").GetProperty("charge_event_id").GetString());
    }
}
