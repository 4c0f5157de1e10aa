/*
 * Records shared between live capture and its consumers: a capture context holding the session id,
 * a source filter and the channel writer that raw frames go to, plus health snapshots, command
 * envelopes and chat events built on a common live-event base. Validate checks the context's
 * required members.
 */
using System.Threading.Channels;

namespace Barrage.Contracts;

public sealed record CaptureContext(
    string SessionId,
    Func<Uri, bool> AcceptsSource,
    ChannelWriter<RawLiveFrame> FrameWriter,
    Func<DateTimeOffset>? UtcNow = null)
{
    public DateTimeOffset GetUtcNow()
    {
        // A null UtcNow falls back to the system clock, while supplying a function lets callers
        // fix the reported time.
        return (UtcNow ?? (() => DateTimeOffset.UtcNow))();
    }

    public void Validate()
    {
        // Whitespace-only session ids are rejected as well as null and empty ones.
        ArgumentException.ThrowIfNullOrWhiteSpace(SessionId);
        ArgumentNullException.ThrowIfNull(AcceptsSource);
        ArgumentNullException.ThrowIfNull(FrameWriter);
    }
}

public sealed record CaptureHealth(
    CaptureMode Mode,
    CaptureState State,
    string? SessionId,
    DateTimeOffset? LastFrameReceivedAt,
    long AcceptedFrameCount,
    long RejectedFrameCount,
    string? LastError);

public sealed record CommandEnvelope(
    int Version,
    string RequestId,
    string Type,
    string Payload);

public abstract record LiveEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt);

/// <summary>
/// The trailing fields default to empty strings or null, so a caller need only supply the session,
/// room, time, message identity and text.
/// </summary>
public sealed record ChatEvent(
    string SessionId,
    string RoomId,
    DateTimeOffset OccurredAt,
    string MessageId,
    string UserId,
    string NickName,
    string Content,
    string SecUid = "",
    string Avatar = "",
    long? LegacyTimeSpan = null,
    string PlayerTiktokId = "",
    UserLiveMetadata? UserMetadata = null) : LiveEvent(
        SessionId,
        RoomId,
        OccurredAt);
