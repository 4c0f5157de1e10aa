namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// The room and message id of a live event, for diagnostics lines of events dropped before they
/// were serialized; the message id is null for events other than gifts.
/// </summary>
public readonly record struct RoomGiftIdentity(string RoomId, string? MessageId)
{
    public override string ToString() => $"roomId={RoomId} msgId={MessageId ?? "-"}";
}
