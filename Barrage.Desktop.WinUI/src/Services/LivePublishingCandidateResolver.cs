using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// Decides which captured streams may be published for companion live: an absolute http(s) FLV or
/// HLS URL that has not expired.
/// </summary>
public static class LivePublishingCandidateResolver
{
    public static bool Accepts(TiktokLiveStreamInfo stream) =>
        stream.Protocol is "flv" or "hls" &&
        Uri.TryCreate(stream.StreamUrl, UriKind.Absolute, out var url) &&
        (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp) &&
        stream.IsUsableAt(DateTimeOffset.UtcNow);
}
