using System.Threading;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// The default value is NotAttempted.
/// </summary>
public enum GameGiftSendResult { NotAttempted, Sent, Unknown }

/// <summary>
/// An unset outcome reads as Acknowledged.
/// </summary>
public enum GiftUploadOutcome { Acknowledged, Retry, Blocked, Rejected }

public interface IGiftEventTransport
{
    Task<GiftUploadResult> UploadAsync(string requestJson, CancellationToken cancellationToken);
}

/// <summary>
/// What the billing service answered for one charge. Detail carries the rejection or failure text;
/// OldCoin and NewCoin are the wallet balances around an acknowledged charge when the service
/// reports them.
/// </summary>
public sealed record GiftUploadResult(GiftUploadOutcome Outcome, string? Detail = null, long? OldCoin = null, long? NewCoin = null);

/// <summary>
/// The account, game and TikTok ID a delivery claim was stored under.
/// </summary>
public sealed record GameGiftDeliveryOwner(string Account, string GameId, string TiktokId);
