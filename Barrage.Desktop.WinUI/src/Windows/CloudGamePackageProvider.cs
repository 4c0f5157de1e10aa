/*
 * Fetches a game's package only after a server-side check allows the download. GetPackageAsync
 * forwards to DownloadAsync. DownloadAsync rejects unreleased games, has the catalog client
 * confirm permission within 15 seconds, then hands the download URL to the streaming provider. The
 * instance owns both clients and disposes them together.
 */
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed class CloudGamePackageProvider : IGamePackageProvider, IDisposable
{
    private readonly GameCatalogClient _access;
    private readonly StreamingGamePackageProvider _provider;

    public CloudGamePackageProvider(
        string accessToken,
        string platformAccount,
        Func<bool, CancellationToken, Task<string>> tokenProvider)
        : this(new GameCatalogClient(accessToken, platformAccount, tokenProvider: tokenProvider), new StreamingGamePackageProvider())
    {
    }

    /// <summary>
    /// Takes clients built elsewhere, such as ones whose handlers a test serves.
    /// </summary>
    internal CloudGamePackageProvider(GameCatalogClient access, StreamingGamePackageProvider provider)
    {
        _access = access;
        _provider = provider;
    }

    public Task<string> GetPackageAsync(
        GameCatalogItem game,
        IProgress<double>? downloadProgress,
        CancellationToken cancellationToken)
    {
        return DownloadAsync(game, downloadProgress, cancellationToken);
    }

    private async Task<string> DownloadAsync(
        GameCatalogItem game,
        IProgress<double>? downloadProgress,
        CancellationToken cancellationToken)
    {
        // A coming-soon game, or one without a download URL, fails here before any network call is
        // made.
        if (game.IsComingSoon || game.DownloadUrl is null)
        {
            throw new InvalidOperationException(App.Localization.Get("game_center.coming_soon"));
        }
        RalnoVikLog.Write("game-install", $"access check started game={game.Id}");
        // The linked source still honours the caller's cancellation, while the 15-second limit
        // cancels only the access check and not the later download.
        using var accessTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        accessTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        // The filter turns only the timeout's cancellation into a TimeoutException; if the caller
        // cancelled, the OperationCanceledException propagates unchanged.
        try
        {
            await _access.EnsureDownloadAllowedAsync(game.Id, accessTimeout.Token);
            RalnoVikLog.Write("game-install", $"access check completed game={game.Id}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            RalnoVikLog.Write("game-install", $"access check timed out game={game.Id}");
            throw new TimeoutException("下载权限校验超时，请检查网络后重试。");
        }
        RalnoVikLog.Write("game-install", $"package request started game={game.Id} host={game.DownloadUrl.Host}");
        // This step gets the caller's token, not the linked one, so the package download itself
        // has no time limit.
        return await _provider.DownloadAsync(game.DownloadUrl, downloadProgress, cancellationToken);
    }

    public void Dispose()
    {
        _provider.Dispose();
        _access.Dispose();
    }
}
