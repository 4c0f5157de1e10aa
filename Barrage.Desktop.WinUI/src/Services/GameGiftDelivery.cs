using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// One retained gift on its way to the game: the journal's send slot is taken under EventId, then
/// PayloadJson is sent and the store marks the gift delivered.
/// </summary>
public sealed record GameGiftDelivery(PendingGameGift Gift)
{
    public string EventId => Gift.ChargeEventId;
    public string PayloadJson => Gift.PayloadJson;
}
