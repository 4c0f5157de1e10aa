namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Source of the games the game centre lists.
/// </summary>
internal interface IGameCatalogProvider
{
    Task<IReadOnlyList<GameCatalogItem>> GetGamesAsync(CancellationToken cancellationToken);
}
