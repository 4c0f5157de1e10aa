/*
 * Fetches the game catalog over HTTP, validates each entry into immutable records, and asks the
 * service whether a given game may be downloaded. Both public calls go through
 * SendAuthenticatedAsync, which attaches a fresh bearer token when a provider is given and retries
 * once after a 401. Catalog JSON is read strictly into an envelope, then Map turns each item into
 * a CloudGameCatalogItem, with the Require helpers turning malformed fields into
 * InvalidDataException. One HttpClient is configured in the constructor, shared by every call and
 * released by Dispose.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed record CloudGameCatalogItem(
    string Id,
    string VendorName,
    string Name,
    string Category,
    string Status,
    string Version,
    string ExecutableName,
    Uri MainImageUrl,
    Uri DownloadUrl,
    Uri DocumentationUrl,
    Uri ExternalSiteUrl,
    Uri? DisplayImageUrl = null,
    bool PreviewEnabled = false,
    string GameType = "barrage",
    DateTimeOffset? ReleasedAt = null,
    bool? ForbidArrears = null)
{
    /// <summary>
    /// An explicit ForbidArrears value wins. Only when it is null does the game type decide:
    /// GameType "Prank" in any casing yields true, and the default "barrage" yields false.
    /// </summary>
    public bool DisallowsArrears =>
        ForbidArrears ?? string.Equals(GameType, "prank", StringComparison.OrdinalIgnoreCase);

    public bool IsComingSoon =>
        string.Equals(Status, "coming_soon", StringComparison.Ordinal);

    /// <summary>
    /// New means released within the last 30 days and not in the future. With now at day 40, a
    /// release at day 15 gives 25 days and true, day 10 gives exactly 30 and false, and day 41 is
    /// after now and false. Internal-test and coming-soon items, and items with no ReleasedAt, are
    /// never new.
    /// </summary>
    public bool IsNewAt(DateTimeOffset now)
    {
        if (Status is "internal_test" or "coming_soon") return false;
        return ReleasedAt is { } released && released <= now && now - released < TimeSpan.FromDays(30);
    }
}

public sealed class GameCatalogClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _accessChecksEnabled;
    private readonly Func<bool, CancellationToken, Task<string>>? _tokenProvider;

    public GameCatalogClient(
        string accessToken,
        string? platformAccount = null,
        HttpMessageHandler? handler = null,
        Func<bool, CancellationToken, Task<string>>? tokenProvider = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri("https://api.catalog-service.example");
        _http.Timeout = AuthServiceOptions.Timeout;
        _tokenProvider = tokenProvider;
        // Access checks are on when a token provider or a non-blank static token is supplied, and
        // this flag also picks the catalog path in GetGamesAsync. The static token becomes the
        // default Authorization header, which SendAuthenticatedAsync replaces per request whenever
        // a provider exists.
        _accessChecksEnabled = tokenProvider is not null || !string.IsNullOrWhiteSpace(accessToken);
        if (_accessChecksEnabled)
            _http.DefaultRequestHeaders.Authorization =
                new("Bearer", accessToken);
        if (!string.IsNullOrWhiteSpace(platformAccount))
            _http.DefaultRequestHeaders.Add("X-RalnoVik-Platform-Account", platformAccount.Trim());
    }

    /// <summary>
    /// With no token and no provider, access checks stay off, no Authorization header is sent, and
    /// the catalog is read from the plain games path.
    /// </summary>
    public GameCatalogClient(HttpMessageHandler? handler = null) :
        this(string.Empty, null, handler)
    {
    }

    public async Task<IReadOnlyList<CloudGameCatalogItem>> GetGamesAsync(CancellationToken cancellationToken)
    {
        var relativePath = _accessChecksEnabled
            ? "/v1/external/games/catalog"
            : "/v1/games";
        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath);
        request.Headers.Add("X-AlvaZo-Catalog-Preview", "1");
        request.Headers.Add("X-AlvaZo-Catalog-Cover", "1");
        request.Headers.Add("X-AlvaZo-Catalog-Release", "1");
        request.Headers.Add("X-AlvaZo-Catalog-Type", "1");
        request.Headers.Add("X-AlvaZo-Catalog-Arrears", "1");
        // Never allow an intermediary or the HTTP client to satisfy the
        // catalog request from a stale response.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        using var response = await SendAuthenticatedAsync(request, cancellationToken).ConfigureAwait(false);
        // A 401 or 403 becomes GameCatalogAuthenticationException. When a token provider is set, a
        // 401 reaching here has already failed the single retry. Other failure codes are raised by
        // EnsureSuccessStatusCode.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new GameCatalogAuthenticationException("登录状态已失效，请重新登录。");
        response.EnsureSuccessStatusCode();
        GameCatalogEnvelope? envelope;
        try
        {
            // With the strict options, any JSON member that the envelope or DTO types do not map
            // throws JsonException, which is rewrapped as InvalidDataException.
            envelope = await response.Content.ReadFromJsonAsync<GameCatalogEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("游戏服务返回了无法识别的数据。", exception);
        }
        // The data check runs first, so a failure envelope that also lacks data reports the
        // missing array rather than its Msg.
        if (envelope?.Data is null)
            throw new InvalidDataException("游戏服务响应缺少 data 数组。");
        if (!string.Equals(envelope.Code, "OK", StringComparison.Ordinal))
            throw new InvalidDataException(envelope.Msg ?? "游戏服务返回失败状态。");
        // Items are mapped in order. The first invalid item throws, and the whole call fails
        // rather than skipping that item.
        return envelope.Data.Select(Map).ToArray();
    }

    public async Task EnsureDownloadAllowedAsync(string gameId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/v1/external/games/{Uri.EscapeDataString(gameId)}/access");
        using var response = await SendAuthenticatedAsync(request, cancellationToken).ConfigureAwait(false);
        // Only a 403 maps to the permission error here. A 401 that survives the retry surfaces
        // from EnsureSuccessStatusCode as an HTTP error.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("当前账号没有安装该游戏的权限。");
        response.EnsureSuccessStatusCode();
        // The catalog service's envelope carries a text code ("OK", as in GameCatalogEnvelope), so
        // only its data is read here.
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
        // A decision is read only when the body is an object whose data member is also an object.
        // Any other shape, or a missing or false Allowed, denies the download.
        var decision = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Object ? data.Deserialize<GameAccessDecision>() : null;
        if (decision?.Allowed != true)
            throw new UnauthorizedAccessException("当前账号没有安装该游戏的权限。");
    }

    private async Task<HttpResponseMessage> SendAuthenticatedAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The provider is first asked with false. Its token replaces any default Authorization
        // header, for this request only.
        if (_tokenProvider is not null)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                await _tokenProvider(false, cancellationToken).ConfigureAwait(false));

        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Without a provider a 401 is returned as is, because no new token can be obtained.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || _tokenProvider is null)
            return response;

        // The first response is disposed and a new message is built, since an HttpRequestMessage
        // cannot be sent twice. Its headers are copied and the Authorization is replaced with a
        // token requested with true. Only one retry happens, and its response is returned whatever
        // its status.
        response.Dispose();
        using var retry = new HttpRequestMessage(request.Method, request.RequestUri);
        foreach (var header in request.Headers)
            retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
        retry.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            await _tokenProvider(true, cancellationToken).ConfigureAwait(false));
        return await _http.SendAsync(retry, cancellationToken).ConfigureAwait(false);
    }

    private static CloudGameCatalogItem Map(GameCatalogDto dto)
    {
        // Coming-soon entries are only partly validated: version may be absent and becomes empty,
        // executable name is empty, main image is optional, and download and external-site URLs
        // are null. Every other entry needs a version, a single .exe name, and HTTPS main image
        // and download URLs.
        var isComingSoon = string.Equals(dto.Status, "coming_soon", StringComparison.Ordinal);
        return new CloudGameCatalogItem(
            Id: Require(dto.Id, "id"),
            VendorName: Require(dto.VendorName, "vendor_name"),
            Name: Require(dto.Name, "name"),
            Category: string.IsNullOrWhiteSpace(dto.Category) ? "uncategorized" : dto.Category,
            Status: Require(dto.Status, "status"),
            Version: isComingSoon ? dto.Version ?? string.Empty : Require(dto.Version, "version"),
            ExecutableName: isComingSoon ? string.Empty : RequireExecutableName(dto.ExecutableName),
            MainImageUrl: isComingSoon
                ? RequireOptionalHttpsUrl(dto.MainImageUrl, "main_image_url")!
                : RequireHttpsUrl(dto.MainImageUrl, "main_image_url"),
            DownloadUrl: isComingSoon ? null! : RequireHttpsUrl(dto.DownloadUrl, "download_url"),
            DocumentationUrl: RequireOptionalHttpsUrl(dto.DocumentationUrl, "documentation_url")!,
            ExternalSiteUrl: isComingSoon
                ? null!
                : RequireOptionalHttpsUrl(dto.ExternalSiteUrl, "external_site_url")!,
            DisplayImageUrl: RequireOptionalHttpsUrl(dto.DisplayImageUrl, "display_image_url"),
            PreviewEnabled: dto.PreviewEnabled,
            GameType: dto.GameType ?? "barrage",
            ReleasedAt: dto.ReleasedAt,
            ForbidArrears: dto.ForbidArrears);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Property names match case-sensitively, and unknown members make deserialization throw, so
    /// unexpected fields are reported rather than dropped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static string Require(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException($"游戏数据缺少 {field}。");
        return value;
    }

    /// <summary>
    /// Only absolute URLs with the https scheme, a non-blank host and no user-info section pass.
    /// Plain http, relative paths and URLs carrying credentials before the host all throw.
    /// </summary>
    internal static Uri RequireHttpsUrl(string? value, string field)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException($"游戏数据中的 {field} 必须是安全的 HTTPS URL。");
        }
        return uri;
    }

    /// <summary>
    /// Blank input means the field is absent and yields null. Any non-blank value must pass the
    /// full HTTPS check.
    /// </summary>
    internal static Uri? RequireOptionalHttpsUrl(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? null : RequireHttpsUrl(value, field);

    /// <summary>
    /// The name must be at most 255 characters, have no directory part, contain no slash, backslash
    /// or colon, and end in .exe in any casing. "game.EXE" passes, while "bin/game.exe",
    /// "C:game.exe" and "game.bat" throw.
    /// </summary>
    internal static string RequireExecutableName(string? value)
    {
        var executableName = Require(value, "executable_name");
        if (executableName.Length > 255 ||
            !string.Equals(Path.GetFileName(executableName), executableName, StringComparison.Ordinal) ||
            executableName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
            !string.Equals(Path.GetExtension(executableName), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("游戏数据中的 executable_name 必须是单个 EXE 文件名。");
        }
        return executableName;
    }
}

/// <summary>
/// Thrown by GetGamesAsync when the service answers 401 or 403.
/// </summary>
public sealed class GameCatalogAuthenticationException(string message) : Exception(message);

public sealed class GamePackageDownloadException(string message, Exception innerException)
    : IOException(message, innerException);
