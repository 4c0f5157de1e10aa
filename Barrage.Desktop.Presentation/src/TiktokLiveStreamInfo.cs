namespace Barrage.Desktop.Presentation;

/// <summary>
/// One live stream URL seen on the TikTok page. Protocol is "flv" or "hls". ExpiresAt holds the
/// Unix seconds of the URL's "expire" query value, or null when the URL carries none.
/// </summary>
public sealed record TiktokLiveStreamInfo(
    string StreamUrl,
    string Protocol,
    string Host,
    string? RoomId,
    string? TiktokId,
    string? CoverUrl,
    long? ExpiresAt,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// A stream without an expiry stays usable; one with an expiry is usable until that second.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset now) => ExpiresAt is not { } expires || expires > now.ToUnixTimeSeconds();
}
