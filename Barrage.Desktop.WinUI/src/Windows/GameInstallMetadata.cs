/*
 * Record of a game's id, version and relative executable path.
 */
namespace Barrage.Desktop.WinUI.Windows;

internal sealed record GameInstallMetadata(
    string Id,
    string Version,
    string ExecutableRelativePath);
