/*
 * Defines immutable gift messages: a GiftEvent holds the sender, the gift and its counts, passes
 * session, room and time to the LiveEvent base, and may name a GiftRecipient.
 */
using System;

namespace Barrage.Contracts;

public sealed record GiftRecipient(string? UserId, string? UniqueId, string? Nickname);

/// <summary>
/// Only the first ten parameters are required; the rest default to empty strings, zero or null.
/// </summary>
public sealed record GiftEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt,
    string MessageId,
    string UserId,
    string NickName,
    string GiftId,
    string GiftName,
    long Count,
    int Price,
    string SecUid = "",
    string Avatar = "",
    long? LegacyTimeSpan = null,
    long ComboCount = 0,
    long GroupCount = 0,
    long RepeatCount = 0,
    int RepeatEnd = 0,
    string GiftType = "",
    string GroupId = "",
    string TraceId = "",
    string GiftImage = "",
    string PlayerTiktokId = "",
    UserLiveMetadata? UserMetadata = null,
    GiftRecipient? ToUser = null) : LiveEvent(SessionId, RoomId, OccurredAt);
