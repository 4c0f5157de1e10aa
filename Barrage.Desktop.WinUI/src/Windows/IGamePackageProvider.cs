namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Fetches a game's package to a local file and returns its path; null ends the install attempt
/// without an error.
/// </summary>
internal interface IGamePackageProvider
{
    Task<string?> GetPackageAsync(
        GameCatalogItem game,
        IProgress<double>? downloadProgress,
        CancellationToken cancellationToken);
}
