/*
 * Carries one member event for a session and room, adding user identity to LiveEvent; the optional
 * fields default to empty strings or null.
 */
namespace Barrage.Contracts;

public sealed record MemberEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt,
    string MessageId,
    string UserId,
    string NickName,
    string SecUid = "",
    string Avatar = "",
    long? LegacyTimeSpan = null,
    string PlayerTiktokId = "",
    UserLiveMetadata? UserMetadata = null)
    : LiveEvent(SessionId, RoomId, OccurredAt);
