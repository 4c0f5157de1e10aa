using System.Net.Http;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// The avatar lookup behind the plug-ins' "tiktok.avatar.get": a TikTok ID's avatar URL from its
/// room info, or null when TikTok gives none for that user.
/// </summary>
public sealed class TikTokProfileLookupService(HttpMessageHandler? handler = null) : IAsyncDisposable
{
    private readonly TiktokLiveRoomInfoFetcher _fetcher = new(handler);

    public async Task<string?> LookupAvatarAsync(string tiktokId, CancellationToken cancellationToken)
    {
        var info = await _fetcher.FetchAsync(tiktokId, cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(info?.user?.avatarThumb) ? null : info.user.avatarThumb;
    }

    public ValueTask DisposeAsync()
    {
        _fetcher.Dispose();
        return ValueTask.CompletedTask;
    }
}
