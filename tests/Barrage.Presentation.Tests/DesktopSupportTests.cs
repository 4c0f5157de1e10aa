/*
 * Covers desktop support pieces: the marketing notice client, the profile upload, health alerts
 * written into the diagnostics zip, atomic language settings and staging of the camera DLL update.
 * Each instance creates its own temporary directory and Dispose deletes it recursively. Because
 * xUnit makes a new instance for each test, files written under _directory never reach another
 * test.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;

namespace Barrage.Presentation.Tests;

public sealed class DesktopSupportTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _directory = Directory.CreateTempSubdirectory("desktop-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// A 64-character id; image request paths are recognised by ending with it.
    /// </summary>
    private static readonly string ImageId = new('c', 64);

    [Fact]
    public async Task MarketingNotice_ReadsValidNoticesAndBoundedImages()
    {
        // A 204 with an empty body yields no notice.
        var (status, answer) = (HttpStatusCode.NoContent, "");
        // The image is one byte over 1 MiB, which GetImageAsync rejects with InvalidDataException.
        var image = new byte[1024 * 1024 + 1];
        // The lambda reads image and answer per request, so the reassignments below change later
        // replies.
        var handler = new ServiceHandler((request, _) => request.RequestUri!.AbsolutePath.EndsWith(ImageId)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(image) }
            : ServiceHandler.Json(answer, status));
        using var client = new MarketingNoticeClient(handler);

        Assert.Null(await client.GetAsync(None));
        (status, answer) = (HttpStatusCode.OK, """{"revision":"r1","title":"Hello","body":"News"}""");
        Assert.Equal(new MarketingNotice("r1", "Hello", "News"), await client.GetAsync(None));
        answer = $$"""{"revision":"r2","title":"","body":"","images":[{"id":"{{ImageId}}","width":800,"height":600}]}""";
        var withImage = await client.GetAsync(None);
        Assert.Equal("r2", withImage!.Revision);
        // Raising the width to 9000 makes the whole notice come back as null.
        answer = answer.Replace("800", "9000");
        Assert.Null(await client.GetAsync(None));
        // An empty revision also yields no notice.
        answer = """{"revision":"","title":"Hello","body":"News"}""";
        Assert.Null(await client.GetAsync(None));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetImageAsync(withImage!.Images![0], None));
        image = [1, 2, 3];
        Assert.Equal([1, 2, 3], await client.GetImageAsync(withImage!.Images![0], None));
        Assert.EndsWith("/api/operations/v1/public/game-notice/images/" + ImageId, handler.Requests[^1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task ProfileUpload_PutsTheTikTokProfile()
    {
        var status = HttpStatusCode.OK;
        var handler = new ServiceHandler((_, _) => new HttpResponseMessage(status));
        using var client = new DesktopProfileClient(handler);

        // A null nickname is sent as an empty string, as the body assertion shows.
        await client.SaveAsync("tok", "anna", null!, "QUJD");
        status = HttpStatusCode.InternalServerError;
        // A 500 reply surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SaveAsync("tok", "anna", "Anna", "QUJD"));

        var (request, body) = handler.Requests[0];
        Assert.Equal("PUT /api/operations/v1/client/tiktok-profile Bearer tok", $"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization}");
        Assert.Equal("""{"tiktokId":"anna","nickname":"","avatar":"QUJD"}""", body);
    }

    [Fact]
    public async Task HealthAlert_ReachesTheDiagnosticsArchive_WithRedactedLogTails()
    {
        // One pending upload is queued so that the outbox diagnostics passed as Billing are
        // non-empty.
        var outbox = new GiftUploadOutbox(Path.Combine(_directory, "gift-upload.db"));
        await outbox.EnqueueAsync("c1", "key-a", """{"request_id":"c1"}""", None);
        var uploads = await outbox.GetDiagnosticsAsync(None);
        // Health builds the nested snapshot the monitor reads; only the drop counter varies
        // between calls.
        object Health(long dropped) => new
        {
            Runtime = new
            {
                Workspace = new { PipelineDepth = 5, DecodeLoopError = "decode failed", PublishLoopError = (string?)null },
                LocalSockets = new[] { new { Dropped = dropped, QueueDepth = 800L, SocketSendAgeMs = 31_000L } },
                Live = true,
                GameId = "g1"
            },
            Billing = uploads,
            PendingGameGifts = new { Count = 1000, OldestCreatedAt = DateTimeOffset.UtcNow.ToString("O") }
        };
        var monitor = new DesktopHealthMonitor();
        // Evaluation is done 11 minutes ahead so that the age-based alerts fire.
        var later = DateTimeOffset.UtcNow.AddMinutes(11);

        // The result also names the non-null loop error, DecodeLoopError, while the null
        // PublishLoopError gives none.
        var alerts = monitor.Evaluate(Health(1), 100, null, later);
        Assert.Equal(["DecodeLoopError", "billing-pending-too-long", "disk-low", "game-send-backlog", "game-send-dropped", "game-send-stalled",
            "gift-replay-backlog", "gift-replay-pending-too-long", "live-event-idle"], alerts.Order(StringComparer.Ordinal));
        // The drop counter is cumulative: an unchanged total raises no new drop alert.
        Assert.DoesNotContain("game-send-dropped", monitor.Evaluate(Health(1), -1, later, later));

        var logs = Directory.CreateDirectory(Path.Combine(_directory, "logs")).FullName;
        // 20,000 filler lines make the workspace log large enough that only its tail is archived.
        var filler = string.Concat(Enumerable.Repeat("2026-01-01T00:00:00Z filler line for the tail\n", 20_000));
        File.WriteAllText(Path.Combine(logs, "workspace.log"), filler + "2026-01-02T00:00:00Z login token=abc123 Bearer xyz789\n");
        File.WriteAllText(Path.Combine(logs, "gift-diagnostic.log"), "2026-01-02T00:00:00Z gift ok\n");
        File.WriteAllText(Path.Combine(_directory, "AlvaZo-installer-1.log"), "installer ok\n");
        // The installer log is dated an hour back; it is still archived as the third log.
        File.SetLastWriteTimeUtc(Path.Combine(_directory, "AlvaZo-installer-1.log"), DateTime.UtcNow.AddHours(-1));
        // The health snapshot includes a password field, so its redaction can be checked in
        // health.json.
        DesktopDiagnosticArchive.UpdateHealth(new { alerts, password = "hunter2" });
        var zip = Path.Combine(_directory, "support.zip");

        DesktopDiagnosticArchive.Create(zip, logs, _directory);

        using var archive = ZipFile.OpenRead(zip);
        string Read(string name) { using var reader = new StreamReader(archive.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
        // Logs are numbered in archive order: gift diagnostic, workspace, then installer.
        Assert.Equal(["health.json", "logs/00-gift-diagnostic.log", "logs/01-workspace.log", "logs/02-AlvaZo-installer-1.log", "manifest.json"],
            archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        var tail = Read("logs/01-workspace.log");
        Assert.True(tail.Length < filler.Length);
        // The truncated tail still begins at the start of a whole filler line.
        Assert.StartsWith("2026-01-01T00:00:00Z filler", tail);
        // Values after token= and Bearer are replaced with [redacted].
        Assert.EndsWith("login token=[redacted] Bearer [redacted]\n", tail);
        var health = Read("health.json");
        Assert.Contains("billing-pending-too-long", health);
        Assert.Contains("\"password\":\"[redacted]\"", health);
        using var manifest = JsonDocument.Parse(Read("manifest.json"));
        var workspace = manifest.RootElement.GetProperty("entries").EnumerateArray().Single(e => e.GetProperty("path").GetString() == "logs/01-workspace.log");
        // The manifest flags the workspace entry as truncated and does not list it as missing.
        Assert.True(workspace.GetProperty("truncated").GetBoolean());
        Assert.DoesNotContain("workspace.log", manifest.RootElement.GetProperty("optionalMissing").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task LanguageSettings_SavedAtomicallyAndReadBack()
    {
        // The settings subdirectory does not exist yet, so saving must create it.
        var path = Path.Combine(_directory, "settings", LocalizationSettings.FileName);

        // The second save overwrites the first.
        await LocalizationSettings.SaveAtomicallyAsync(path, AppLanguages.Get(AppLanguage.Arabic));
        await LocalizationSettings.SaveAtomicallyAsync(path, AppLanguages.Resolve("en-US"));

        Assert.Equal("en", LocalizationSettings.ParseLanguageTag(File.ReadAllText(path)));
        // Only the settings file remains, so no temporary file is left beside it.
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
        // A non-string language value or broken JSON yields null.
        Assert.Null(LocalizationSettings.ParseLanguageTag("{\"language\":5}"));
        Assert.Null(LocalizationSettings.ParseLanguageTag("{broken"));
    }

    [Fact]
    public void CameraUpdate_StagesByHashAndRefusesAChangedCopy()
    {
        var package = Path.Combine(_directory, "camera.dll");
        File.WriteAllBytes(package, [1, 2, 3, 4]);
        var root = Path.Combine(_directory, "staging");

        // The copy is staged under a folder named by the package's SHA-256 hex, with a fixed DLL
        // file name.
        var staged = CameraUpdateFiles.Stage(package, root);

        Assert.Equal(Path.Combine(root, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))), "AlvaZo.VirtualCamera.DirectShow.dll"), staged);
        Assert.True(CameraUpdateFiles.Matches(staged, package));
        // Staging the same package again returns the same path.
        Assert.Equal(staged, CameraUpdateFiles.Stage(package, root));
        File.WriteAllBytes(staged, [9]);
        // Once the staged copy is altered, staging refuses with IOException.
        Assert.Throws<IOException>(() => CameraUpdateFiles.Stage(package, root));
        // A null or missing staged path never matches.
        Assert.False(CameraUpdateFiles.Matches(null, package));
        Assert.False(CameraUpdateFiles.Matches(Path.Combine(root, "missing.dll"), package));
    }
}
