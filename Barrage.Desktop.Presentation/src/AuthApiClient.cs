/*
 * Wraps the remote account service's HTTP API for the desktop app: login and current-user lookup,
 * feature and credit queries, desktop session heartbeats, log uploads, binding change requests,
 * game access checks and wallet tickets. Most public methods build one request carrying a Bearer
 * token, send it through one of two HttpClient instances and pass the response to ReadAsync.
 * ReadAsync unwraps the ApiResponse envelope and turns failures into AuthApiException or
 * AuthProtocolException. Login and current-user lookup use _authHttp and the rest use _http; when
 * a handler is injected, both fields hold the same client.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

public sealed class AuthApiClient : IDisposable
{
    /// <summary>
    /// Client for every call except login and current-user lookup. It carries the base address, the
    /// timeout and the two client identification headers on each request.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Client used by LoginAsync and GetCurrentUserAsync. With no injected handler it is a separate
    /// client built over AuthConnection.CreateHandler(); otherwise it is the same instance as
    /// _http, which Dispose checks so the client is not disposed twice.
    /// </summary>
    private readonly HttpClient _authHttp;

    public AuthApiClient(string clientId, string clientVersion, HttpMessageHandler? handler = null, string? companionBaseUrl = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // An empty or whitespace companionBaseUrl falls back to the built-in default address,
        // while a malformed one makes the Uri constructor throw here.
        _http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(companionBaseUrl) ? "https://api.service.example" : companionBaseUrl);
        _http.Timeout = AuthServiceOptions.Timeout;
        _http.DefaultRequestHeaders.Add("X-Client-Id", clientId);
        _http.DefaultRequestHeaders.Add("X-Client-Version", clientVersion);
        // Passing a handler makes both fields share one client, so all traffic goes through that
        // handler.
        _authHttp = handler == null ? new HttpClient(AuthConnection.CreateHandler()) : _http;
        // Only a separately created auth client needs its own copy of the settings; applying them
        // again to the shared client would add each header twice.
        if (!ReferenceEquals(_authHttp, _http))
        {
            _authHttp.BaseAddress = _http.BaseAddress;
            _authHttp.Timeout = AuthServiceOptions.Timeout;
            _authHttp.DefaultRequestHeaders.Add("X-Client-Id", clientId);
            _authHttp.DefaultRequestHeaders.Add("X-Client-Version", clientVersion);
        }
    }

    public async Task<CompanionLoginData> LoginAsync(string account, string password, CancellationToken cancellationToken)
    {
        // The account is trimmed before sending, but the password is sent exactly as given.
        using var response = await _authHttp.PostAsJsonAsync("/v1/auth/login", new { account = account.Trim(), password }, cancellationToken).ConfigureAwait(false);
        var login = await ReadAsync<LoginData>(response, cancellationToken).ConfigureAwait(false);
        return ToCompanionLogin(login);
    }

    /// <summary>
    /// Reads the signed-in user from the /me endpoint and puts the username into all three name
    /// slots of CurrentUser. The id is formatted with the invariant culture, so an id such as 12345
    /// never picks up group separators. Despite the nullable return type, a failed call throws from
    /// ReadAsync rather than returning null.
    /// </summary>
    public async Task<CurrentUser?> GetCurrentUserAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _authHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var user = await ReadAsync<AuthUser>(response, cancellationToken).ConfigureAwait(false);
        return new CurrentUser(
            user.Id.ToString(CultureInfo.InvariantCulture),
            user.Username,
            user.Username,
            user.Username,
            user.Role,
            null);
    }

    public async Task LogoutAsync(string token, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reads the same /me record as GetCurrentUserAsync, but through _http. It reports the binding
    /// as present only when the server's id is non-blank, and UpdatedAt is rendered in the
    /// round-trip "O" format.
    /// </summary>
    public async Task<CompanionTikTokBinding> GetTikTokBindingAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var user = await ReadAsync<AuthUser>(response, cancellationToken).ConfigureAwait(false);
        return new CompanionTikTokBinding(
            !string.IsNullOrWhiteSpace(user.TiktokId),
            user.TiktokId,
            user.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Sends the new id, which may be null, by PATCH. It builds the binding from the user record
    /// the server returns, so the result reflects the stored value rather than the input.
    /// </summary>
    public async Task<CompanionTikTokBinding> UpdateTikTokIdAsync(string token, string? tiktokId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, "/v1/auth/tiktok-id");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new UpdateTikTokIdRequest(tiktokId));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var user = await ReadAsync<AuthUser>(response, cancellationToken).ConfigureAwait(false);
        return new CompanionTikTokBinding(
            !string.IsNullOrWhiteSpace(user.TiktokId),
            user.TiktokId,
            user.UpdatedAt.ToString("O"));
    }

    public async Task<UserFeatures> GetMyFeaturesAsync(string token, string platformAccount, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/external/features/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The platform account header is added only for a non-blank account, trimmed;
        // GetMyCreditStatusAsync below always adds it.
        if (!string.IsNullOrWhiteSpace(platformAccount)) request.Headers.Add("X-RalnoVik-Platform-Account", platformAccount.Trim());
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<UserFeatures>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CreditStatus> GetMyCreditStatusAsync(string token, string account, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/external/credit-status/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null account makes Trim throw before anything is sent.
        request.Headers.Add("X-RalnoVik-Platform-Account", account.Trim());
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<CreditStatus>(response, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Posts the caller's heartbeat payload and returns the server's decision unchanged;
    /// AcquireDesktopSessionAsync builds on this to turn the decision into success or an exception.
    /// </summary>
    public async Task<DesktopHeartbeatDecision> SendDesktopHeartbeatAsync(string token, DesktopHeartbeatRequest input, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/external/desktop/heartbeat");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(input);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<DesktopHeartbeatDecision>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does not go through ReadAsync, so only the status code is checked and the body is ignored. A
    /// non-success status raises HttpRequestException carrying the numeric code.
    /// </summary>
    public async Task SendDesktopOfflineAsync(string token, string sessionId, string reason, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/external/desktop/offline");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { sessionId, reason });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Offline request failed: {(int)response.StatusCode}");
    }

    /// <summary>
    /// Uses one heartbeat as the admission check. "blocked" and "force_logout" become an
    /// AuthApiException with status 409, code 40920 and the server's reason, or a built-in message
    /// when that reason is blank. Any other action except "active", null included, becomes an
    /// AuthProtocolException.
    /// </summary>
    public async Task<DesktopHeartbeatDecision> AcquireDesktopSessionAsync(string token, DesktopHeartbeatRequest input, CancellationToken cancellationToken)
    {
        var heartbeat = await SendDesktopHeartbeatAsync(token, input, cancellationToken).ConfigureAwait(false);
        if (heartbeat.Action is "blocked" or "force_logout")
        {
            throw new AuthApiException(HttpStatusCode.Conflict, 40920, "DESKTOP.ADMISSION_DENIED",
                string.IsNullOrWhiteSpace(heartbeat.Reason) ? "该账号暂时无法登录，请先退出其他设备后重试。" : heartbeat.Reason);
        }

        if (heartbeat.Action != "active")
        {
            throw new AuthProtocolException("无法确认设备登录状态，请稍后重试。");
        }

        return heartbeat;
    }

    /// <summary>
    /// Runs a three-step upload. A begin call reports the file size and hash and receives a target
    /// URL with headers, the file is then streamed there by PUT, and a final complete call closes
    /// the request. If any step throws, the exception propagates and the complete call is never
    /// made.
    /// </summary>
    public async Task UploadDesktopLogAsync(string token, DesktopLogRequestCommand command, string clientId, string filePath, string sha256, CancellationToken cancellationToken)
    {
        // The size is taken before the file is opened, so it describes the file at that moment;
        // FileInfo.Length throws if the file does not exist.
        var size = new FileInfo(filePath).Length;
        using var begin = new HttpRequestMessage(HttpMethod.Post, $"/v1/external/desktop/log-requests/{Uri.EscapeDataString(command.Id)}/upload");
        begin.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        begin.Content = JsonContent.Create(new { clientId, size, sha256 });
        using var beginResponse = await _http.SendAsync(begin, cancellationToken).ConfigureAwait(false);
        var target = await ReadAsync<DesktopLogUploadTarget>(beginResponse, cancellationToken).ConfigureAwait(false);

        await using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Sent through _http, so the default client identification headers go to the upload
            // target as well.
            using var upload = new HttpRequestMessage(HttpMethod.Put, target.UploadUrl) { Content = new StreamContent(stream) };
            // A null header map is treated as empty. Content-Type is parsed into the content
            // headers and throws FormatException on a malformed value. Other names are tried as
            // request headers first and, when the request collection refuses them as content
            // headers, added to the content instead.
            foreach (var header in target.Headers ?? [])
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    upload.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(header.Value);
                else if (!upload.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    upload.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // ResponseHeadersRead lets the call finish once headers arrive, since only the status
            // is checked. The file stream stays open until then because the await is inside its
            // using block.
            using var uploadResponse = await _http.SendAsync(upload, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            uploadResponse.EnsureSuccessStatusCode();
        }

        using var complete = new HttpRequestMessage(HttpMethod.Post, $"/v1/external/desktop/log-requests/{Uri.EscapeDataString(command.Id)}/complete");
        complete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        complete.Content = JsonContent.Create(new { clientId });
        using var completeResponse = await _http.SendAsync(complete, cancellationToken).ConfigureAwait(false);
        completeResponse.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts an error text for a log request id to the fail endpoint and throws on any non-success
    /// status.
    /// </summary>
    public async Task FailDesktopLogUploadAsync(string token, string requestId, string clientId, string error, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/v1/external/desktop/log-requests/{Uri.EscapeDataString(requestId)}/fail");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { clientId, error });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<TikTokBindingPolicy> GetTikTokBindingPolicyAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/external/desktop/tiktok-binding/policy");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<TikTokBindingPolicy>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TikTokBindingChangeRequest> CreateTikTokBindingRequestAsync(string token, string? oldId, string requestedId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/external/desktop/tiktok-binding/requests");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null old id is sent as an empty string, so the field is always present in the body.
        request.Content = JsonContent.Create(new { oldId = oldId ?? string.Empty, requestedId });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<TikTokBindingChangeRequest>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TikTokBindingChangeRequest> GetTikTokBindingRequestAsync(string token, string id, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/v1/external/desktop/tiktok-binding/requests/{Uri.EscapeDataString(id)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<TikTokBindingChangeRequest>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task MarkTikTokBindingAppliedAsync(string token, string id, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/v1/external/desktop/tiktok-binding/requests/{Uri.EscapeDataString(id)}/applied");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // An empty JSON object is the body, and as with the offline call only the status code is
        // checked.
        request.Content = JsonContent.Create(new { });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Binding acknowledgement failed: {(int)response.StatusCode}");
    }

    public async Task<GameAccessDecision> CheckGameTestAccessAsync(string token, string gameKey, string platformAccount, CancellationToken cancellationToken)
    {
        // All three inputs are checked up front, so a null or blank value throws ArgumentException
        // before any network call.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(platformAccount);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/external/games/test-access/check");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-RalnoVik-Platform-Account", platformAccount.Trim());
        request.Content = JsonContent.Create(new { gameKey = gameKey.Trim() });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<GameAccessDecision>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CompanionGameWalletTicket> CreateCompanionGameWalletTicketAsync(string token, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/recharge/web-ticket");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var ticket = await ReadAsync<RechargeWebTicket>(response, cancellationToken).ConfigureAwait(false);
        // The ticket is escaped and placed in the fragment of the checkout address, and the raw
        // ticket is returned alongside the built URL.
        return new CompanionGameWalletTicket($"https://pay.checkout.example/#ticket={Uri.EscapeDataString(ticket.Ticket)}", ticket.Ticket);
    }

    /// <summary>
    /// Converts the server's login data into the app's login model. expiresAt comes from the local
    /// clock at receipt: ExpiresIn 3600 received at 10:00:00Z gives 11:00:00Z in round-trip format.
    /// The roles list is left empty, and the streamer flag is set only when Role equals "streamer",
    /// ignoring case.
    /// </summary>
    private static CompanionLoginData ToCompanionLogin(LoginData login)
    {
        var user = login.User;
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(login.ExpiresIn).ToString("O", CultureInfo.InvariantCulture);
        return new CompanionLoginData(
            login.AccessToken,
            login.TokenType,
            login.ExpiresIn,
            expiresAt,
            user.Username,
            user.Username,
            System.Array.Empty<string>(),
            new CompanionIdentity(user.Id.ToString(CultureInfo.InvariantCulture), user.Username, user.Username, null, new CompanionRoles(string.Equals(user.Role, "streamer", StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Reads the envelope with its data kept as raw JSON, so errors can be checked before the
    /// payload is converted to T. Unreadable JSON or a null body becomes AuthProtocolException.
    /// Next, a non-success HTTP status or a body code other than 0 or 200 becomes AuthApiException,
    /// and only then is a missing or null data field rejected. For example, HTTP 200 with body code
    /// 401 still throws AuthApiException.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ApiResponse<JsonElement>? body;
        try
        {
            // The body is read before the status is checked, so an error response whose body is
            // not JSON surfaces as AuthProtocolException rather than AuthApiException.
            body = await response.Content.ReadFromJsonAsync<ApiResponse<JsonElement>>(cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new AuthProtocolException("认证服务返回了无法识别的数据。", ex);
        }

        if (body == null)
        {
            throw new AuthProtocolException("认证服务返回了空数据。");
        }

        if (!response.IsSuccessStatusCode || (body.Code != 0 && body.Code != 200))
        {
            throw new AuthApiException(response.StatusCode, body.Code, body.ErrorCode, body.Msg);
        }

        if (body.Data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new AuthProtocolException("认证服务响应缺少 data。");
        }

        try
        {
            // The data is read with the same web options as the envelope, so names match alike.
            return body.Data.Deserialize<T>(JsonSerializerOptions.Web) ?? throw new AuthProtocolException("认证服务响应缺少 data。");
        }
        catch (JsonException ex)
        {
            throw new AuthProtocolException("认证服务返回了无法识别的数据。", ex);
        }
    }

    /// <summary>
    /// Disposes the auth client only when it is separate, then the main client; an injected handler
    /// goes with it, since HttpClient(handler) disposes its handler by default.
    /// </summary>
    public void Dispose()
    {
        if (!ReferenceEquals(_authHttp, _http)) _authHttp.Dispose();
        _http.Dispose();
    }
}
