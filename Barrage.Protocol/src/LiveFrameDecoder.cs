using System.IO.Compression;
using Barrage.Contracts;
using Barrage.Protocol.Protobuf;
using Google.Protobuf;

namespace Barrage.Protocol;

/// <summary>
/// Events decoded from one frame. Error is the first failure met; messages with an unknown method
/// are skipped and counted in UnknownMessages, and give UnknownMethod only when nothing worse came up.
/// </summary>
public sealed record LiveFrameDecodeResult(
    IReadOnlyList<LiveEvent> Events,
    ProtocolErrorCode Error,
    string? ErrorMessage,
    int UnknownMessages);

/// <summary>
/// Turns captured TikTok frames into LiveEvents: a web socket PushFrame carries a Response, gzip
/// compressed when its payloadEncoding says so; a fetch body is the Response itself. Nothing is
/// thrown: failures come back as a ProtocolErrorCode.
/// </summary>
public static class LiveFrameDecoder
{
    public static LiveFrameDecodeResult Decode(RawLiveFrame frame)
    {
        // An empty buffer parses as a default protobuf message, so without this check an empty
        // frame would decode to no events and no error.
        if (frame.Payload.IsEmpty)
        {
            return Failed(ProtocolErrorCode.EmptyPayload, "The frame has no payload.");
        }

        Response response;
        try
        {
            switch (frame.Kind)
            {
                case LiveFrameKind.PushFrame:
                    var push = PushFrame.Parser.ParseFrom(frame.Payload.Span);
                    var payload = push.Payload.Memory;
                    // Any encoding other than gzip, in any letter case, is parsed as it stands.
                    if (string.Equals(push.PayloadEncoding, "gzip", StringComparison.OrdinalIgnoreCase))
                    {
                        var code = TryGunzip(payload, out var inflated);
                        if (code != PayloadDecodeErrorCode.None)
                        {
                            // Every gunzip failure maps to InvalidGZip here. The finer code
                            // survives only in the message text.
                            return Failed(ProtocolErrorCode.InvalidGZip, $"PushFrame payload: {code}.");
                        }
                        payload = inflated;
                    }
                    response = Response.Parser.ParseFrom(payload.Span);
                    break;
                case LiveFrameKind.Response:
                    response = Response.Parser.ParseFrom(frame.Payload.Span);
                    break;
                default:
                    return Failed(ProtocolErrorCode.UnsupportedFrameKind, $"Frame kind {frame.Kind} is not decoded.");
            }
        }
        catch (InvalidProtocolBufferException exception)
        {
            return Failed(ProtocolErrorCode.MalformedEnvelope, exception.Message);
        }

        // The capacity is an upper bound, because unknown and malformed messages add no event.
        var events = new List<LiveEvent>(response.MessagesList.Count);
        var unknown = 0;
        ProtocolErrorCode error = ProtocolErrorCode.None;
        string? errorMessage = null;
        foreach (var message in response.MessagesList)
        {
            try
            {
                var liveEvent = DecodeMessage(frame.SessionId, message);
                if (liveEvent is null)
                {
                    unknown++;
                }
                else
                {
                    events.Add(liveEvent);
                }
            }
            catch (InvalidProtocolBufferException exception) when (error == ProtocolErrorCode.None)
            {
                error = ProtocolErrorCode.MalformedEventPayload;
                errorMessage = $"{message.Method}: {exception.Message}";
            }
            catch (InvalidProtocolBufferException)
            {
            }
        }

        // UnknownMethod never replaces MalformedEventPayload. For example, two unknown messages
        // and one malformed one give MalformedEventPayload with UnknownMessages 2.
        if (unknown > 0 && error == ProtocolErrorCode.None)
        {
            error = ProtocolErrorCode.UnknownMethod;
            errorMessage = $"{unknown} message(s) with an unknown method skipped.";
        }
        return new LiveFrameDecodeResult(events, error, errorMessage, unknown);
    }

    /// <summary>Inflates a gzip payload; an empty or damaged one gives its error code.</summary>
    public static PayloadDecodeErrorCode TryGunzip(ReadOnlyMemory<byte> payload, out ReadOnlyMemory<byte> inflated)
    {
        inflated = ReadOnlyMemory<byte>.Empty;
        if (payload.IsEmpty)
        {
            return PayloadDecodeErrorCode.EmptyPayload;
        }
        // Every gzip stream starts with the magic bytes 1f 8b.
        if (payload.Length < 2 || payload.Span[0] != 0x1f || payload.Span[1] != 0x8b)
        {
            return PayloadDecodeErrorCode.InvalidGZip;
        }

        try
        {
            // MemoryStream needs an array, so the payload is copied.
            using var input = new MemoryStream(payload.ToArray(), writable: false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            inflated = output.ToArray();
            return PayloadDecodeErrorCode.None;
        }
        catch (InvalidDataException)
        {
            return PayloadDecodeErrorCode.DecompressionFailed;
        }
    }

    private static LiveEvent? DecodeMessage(string sessionId, Message message)
    {
        var payload = message.Payload.Span;
        switch (message.Method)
        {
            case "WebcastChatMessage":
            {
                var chat = ChatMessage.Parser.ParseFrom(payload);
                // A missing user becomes an empty User, so its strings read as empty and its ids
                // as 0.
                var user = chat.User ?? new User();
                return new ChatEvent(sessionId, RoomId(chat.Common), OccurredAt(chat.Common),
                    MessageId(chat.Common, message), UserId(user), user.Nickname, chat.Content,
                    user.SecUid, Avatar(user), PlayerTiktokId: user.UniqueId);
            }
            case "WebcastGiftMessage":
            {
                var gift = GiftMessage.Parser.ParseFrom(payload);
                var user = gift.User ?? new User();
                var giftStruct = gift.Gift ?? new GiftStruct();
                // A RepeatCount of 0 is reported as a count of 1, while the RepeatCount argument
                // keeps the raw 0.
                return new GiftEvent(sessionId, RoomId(gift.Common), OccurredAt(gift.Common),
                    MessageId(gift.Common, message), UserId(user), user.Nickname,
                    gift.GiftId.ToString(), giftStruct.Name,
                    gift.RepeatCount > 0 ? (long)gift.RepeatCount : 1, (int)giftStruct.DiamondCount,
                    user.SecUid, Avatar(user),
                    ComboCount: (long)gift.ComboCount, GroupCount: (long)gift.GroupCount,
                    RepeatCount: (long)gift.RepeatCount, RepeatEnd: (int)gift.RepeatEnd,
                    GiftType: giftStruct.Type.ToString(), GroupId: gift.GroupId.ToString(),
                    TraceId: gift.TraceId, GiftImage: FirstUrl(giftStruct.Image),
                    PlayerTiktokId: user.UniqueId,
                    ToUser: gift.ToUser is { } to
                        ? new GiftRecipient(UserId(to), to.UniqueId, to.Nickname)
                        : null);
            }
            case "WebcastLikeMessage":
            {
                var like = LikeMessage.Parser.ParseFrom(payload);
                var user = like.User ?? new User();
                return new LikeEvent(sessionId, RoomId(like.Common), OccurredAt(like.Common),
                    like.User is null ? null : UserId(user), user.Nickname, like.Count,
                    MessageId(like.Common, message), user.SecUid, Avatar(user),
                    PlayerTiktokId: user.UniqueId);
            }
            case "WebcastMemberMessage":
            {
                var member = MemberMessage.Parser.ParseFrom(payload);
                var user = member.User ?? new User();
                return new MemberEvent(sessionId, RoomId(member.Common), OccurredAt(member.Common),
                    MessageId(member.Common, message), UserId(user), user.Nickname,
                    user.SecUid, Avatar(user), PlayerTiktokId: user.UniqueId);
            }
            default:
                // A null result is counted as an unknown method by Decode.
                return null;
        }
    }

    private static string RoomId(Common? common) => common is null ? string.Empty : common.RoomId.ToString();

    /// <summary>createTime is in milliseconds; a message without it is stamped now.</summary>
    private static DateTimeOffset OccurredAt(Common? common) => common is { CreateTime: > 0 }
        ? DateTimeOffset.FromUnixTimeMilliseconds(common.CreateTime)
        : DateTimeOffset.UtcNow;

    /// <summary>
    /// The id falls back to the envelope MsgId when Common is missing or its MsgId is 0.
    /// </summary>
    private static string MessageId(Common? common, Message message) =>
        (common is { MsgId: not 0 } ? common.MsgId : message.MsgId).ToString();

    /// <summary>
    /// A user id of 0 is treated as absent and gives an empty string.
    /// </summary>
    private static string UserId(User user) => user.UserId == 0 ? string.Empty : user.UserId.ToString();

    private static string Avatar(User user) => FirstUrl(user.AvatarThumb);

    private static string FirstUrl(Image? image) => image?.UrlListList.FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// A frame-level failure carries no events and an UnknownMessages of 0.
    /// </summary>
    private static LiveFrameDecodeResult Failed(ProtocolErrorCode code, string message) =>
        new(Array.Empty<LiveEvent>(), code, message, 0);
}
