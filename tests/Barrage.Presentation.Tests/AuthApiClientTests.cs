/*
 * Exercises AuthApiClient against ServiceHandler, a scripted HTTP handler that answers each
 * request from a lambda and records every request with its body. Each test can therefore check
 * both what the client sends (URL, headers, JSON body) and how it maps the service's envelope
 * replies to results or exceptions. Replies are built with Ok, which wraps data in a success
 * envelope with code 0, and with User, which renders a user object. Several tests reassign a
 * captured local between calls. The handler lambda reads that local when each request is answered,
 * so one handler can script a series of different replies.
 */
using System.Net;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;

namespace Barrage.Presentation.Tests;

public sealed class AuthApiClientTests
{
    /// <summary>
    /// Passed to every client as its base address; the login test asserts that request URIs are
    /// built on it.
    /// </summary>
    private const string BaseUrl = "https://companion.test";
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The raw string uses two dollar signs, so {{data}} is interpolated and single braces stay
    /// literal JSON. Data is inserted unquoted, so callers pass JSON text, not a string value.
    /// </summary>
    private static string Ok(string data) => $$"""{"code":0,"msg":"ok","error_code":"","data":{{data}}}""";

    /// <summary>
    /// JsonSerializer.Serialize turns a null id into JSON null and a string into a quoted value.
    /// The fixed updated_at carries a +08:00 offset that the binding test expects back unchanged.
    /// </summary>
    private static string User(string role, string? tiktokId = null) =>
        $$"""{"id":7,"username":"anna","role":"{{role}}","tiktok_id":{{JsonSerializer.Serialize(tiktokId)}},"updated_at":"2026-01-02T03:04:05+08:00"}""";

    [Fact]
    public async Task Login_GoesToTheGivenBaseUrl_AndMarksOnlyStreamers()
    {
        // The handler reads role when each request is answered, so reassigning it before the
        // second login makes that reply a viewer.
        var role = "streamer";
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json(Ok($$"""{"access_token":"t1","token_type":"Bearer","expires_in":3600,"user":{{User(role)}}}""")));
        using var client = new AuthApiClient("client-1", "1.2.3", handler, BaseUrl);

        // The account is padded and arrives trimmed in the body, while the password keeps its
        // surrounding spaces, as the body assertion below shows.
        var streamer = await client.LoginAsync("  anna ", " pw ", None);
        role = "viewer";
        var viewer = await client.LoginAsync("anna", "pw", None);

        var (request, body) = handler.Requests[0];
        Assert.Equal(BaseUrl + "/v1/auth/login", request.RequestUri!.AbsoluteUri);
        Assert.Equal("client-1", request.Headers.GetValues("X-Client-Id").Single());
        Assert.Equal("""{"account":"anna","password":" pw "}""", body);
        Assert.Equal("t1", streamer.AccessToken);
        // An expires_in of 3600 seconds gives an expiry about an hour ahead; 59 minutes leaves
        // slack for time spent running the test.
        Assert.True(streamer.ExpiresTime > DateTimeOffset.UtcNow.AddMinutes(59));
        Assert.True(streamer.Identity.Roles.Streamer);
        Assert.False(viewer.Identity.Roles.Streamer);
    }

    [Fact]
    public async Task ServiceErrors_BecomeApiOrProtocolExceptions()
    {
        var answer = """{"code":40101,"msg":"bad password","error_code":"AUTH.INVALID","data":null}""";
        var status = HttpStatusCode.Unauthorized;
        // The lambda captures answer and status, so the tuple assignment further down changes what
        // this same client receives.
        using var client = new AuthApiClient("c", "1", new ServiceHandler((_, _) => ServiceHandler.Json(answer, status)), BaseUrl);

        var error = await Assert.ThrowsAsync<AuthApiException>(() => client.LoginAsync("a", "b", None));
        // The exception carries the HTTP status, the numeric code, error_code and msg taken from
        // the envelope.
        Assert.Equal((HttpStatusCode.Unauthorized, 40101, "AUTH.INVALID", "bad password"), (error.HttpStatus, error.Code, error.ErrorCode, error.Message));

        (answer, status) = ("""{"code":0,"msg":"ok","error_code":""}""", HttpStatusCode.OK);
        // A success envelope with no data field is reported as a protocol error rather than an API
        // error.
        await Assert.ThrowsAsync<AuthProtocolException>(() => client.GetCurrentUserAsync("t", None));
        answer = "<html>";
        // A body that is not JSON at all is also a protocol error.
        await Assert.ThrowsAsync<AuthProtocolException>(() => client.GetCurrentUserAsync("t", None));
    }

    [Fact]
    public async Task AccountReads_SendTokenAndPlatformAccount()
    {
        // Routes by path: me returns a user with a TikTok id, features returns two keys, and any
        // other path gets the credit status.
        var handler = new ServiceHandler((request, _) => ServiceHandler.Json(Ok(request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/me" => User("streamer", "anna.live"),
            "/v1/external/features/me" => """{"account":"acc","feature_keys":["game","camera"]}""",
            _ => """{"account":"acc","credit_enabled":true}"""
        })));
        using var client = new AuthApiClient("c", "1", handler, BaseUrl);

        var user = await client.GetCurrentUserAsync("tok", None);
        // A whitespace-only account sends no platform-account header at all, while the padded
        // account on the credit call arrives trimmed.
        var features = await client.GetMyFeaturesAsync("tok", " ", None);
        var credit = await client.GetMyCreditStatusAsync("tok", " acc ", None);

        // Subject is the numeric id 7 rendered as a string.
        Assert.Equal(("7", "anna", "streamer"), (user!.Subject, user.Username, user.Role));
        Assert.Equal(["game", "camera"], features.FeatureKeys);
        Assert.True(credit.CreditEnabled);
        var requests = handler.Requests;
        // Every request, including the user read, carries the token as a Bearer authorization
        // header.
        Assert.All(requests, r => Assert.Equal("Bearer tok", r.Request.Headers.Authorization!.ToString()));
        Assert.False(requests[1].Request.Headers.Contains("X-RalnoVik-Platform-Account"));
        Assert.Equal("acc", requests[2].Request.Headers.GetValues("X-RalnoVik-Platform-Account").Single());
    }

    [Fact]
    public async Task Data_IsReadIgnoringNameCase_AsTheEnvelopeIs()
    {
        // Both the envelope and data use capitalised names, including Credit_Enabled. The
        // assertion still passes, so names are matched without regard to case.
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json("""{"Code":0,"Msg":"ok","Data":{"Account":"acc","Credit_Enabled":true}}"""));
        using var client = new AuthApiClient("c", "1", handler, BaseUrl);

        var credit = await client.GetMyCreditStatusAsync("tok", "acc", None);

        Assert.Equal(("acc", true), (credit.Account, credit.CreditEnabled));
    }

    [Fact]
    public async Task TikTokBinding_DirectAndByReview()
    {
        // Paths are matched in escaped form, so request id "r 1" appears as r%201. The applied
        // call gets a bare 409 with no envelope.
        var handler = new ServiceHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/me" => ServiceHandler.Json(Ok(User("streamer", " "))),
            "/v1/auth/tiktok-id" => ServiceHandler.Json(Ok(User("streamer", "new.id"))),
            "/v1/external/desktop/tiktok-binding/policy" => ServiceHandler.Json(Ok("""{"mode":"review"}""")),
            "/v1/external/desktop/tiktok-binding/requests/r%201/applied" => new HttpResponseMessage(HttpStatusCode.Conflict),
            _ => ServiceHandler.Json(Ok("""{"id":"r 1","requested_tiktok_id":"new.id","status":"approved"}"""))
        });
        using var client = new AuthApiClient("c", "1", handler, BaseUrl);

        // The user reply carries a blank tiktok_id, which the assertion below reports as not
        // bound.
        var current = await client.GetTikTokBindingAsync("t", None);
        var direct = await client.UpdateTikTokIdAsync("t", "new.id", None);
        var policy = await client.GetTikTokBindingPolicyAsync("t", None);
        // A null old id is sent as an empty string, as the body check on requests[3] shows.
        var created = await client.CreateTikTokBindingRequestAsync("t", null, "new.id", None);
        var polled = await client.GetTikTokBindingRequestAsync("t", created.Id, None);
        // A failing status with no envelope surfaces as HttpRequestException rather than
        // AuthApiException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.MarkTikTokBindingAppliedAsync("t", created.Id, None));

        Assert.False(current.Bound);
        // The +08:00 offset is kept and the time is rendered in round-trip form with seven
        // fraction digits.
        Assert.Equal("2026-01-02T03:04:05.0000000+08:00", current.UpdatedAt);
        Assert.True(direct.Bound);
        Assert.Equal("review", policy.Mode);
        Assert.Equal("approved", polled.Status);
        var requests = handler.Requests;
        // Requests[1] is the direct update, sent as PATCH with only tiktok_id in the body.
        Assert.Equal(HttpMethod.Patch, requests[1].Request.Method);
        Assert.Equal("""{"tiktok_id":"new.id"}""", requests[1].Body);
        Assert.Equal("""{"oldId":"","requestedId":"new.id"}""", requests[3].Body);
    }

    [Fact]
    public async Task GameTestAccess_AndRechargeTicketOpenOnTheRechargeOrigin()
    {
        // Only the web-ticket path returns a ticket; every other path, here the game-test check,
        // returns an allowed access result.
        var handler = new ServiceHandler((request, _) => ServiceHandler.Json(Ok(request.RequestUri!.AbsolutePath == "/v1/recharge/web-ticket"
            ? """{"ticket":"a&b#c","expires_at":"2026-01-01T00:00:00Z"}"""
            : """{"game_id":"g1","mode":"test","allowed":true}""")));
        using var client = new AuthApiClient("c", "1", handler, BaseUrl);

        // Game key and account are both trimmed: the body holds key-1 and the header holds acc.
        var access = await client.CheckGameTestAccessAsync("t", " key-1 ", " acc ", None);
        var ticket = await client.CreateCompanionGameWalletTicketAsync("t", None);

        Assert.True(WebSocketDeliveryPolicy.HasValidKey(access));
        Assert.Equal("""{"gameKey":"key-1"}""", handler.Requests[0].Body);
        Assert.Equal("acc", handler.Requests[0].Request.Headers.GetValues("X-RalnoVik-Platform-Account").Single());
        // The recharge window accepts only its own page's scheme, host and port.
        var checkout = new Uri(ticket.CheckoutUrl);
        // GetLeftPart(Authority) yields scheme, host and port, so this pins the checkout page's
        // origin, which differs from BaseUrl.
        Assert.Equal("https://pay.checkout.example/", checkout.GetLeftPart(UriPartial.Authority) + "/");
        Assert.Equal("a&b#c", ticket.Ticket);
        // An extra &lang=zh-CN is appended to the checkout URL. After WithLanguage with en-US, the
        // fragment holds the ticket escaped (& as %26, # as %23) and lang=en only, so the earlier
        // language is replaced.
        var localized = RechargeLanguageBridge.WithLanguage(new Uri(checkout + "&lang=zh-CN"), "en-US");
        Assert.Equal("#ticket=a%26b%23c&lang=en", localized.Fragment);
        // The tag zh-Hant is sent to the page as zh-TW.
        Assert.Equal("""{"type":"languageChanged","language":"zh-TW"}""", RechargeLanguageBridge.LanguageMessage("zh-Hant"));
        // A blank game key is rejected before any request is made: the count stays at the two
        // earlier requests.
        await Assert.ThrowsAsync<ArgumentException>(() => client.CheckGameTestAccessAsync("t", " ", "acc", None));
        Assert.Equal(2, handler.Requests.Length);
    }

    [Fact]
    public async Task DesktopSession_HeartbeatDecisionsAndOffline()
    {
        // The lambda reads answer per request, so each reassignment below scripts the next
        // heartbeat reply. Paths ending in /offline always get a 502.
        var answer = """{"action":"active","reason":"","force_generation":3,"heartbeat_interval_seconds":30,"log_request":{"id":"log-1"}}""";
        var handler = new ServiceHandler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/offline")
            ? new HttpResponseMessage(HttpStatusCode.BadGateway)
            : ServiceHandler.Json(Ok(answer)));
        using var client = new AuthApiClient("c", "1", handler, BaseUrl);
        // The positional values map to session_id, client_id, tiktok_id, client_version,
        // seen_force_generation and initial, as the body assertion shows.
        var input = new DesktopHeartbeatRequest("s1", "c", "anna", "1", 2, true);

        var active = await client.AcquireDesktopSessionAsync("t", input, None);
        Assert.Equal(("log-1", 3L, 30), (active.LogRequest.Id, active.ForceGeneration, active.HeartbeatIntervalSeconds));
        Assert.Equal("""{"session_id":"s1","client_id":"c","tiktok_id":"anna","client_version":"1","seen_force_generation":2,"initial":true}""", handler.Requests[0].Body);

        answer = """{"action":"blocked","reason":"other device"}""";
        // A blocked action arrives with HTTP 200 but becomes an AuthApiException with status 409,
        // code DESKTOP.ADMISSION_DENIED and the reason as its message.
        var blocked = await Assert.ThrowsAsync<AuthApiException>(() => client.AcquireDesktopSessionAsync("t", input, None));
        Assert.Equal((HttpStatusCode.Conflict, "DESKTOP.ADMISSION_DENIED", "other device"), (blocked.HttpStatus, blocked.ErrorCode, blocked.Message));
        answer = """{"action":"force_logout"}""";
        // A force_logout action is denied the same way, with the same error code.
        Assert.Equal("DESKTOP.ADMISSION_DENIED", (await Assert.ThrowsAsync<AuthApiException>(() => client.AcquireDesktopSessionAsync("t", input, None))).ErrorCode);
        answer = """{"action":"log_request","log_request":{"id":"log-2"}}""";
        // A heartbeat accepts a log_request action and exposes the log request id.
        Assert.Equal("log-2", (await client.SendDesktopHeartbeatAsync("t", input, None)).LogRequest.Id);
        // The same log_request reply is refused as a protocol error when acquiring a session.
        await Assert.ThrowsAsync<AuthProtocolException>(() => client.AcquireDesktopSessionAsync("t", input, None));

        // The offline call still sends its body, using camelCase names unlike the heartbeat,
        // before the 502 raises HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendDesktopOfflineAsync("t", "s1", "exit", None));
        Assert.Equal("""{"sessionId":"s1","reason":"exit"}""", handler.Requests[^1].Body);
    }

    [Fact]
    public async Task LogUpload_BeginsPutsAndCompletes_OrReportsFailure()
    {
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "log text");
        try
        {
            var putStatus = HttpStatusCode.OK;
            // Paths ending in /upload return an upload URL on another host. The PUT to it answers
            // with putStatus, read per request, and anything else (complete and fail) gets a plain
            // 200.
            var handler = new ServiceHandler((request, _) => request.RequestUri!.AbsolutePath switch
            {
                var path when path.EndsWith("/upload") => ServiceHandler.Json(Ok("""{"upload_url":"https://store.test/put/1","expires_at":"2026-01-01T00:00:00Z"}""")),
                "/put/1" => new HttpResponseMessage(putStatus),
                _ => new HttpResponseMessage(HttpStatusCode.OK)
            });
            using var client = new AuthApiClient("c", "1", handler, BaseUrl);
            var command = new DesktopLogRequestCommand("log 1");

            // Upload grants a URL, the file is PUT there, then completion is posted. The hash
            // argument is sent as given.
            await client.UploadDesktopLogAsync("t", command, "c", file, "ab12", None);
            putStatus = HttpStatusCode.Forbidden;
            // With the PUT refused, the call throws and no complete request follows; the failure
            // is then reported through the separate fail call.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadDesktopLogAsync("t", command, "c", file, "ab12", None));
            await client.FailDesktopLogUploadAsync("t", "log 1", "c", "upload refused", None);

            // Log id "log 1" is escaped as log%201 in every path.
            Assert.Equal(
            [
                "POST /v1/external/desktop/log-requests/log%201/upload", "PUT /put/1", "POST /v1/external/desktop/log-requests/log%201/complete",
                "POST /v1/external/desktop/log-requests/log%201/upload", "PUT /put/1", "POST /v1/external/desktop/log-requests/log%201/fail"
            ], handler.Lines);
            // Size 8 is the byte length of "log text".
            Assert.Equal("""{"clientId":"c","size":8,"sha256":"ab12"}""", handler.Requests[0].Body);
            Assert.Equal("log text", handler.Requests[1].Body);
            Assert.Equal("""{"clientId":"c","error":"upload refused"}""", handler.Requests[5].Body);
        }
        finally { File.Delete(file); }
    }
}
