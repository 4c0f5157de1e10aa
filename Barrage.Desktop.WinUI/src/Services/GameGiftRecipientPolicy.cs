using Barrage.Contracts;

namespace Barrage.Desktop.WinUI.Services;

public static class GameGiftRecipientPolicy
{
    /// <summary>
    /// True for a gift sent by the room's host (the host uid of the room info); such a gift is
    /// broadcast but not delivered to the game. False while the host uid is unknown.
    /// </summary>
    public static bool IsHostGift(GiftEvent gift, string? hostUid) =>
        !string.IsNullOrWhiteSpace(hostUid) && string.Equals(gift.UserId, hostUid, StringComparison.Ordinal);
}
