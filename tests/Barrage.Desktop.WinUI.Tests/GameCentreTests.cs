/*
 * Tests the game centre end to end against fake HTTP handlers and a temporary folder: catalogue
 * entries become card data, access is checked before any package is downloaded, and zip and RAR
 * packages are extracted under a per-game folder. The tests also check that an archive entry
 * pointing outside its folder is refused, that a card shows itself busy while access is checked,
 * and that an installed executable is found among running processes. Each test class instance gets
 * its own temporary folder, which Dispose deletes. Each Handler records every request path, so
 * tests can assert which endpoints were called and how many times.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI.Tests;

public class GameCentreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh empty folder.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private static readonly GameCatalogItem Duel = new(
        "g1", "Duel", "party", "Studio", string.Empty, "1.2", "duel.exe",
        new Uri("https://cdn.test.example/duel.zip"), null!, null!);

    /// <summary>
    /// Deletes the folder recursively; a game process still running from it on Windows would block
    /// this, which is why the process test kills its game first.
    /// </summary>
    public void Dispose() => _folder.Delete(true);

    [Fact]
    public async Task CatalogueBecomesCardsWithComingSoonAndInternalTestEntries()
    {
        const string catalog = """
            {"code":"OK","msg":"ok","data":[
            {"id":"g1","vendor_name":"Studio","name":"Duel","category":"party","status":"published","version":"1.2","executable_name":"duel.exe","main_image_url":"https://cdn.test.example/duel.png","download_url":"https://cdn.test.example/duel.zip","documentation_url":"","external_site_url":""},
            {"id":"g2","vendor_name":"Studio","name":"Soon","category":"","status":"coming_soon","version":null,"executable_name":null,"main_image_url":"","download_url":null,"documentation_url":"","external_site_url":null},
            {"id":"g3","vendor_name":"Lab","name":"Beta","category":"party","status":"internal_test","version":"0.1","executable_name":"beta.exe","main_image_url":"https://cdn.test.example/beta.png","download_url":"https://cdn.test.example/beta.rar","documentation_url":"https://docs.test.example/beta","external_site_url":"","preview_enabled":true}]}
            """;
        // Every request gets the same catalogue reply, and the handler records each path that was
        // asked for.
        var handler = new Handler(_ => Json(catalog));
        using var provider = new CloudGameCatalogProvider(new GameCatalogClient("token", "account", handler));

        var games = await provider.GetGamesAsync(CancellationToken.None);

        // The provider makes exactly one request for the whole list.
        Assert.Equal("/v1/external/games/catalog", Assert.Single(handler.Paths));
        Assert.Equal(["g1", "g2", "g3"], games.Select(game => game.Id));
        // The first card's Description comes from vendor_name, and its cover comes from
        // main_image_url.
        Assert.Equal(("Studio", "duel.exe", "https://cdn.test.example/duel.png", false, false),
            (games[0].Description, games[0].ExecutableName, games[0].CoverImage, games[0].IsComingSoon, games[0].IsInternalTest));
        // An empty category comes back as "uncategorized", and an empty image gives an empty cover
        // string. The coming_soon status sets IsComingSoon.
        Assert.Equal(("uncategorized", string.Empty, true, false),
            (games[1].Category, games[1].CoverImage, games[1].IsComingSoon, games[1].IsInternalTest));
        // The internal_test status and the preview_enabled flag map to separate properties, and
        // the documentation link is parsed into a Uri.
        Assert.Equal((true, true, "https://docs.test.example/beta"),
            (games[2].IsInternalTest, games[2].PreviewEnabled, games[2].DocumentationUrl.AbsoluteUri));
    }

    [Fact]
    public async Task RefusedAccessDownloadsNothing()
    {
        // This download handler would succeed, so an empty Paths list below proves no download was
        // attempted.
        var download = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        using var provider = new CloudGamePackageProvider(
            new GameCatalogClient("token", "account", new Handler(_ => Access(false))),
            new StreamingGamePackageProvider(_folder.FullName, download));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            provider.GetPackageAsync(Duel, new LatestProgress(), CancellationToken.None));
        // A refused access check must stop the flow before the package endpoint is touched.
        Assert.Empty(download.Paths);
    }

    [Fact]
    public async Task AllowedPackageIsDownloadedAndInstalledWithItsExecutableFound()
    {
        // The executable sits two folders deep, so the installer's executable search must look
        // past the archive root.
        var package = Zip(("Duel/bin/duel.exe", [1, 2, 3]), ("Duel/readme.txt", Encoding.UTF8.GetBytes("hi")));
        var access = new Handler(_ => Access(true));
        using var provider = new CloudGamePackageProvider(
            new GameCatalogClient("token", "account", access),
            new StreamingGamePackageProvider(Path.Combine(_folder.FullName, "packages"),
                new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) })));
        var installer = new GameInstaller(Path.Combine(_folder.FullName, "games"));
        var progress = new LatestProgress();

        var path = await provider.GetPackageAsync(Duel, progress, CancellationToken.None);
        // Fetching the package does not install it; only InstallAsync does.
        Assert.False(installer.IsInstalled(Duel));
        await installer.InstallAsync(Duel, path, progress, CancellationToken.None);

        // Access is checked once, on a path built from the game id.
        Assert.Equal("/v1/external/games/g1/access", Assert.Single(access.Paths));
        Assert.EndsWith(".zip", path);
        Assert.True(installer.IsInstalled(Duel));
        // IsInstalled also compares the version, so a newer catalogue version counts as not
        // installed.
        Assert.False(installer.IsInstalled(Duel with { Version = "1.3" }));
        // Archive paths are kept below games/<game id>.
        Assert.True(File.Exists(Path.Combine(_folder.FullName, "games", "g1", "Duel", "bin", "duel.exe")));
        // After installing, the last progress value that can be taken is 100.
        Assert.True(progress.TryTake(out var percent) && percent == 100);
    }

    [Fact]
    public async Task RarPackageIsInstalled()
    {
        // A RAR 4 archive with stored (uncompressed) entries Duel/bin/duel.exe (01 02 03) and
        // Duel/readme.txt ("hi"); no library here writes RAR.
        var package = Path.Combine(_folder.FullName, "duel.rar");
        // The bytes are written to a .rar file, and installing it must produce the same files as
        // the zip test.
        File.WriteAllBytes(package, Convert.FromBase64String(
            "UmFyIRoHAM+QcwAADQAAAAAAAAA+xnQAgDEAAwAAAAMAAAADHYC8VQAAjloUMBEApIEAAER1ZWwvYmluL2R1ZWwuZXhlAQIDAg90AIAvAAIAAAACAAAAA6wqk9gAAI5aFDAPAKSBAABEdWVsL3JlYWRtZS50eHRoacQ9ewBABwA="));
        var installer = new GameInstaller(Path.Combine(_folder.FullName, "games"));

        await installer.InstallAsync(Duel, package, new LatestProgress(), CancellationToken.None);

        Assert.True(installer.IsInstalled(Duel));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_folder.FullName, "games", "g1", "Duel", "bin", "duel.exe")));
    }

    [Fact]
    public async Task PackageEscapingItsFolderIsRefused()
    {
        var package = Path.Combine(_folder.FullName, "evil.zip");
        // The second entry climbs two levels up, so extracting it as-is would write outside the
        // game's folder.
        File.WriteAllBytes(package, Zip(("duel.exe", [1]), ("../../evil.txt", [2])));
        var installer = new GameInstaller(Path.Combine(_folder.FullName, "games"));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            installer.InstallAsync(Duel, package, new LatestProgress(), CancellationToken.None));

        // The failed install must not leave the game marked as installed.
        Assert.False(installer.IsInstalled(Duel));
        // The escaping file must not exist anywhere under the temporary folder.
        Assert.Empty(Directory.GetFiles(_folder.FullName, "evil.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void CardIsBusyAndCancellableWhileAccessIsChecked()
    {
        var card = new GameCardViewModel(Duel);

        // Validating is the stage in which access is being checked.
        card.SetStage(GameCardState.Validating, 0, "checking");

        Assert.True(card.IsBusy);
        Assert.Equal(Visibility.Visible, card.CancelVisibility);
    }

    [Fact]
    public async Task StartedInstalledExecutableIsFoundAmongRunningGames()
    {
        // A copy of a system program that waits stands in for the game.
        var (program, arguments) = OperatingSystem.IsWindows()
            ? (Path.Combine(Environment.SystemDirectory, "PING.EXE"), "-n 30 127.0.0.1")
            : ("/bin/sleep", "30");
        var package = Path.Combine(_folder.FullName, "duel.zip");
        // The waiting system program is packed under the name the catalogue expects, at the
        // archive root.
        File.WriteAllBytes(package, Zip(("duel.exe", File.ReadAllBytes(program))));
        var installer = new GameInstaller(Path.Combine(_folder.FullName, "games"));
        await installer.InstallAsync(Duel, package, new LatestProgress(), CancellationToken.None);
        // A root-level entry lands directly in games/g1.
        var executable = Path.Combine(_folder.FullName, "games", "g1", "duel.exe");
        // The program is re-marked as executable so it can be started on Unix.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var game = Process.Start(executable, arguments);
        // Declared outside the try so that the finally block can dispose any process handles
        // found, even when an assertion fails.
        var running = Array.Empty<RunningInstalledGame>();
        try
        {
            // The installer must find exactly this process, matched to g1 and to the started
            // process id.
            running = installer.FindRunningGames().ToArray();
            var found = Assert.Single(running);
            Assert.Equal(("g1", game.Id), (found.GameId, found.Process.Id));
        }
        finally
        {
            // Kills the game and waits up to five seconds so the folder can be deleted in Dispose.
            game.Kill();
            game.WaitForExit(5000);
            foreach (var entry in running)
                entry.Process.Dispose();
        }
    }

    /// <summary>
    /// Builds an in-memory zip from name and byte pairs.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is closed before ToArray is called, so the zip's central directory is
        // already written into the stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(bytes);
            }
        }
        return memory.ToArray();
    }

    private static HttpResponseMessage Json(string json)
        => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The raw string uses three dollar signs, so single braces stay literal JSON and only the
    /// triple-braced allowed flag is interpolated.
    /// </summary>
    private static HttpResponseMessage Access(bool allowed)
        => Json($$$"""{"code":0,"msg":"","error_code":"","data":{"game_id":"g1","mode":"standard","allowed":{{{(allowed ? "true" : "false")}}}}}""");

    /// <summary>
    /// A fake transport that logs each request's path and answers synchronously with whatever the
    /// given function returns.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(respond(request));
        }
    }
}
