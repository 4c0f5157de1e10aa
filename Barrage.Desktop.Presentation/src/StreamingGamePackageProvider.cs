/*
 * Downloads a game package over HTTPS into a temporary folder and returns its path, and defines
 * the JSON records for catalog and access-policy responses. DownloadAsync checks the URL, picks an
 * extension, then makes up to two attempts, each writing a freshly named file. An attempt either
 * passes the response's length and ETag to ParallelGamePackageDownload, falling back to a plain
 * GET when that returns false, or streams the body through CopySingleAsync. A token source linked
 * to the caller's token is re-armed around each network wait, so a stall cancels without capping
 * total time.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Barrage.Desktop.Presentation;

/// <summary>
/// 负责在 RalnoVik 临时目录中下载游戏压缩包。
/// </summary>
public sealed class StreamingGamePackageProvider : IDisposable
{
    /// <summary>
    /// The client timeout is set to infinite, so a stall is caught only by the per-wait idle
    /// cancellation.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _temporaryRoot;
    /// <summary>
    /// Longest wait for response headers or for one body read; defaults to 60 seconds.
    /// </summary>
    private readonly TimeSpan _idleTimeout;

    public StreamingGamePackageProvider(
        string? temporaryRoot = null,
        HttpMessageHandler? handler = null,
        TimeSpan? idleTimeout = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        _temporaryRoot = temporaryRoot ?? Path.Combine(Path.GetTempPath(), "RalnoVik", "GamePackages");
    }

    /// <summary>从云端 HTTPS 地址下载，并将字节写入临时压缩包；瞬时失败时重试一次。</summary>
    public async Task<string> DownloadAsync(
        Uri downloadUrl,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // Only https URLs with a non-blank host pass; anything else throws before any folder, file
        // or request is created.
        if (downloadUrl.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(downloadUrl.Host))
            throw new InvalidDataException("游戏下载地址必须是 HTTPS URL。");
        Directory.CreateDirectory(_temporaryRoot);
        // Example: a path ending in Game.ZIP gives .zip, while one ending in game.7z or with no
        // extension gives .package.
        var extension = Path.GetExtension(downloadUrl.AbsolutePath).ToLowerInvariant();
        if (extension is not ".zip" and not ".rar")
            extension = ".package";
        Exception? lastTransientFailure = null;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // A new GUID name on each attempt keeps a retry from hitting the earlier attempt's
            // file, which FileMode.CreateNew in CopySingleAsync would reject.
            var path = Path.Combine(_temporaryRoot, $"{Guid.NewGuid():N}{extension}");
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // Here the idle timer bounds only the wait for response headers.
                idle.CancelAfter(_idleTimeout);
                using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                if (ParallelGamePackageDownload.IsSupported(response))
                {
                    var length = response.Content.Headers.ContentLength!.Value;
                    var etag = response.Headers.ETag;
                    // The timer is disarmed because the parallel path is given only the caller's
                    // token and the idle timeout value; if it returns false, the timer is re-armed
                    // for a second full GET.
                    idle.CancelAfter(Timeout.InfiniteTimeSpan);
                    response.Dispose();
                    if (await ParallelGamePackageDownload.DownloadAsync(_http, downloadUrl, length, etag, _temporaryRoot, path, _idleTimeout, progress, cancellationToken).ConfigureAwait(false))
                        return path;
                    idle.CancelAfter(_idleTimeout);
                    using var fallback = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);
                    fallback.EnsureSuccessStatusCode();
                    await CopySingleAsync(fallback, path, idle, progress, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await CopySingleAsync(response, path, idle, progress, cancellationToken).ConfigureAwait(false);
                }
                return path;
            }
            catch (Exception exception) when (IsTransientDownloadFailure(exception, cancellationToken) ||
                                              exception is OperationCanceledException && idle.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                lastTransientFailure = exception;
                TryDelete(path);
                // A failure on the second attempt is wrapped and thrown; after the first, a 500 ms
                // pause that honours the caller's token precedes the retry.
                if (attempt >= 2)
                    throw new GamePackageDownloadException("The game package download was incomplete after retrying.", exception);
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(path);
                throw;
            }
        }
        throw new GamePackageDownloadException("The game package download did not complete after retrying.", lastTransientFailure ?? new IOException("Unknown download failure."));
    }

    private async Task CopySingleAsync(
        HttpResponseMessage response,
        string path,
        CancellationTokenSource idle,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // ContentLength may be null; progress reports and the completeness check apply only when
        // it is positive.
        var declaredLength = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
        await using var output = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.Asynchronous);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            // Armed before each read and disarmed after it, so only one read stalling past the
            // idle timeout cancels; a slow but steady transfer never does. Writes use the caller's
            // token instead.
            idle.CancelAfter(_idleTimeout);
            var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            idle.CancelAfter(Timeout.InfiniteTimeSpan);
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            // Example: 64 MiB received of a declared 256 MiB reports 25.
            if (declaredLength is > 0)
                progress.Report(total * 100d / declaredLength.Value);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A body shorter or longer than its declared length throws IOException, which
        // DownloadAsync treats as transient and retries once.
        if (declaredLength is > 0 && total != declaredLength.Value)
            throw new IOException(
                $"Incomplete game package download: expected {declaredLength.Value} bytes, received {total} bytes.");
        progress.Report(100);
    }

    /// <summary>
    /// The pattern binds as "not cancelled and (IOException or HttpRequestException)"; a
    /// TaskCanceledException from the idle timer is matched separately in the caller's filter.
    /// </summary>
    private static bool IsTransientDownloadFailure(Exception exception, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested && exception is IOException or HttpRequestException;

    /// <summary>
    /// Removes a file returned by DownloadAsync; a missing file and any deletion error are ignored.
    /// </summary>
    public static void DeletePackage(string path) => TryDelete(path);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Wraps the catalog response; Data may be null.
/// </summary>
public sealed record GameCatalogEnvelope(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("msg")] string Msg,
    [property: JsonPropertyName("data")] GameCatalogDto[]? Data);

/// <summary>远程游戏目录 DTO。</summary>
public sealed record GameCatalogDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("vendor_name")] string VendorName,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("executable_name")] string ExecutableName,
    [property: JsonPropertyName("main_image_url")] string MainImageUrl,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("documentation_url")] string DocumentationUrl,
    [property: JsonPropertyName("external_site_url")] string ExternalSiteUrl,
    [property: JsonPropertyName("display_image_url")] string? DisplayImageUrl = null,
    [property: JsonPropertyName("preview_enabled")] bool PreviewEnabled = false,
    [property: JsonPropertyName("game_type")] string? GameType = null,
    [property: JsonPropertyName("released_at")] DateTimeOffset? ReleasedAt = null,
    [property: JsonPropertyName("forbid_arrears")] bool? ForbidArrears = null);

/// <summary>
/// Access-policy payload; Policies may be null.
/// </summary>
public sealed record GameAccessData(
    [property: JsonPropertyName("policies")] GameAccessDecision[]? Policies);

public sealed record GameAccessDecision(
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("allowed")] bool Allowed);
