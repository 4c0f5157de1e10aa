/*
 * Catalog records: each plugin item carries metadata and a package whose size maps to JSON
 * "sizeBytes", plus a progress record reporting download percentage.
 */
using System.Text.Json.Serialization;

namespace Barrage.Desktop.WinUI.Plugins;

internal sealed record PluginPackage(
    string Url,
    string Sha256,
    [property: JsonPropertyName("sizeBytes")]
    long Size);

internal sealed record PluginCatalogItem(
    string Id,
    string Name,
    string Version,
    string StableVersionId,
    string Description,
    string CoverUrl,
    string MinHostVersion,
    PluginPackage Package);

internal sealed record PluginCatalog(
    IReadOnlyList<PluginCatalogItem> Plugins);

internal sealed record PluginDownloadProgress(long DownloadedBytes, long TotalBytes)
{
    /// <summary>
    /// A zero or negative total gives 0 instead of dividing; otherwise 50 of 200 bytes gives 25.0,
    /// clamped to 0–100.
    /// </summary>
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(DownloadedBytes * 100.0 / TotalBytes, 0.0, 100.0)
        : 0.0;
}
