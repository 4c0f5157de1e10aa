namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// Card display state; IsInstalled is always the caller's flag, and UpdateAvailable is true only
/// for an installed, compatible plugin whose stable version id differs.
/// </summary>
internal sealed record PluginCardState(
    PluginCardAction Action,
    PluginCardAvailability Availability,
    bool IsInstalled,
    bool UpdateAvailable)
{
    public static PluginCardState Resolve(
        string? stableVersionId,
        string? installedStableVersionId,
        bool installed,
        bool isCompatible)
    {
        // A null stable version id wins over compatibility: installed plugins can still be
        // uninstalled, others show Unavailable.
        if (stableVersionId is null)
        {
            return new(installed ? PluginCardAction.Uninstall : PluginCardAction.Unavailable,
                PluginCardAvailability.Unavailable, installed, false);
        }
        if (!isCompatible)
        {
            return new(installed ? PluginCardAction.Uninstall : PluginCardAction.Unavailable,
                PluginCardAvailability.Incompatible, installed, false);
        }
        // Version ids compare case-insensitively, so "ABC" and "abc" count as the same release; a
        // null installed id differs from any stable id and shows Update.
        var updateAvailable = installed && !string.Equals(stableVersionId, installedStableVersionId,
            StringComparison.OrdinalIgnoreCase);
        var action = !installed ? PluginCardAction.Install
            : updateAvailable ? PluginCardAction.Update : PluginCardAction.Uninstall;
        return new(action, PluginCardAvailability.Available, installed, updateAvailable);
    }

    /// <summary>
    /// Keeps the first occurrence of ids that differ only by case, in catalogue order.
    /// </summary>
    internal static IReadOnlyList<string> VisiblePluginIds(
        IEnumerable<string> catalogIds) =>
        [.. catalogIds.Distinct(StringComparer.OrdinalIgnoreCase)];
}
