/*
 * Checks the generated protobuf set and LiveFrameDecoder. The helpers wrap serialized webcast
 * messages in Message entries, gather them in a Response, gzip it and place it in a PushFrame.
 * Gift and PushFrameBytes are internal so the workspace tests can reuse them. The tests check how
 * protobuf fields map onto the event records, how unknown methods are counted, and that bad frames
 * come back as error codes instead of exceptions.
 */
using System.IO.Compression;
using Barrage.Contracts;
using Barrage.Protocol;
using Barrage.Protocol.Protobuf;
using Google.Protobuf;

namespace Barrage.Tests;

public class ProtocolTests
{
    /// <summary>
    /// CreateTime is in Unix milliseconds and becomes OccurredAt through FromUnixTimeMilliseconds.
    /// </summary>
    private static readonly Common Common1 = new() { MsgId = 11, RoomId = 7001, CreateTime = 1_700_000_000_000 };
    private static readonly User Viewer = new()
    {
        UserId = 42, Nickname = "Ann", UniqueId = "ann_1", SecUid = "sec",
        AvatarThumb = new Image { UrlListList = { "https://p.example/a.jpg" } }
    };

    /// <summary>
    /// The method string selects which message type the decoder parses the payload bytes as.
    /// </summary>
    private static Message Wrap(string method, IMessage payload) =>
        new() { Method = method, Payload = payload.ToByteString() };

    /// <summary>
    /// The bytes are read only after the inner using has disposed the GZipStream, which writes out
    /// the gzip trailer. ToArray still works on a disposed MemoryStream.
    /// </summary>
    internal static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
        {
            gzip.Write(data);
        }
        return output.ToArray();
    }

    /// <summary>
    /// PayloadEncoding "gzip" marks the payload as compressed, and it holds the serialized
    /// Response.
    /// </summary>
    internal static byte[] PushFrameBytes(Response response) => new PushFrame
    {
        PayloadEncoding = "gzip", PayloadType = "msg", Payload = ByteString.CopyFrom(Gzip(response.ToByteArray()))
    }.ToByteArray();

    /// <summary>
    /// The message id is taken from the argument so callers can tell gifts apart, for example 21
    /// and 22 in the workspace test.
    /// </summary>
    internal static GiftMessage Gift(ulong id) => new()
    {
        Common = new Common { MsgId = (long)id, RoomId = 7001, CreateTime = 1_700_000_000_000 },
        User = Viewer, GiftId = 5655, RepeatCount = 3, ComboCount = 3, GroupCount = 1, GroupId = 99,
        TraceId = "t", ToUser = new User { UserId = 1, UniqueId = "host", Nickname = "Host" },
        Gift = new GiftStruct { Name = "Rose", DiamondCount = 1, Type = 1, Image = new Image { UrlListList = { "https://p.example/rose.png" } } }
    };

    [Fact]
    public void GeneratedSet_LoadsAllTypes_AndParsesAGzipPushFrameWithAGift()
    {
        // The descriptor set holds 24 message types, and each must have a generated CLR type.
        Assert.Equal(24, Tiktok2Reflection.Descriptor.MessageTypes.Count);
        Assert.All(Tiktok2Reflection.Descriptor.MessageTypes, type => Assert.NotNull(type.ClrType));

        var push = PushFrame.Parser.ParseFrom(PushFrameBytes(new Response { MessagesList = { Wrap("WebcastGiftMessage", Gift(21)) } }));
        // Inflates by hand, without the decoder, to check the raw frame layout.
        using var gzip = new GZipStream(new MemoryStream(push.Payload.ToByteArray()), CompressionMode.Decompress);
        var message = Assert.Single(Response.Parser.ParseFrom(gzip).MessagesList);
        var gift = GiftMessage.Parser.ParseFrom(message.Payload);

        Assert.Equal(("Rose", 5655UL, 3UL, "Ann"), (gift.Gift.Name, gift.GiftId, gift.RepeatCount, gift.User.Nickname));
    }

    [Fact]
    public void Decoder_TurnsAGzipPushFrameIntoChatGiftLikeAndMemberEvents()
    {
        // Five entries, the last under a method the decoder has no handler for.
        var response = new Response
        {
            MessagesList =
            {
                Wrap("WebcastChatMessage", new ChatMessage { Common = Common1, User = Viewer, Content = "hello" }),
                Wrap("WebcastGiftMessage", Gift(12)),
                Wrap("WebcastLikeMessage", new LikeMessage { Common = Common1, User = Viewer, Count = 15 }),
                Wrap("WebcastMemberMessage", new MemberMessage { Common = Common1, User = Viewer }),
                Wrap("WebcastSocialMessage", new ChatMessage())
            }
        };
        var frame = new RawLiveFrame("session-1", CaptureMode.WebViewDevTools, "wss://webcast.tiktok.com/ws",
            PushFrameBytes(response), DateTimeOffset.UtcNow, false, LiveFrameKind.PushFrame);

        var result = LiveFrameDecoder.Decode(frame);

        // The unknown method is reported as an error and counted once, while the other four events
        // still come back.
        Assert.Equal((ProtocolErrorCode.UnknownMethod, 1), (result.Error, result.UnknownMessages));
        Assert.Equal(4, result.Events.Count);
        var chat = Assert.IsType<ChatEvent>(result.Events[0]);
        // UserId comes from 42, PlayerTiktokId from UniqueId, and Avatar from the first thumbnail
        // URL.
        Assert.Equal(("session-1", "7001", "11", "42", "Ann", "hello", "sec", "https://p.example/a.jpg", "ann_1"),
            (chat.SessionId, chat.RoomId, chat.MessageId, chat.UserId, chat.NickName, chat.Content, chat.SecUid, chat.Avatar, chat.PlayerTiktokId));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000), chat.OccurredAt);
        var gift = Assert.IsType<GiftEvent>(result.Events[1]);
        // Numeric ids come out as strings ("5655", "1", "99"); Count is 3, the same as the repeat
        // and combo counts of 3, and Price is the diamond count of 1.
        Assert.Equal(("12", "5655", "Rose", 3L, 1, 3L, 3L, 1L, "1", "99", "t", "https://p.example/rose.png"),
            (gift.MessageId, gift.GiftId, gift.GiftName, gift.Count, gift.Price, gift.RepeatCount, gift.ComboCount, gift.GroupCount, gift.GiftType, gift.GroupId, gift.TraceId, gift.GiftImage));
        Assert.Equal(new GiftRecipient("1", "host", "Host"), gift.ToUser);
        Assert.Equal(("42", 15L), (Assert.IsType<LikeEvent>(result.Events[2]).UserId, ((LikeEvent)result.Events[2]).Count));
        Assert.Equal("Ann", Assert.IsType<MemberEvent>(result.Events[3]).NickName);
    }

    [Fact]
    public void Decoder_ReportsBadFramesWithTheirCodes_WithoutThrowing()
    {
        RawLiveFrame Frame(byte[] payload, LiveFrameKind kind) =>
            new("s", CaptureMode.WebViewDevTools, "wss://x", payload, DateTimeOffset.UtcNow, false, kind);
        // A gzip-marked payload that cannot be inflated must yield InvalidGZip.
        var corrupt = new PushFrame { PayloadEncoding = "gzip", Payload = ByteString.CopyFrom(0x1f, 0x8b, 8, 0, 0, 0, 0, 0, 0, 0xff, 0xff, 0xff) }.ToByteArray();
        // A bare Response body with no PushFrame around it, as a Response-kind frame carries.
        var fetchBody = new Response { MessagesList = { Wrap("WebcastGiftMessage", Gift(5)) } }.ToByteArray();

        Assert.Equal(ProtocolErrorCode.InvalidGZip, LiveFrameDecoder.Decode(Frame(corrupt, LiveFrameKind.PushFrame)).Error);
        Assert.Equal(ProtocolErrorCode.EmptyPayload, LiveFrameDecoder.Decode(Frame([], LiveFrameKind.PushFrame)).Error);
        // An Unknown frame kind is rejected even when its body is valid.
        Assert.Equal(ProtocolErrorCode.UnsupportedFrameKind, LiveFrameDecoder.Decode(Frame(fetchBody, LiveFrameKind.Unknown)).Error);
        // A Response-kind frame whose bytes do not parse gives MalformedEnvelope.
        Assert.Equal(ProtocolErrorCode.MalformedEnvelope, LiveFrameDecoder.Decode(Frame([0xff, 0xff], LiveFrameKind.Response)).Error);
        // The same body under the Response kind decodes to a single gift.
        Assert.IsType<GiftEvent>(Assert.Single(LiveFrameDecoder.Decode(Frame(fetchBody, LiveFrameKind.Response)).Events));
    }
}
