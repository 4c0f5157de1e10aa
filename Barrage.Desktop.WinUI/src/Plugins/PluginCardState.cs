/*
 * Works out what a plugin card shows from the catalog's stable version id, the installed stable
 * version id, the install flag and compatibility. The checks run in a fixed order: a missing id
 * first, then incompatibility, then the version comparison.
 */
namespace Barrage.Desktop.WinUI.Plugins;

internal enum PluginCardAction { None, Download, Update, OpenSettings }

internal enum PluginCardAvailability { Available, Unavailable, Incompatible }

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
        // A null stable version id wins over compatibility: installed plugins can still open
        // their settings, others offer no action.
        if (stableVersionId is null)
        {
            return new(installed ? PluginCardAction.OpenSettings : PluginCardAction.None,
                PluginCardAvailability.Unavailable, installed, false);
        }
        if (!isCompatible)
        {
            return new(installed ? PluginCardAction.OpenSettings : PluginCardAction.None,
                PluginCardAvailability.Incompatible, installed, false);
        }
        // The comparison ignores case, so "v2" against "V2" is not an update. An installed plugin
        // with a null installed id always counts as needing an update.
        var updateAvailable = installed && !string.Equals(stableVersionId, installedStableVersionId,
            StringComparison.OrdinalIgnoreCase);
        // Not installed gives Download. Installed gives Update when the ids differ, otherwise
        // OpenSettings.
        var action = !installed ? PluginCardAction.Download
            : updateAvailable ? PluginCardAction.Update : PluginCardAction.OpenSettings;
        return new(action, PluginCardAvailability.Available, installed, updateAvailable);
    }

    /// <summary>
    /// Catalog ids that differ only in case collapse to a single card.
    /// </summary>
    internal static IReadOnlyList<string> VisiblePluginIds(
        IEnumerable<string> catalogIds) =>
        [.. catalogIds.Distinct(StringComparer.OrdinalIgnoreCase)];
}
