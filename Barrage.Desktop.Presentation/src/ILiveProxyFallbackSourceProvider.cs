/*
 * Its method returns void, so callers cannot await the fallback preparation it starts.
 */
namespace Barrage.Desktop.Presentation;

public interface ILiveProxyFallbackSourceProvider
{
    void EnsureAvailableInBackground(LiveProxyPlaybackUrl playbackUrl, string tiktokId, IReadOnlyList<TiktokLiveStreamInfo> capturedStreams);
}
