/*
 * Selects a settings runtime by manifest and persists each plugin's settings as one JSON file
 * under a per-user local application data folder. Load and Save apply the same size, key-count and
 * key-format rules. Save writes to a temporary file first and then moves it over the target.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text.Json;

namespace Barrage.Desktop.WinUI.Plugins;

internal static class PluginSettingsRuntimeSelection
{
    public const string SettingsInstanceId = "settings";

    /// <summary>
    /// Only a manifest with schema version 2 whose id is exactly pk, compared ordinally, qualifies.
    /// </summary>
    public static bool UsesLegacyPkAdapter(PluginManifest manifest) =>
        manifest.SchemaVersion == 2 && string.Equals(manifest.Id, "pk", StringComparison.Ordinal);
}

internal sealed partial class PluginSettingsStore
{
    /// <summary>
    /// At most 64 keys and 16 MiB of serialized JSON, checked both when reading and when writing.
    /// </summary>
    private const int MaxKeys = 64;
    private const int MaxBytes = 16 * 1024 * 1024;

    private readonly string _root;

    public PluginSettingsStore(string? root = null)
    {
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik",
            "PluginSettings");
    }

    public IReadOnlyDictionary<string, JsonElement> Load(string pluginId)
    {
        var path = GetPath(pluginId);
        // A plugin with no file has an empty settings map rather than an error.
        if (!File.Exists(path))
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }

        var bytes = File.ReadAllBytes(path);
        if (bytes.Length > MaxBytes)
        {
            throw new InvalidDataException("Plugin settings exceed the allowed size.");
        }

        // A file containing only JSON null deserializes to null and is rejected.
        var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(bytes)
            ?? throw new InvalidDataException("Plugin settings are invalid.");
        Validate(settings);
        return settings;
    }

    public void Save(string pluginId, IReadOnlyDictionary<string, JsonElement> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validation and serialization both run on this ordinal copy, so exactly the validated map
        // is written.
        var copy = settings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        Validate(copy);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(copy);
        if (bytes.Length > MaxBytes)
        {
            throw new InvalidDataException("Plugin settings exceed the allowed size.");
        }

        Directory.CreateDirectory(_root);
        var path = GetPath(pluginId);
        // The unique suffix gives each save its own temporary file, and CreateNew fails rather
        // than overwrite an existing one.
        var temporaryPath = path + $".tmp-{Guid.NewGuid():N}";
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // The target is replaced only after the full write and flush succeed, so a failed
            // write leaves the previous settings file in place.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if writing or moving failed; deleting it is
            // best effort, and errors there are ignored.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    private string GetPath(string pluginId) =>
        Path.Combine(_root, PluginProtocol.ValidateSafeId(pluginId, "Plugin id") + ".json");

    private static void Validate(IReadOnlyDictionary<string, JsonElement> settings)
    {
        if (settings.Count > MaxKeys)
        {
            throw new InvalidDataException("Plugin settings contain too many keys.");
        }

        foreach (var pair in settings)
        {
            if (!SettingsKeyRegex().IsMatch(pair.Key) || pair.Value.ValueKind == JsonValueKind.Undefined)
            {
                throw new InvalidDataException("Plugin settings are invalid.");
            }
        }
    }

    /// <summary>
    /// Keys are 1 to 64 ASCII letters, digits, dots, underscores or hyphens; \z anchors at the very
    /// end, so a trailing newline does not match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._-]{1,64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SettingsKeyRegex();
}
