namespace Barrage.Desktop.Presentation.Updates;

/// <summary>
/// The release the update service offers, read from its JSON manifest (camelCase names): the
/// version, the installer's address, its size in bytes and its SHA-256 as hex, whether the
/// release is mandatory, and the release notes in Chinese and English. A download is kept only
/// when its size and hash are the ones given here.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string InstallerUrl,
    long InstallerSize,
    string InstallerSha256,
    bool Mandatory = false,
    string NotesZh = "",
    string NotesEn = "");

/// <summary>
/// One download report: IsVerifying is set once every byte has arrived and the installer is
/// being checked against the manifest. A TotalBytes of zero or less means the size is unknown.
/// </summary>
public sealed record UpdateDownloadProgress(long BytesReceived, long TotalBytes, bool IsVerifying);

/// <summary>
/// Keeps only the latest report, written by the download thread and read by the UI on its own
/// schedule; Latest is null until the first report.
/// </summary>
public sealed class UpdateProgressBuffer : IProgress<UpdateDownloadProgress>
{
    private volatile UpdateDownloadProgress? _latest;

    public UpdateDownloadProgress? Latest => _latest;

    public void Report(UpdateDownloadProgress value) => _latest = value;
}
