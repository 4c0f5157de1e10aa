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
