namespace Barrage.Desktop.Presentation.Updates;

/// <summary>
/// The outcome of one check; Manifest is null when the check failed.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckKind Kind, UpdateManifest? Manifest);

/// <summary>
/// The single update check made at startup: a manifest version above currentVersion is an
/// update (Mandatory when the manifest says so, else Normal), the same or a lower one is None.
/// A manifest that cannot be fetched or read, or a version that does not parse, is Failed, so
/// startup goes on; only the caller's own cancellation is thrown.
/// </summary>
public sealed class StartupUpdateCoordinator(UpdateClient client, Uri manifestUrl, string currentVersion)
{
    public async Task<UpdateCheckResult> CheckOnceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await client.GetManifestAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            if (Normalize(Version.Parse(manifest.Version)) <= Normalize(Version.Parse(currentVersion)))
                return new UpdateCheckResult(UpdateCheckKind.None, manifest);
            return new UpdateCheckResult(manifest.Mandatory ? UpdateCheckKind.Mandatory : UpdateCheckKind.Normal, manifest);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            RalnoVikLog.Write("update", "update check failed: " + exception.GetType().Name + ": " + exception.Message);
            return new UpdateCheckResult(UpdateCheckKind.Failed, null);
        }
    }

    /// <summary>
    /// Missing parts count as zero, so "1.2.3" and "1.2.3.0" are the same version.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
