/*
 * Two error-code enums; None is zero in each, and InvalidGZip is 6 in one but 2 in the other, so
 * map between them by name.
 */
namespace Barrage.Protocol;

public enum ProtocolErrorCode
{
    None = 0,
    EmptyPayload = 1,
    UnsupportedFrameKind = 2,
    MalformedEnvelope = 3,
    MalformedEventPayload = 4,
    UnknownMethod = 5,
    InvalidGZip = 6
}

public enum PayloadDecodeErrorCode
{
    None = 0,
    EmptyPayload = 1,
    InvalidGZip = 2,
    DecompressionFailed = 3
}
