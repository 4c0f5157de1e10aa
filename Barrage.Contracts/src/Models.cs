/*
 * Holds plain records for raw captured frames, response envelopes and per-user live metadata.
 */
namespace Barrage.Contracts;

public sealed record RawLiveFrame(
    string SessionId,
    CaptureMode Mode,
    string Url,
    ReadOnlyMemory<byte> Payload,
    DateTimeOffset ReceivedAt,
    bool IsText,
    LiveFrameKind Kind = LiveFrameKind.Unknown);

public sealed record ResponseEnvelope(
    int Version,
    string RequestId,
    bool Success,
    string? Data,
    string? ErrorCode,
    string? ErrorMessage);

/// <summary>
/// Both levels default to zero when they are not supplied.
/// </summary>
public sealed record UserLiveMetadata(
    long PayGrade = 0,
    int FansClubLevel = 0);
