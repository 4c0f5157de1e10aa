/*
 * Drives DesktopSessionService against an in-memory HTTP handler that answers every AuthApiClient
 * request from a per-test lambda, so no network is used. Each test records the request bodies the
 * handler sees, then waits, for at most fifteen seconds, for a TaskCompletionSource that the
 * handler or a session callback sets. It then asserts on what was recorded. The tests cover the
 * heartbeat loop and its single offline notice, uploading a log archive when the server asks for
 * one, and the server ending or refusing a session.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Tests;

public class DesktopSessionServiceTests
{
    /// <summary>
    /// Upper bound on each wait, so a session that never reaches the handler or its callbacks fails
    /// the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task ActiveSessionKeepsBeatingAtTheServersIntervalAndGoesOfflineOnce()
    {
        var beats = new List<(DateTime At, JsonElement Body)>();
        var offline = new List<JsonElement>();
        var thirdBeat = new TaskCompletionSource();
        using var auth = Client((request, body) =>
        {
            // Heartbeats can arrive while the test thread reads the list, so it is locked. Every
            // reply sets a one-second interval and generation 7, which later beats are expected to
            // echo.
            if (request.RequestUri!.AbsolutePath.EndsWith("/offline")) offline.Add(Json(body));
            else lock (beats)
            {
                beats.Add((DateTime.UtcNow, Json(body)));
                if (beats.Count == 3) thirdBeat.TrySetResult();
            }
            return Ok(new { action = "active", reason = "", force_generation = 7, heartbeat_interval_seconds = 1 });
        });
        var session = Session(auth, _ => { }, () => { }, _ => Task.CompletedTask);

        await session.AcquireAsync(CancellationToken.None);
        await thirdBeat.Task.WaitAsync(Bound);
        await session.EndAsync("token", "app_closed");
        await session.EndAsync("token", "app_closed");
        // Copies the list under the lock so the asserts below read a snapshot that no later
        // handler call can change.
        lock (beats) beats = beats.ToList();

        Assert.True(Guid.TryParseExact(session.SessionId, "D", out _));
        Assert.All(beats, beat => Assert.Equal(session.SessionId, beat.Body.GetProperty("session_id").GetString()));
        Assert.Equal(["client-1", "tiktok-1", "1.2.3"], new[] { "client_id", "tiktok_id", "client_version" }.Select(name => beats[1].Body.GetProperty(name).GetString()));
        Assert.Equal([true, false, false], beats.Take(3).Select(beat => beat.Body.GetProperty("initial").GetBoolean()));
        // The first beat reports generation 0 because no reply has been seen yet; the next two
        // echo the 7 from the previous reply.
        Assert.Equal([0L, 7L, 7L], beats.Take(3).Select(beat => beat.Body.GetProperty("seen_force_generation").GetInt64()));
        // With a one-second server interval, each gap between consecutive beats must be at least
        // 900 ms.
        Assert.All(beats.Zip(beats.Skip(1)), pair => Assert.True(pair.Second.At - pair.First.At >= TimeSpan.FromMilliseconds(900)));
        // EndAsync was called twice above, yet exactly one offline notice is expected.
        var notice = Assert.Single(offline);
        Assert.Equal(session.SessionId, notice.GetProperty("sessionId").GetString());
        Assert.Equal("app_closed", notice.GetProperty("reason").GetString());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LogRequestUploadsTheArchiveWithItsSizeAndHashOrReportsTheFailure(bool failUpload)
    {
        var logs = Directory.CreateTempSubdirectory();
        try
        {
            File.WriteAllText(Path.Combine(logs.FullName, "workspace.log"), "2026-01-01T00:00:00Z [auth] signed in\n");
            JsonElement? begin = null;
            byte[]? uploaded = null;
            var finished = new TaskCompletionSource<string>();
            using var auth = Client((request, body) =>
            {
                var path = request.RequestUri!.AbsolutePath;
                // A 600-second interval keeps a second beat from arriving during the test, and
                // log_request asks for one upload with id r1.
                if (path.EndsWith("/heartbeat"))
                    return Ok(new { action = "active", reason = "", force_generation = 0, heartbeat_interval_seconds = 600, log_request = new { id = "r1" } });
                if (path.EndsWith("/upload"))
                {
                    begin = Json(body);
                    return Ok(new { upload_url = "http://127.0.0.1/blob/r1", headers = new Dictionary<string, string> { ["Content-Type"] = "application/zip" }, expires_at = DateTimeOffset.UtcNow.AddMinutes(5) });
                }
                // The blob upload succeeds or answers 500, per the theory argument. Any other path
                // is taken as the final report, which ends the wait.
                if (path == "/blob/r1")
                {
                    uploaded = body;
                    return new HttpResponseMessage(failUpload ? HttpStatusCode.InternalServerError : HttpStatusCode.OK);
                }
                finished.TrySetResult(path);
                return Ok(new { });
            });
            var session = Session(auth, _ => { }, () => { }, _ => Task.CompletedTask, logs.FullName);

            await session.AcquireAsync(CancellationToken.None);
            var last = await finished.Task.WaitAsync(Bound);
            session.Dispose();

            Assert.Equal(failUpload ? "/v1/external/desktop/log-requests/r1/fail" : "/v1/external/desktop/log-requests/r1/complete", last);
            Assert.NotNull(uploaded);
            // The size and lowercase hex SHA-256 sent when the upload starts must match the bytes
            // that reached the blob URL.
            Assert.Equal(uploaded.Length, begin!.Value.GetProperty("size").GetInt64());
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(uploaded)), begin.Value.GetProperty("sha256").GetString());
        }
        finally
        {
            logs.Delete(true);
        }
    }

    [Theory]
    [InlineData("force_logout")]
    [InlineData("blocked")]
    public async Task ServerEndsTheSessionWithItsReason(string action)
    {
        var beats = 0;
        // The first beat, sent by AcquireAsync, is active. Every later beat carries the theory's
        // action with reason "signed in elsewhere".
        using var auth = Client((_, _) => Interlocked.Increment(ref beats) == 1
            ? Ok(new { action = "active", reason = "", force_generation = 0, heartbeat_interval_seconds = 1 })
            : Ok(new { action, reason = "signed in elsewhere", force_generation = 3, heartbeat_interval_seconds = 1 }));
        ProcessStartInfo? started = null;
        var ended = new TaskCompletionSource<string>();
        var session = Session(auth, info => started = info, () => ended.TrySetResult("exit"), reason => { ended.TrySetResult(reason); return Task.CompletedTask; });

        await session.AcquireAsync(CancellationToken.None);
        var outcome = await ended.Task.WaitAsync(Bound);
        await session.EndAsync("token", "app_closed");

        // For blocked, the reason goes to the blocked callback and no process starts. For
        // force_logout, exit is called and the updater starts with an exit notice naming this
        // process.
        if (action == "blocked")
        {
            Assert.Equal("signed in elsewhere", outcome);
            Assert.Null(started);
        }
        else
        {
            Assert.Equal("exit", outcome);
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Updater", "Barrage.Updater.exe"), started!.FileName);
            Assert.Equal(["--exit-notice", Environment.ProcessId.ToString(CultureInfo.InvariantCulture), "signed in elsewhere"], started.ArgumentList);
        }
        // Only heartbeats reached the server: no offline after the server ended the session.
        Assert.Equal(2, beats);

        // When the server answers the very first beat with either action, AcquireAsync is expected
        // to throw code 40920 with the server's reason as its message.
        using var refusing = Client((_, _) => Ok(new { action, reason = "signed in elsewhere", force_generation = 3, heartbeat_interval_seconds = 1 }));
        var refusal = await Assert.ThrowsAsync<AuthApiException>(() => Session(refusing, _ => { }, () => { }, _ => Task.CompletedTask).AcquireAsync(CancellationToken.None));
        Assert.Equal((40920, "signed in elsewhere"), (refusal.Code, refusal.Message));
    }

    /// <summary>
    /// Builds the service with fixed client id, version, token and tiktok id values, which the
    /// first test finds in the heartbeat body. The remaining arguments are the callbacks each test
    /// observes.
    /// </summary>
    private static DesktopSessionService Session(AuthApiClient auth, Action<ProcessStartInfo> startProcess, Action exit, Func<string, Task> blocked, string? logRoot = null) =>
        new(auth, "client-1", "1.2.3", _ => Task.FromResult("token"), () => "tiktok-1", blocked, exit, startProcess, logRoot);

    private static AuthApiClient Client(Func<HttpRequestMessage, byte[], HttpResponseMessage> answer) =>
        new("client-1", "1.2.3", new Server(answer), "http://127.0.0.1/");

    /// <summary>
    /// Wraps data in the envelope the client reads, with code 0 for success.
    /// </summary>
    private static HttpResponseMessage Ok(object data) =>
        new(HttpStatusCode.OK) { Content = JsonContent.Create(new { code = 0, msg = "ok", error_code = "", data }) };

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays usable after the handler
    /// returns.
    /// </summary>
    private static JsonElement Json(byte[] body) => JsonDocument.Parse(body).RootElement.Clone();

    private sealed class Server(Func<HttpRequestMessage, byte[], HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Hands the lambda the request and its body bytes, or an empty array when there is no
        /// content.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request, request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken));
    }
}
