/*
 * Holds one pending gift record as an immutable positional record.
 */
namespace Barrage.Desktop.Presentation;

public sealed record PendingGameGift(
    long Sequence,
    string ChargeEventId,
    string PlatformAccount,
    string GameKey,
    string PayloadJson,
    DateTimeOffset CreatedAt);
