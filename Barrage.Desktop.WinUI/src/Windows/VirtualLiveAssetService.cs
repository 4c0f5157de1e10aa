/*
 * Downloads, verifies, installs and inspects avatar assets from a remote JSON catalog, keeping
 * each asset in its own folder under an install root. GetCatalogAsync drops catalog items that
 * fail IsValid. InstallAsync first reuses a matching install through GetInstalled, then tries a
 * background-only swap, and otherwise does a full install: it downloads and extracts the package
 * into a staging folder, finds and repairs the model file, downloads the background, writes
 * asset.json, and moves the staging folder into place. The asset.json metadata links an install to
 * the package and background SHA-256 values that the read-only checks compare against a catalog
 * item. Paths built from ids, archive entries or metadata pass through SafeChild, which throws for
 * any path outside its root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Owns one HttpClient for the catalog and all downloads, and Dispose releases it.
/// </summary>
internal sealed class VirtualLiveAssetService : IDisposable
{
    /// <summary>
    /// DownloadAsync also resolves relative package and background URLs against this URI.
    /// </summary>
    private static readonly Uri CatalogUri = new("https://api.vendor.example/v1/virtual-live/assets");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both the
    /// catalog and the asset.json files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _installRoot;

    /// <summary>
    /// Production constructor: follows redirects and installs under the user's local application
    /// data folder.
    /// </summary>
    public VirtualLiveAssetService()
        : this(new HttpClientHandler { AllowAutoRedirect = true }, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik",
            "VirtualLive",
            "Assets"))
    {
    }

    /// <summary>
    /// Lets a caller supply the message handler and install root. The HttpClient built here takes
    /// over the handler.
    /// </summary>
    internal VirtualLiveAssetService(HttpMessageHandler handler, string installRoot)
    {
        // Without this, the default 100-second limit would cut off long downloads, so only the
        // cancellation token can stop a request.
        _http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        _installRoot = installRoot;
    }

    public async Task<IReadOnlyList<VirtualLiveAssetCatalogItem>> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        await using var stream = await _http.GetStreamAsync(CatalogUri, cancellationToken);
        // A JSON null literal deserializes to null and is rejected here. Individual bad items are
        // filtered out below and do not fail the catalog.
        var catalog = await JsonSerializer.DeserializeAsync<VirtualLiveAssetCatalog>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Virtual-live catalog is invalid.");
        return catalog.Assets.Where(IsValid).ToArray();
    }

    /// <summary>
    /// Returns an install only when asset.json matches the item's id and both hashes (compared
    /// case-insensitively as hex), the model and its Moc and textures exist, and the background
    /// file exists. It may rewrite the model file on disk as a side effect.
    /// </summary>
    public VirtualLiveInstalledAsset? GetInstalled(VirtualLiveAssetCatalogItem item)
    {
        var root = AssetRoot(item.Id);
        var metadataPath = Path.Combine(root, "asset.json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<InstalledMetadata>(File.ReadAllText(metadataPath), JsonOptions);
            if (metadata is null
                || metadata.Id != item.Id
                || !string.Equals(metadata.PackageSha256, item.Package.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(metadata.BackgroundSha256, item.Background.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // SafeChild throws InvalidDataException if the stored entries point outside the asset
            // folder, and the catch below turns that into null.
            var model = SafeChild(root, metadata.ModelEntry);
            var background = SafeChild(root, metadata.BackgroundEntry);
            if (File.Exists(model))
            {
                // References are repaired before the core check, so an install whose model names
                // files that were moved or renamed can still be accepted.
                RepairModelReferences(model);
            }

            return File.Exists(model) && CoreModelReferencesExist(model) && File.Exists(background)
                ? new VirtualLiveInstalledAsset(item, root, model, background)
                : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Looser than GetInstalled: it ignores both hashes and the model's references, so an outdated
    /// or partly broken install still counts as present.
    /// </summary>
    public bool HasLocalAsset(VirtualLiveAssetCatalogItem item)
    {
        var root = AssetRoot(item.Id);
        var metadataPath = Path.Combine(root, "asset.json");
        if (!File.Exists(metadataPath))
        {
            return false;
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<InstalledMetadata>(File.ReadAllText(metadataPath), JsonOptions);
            return metadata is not null
                && metadata.Id == item.Id
                && File.Exists(SafeChild(root, metadata.ModelEntry))
                && File.Exists(SafeChild(root, metadata.BackgroundEntry));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the model file exists but its Moc or textures do not resolve, and also when
    /// reading the metadata fails. False when there is no metadata, the id differs, or the model
    /// file is missing. Nothing is repaired here.
    /// </summary>
    public bool HasBrokenCoreReferences(VirtualLiveAssetCatalogItem item)
    {
        var root = AssetRoot(item.Id);
        var metadataPath = Path.Combine(root, "asset.json");
        if (!File.Exists(metadataPath))
        {
            return false;
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<InstalledMetadata>(File.ReadAllText(metadataPath), JsonOptions);
            if (metadata is null || metadata.Id != item.Id)
            {
                return false;
            }

            var model = SafeChild(root, metadata.ModelEntry);
            return File.Exists(model) && !CoreModelReferencesExist(model);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            return true;
        }
    }

    public async Task<VirtualLiveInstalledAsset> InstallAsync(
        VirtualLiveAssetCatalogItem item,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsValid(item))
        {
            throw new InvalidDataException("Virtual-live catalog item is invalid.");
        }
        // When the install already matches, nothing is downloaded.
        if (GetInstalled(item) is { } installed)
        {
            return installed;
        }
        // When only the background hash changed, just the background is replaced and the model
        // stays untouched.
        if (await TryUpdateBackgroundAsync(item, progress, cancellationToken) is { } updated)
        {
            return updated;
        }

        var destination = AssetRoot(item.Id);
        Directory.CreateDirectory(_installRoot);
        // The staging name starts with a dot and holds a fresh GUID, so concurrent installs cannot
        // collide. It sits under the install root beside the destination, so the later
        // Directory.Move stays on one volume.
        var staging = Path.Combine(_installRoot, $".{item.Id}-{Guid.NewGuid():N}");
        var archivePath = staging + ".zip";
        string? backup = null;
        Directory.CreateDirectory(Path.Combine(staging, "model"));
        try
        {
            // Splits progress so the package covers 0–90 and the background 90–100. For example,
            // 50% of the package reports 45, and 50% of the background reports 95.
            var packageProgress = progress is null ? null : new Progress<double>(value => progress.Report(value * 0.9));
            await DownloadAsync(item.Package.Url, item.Package.SizeBytes, item.Package.Sha256, archivePath, packageProgress, cancellationToken);
            // Extraction is synchronous, so it runs on the thread pool. The token is checked
            // before each entry.
            await Task.Run(() => ExtractSafely(archivePath, Path.Combine(staging, "model"), cancellationToken), cancellationToken);

            var modelEntry = FindModelEntry(Path.Combine(staging, "model"))
                ?? throw new InvalidDataException("虚拟形象包内未找到有效的 .model3.json 文件。");
            // The package hash covers the downloaded archive, not the extracted files, so this
            // rewrite does not affect later hash comparisons.
            RepairModelReferences(modelEntry);
            var backgroundName = "background" + BackgroundExtension(item.Background.MimeType);
            var backgroundPath = Path.Combine(staging, backgroundName);
            var backgroundProgress = progress is null ? null : new Progress<double>(value => progress.Report(90d + value * 0.1));
            await DownloadAsync(item.Background.Url, item.Background.SizeBytes, item.Background.Sha256, backgroundPath, backgroundProgress, cancellationToken);

            // The metadata stores entries relative to the staging folder, so they stay valid after
            // the folder is moved to its final location.
            var metadata = new InstalledMetadata(
                item.Id,
                item.Name,
                item.Package.Sha256,
                item.Background.Sha256,
                Path.GetRelativePath(staging, modelEntry),
                backgroundName);
            await File.WriteAllTextAsync(Path.Combine(staging, "asset.json"), JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken);
            var modelRelative = Path.GetRelativePath(staging, modelEntry);
            // An existing install is moved aside rather than deleted, so a failed move of the
            // staging folder can put it back.
            if (Directory.Exists(destination))
            {
                backup = Path.Combine(_installRoot, $".{item.Id}-backup-{Guid.NewGuid():N}");
                Directory.Move(destination, backup);
            }
            try
            {
                Directory.Move(staging, destination);
            }
            catch
            {
                // The backup is restored only if it still exists and nothing was created at the
                // destination.
                if (backup is not null && Directory.Exists(backup) && !Directory.Exists(destination))
                {
                    Directory.Move(backup, destination);
                }
                throw;
            }
            // Deleting the old install is best effort, and a failure leaves a dotted backup folder
            // behind. Clearing the variable stops the finally block from treating it as something
            // to restore.
            if (backup is not null)
            {
                try
                {
                    Directory.Delete(backup, recursive: true);
                }
                catch
                {
                }
                backup = null;
            }
            progress?.Report(100);
            return new VirtualLiveInstalledAsset(item, destination, Path.Combine(destination, modelRelative), Path.Combine(destination, backgroundName));
        }
        finally
        {
            // The finally block deletes the archive and any staging folder that is left. After a
            // successful move, the staging folder no longer exists.
            try
            {
                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch
            {
            }
            // Second attempt to restore the previous install if the destination is still empty
            // after a failure.
            if (backup is not null && Directory.Exists(backup) && !Directory.Exists(destination))
            {
                try
                {
                    Directory.Move(backup, destination);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns null whenever a full install is needed: no metadata, an id or package hash mismatch,
    /// a missing model file, or an unchanged background hash. The last case happens when
    /// GetInstalled rejected the install for another reason, such as broken references or a missing
    /// background file.
    /// </summary>
    private async Task<VirtualLiveInstalledAsset?> TryUpdateBackgroundAsync(
        VirtualLiveAssetCatalogItem item,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var root = AssetRoot(item.Id);
        var metadataPath = Path.Combine(root, "asset.json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }
        InstalledMetadata? metadata;
        try
        {
        metadata = JsonSerializer.Deserialize<InstalledMetadata>(await File.ReadAllTextAsync(metadataPath, cancellationToken), JsonOptions);
            if (metadata is null
                || metadata.Id != item.Id
                || !string.Equals(metadata.PackageSha256, item.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var modelPath = SafeChild(root, metadata.ModelEntry);
            if (!File.Exists(modelPath))
            {
                return null;
            }
            if (string.Equals(metadata.BackgroundSha256, item.Background.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var backgroundName = "background" + BackgroundExtension(item.Background.MimeType);
            var backgroundPath = Path.Combine(root, backgroundName);
            // Temporary names inside the asset folder turn the File.Move calls below into
            // same-volume replacements of the real files.
            var temporaryBackground = Path.Combine(root, $".background-{Guid.NewGuid():N}.tmp");
            var temporaryMetadata = Path.Combine(root, $".asset-{Guid.NewGuid():N}.tmp");
            try
            {
                await DownloadAsync(item.Background.Url, item.Background.SizeBytes, item.Background.Sha256, temporaryBackground, progress, cancellationToken);
                // The background is replaced before the metadata. If the metadata write fails,
                // asset.json still holds the old hash, GetInstalled keeps rejecting it, and the
                // next install retries this swap.
                File.Move(temporaryBackground, backgroundPath, overwrite: true);
                // Copies the record and updates the name, the background hash, and the entry,
                // whose extension may have changed with the MIME type.
                var updated = metadata with { Name = item.Name, BackgroundSha256 = item.Background.Sha256, BackgroundEntry = backgroundName };
                await File.WriteAllTextAsync(temporaryMetadata, JsonSerializer.Serialize(updated, JsonOptions), cancellationToken);
                File.Move(temporaryMetadata, metadataPath, overwrite: true);
                // When the extension changed (for example, png to jpg), the old background file is
                // removed on a best-effort basis.
                if (!string.Equals(metadata.BackgroundEntry, backgroundName, StringComparison.OrdinalIgnoreCase))
                {
                    var obsolete = SafeChild(root, metadata.BackgroundEntry);
                    try
                    {
                        if (File.Exists(obsolete))
                        {
                            File.Delete(obsolete);
                        }
                    }
                    catch
                    {
                    }
                }
                progress?.Report(100);
                return new VirtualLiveInstalledAsset(item, root, modelPath, backgroundPath);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryBackground))
                    {
                        File.Delete(temporaryBackground);
                    }
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(temporaryMetadata))
                    {
                        File.Delete(temporaryMetadata);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            // Any listed failure makes InstallAsync fall back to a full install. Other exceptions,
            // such as HttpRequestException, are not in the filter and reach the caller.
            return null;
        }
    }

    private async Task DownloadAsync(string source, long expectedSize, string expectedSha256, string target, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // A relative source replaces the catalog URI's last segment, so "files/a.zip" resolves
        // next to the assets segment.
        var url = Uri.TryCreate(source, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(CatalogUri, source);
        // Reading headers first lets the body stream straight to disk without being buffered in
        // memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if the target already exists. Both callers pass freshly generated GUID
        // names.
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Checked arithmetic raises OverflowException instead of wrapping the byte count.
            received = checked(received + read);
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Reports a 0–100 percentage of the size declared in the catalog. For example, 40 of
            // 80 bytes reports 50. A larger body can go past 100 before the size check below
            // rejects it.
            progress?.Report(received * 100d / expectedSize);
        }
        // Size and hash are checked only after the whole body is written. On a mismatch, the
        // written file stays on disk for the caller's finally block to delete. IsValid already
        // ensured the expected value is 64 hex characters.
        if (received != expectedSize || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(expectedSha256)))
        {
            throw new InvalidDataException("素材完整性校验失败。");
        }
    }

    private static void ExtractSafely(string archivePath, string destination, CancellationToken cancellationToken)
    {
        // The code-pages provider must be registered before code page 936 can be obtained on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // ZipArchive uses this encoding for entry names that are not flagged as UTF-8.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.GetEncoding(936));
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every entry is resolved through SafeChild before anything is written, so one entry
            // that climbs out of the destination aborts the whole extraction.
            var target = SafeChild(destination, entry.FullName);
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite disabled, two entries that resolve to the same file cause an
            // IOException.
            entry.ExtractToFile(target, overwrite: false);
        }
    }

    /// <summary>
    /// Ids that resolve outside the install root make SafeChild throw. In GetInstalled and the
    /// other checks, this call sits outside their try blocks.
    /// </summary>
    private string AssetRoot(string id)
    {
        return SafeChild(_installRoot, id);
    }

    /// <summary>
    /// Skips the __MACOSX folders and "._" files that some archivers add. It prefers a model whose
    /// name matches its parent folder, then the shallowest one, then the first by path. For
    /// example, "Cat/Cat.model3.json" (depth 1, self-named) beats "extra.model3.json" (depth 0).
    /// With no candidates, the default tuple's null Path is returned.
    /// </summary>
    private static string? FindModelEntry(string root)
    {
        return Directory.EnumerateFiles(root, "*.model3.json", SearchOption.AllDirectories)
            .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(part => string.Equals(part, "__MACOSX", StringComparison.OrdinalIgnoreCase)))
            .Where(path => !Path.GetFileName(path).StartsWith("._", StringComparison.Ordinal))
            .Select(path =>
            {
                const string suffix = ".model3.json";
                var fileName = Path.GetFileName(path);
                return (
                    Path: path,
                    IsSelfNamed: string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), fileName[..^suffix.Length], StringComparison.OrdinalIgnoreCase),
                    Depth: Path.GetRelativePath(root, path).Count(character => character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar));
            })
            .OrderByDescending(candidate => candidate.IsSelfNamed)
            .ThenBy(candidate => candidate.Depth)
            .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault().Path;
    }

    /// <summary>
    /// Scans every file under the model's folder and points each broken reference to a uniquely
    /// matching file. The model is rewritten only if something changed. Listed I/O and JSON errors
    /// are swallowed, so a failed repair leaves the model as it was.
    /// </summary>
    private static void RepairModelReferences(string modelPath)
    {
        try
        {
            var root = Path.GetDirectoryName(modelPath)!;
            var model = JsonNode.Parse(File.ReadAllText(modelPath)) as JsonObject;
            var references = model?["FileReferences"] as JsonObject;
            if (model is null || references is null)
            {
                return;
            }
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(part => string.Equals(part, "__MACOSX", StringComparison.OrdinalIgnoreCase)))
                .Where(path => !Path.GetFileName(path).StartsWith("._", StringComparison.Ordinal))
                .ToArray();
            var changed = false;
            RepairReference(references, "Moc", root, files, ".moc3", ref changed);
            RepairReference(references, "Physics", root, files, ".physics3.json", ref changed);
            RepairReference(references, "Pose", root, files, ".pose3.json", ref changed);
            RepairReference(references, "DisplayInfo", root, files, ".cdi3.json", ref changed);
            // Textures are a plain array of path strings. Expressions and each motion group are
            // arrays of objects with a File property.
            RepairReferenceArray(references["Textures"] as JsonArray, root, files, ".png", ref changed);
            RepairFileObjects(references["Expressions"] as JsonArray, root, files, ".exp3.json", ref changed);
            if (references["Motions"] is JsonObject motions)
            {
                foreach (var group in motions)
                {
                    RepairFileObjects(group.Value as JsonArray, root, files, ".motion3.json", ref changed);
                }
            }
            if (!changed)
            {
                return;
            }
            // The model is written to a temporary file and then moved over the original, so a
            // failed write leaves the original intact.
            var temporary = modelPath + $".{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporary, model.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, modelPath, overwrite: true);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Only the Moc file and a non-empty Textures list in which every entry is a non-blank string
    /// resolving to an existing file are required. Physics, pose, display info, expressions and
    /// motions are not checked.
    /// </summary>
    private static bool CoreModelReferencesExist(string modelPath)
    {
        try
        {
            var root = Path.GetDirectoryName(modelPath)!;
            var model = JsonNode.Parse(File.ReadAllText(modelPath)) as JsonObject;
            var references = model?["FileReferences"] as JsonObject;
            var moc = references?["Moc"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(moc) || !ReferenceExists(root, moc))
            {
                return false;
            }
            if (references?["Textures"] is not JsonArray textures || textures.Count == 0)
            {
                return false;
            }
            return textures.All(texture =>
                texture is JsonValue value
                && value.TryGetValue<string>(out var reference)
                && !string.IsNullOrWhiteSpace(reference)
                && ReferenceExists(root, reference));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static void RepairReference(JsonObject owner, string property, string root, IReadOnlyList<string> files, string extension, ref bool changed)
    {
        // A reference that is absent, not a string, blank, or already resolving is left untouched.
        if (owner[property] is not JsonValue value
            || !value.TryGetValue<string>(out var reference)
            || string.IsNullOrWhiteSpace(reference)
            || ReferenceExists(root, reference))
        {
            return;
        }
        var replacement = FindReplacement(files, reference, extension);
        if (replacement is null)
        {
            return;
        }
        // The replacement is stored relative to the model's folder, with forward slashes.
        owner[property] = RelativeReference(root, replacement);
        changed = true;
    }

    private static void RepairReferenceArray(JsonArray? references, string root, IReadOnlyList<string> files, string extension, ref bool changed)
    {
        if (references is null)
        {
            return;
        }
        for (var index = 0; index < references.Count; index++)
        {
            if (references[index] is JsonValue value
                && value.TryGetValue<string>(out var reference)
                && !string.IsNullOrWhiteSpace(reference)
                && !ReferenceExists(root, reference)
                && FindReplacement(files, reference, extension) is { } replacement)
            {
                references[index] = RelativeReference(root, replacement);
                changed = true;
            }
        }
    }

    private static void RepairFileObjects(JsonArray? items, string root, IReadOnlyList<string> files, string extension, ref bool changed)
    {
        if (items is null)
        {
            return;
        }
        foreach (var item in items.OfType<JsonObject>())
        {
            RepairReference(item, "File", root, files, extension, ref changed);
        }
    }

    /// <summary>
    /// References use '/' separators and are converted before resolving. The result must lie
    /// strictly inside root (compared case-insensitively) and exist as a file. Malformed paths
    /// count as missing instead of throwing.
    /// </summary>
    private static bool ReferenceExists(string root, string reference)
    {
        try
        {
            var full = Path.GetFullPath(Path.Combine(root, reference.Replace('/', Path.DirectorySeparatorChar)));
            var normalizedRoot = Path.GetFullPath(root);
            return full.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries three tiers and accepts a tier only when it yields exactly one file: the same file
    /// name anywhere, then the only file with the expected extension, then the file among those
    /// with the same stem. For example, a missing "tex.jpg" with two PNGs present falls through to
    /// the stem tier and picks "tex.png". Ambiguity at every tier returns null.
    /// </summary>
    private static string? FindReplacement(IReadOnlyList<string> files, string reference, string extension)
    {
        var expectedName = Path.GetFileName(reference.Replace('/', Path.DirectorySeparatorChar));
        var exactName = files.Where(path => string.Equals(Path.GetFileName(path), expectedName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exactName.Length == 1)
        {
            return exactName[0];
        }
        var sameType = files.Where(path => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (sameType.Length == 1)
        {
            return sameType[0];
        }
        var expectedStem = Path.GetFileNameWithoutExtension(expectedName);
        var sameStem = sameType.Where(path => string.Equals(Path.GetFileNameWithoutExtension(path), expectedStem, StringComparison.OrdinalIgnoreCase)).ToArray();
        return sameStem.Length == 1 ? sameStem[0] : null;
    }

    private static string RelativeReference(string root, string path)
    {
        return Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Matches the MIME type case-insensitively and throws for any other type. IsValid already
    /// limits catalog items to these three exact strings.
    /// </summary>
    private static string BackgroundExtension(string mimeType)
    {
        return mimeType.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            _ => throw new InvalidDataException("不支持的背景图片格式。")
        };
    }

    /// <summary>
    /// Id must be 1–64 ASCII letters, digits or hyphens, so it is always a single folder name. Both
    /// files need a positive size and a SHA-256 hash written as hex.
    /// </summary>
    private static bool IsValid(VirtualLiveAssetCatalogItem item)
    {
        return item.Type == "avatar"
            && item.Id is { Length: > 0 and <= 64 }
            && item.Id.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')
            && item.Package is not null && ValidFile(item.Package.SizeBytes, item.Package.Sha256)
            && item.Background is not null && ValidFile(item.Background.SizeBytes, item.Background.Sha256)
            && item.Background.MimeType is "image/png" or "image/jpeg" or "image/webp";
    }

    /// <summary>
    /// 64 hex characters encode the 32 bytes of a SHA-256 hash.
    /// </summary>
    private static bool ValidFile(long size, string? sha256) => size > 0 && sha256 is { Length: 64 } && sha256.All(Uri.IsHexDigit);

    /// <summary>
    /// Resolves child against root and requires the result to lie strictly beneath it. Root itself,
    /// "..\\other", and absolute paths outside root all throw InvalidDataException. The comparison
    /// ignores case.
    /// </summary>
    private static string SafeChild(string root, string child)
    {
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(fullRoot, child));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("素材包包含不安全路径。");
        }
        return full;
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>
    /// Contents of asset.json. ModelEntry and BackgroundEntry are relative to the asset's folder.
    /// </summary>
    private sealed record InstalledMetadata(string Id, string Name, string PackageSha256, string BackgroundSha256, string ModelEntry, string BackgroundEntry);
}
