namespace Barrage.Desktop.Presentation;

/// <summary>
/// The "Type" of a legacy {Type, Data} live message. Readers take 1 to 4: a viewer entering, a chat
/// line with Content, likes with LikeCount, and the charged gift with its charge_event_id. The
/// plain gift message that follows a charged one lies outside that range, so it is neither shown
/// nor billed a second time.
/// </summary>
public enum MessageType
{
    Welcome = 1,
    ChatText = 2,
    LikeText = 3,
    PaidGiftText = 4,
    GiftText = 5
}
