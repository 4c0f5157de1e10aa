/*
 * Keeps a JSON key/value store shared between plugins in a single file, reading the whole file on
 * every call and rewriting it on every change. Each public operation validates its key, runs its
 * load-modify-save under one lock, and raises Changed only after the lock is released. The event
 * carries the key, the operation name, the new value and the calling plugin's id. Saves write a
 * temporary file and then move it over the store file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// Value is null for removals.
/// </summary>
internal sealed record PluginSharedStorageChange(string Key, string Operation, JsonElement? Value, string SourcePluginId);

internal sealed partial class PluginSharedStorage
{
    private readonly string _path;
    /// <summary>
    /// The lock belongs to this instance, so only calls through the same object are serialized.
    /// </summary>
    private readonly object _gate = new();
    public PluginSharedStorage(string? root = null)
    {
        string dataRoot = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "PluginSharedStorage");
        _path = Path.Combine(dataRoot, "shared.json");
    }
    public event EventHandler<PluginSharedStorageChange>? Changed;

    public (bool Exists, JsonElement? Value) Get(string key)
    {
        ValidateKey(key);
        // Clone detaches the element from the parsed document, so the caller's copy stays valid.
        lock (_gate) return Load().TryGetValue(key, out JsonElement value) ? (true, value.Clone()) : (false, null);
    }
    public IReadOnlyList<KeyValuePair<string, JsonElement>> List(string prefix)
    {
        ValidatePrefix(prefix);
        // An empty prefix matches every key; results are sorted ordinally by key.
        lock (_gate) return Load().Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new KeyValuePair<string, JsonElement>(pair.Key, pair.Value.Clone())).ToArray();
    }
    public void Set(string key, JsonElement value, string sourcePluginId)
    {
        ValidateKey(key);
        // Undefined is what a default JsonElement holds, so an uninitialized value is rejected.
        if (value.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("Shared storage value is required.");
        lock (_gate) { Dictionary<string, JsonElement> values = Load(); values[key] = value.Clone(); Save(values); }
        Changed?.Invoke(this, new PluginSharedStorageChange(key, "set", value.Clone(), sourcePluginId));
    }
    public bool Remove(string key, string sourcePluginId)
    {
        ValidateKey(key);
        bool removed;
        lock (_gate) { Dictionary<string, JsonElement> values = Load(); removed = values.Remove(key); if (removed) Save(values); }
        if (removed) Changed?.Invoke(this, new PluginSharedStorageChange(key, "remove", null, sourcePluginId));
        return removed;
    }
    public decimal Increment(string key, decimal amount, string sourcePluginId)
    {
        ValidateKey(key);
        decimal next;
        JsonElement value;
        lock (_gate)
        {
            Dictionary<string, JsonElement> values = Load();
            decimal current = 0;
            // A missing key starts from zero: incrementing an absent key by 2.5 stores 2.5, and 3
            // plus -1 stores 2. Non-numbers and numbers that don't fit a decimal throw.
            if (values.TryGetValue(key, out JsonElement existing) && (existing.ValueKind != JsonValueKind.Number || !existing.TryGetDecimal(out current))) throw new InvalidDataException("Shared storage increment target must be a number.");
            // Decimal overflow throws here, before Save, so the file is left unchanged.
            next = current + amount;
            values[key] = JsonSerializer.SerializeToElement(next);
            Save(values);
        }
        value = JsonSerializer.SerializeToElement(next);
        Changed?.Invoke(this, new PluginSharedStorageChange(key, "increment", value, sourcePluginId));
        return next;
    }
    private Dictionary<string, JsonElement> Load()
    {
        if (!File.Exists(_path)) return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A file holding JSON null throws rather than being treated as empty.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(_path)) ?? throw new InvalidDataException("Shared plugin storage is invalid.");
    }
    private void Save(Dictionary<string, JsonElement> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The random suffix keeps temporary names distinct, and CreateNew refuses to reuse an
        // existing file.
        string temporary = _path + $".tmp-{Guid.NewGuid():N}";
        // Flush(true) pushes the bytes to disk before the move replaces the store file.
        try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, values); stream.Flush(true); } File.Move(temporary, _path, overwrite: true); }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }
    /// <summary>
    /// Keys are 1 to 256 characters and start alphanumeric: "a/b:c" passes, "-x" fails.
    /// </summary>
    public static void ValidateKey(string key) { if (!SharedKeyRegex().IsMatch(key)) throw new InvalidDataException("Shared storage key is invalid."); }
    public static void ValidatePrefix(string prefix) { if (prefix.Length > 256 || (prefix.Length > 0 && !SharedPrefixRegex().IsMatch(prefix))) throw new InvalidDataException("Shared storage prefix is invalid."); }
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:/-]{0,255}\\z", RegexOptions.CultureInvariant)] private static partial Regex SharedKeyRegex();
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:/-]{0,255}\\z", RegexOptions.CultureInvariant)] private static partial Regex SharedPrefixRegex();
}
