/*
 * Persists the chosen interface language as a small JSON file under the local application data
 * folder. Serialize writes only the tag, as a camel-cased "language" property, which is the
 * property ParseLanguageTag reads back. Saves go through a uniquely named temporary file that is
 * then moved over the target.
 */
using System.Text;
using System.Text.Json;

namespace Barrage.Desktop.Presentation.Localization;

public static class LocalizationSettings
{
    public const string FileName = "localization.settings.json";
    private sealed record PersistedSettings(string Language);
    public static string GetDefaultPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", FileName);
    /// <summary>
    /// Yields null for blank text, malformed JSON, a missing property or a non-string value instead
    /// of throwing.
    /// </summary>
    public static string? ParseLanguageTag(string json) { if (string.IsNullOrWhiteSpace(json)) return null; try { using var d = JsonDocument.Parse(json); return d.RootElement.TryGetProperty("language", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null; } catch (JsonException) { return null; } }
    public static string Serialize(AppLanguageDefinition language) => JsonSerializer.Serialize(new PersistedSettings(language.Tag), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true });
    /// <summary>
    /// The finally deletes the temporary file only when the write or the move failed.
    /// </summary>
    public static async Task SaveAtomicallyAsync(string path, AppLanguageDefinition language, CancellationToken cancellationToken = default) { Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new ArgumentException("Settings path must include a directory.", nameof(path))); var tmp = $"{path}.{Guid.NewGuid():N}.tmp"; try { await File.WriteAllTextAsync(tmp, Serialize(language), cancellationToken).ConfigureAwait(false); File.Move(tmp, path, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
}
