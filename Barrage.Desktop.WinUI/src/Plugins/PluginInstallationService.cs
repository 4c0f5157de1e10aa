using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// Reads the service's plugin catalogue and installs packages under the plugin folder: each plugin
/// lives in &lt;root&gt;/&lt;id&gt; with its manifest.json, and the catalogue's stable version id of
/// the installed package is kept beside it in &lt;root&gt;/&lt;id&gt;.version.
/// </summary>
internal sealed class PluginInstallationService
{
    private static readonly Uri CatalogUri = new("https://plugins.service.example/catalog.json");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly HttpMessageHandler? _handler;

    /// <summary>
    /// Passing a root replaces the local app data folder, and a handler the network, for example
    /// in tests.
    /// </summary>
    public PluginInstallationService(string? root, HttpMessageHandler? handler)
    {
        _root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Plugins"));
        _handler = handler;
    }

    public PluginInstallationService() : this(null, null)
    {
    }

    public IReadOnlyList<PluginManifest> GetInstalledPlugins()
    {
        if (!Directory.Exists(_root))
            return [];
        var installed = new List<PluginManifest>();
        foreach (var directory in Directory.GetDirectories(_root))
        {
            // A folder that is not a readable plugin (a broken install) is left out of the list.
            try
            {
                if (GetInstalled(Path.GetFileName(directory)) is { } manifest)
                    installed.Add(manifest);
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
            {
            }
        }
        return installed;
    }

    public PluginManifest? GetInstalled(string pluginId)
    {
        var directory = Path.Combine(_root, PluginProtocol.ValidateSafeId(pluginId, "Plugin id"));
        var manifestPath = Path.Combine(directory, "manifest.json");
        if (!File.Exists(manifestPath))
            return null;
        var manifest = ReadManifest(manifestPath, pluginId);
        var versionPath = directory + ".version";
        return manifest with
        {
            InstalledStableVersionId = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : null,
        };
    }

    public async Task<PluginCatalog> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        using var http = CreateClient();
        return await http.GetFromJsonAsync<PluginCatalog>(CatalogUri, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Plugin catalog is invalid.");
    }

    /// <summary>
    /// Downloads the package, refuses it unless its size and SHA-256 match the catalogue, extracts
    /// it next to the plugin folder and swaps it in, so a failed install leaves the old one.
    /// </summary>
    public async Task<PluginManifest> InstallAsync(
        PluginCatalogItem item,
        IProgress<PluginDownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var id = PluginProtocol.ValidateSafeId(item.Id, "Plugin id");
        Directory.CreateDirectory(_root);
        var packagePath = Path.Combine(_root, $".download-{Guid.NewGuid():N}.zip");
        var stagingPath = Path.Combine(_root, $".staging-{Guid.NewGuid():N}");
        try
        {
            await DownloadAsync(CatalogResourceUri(item.Package.Url), packagePath, item.Package, progress, cancellationToken);
            // ExtractToDirectory refuses entries that would land outside the staging folder.
            ZipFile.ExtractToDirectory(packagePath, stagingPath);
            var manifest = ReadManifest(Path.Combine(stagingPath, "manifest.json"), id);
            var target = Path.Combine(_root, id);
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(stagingPath, target);
            await File.WriteAllTextAsync(target + ".version", item.StableVersionId, cancellationToken);
            return manifest with { InstalledStableVersionId = item.StableVersionId };
        }
        finally
        {
            try
            {
                if (File.Exists(packagePath)) File.Delete(packagePath);
                if (Directory.Exists(stagingPath)) Directory.Delete(stagingPath, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The full path of an entry of the installed plugin; an entry that leaves the install folder
    /// throws InvalidDataException, a missing file FileNotFoundException.
    /// </summary>
    public string ResolveInstalledEntry(PluginManifest manifest, string entry)
    {
        var directory = GetInstallDirectory(manifest);
        var path = Path.GetFullPath(Path.Combine(directory, entry));
        if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Plugin entry is outside the plugin folder.");
        return File.Exists(path) ? path : throw new FileNotFoundException("Plugin entry is missing.", entry);
    }

    public string GetInstallDirectory(PluginManifest manifest) =>
        Path.Combine(_root, PluginProtocol.ValidateSafeId(manifest.Id, "Plugin id"));

    /// <summary>
    /// Resolves a catalogue URL (absolute, or relative to the catalogue) to an HTTPS address.
    /// </summary>
    public static Uri CatalogResourceUri(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(CatalogUri, value, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Plugin catalog URL is invalid.");
        }
        return uri;
    }

    /// <summary>
    /// A blank MinHostVersion fits every host; one that is not a version fits none.
    /// </summary>
    public static bool IsCompatible(PluginCatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(item.MinHostVersion))
            return true;
        var host = typeof(PluginInstallationService).Assembly.GetName().Version ?? new Version(0, 0);
        return Version.TryParse(item.MinHostVersion, out var minimum) && host >= minimum;
    }

    private HttpClient CreateClient() => _handler is null ? new HttpClient() : new HttpClient(_handler, false);

    private async Task DownloadAsync(
        Uri uri,
        string path,
        PluginPackage package,
        IProgress<PluginDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var http = CreateClient();
        http.Timeout = Timeout.InfiniteTimeSpan;
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                downloaded += read;
                // A package larger than announced is refused as soon as it passes the size.
                if (downloaded > package.Size)
                    throw new InvalidDataException("Plugin package size does not match the catalog.");
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progress?.Report(new PluginDownloadProgress(downloaded, package.Size));
            }
            if (downloaded != package.Size)
                throw new InvalidDataException("Plugin package size does not match the catalog.");
        }
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Plugin package hash does not match the catalog.");
    }

    private static PluginManifest ReadManifest(string path, string expectedId)
    {
        var manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllBytes(path), JsonOptions)
            ?? throw new InvalidDataException("Plugin manifest is invalid.");
        if (!string.Equals(manifest.Id, expectedId, StringComparison.Ordinal))
            throw new InvalidDataException("Plugin manifest id does not match the plugin.");
        return manifest;
    }
}
