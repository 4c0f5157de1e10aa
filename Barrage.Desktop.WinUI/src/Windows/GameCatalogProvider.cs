/*
 * Fetches the game catalog from the cloud through GameCatalogClient and maps each entry to a
 * GameCatalogItem for the game center. The public constructor builds the client from an access
 * token, a platform account and a callback that supplies tokens, while the internal one takes a
 * ready client. Either way the provider holds the client and disposes it in Dispose.
 */
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed record GameCatalogItem(
    string Id,
    string Name,
    string Category,
    string Description,
    string CoverImage,
    string Version,
    string ExecutableName,
    Uri DownloadUrl,
    Uri DocumentationUrl,
    Uri ExternalSiteUrl,
    bool IsComingSoon = false,
    bool IsInternalTest = false,
    string? DisplayCoverImage = null,
    bool PreviewEnabled = false,
    string GameType = "barrage",
    DateTimeOffset? ReleasedAt = null);

internal sealed class CloudGameCatalogProvider : IGameCatalogProvider, IDisposable
{
    private readonly GameCatalogClient _client;

    public CloudGameCatalogProvider(
        string accessToken,
        string platformAccount,
        Func<bool, CancellationToken, Task<string>> tokenProvider)
        : this(new GameCatalogClient(accessToken, platformAccount, tokenProvider: tokenProvider))
    {
    }

    /// <summary>
    /// Takes a client built elsewhere, such as one whose handler a test serves.
    /// </summary>
    internal CloudGameCatalogProvider(GameCatalogClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyList<GameCatalogItem>> GetGamesAsync(CancellationToken cancellationToken)
    {
        // Each cloud entry maps to one item in the same order, and the result is copied into an
        // array.
        var games = await _client.GetGamesAsync(cancellationToken);
        return games.Select(game =>
        {
            // The vendor name fills the Description slot, a missing main image becomes an empty
            // string, and only the exact status internal_test marks an internal test.
            return new GameCatalogItem(
                game.Id,
                game.Name,
                game.Category,
                game.VendorName,
                game.MainImageUrl?.AbsoluteUri ?? string.Empty,
                game.Version,
                game.ExecutableName,
                game.DownloadUrl,
                game.DocumentationUrl,
                game.ExternalSiteUrl,
                game.IsComingSoon,
                game.Status == "internal_test",
                game.DisplayImageUrl?.AbsoluteUri,
                game.PreviewEnabled,
                game.GameType,
                game.ReleasedAt);
        }).ToArray();
    }

    public void Dispose()
        => _client.Dispose();
}
