/*
 * Immutable records describe a catalog of downloadable assets, each carrying a package file and a
 * background file, plus an installed asset that ties a catalog item to local paths.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Barrage.Contracts;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed record VirtualLiveAssetCatalogItem(
    string Id,
    string Type,
    string Name,
    string Description,
    string CoverUrl,
    VirtualLiveAssetPackage Package,
    VirtualLiveAssetBackground Background);

/// <summary>
/// A downloadable file: the size and SHA-256 are checked after the download.
/// </summary>
internal sealed record VirtualLiveAssetPackage(string Url, string Sha256, long SizeBytes);

/// <summary>
/// Same URL, SHA-256 and size fields as the package, plus a MIME type.
/// </summary>
internal sealed record VirtualLiveAssetBackground(string Url, string Sha256, long SizeBytes, string MimeType);

internal sealed record VirtualLiveAssetCatalog(IReadOnlyList<VirtualLiveAssetCatalogItem> Assets);

/// <summary>
/// Keeps the catalog item together with the local root, entry and background paths.
/// </summary>
internal sealed record VirtualLiveInstalledAsset(
    VirtualLiveAssetCatalogItem Item,
    string Root,
    string EntryPath,
    string BackgroundPath);
