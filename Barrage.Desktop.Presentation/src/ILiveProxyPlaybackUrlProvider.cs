/*
 * Defines cancellable, asynchronous issuing of a playback URL for a TikTok ID.
 */
namespace Barrage.Desktop.Presentation;
public interface ILiveProxyPlaybackUrlProvider
{
    Task<LiveProxyPlaybackUrl> IssueAsync(string tiktokId, CancellationToken cancellationToken);
}
