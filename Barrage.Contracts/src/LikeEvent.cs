/*
 * Defines an immutable like message with a nullable UserId; session, room and time go to
 * LiveEvent, and parameters after Count are optional.
 */
using System;

namespace Barrage.Contracts;

public sealed record LikeEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt,
    string? UserId,
    string NickName,
    long Count,
    string MessageId = "",
    string SecUid = "",
    string Avatar = "",
    long? LegacyTimeSpan = null,
    string PlayerTiktokId = "",
    UserLiveMetadata? UserMetadata = null) : LiveEvent(SessionId, RoomId, OccurredAt);
