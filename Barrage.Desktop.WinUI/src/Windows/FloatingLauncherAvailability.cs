/*
 * Bundles four independent boolean flags into one immutable value with value-based equality.
 */
namespace Barrage.Desktop.WinUI.Windows;

internal readonly record struct FloatingLauncherAvailability(
    bool VirtualLive,
    bool LivePlugins,
    bool BarrageGames,
    bool ChatWindow);
