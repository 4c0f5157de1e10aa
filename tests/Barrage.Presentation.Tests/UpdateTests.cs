/*
 * Checks the update path: StartupUpdateCoordinator fetches a manifest and compares its version
 * with the running 1.2.3, and UpdateClient downloads an installer, checks its size and SHA-256
 * against the manifest, and reports progress. Every HTTP call goes to a private Handler that
 * answers from a lambda. Installers are written to a per-test temporary folder that Dispose
 * deletes if it exists.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Barrage.Desktop.Presentation.Updates;

namespace Barrage.Presentation.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// 200,000 random bytes, large enough that the test expects at least one progress report before
    /// the end.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Tests that only check the manifest never create the folder.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Theory]
    [InlineData("1.3.0", false, UpdateCheckKind.Normal)]
    [InlineData("1.2.10", true, UpdateCheckKind.Mandatory)]
    [InlineData("1.2.3.0", true, UpdateCheckKind.None)]
    [InlineData("1.2.2", true, UpdateCheckKind.None)]
    public async Task CheckComparesTheManifestVersionWithTheRunningOne(string offered, bool mandatory, UpdateCheckKind expected)
    {
        var manifest = JsonSerializer.Serialize(new { version = offered, installerUrl = "https://127.0.0.1/setup.exe", installerSize = 1, installerSha256 = "00", mandatory, notesEn = "notes" });
        var result = await CheckAsync(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) });
        Assert.Equal(expected, result.Kind);
        // The manifest comes back with its notes even when no update is offered.
        Assert.Equal("notes", result.Manifest?.NotesEn);
    }

    [Fact]
    public async Task FailingFetchIsFailed()
    {
        // A 500 from the manifest fetch is reported as Failed, not thrown.
        var result = await CheckAsync(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        Assert.Equal(UpdateCheckKind.Failed, result.Kind);
    }

    [Fact]
    public async Task DownloadSavesAVerifiedExeUnderTheFolder()
    {
        var reports = new Recorder();
        var path = await new UpdateClient(Serve()).DownloadAsync(Manifest(Installer.Length, SHA256.HashData(Installer)), _directory, reports, CancellationToken.None);
        Assert.EndsWith(".exe", path);
        Assert.Equal(Path.GetFullPath(_directory), Path.GetDirectoryName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // At least one report before verification shows partial progress against the total; the
        // last report is the completed, verified one.
        Assert.Contains(reports.All, report => !report.IsVerifying && report.BytesReceived < Installer.Length && report.TotalBytes == Installer.Length);
        Assert.Equal(new UpdateDownloadProgress(Installer.Length, Installer.Length, true), reports.All[^1]);
    }

    /// <summary>
    /// A wrong hash with the right size, or the right hash with a size off by one either way: each
    /// must fail.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(-1, true)]
    [InlineData(1, true)]
    public async Task DownloadRefusesSizeOrHashMismatch(int sizeDelta, bool goodHash)
    {
        var hash = SHA256.HashData(goodHash ? Installer : [1]);
        var download = new UpdateClient(Serve()).DownloadAsync(Manifest(Installer.Length + sizeDelta, hash), _directory, null, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => download);
        // A refused installer leaves no file in the folder.
        Assert.Empty(Directory.GetFiles(_directory));
    }

    private static Task<UpdateCheckResult> CheckAsync(Func<HttpRequestMessage, HttpResponseMessage> respond) =>
        new StartupUpdateCoordinator(new UpdateClient(new HttpClient(new Handler(respond))), new Uri("https://127.0.0.1/manifest.json"), "1.2.3")
            .CheckOnceAsync(CancellationToken.None);

    private static HttpClient Serve() => new(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) }));

    /// <summary>
    /// Convert.ToHexString gives the hash as uppercase hex.
    /// </summary>
    private static UpdateManifest Manifest(long size, byte[] hash) => new("2.0.0", "https://127.0.0.1/setup.exe", size, Convert.ToHexString(hash));

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(respond(request));
    }

    private sealed class Recorder : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> All { get; } = [];

        public void Report(UpdateDownloadProgress value) => All.Add(value);
    }
}
