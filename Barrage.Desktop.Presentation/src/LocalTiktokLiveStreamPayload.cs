/*
 * Builds a JSON-ready summary of captured TikTok live streams. From drops captures with blank URLs
 * and keeps only the newest capture of each URL. It then picks a primary stream, preferring FLV,
 * then HLS, then the first remaining capture, and lifts that stream's metadata to the top level.
 * The full deduplicated list goes into Candidates. A missing TikTok ID is filled from the
 * fallback, both on the payload and on each candidate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed record LocalTiktokLiveStreamPayload(
    string? StreamUrl,
    string? HlsUrl,
    string Protocol,
    string? Host,
    string? RoomId,
    string? TiktokId,
    string? CoverUrl,
    long? ExpiresAt,
    DateTimeOffset CapturedAt,
    IReadOnlyList<LocalTiktokLiveStreamCandidate> Candidates)
{
    /// <summary>
    /// These properties redeclare the positional parameters so that JsonPropertyName can give them
    /// camelCase names. Each one is initialized from the parameter of the same name.
    /// </summary>
    [JsonPropertyName("streamUrl")]
    public string? StreamUrl { get; init; } = StreamUrl;
    [JsonPropertyName("hlsUrl")]
    public string? HlsUrl { get; init; } = HlsUrl;
    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = Protocol;
    [JsonPropertyName("host")]
    public string? Host { get; init; } = Host;
    [JsonPropertyName("roomId")]
    public string? RoomId { get; init; } = RoomId;
    [JsonPropertyName("tiktokId")]
    public string? TiktokId { get; init; } = TiktokId;
    [JsonPropertyName("coverUrl")]
    public string? CoverUrl { get; init; } = CoverUrl;
    [JsonPropertyName("expiresAt")]
    public long? ExpiresAt { get; init; } = ExpiresAt;
    [JsonPropertyName("capturedAt")]
    public DateTimeOffset CapturedAt { get; init; } = CapturedAt;
    [JsonPropertyName("candidates")]
    public IReadOnlyList<LocalTiktokLiveStreamCandidate> Candidates { get; init; } = Candidates;

    public static LocalTiktokLiveStreamPayload? From(
        IReadOnlyList<TiktokLiveStreamInfo> streams,
        string? fallbackTiktokId = null)
    {
        // Null or empty input gives null, not an empty payload.
        if (streams is null || streams.Count == 0) return null;

        // Captures that share a URL (compared ordinally, so case-sensitively) collapse to the one
        // with the latest CapturedAt. Groups keep the order in which each URL first appears in
        // streams.
        var candidates = streams
            .Where(stream => !string.IsNullOrWhiteSpace(stream.StreamUrl))
            .GroupBy(stream => stream.StreamUrl, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(stream => stream.CapturedAt).First())
            .ToArray();
        // If every URL was blank, there is nothing to publish.
        if (candidates.Length == 0) return null;

        // Protocols are compared case-insensitively, and the first match in candidate order wins.
        var flv = candidates.FirstOrDefault(stream =>
            string.Equals(stream.Protocol, "flv", StringComparison.OrdinalIgnoreCase));
        var hls = candidates.FirstOrDefault(stream =>
            string.Equals(stream.Protocol, "hls", StringComparison.OrdinalIgnoreCase));
        // Example: candidates [hls A, flv B] give primary B, with StreamUrl B and HlsUrl A. If no
        // candidate is FLV or HLS, candidates[0] is primary and both URLs stay null.
        var primary = flv ?? hls ?? candidates[0];
        return new(flv?.StreamUrl, hls?.StreamUrl, primary.Protocol,
            primary.Host, primary.RoomId,
            primary.TiktokId ?? fallbackTiktokId, primary.CoverUrl, primary.ExpiresAt, primary.CapturedAt,
            candidates.Select(stream => LocalTiktokLiveStreamCandidate.From(stream, fallbackTiktokId)).ToArray());
    }
}

/// <summary>
/// One distinct captured stream inside a LocalTiktokLiveStreamPayload, under camelCase JSON names.
/// </summary>
public sealed record LocalTiktokLiveStreamCandidate(
    [property: JsonPropertyName("streamUrl")] string StreamUrl,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("host")] string? Host,
    [property: JsonPropertyName("roomId")] string? RoomId,
    [property: JsonPropertyName("tiktokId")] string? TiktokId,
    [property: JsonPropertyName("coverUrl")] string? CoverUrl,
    [property: JsonPropertyName("expiresAt")] long? ExpiresAt,
    [property: JsonPropertyName("capturedAt")] DateTimeOffset CapturedAt)
{
    /// <summary>
    /// The stream's own TikTok ID wins; fallbackTiktokId is used only when it has none.
    /// </summary>
    public static LocalTiktokLiveStreamCandidate From(TiktokLiveStreamInfo stream, string? fallbackTiktokId = null) =>
        new(stream.StreamUrl, stream.Protocol, stream.Host, stream.RoomId, stream.TiktokId ?? fallbackTiktokId,
            stream.CoverUrl, stream.ExpiresAt, stream.CapturedAt);
}
