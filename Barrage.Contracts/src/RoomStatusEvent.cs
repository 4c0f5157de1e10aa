/*
 * Carries a room's numeric status and a reason string as a LiveEvent.
 */
namespace Barrage.Contracts;

public sealed record RoomStatusEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt,
    int Status,
    string Reason)
    : LiveEvent(SessionId, RoomId, OccurredAt);
