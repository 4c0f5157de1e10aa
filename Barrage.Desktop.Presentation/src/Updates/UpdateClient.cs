using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Barrage.Desktop.Presentation.Updates;

/// <summary>
/// Reads the update manifest and downloads the installer it names. The HttpClient belongs to
/// the caller, whose timeout applies to every request.
/// </summary>
public sealed class UpdateClient(HttpClient http)
{
    public async Task<UpdateManifest> GetManifestAsync(Uri manifestUrl, CancellationToken cancellationToken)
    {
        var manifest = await http.GetFromJsonAsync<UpdateManifest>(manifestUrl, JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The update manifest is empty.");
        // Absent or null notes read as blank.
        return manifest with { NotesZh = manifest.NotesZh ?? "", NotesEn = manifest.NotesEn ?? "" };
    }

    /// <summary>
    /// Downloads the installer into directory and returns its full path, an .exe with a unique
    /// name. The bytes go to a .part file first, which becomes the .exe only when its size and
    /// SHA-256 match the manifest; any failure or cancellation removes it, and a body longer than
    /// the manifest's size is refused as soon as it passes that size.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string directory, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var installer = Path.Combine(Path.GetFullPath(directory), $"update-{Guid.NewGuid():N}.exe");
        var partial = installer + ".part";
        try
        {
            using var response = await http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    if (received > manifest.InstallerSize) throw new InvalidDataException("The installer is larger than the update manifest says.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new UpdateDownloadProgress(received, manifest.InstallerSize, false));
                }
            }
            progress?.Report(new UpdateDownloadProgress(received, manifest.InstallerSize, true));
            if (received != manifest.InstallerSize || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(manifest.InstallerSha256)))
                throw new InvalidDataException("The installer does not match the update manifest.");
            File.Move(partial, installer);
            return installer;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
