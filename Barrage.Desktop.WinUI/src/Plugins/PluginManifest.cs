/*
 * Describes a plugin's manifest fields. InstalledStableVersionId carries JsonIgnore, so JSON
 * reading and writing skip it and it must be assigned in code.
 */
using System.Text.Json.Serialization;

namespace Barrage.Desktop.WinUI.Plugins;

internal sealed record PluginManifest(
    int SchemaVersion,
    string Id,
    string Name,
    string Version,
    string SettingsEntry,
    string OverlayEntry,
    string CoverEntry,
    string? MinHostVersion = null,
    IReadOnlyList<string>? Capabilities = null,
    int? OverlayWidth = null,
    int? OverlayHeight = null,
    [property: JsonIgnore] string? InstalledStableVersionId = null);
