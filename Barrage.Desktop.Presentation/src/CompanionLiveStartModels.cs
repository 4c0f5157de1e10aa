/*
 * Filters captured TikTok live stream records down to one account and room, then folds them into a
 * single flv-labelled payload. SelectSources keeps only usable records, passes them to Create for
 * account and room matching, then drops duplicate URLs. TiktokLiveStreamPayload.From combines the
 * chosen streams with an optional proxy URL. The result record maps JSON fields, and the exception
 * carries the HTTP status and error code of a failed start.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public static class CompanionLiveStreamSnapshot
{
    /// <summary>
    /// Blank roomId yields nothing. Captured streams come first, newest first, then rendered
    /// streams captured under five seconds before now. DistinctBy keeps the first record per URL,
    /// so a captured stream beats a rendered one with the same StreamUrl. expectedTiktokId is
    /// passed as both ids, so roomId always becomes the room filter.
    /// </summary>
    public static TiktokLiveStreamInfo[] SelectSources(
        IReadOnlyList<TiktokLiveStreamInfo> captured,
        IReadOnlyList<TiktokLiveStreamInfo> rendered,
        string? expectedTiktokId,
        string? roomId,
        DateTimeOffset now)
        => string.IsNullOrWhiteSpace(roomId)
            ? []
            : Create([.. captured.Where(stream => stream.IsUsableAt(now)).OrderByDescending(stream => stream.CapturedAt), .. rendered.Where(stream => stream.IsUsableAt(now) && now - stream.CapturedAt < TimeSpan.FromSeconds(5))], expectedTiktokId, expectedTiktokId, roomId).DistinctBy(stream => stream.StreamUrl, StringComparer.Ordinal).ToArray();
    public static TiktokLiveStreamInfo[] Create(
        IReadOnlyList<TiktokLiveStreamInfo> streams,
        string? expectedTiktokId,
        string? metadataTiktokId,
        string? metadataRoomId)
    {
        var expected = Normalize(expectedTiktokId);
        if (expected.Length == 0)
        {
            return [];
        }

        var normalizedMetadata = Normalize(metadataTiktokId);
        // The metadata room is used only when its account matches the expected one; otherwise room
        // stays null and the room filter below passes every stream.
        var room = string.Equals(normalizedMetadata, expected, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(metadataRoomId)
                ? metadataRoomId : null;

        // Streams with a different RoomId are dropped only when a room is known, and blank RoomIds
        // are filled with that room.
        return [.. streams
            .Where(stream => string.IsNullOrWhiteSpace(stream.TiktokId)
                || string.Equals(Normalize(stream.TiktokId), expected, StringComparison.OrdinalIgnoreCase))
            .Where(stream => room is null || string.IsNullOrWhiteSpace(stream.RoomId) || stream.RoomId == room)
            .Select(stream => stream with
            {
                TiktokId = expected,
                RoomId = string.IsNullOrWhiteSpace(stream.RoomId) ? room : stream.RoomId
            })];
    }

    private static string Normalize(string? value) => value?.Trim().TrimStart('@') ?? string.Empty;
}

public sealed record TiktokLiveStreamPayload(
    [property: JsonPropertyName("streamUrl")]
    string StreamUrl,
    [property: JsonPropertyName("hlsUrl")]
    string HlsUrl,
    [property: JsonPropertyName("protocol")]
    string Protocol,
    [property: JsonPropertyName("host")]
    string Host,
    [property: JsonPropertyName("roomId")]
    string? RoomId,
    [property: JsonPropertyName("tiktokId")]
    string? TiktokId,
    [property: JsonPropertyName("coverUrl")]
    string? CoverUrl,
    [property: JsonPropertyName("expiresAt")]
    long? ExpiresAt,
    [property: JsonPropertyName("capturedAt")]
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// Only the first flv and the first hls entries are read. Room, id and cover come from flv when
    /// present, otherwise from hls.
    /// </summary>
    public static TiktokLiveStreamPayload? From(
        IReadOnlyList<TiktokLiveStreamInfo> streams,
        LiveProxyPlaybackUrl? proxy = null,
        string? fallbackTiktokId = null)
    {
        if (proxy is null && (streams is null || streams.Count == 0))
        {
            return null;
        }

        var flv = streams?.FirstOrDefault(stream => string.Equals(stream.Protocol, "flv", StringComparison.Ordinal));
        var hls = streams?.FirstOrDefault(stream => string.Equals(stream.Protocol, "hls", StringComparison.Ordinal));
        var first = flv ?? hls;
        // Without a proxy URL only an flv stream gives the payload its stream URL.
        if (proxy is null && flv is null)
        {
            return null;
        }

        // Protocol is always "flv", and the proxy's URL, host and expiry (as Unix seconds)
        // override the stream's. With a proxy but no streams, the id falls back to
        // fallbackTiktokId and CapturedAt to the current UTC time.
        return new TiktokLiveStreamPayload(
            proxy?.PlayUrl.AbsoluteUri ?? flv?.StreamUrl,
            hls?.StreamUrl ?? string.Empty,
            "flv",
            proxy?.PlayUrl.Host ?? first?.Host ?? string.Empty,
            first?.RoomId,
            first?.TiktokId ?? fallbackTiktokId,
            first?.CoverUrl,
            proxy?.ExpiresAt.ToUnixTimeSeconds() ?? first?.ExpiresAt,
            first?.CapturedAt ?? DateTimeOffset.UtcNow);
    }
}

/// <summary>
/// The fields marked JsonIgnore are never read from or written to JSON.
/// </summary>
public sealed record CompanionLiveStartResult(
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("live_status")]
    int LiveStatus,
    [property: JsonPropertyName("tiktok_id")]
    string TiktokId,
    [property: JsonPropertyName("title")]
    string? Title,
    [property: JsonPropertyName("cover_url")]
    string? CoverUrl,
    [property: JsonPropertyName("watch_path")]
    string? WatchPath,
    [property: JsonPropertyName("client_request_no")]
    string ClientRequestNo,
    [property: JsonPropertyName("replayed")]
    bool Replayed,
    [property: JsonPropertyName("already_active")]
    bool AlreadyActive = false,
    [property: JsonIgnore]
    DateTimeOffset? PlaybackUrlExpiresAt = null,
    [property: JsonIgnore]
    string? EventToken = null,
    [property: JsonIgnore]
    DateTimeOffset? EventTokenExpiresAt = null,
    [property: JsonPropertyName("stream_state")]
    string? StreamState = null,
    [property: JsonPropertyName("allocation_context_status")]
    string? AllocationContextStatus = null,
    [property: JsonPropertyName("reason")]
    string? AllocationContextReason = null)
{
    /// <summary>
    /// Sets AlreadyActive, zero Id, LiveStatus 1 and Replayed false, with no title, cover, watch
    /// path or event token.
    /// </summary>
    public static CompanionLiveStartResult FromAlreadyActive(
        string? tiktokId,
        string clientRequestNo,
        DateTimeOffset? playbackUrlExpiresAt = null) => new(
        0,
        1,
        tiktokId,
        null,
        null,
        null,
        clientRequestNo,
        false,
        true,
        playbackUrlExpiresAt);
}

/// <summary>
/// Exposes the HTTP status and the optional error code alongside the message.
/// </summary>
public sealed class CompanionLiveStartException(
    HttpStatusCode httpStatus,
    string? errorCode,
    string message) : Exception(message)
{
    public HttpStatusCode HttpStatus { get; } = httpStatus;

    public string? ErrorCode { get; } = errorCode;
}
