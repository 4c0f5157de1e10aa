/*
 * Exercises the desktop client's network services against a ServiceHandler that records each
 * request and answers from a lambda, so no real server is touched. The tests cover the coin
 * balance read and its wallet errors, the balance projection policy, the game catalog with its
 * token refresh and URL checks, the per-game download access check, and the streaming package
 * download. For that download they check the short-body retry and the ranged resume. Package files
 * land in a temporary folder that Dispose removes recursively.
 */
using System.Net;
using System.Net.Http.Headers;
using Barrage.Desktop.Presentation;

namespace Barrage.Presentation.Tests;

public sealed class GameServiceTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each test instance gets its own fresh temporary folder, so package files from one test never
    /// count in another's file assertions.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("packages-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task CoinBalance_ReadsTheWalletAndItsErrors()
    {
        // The balance is 2^53 + 1, which a double cannot hold exactly, so the equality fails if
        // the client reads the number through floating point. The handler's lambda captures status
        // and answer, so reassigning them later changes what the next request gets.
        var (status, answer) = (HttpStatusCode.OK, """{"code":"OK","msg":"","data":{"balance":9007199254740993}}""");
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json(answer, status));
        using var client = new CoinApiClient(handler, "https://wallet.test");

        Assert.Equal(9007199254740993, await client.GetBalanceAsync("tok", None));
        // Checks that the client builds the balance path on the base address and sends the token
        // as a Bearer authorization.
        Assert.Equal("GET https://wallet.test/v1/coins/me/balance Bearer tok",
            $"{handler.Requests[0].Request.Method} {handler.Requests[0].Request.RequestUri} {handler.Requests[0].Request.Headers.Authorization}");

        (status, answer) = (HttpStatusCode.PaymentRequired, """{"code":"COIN.INSUFFICIENT","msg":"no coins"}""");
        // A 402 with an error envelope must surface the server's code and msg on CoinApiException,
        // not a generic HTTP failure.
        var error = await Assert.ThrowsAsync<CoinApiException>(() => client.GetBalanceAsync("tok", None));
        Assert.Equal((HttpStatusCode.PaymentRequired, "COIN.INSUFFICIENT", "no coins"), (error.HttpStatus, error.Code, error.Message));
        (status, answer) = (HttpStatusCode.OK, """{"code":"OK","msg":"","data":{"balance":1.5}}""");
        // A fractional balance and a non-JSON body are both protocol errors, kept apart from the
        // envelope errors above.
        await Assert.ThrowsAsync<CoinProtocolException>(() => client.GetBalanceAsync("tok", None));
        answer = "<html>";
        await Assert.ThrowsAsync<CoinProtocolException>(() => client.GetBalanceAsync("tok", None));
    }

    [Fact]
    public void BalanceProjection_DeductsUntilSettled()
    {
        // Deducting 30 from 100 gives 70; a negative amount leaves the balance as it was instead
        // of raising it.
        Assert.Equal(70, GameBalanceProjectionPolicy.ProjectDeduction(100, 30));
        Assert.Equal(100, GameBalanceProjectionPolicy.ProjectDeduction(100, -5));
        // long.MinValue + 1 minus 5 would overflow; the policy is expected to stop at
        // long.MinValue instead of wrapping to a large positive value.
        Assert.Equal(long.MinValue, GameBalanceProjectionPolicy.ProjectDeduction(long.MinValue + 1, 5));
        // Only a zero argument lets a remote balance replace the local projection; 1 keeps the
        // projection.
        Assert.True(GameBalanceProjectionPolicy.ShouldApplyRemoteBalance(0));
        Assert.False(GameBalanceProjectionPolicy.ShouldApplyRemoteBalance(1));
    }

    /// <summary>
    /// A published entry with https image and download links, an empty category and a game_type;
    /// the catalog tests below swap its download scheme or read its fields.
    /// </summary>
    private const string Game = """{"id":"g1","vendor_name":"v","name":"Game","category":"","status":"published","version":"1.0","executable_name":"game.exe","main_image_url":"https://img.test/a.png","download_url":"https://cdn.test/g1.zip","documentation_url":"","external_site_url":"","game_type":"prank"}""";
    /// <summary>
    /// A coming-soon entry with null version, executable and links, which the client must accept
    /// and mark, not reject.
    /// </summary>
    private const string Soon = """{"id":"g2","vendor_name":"v","name":"Soon","category":"x","status":"coming_soon","version":null,"executable_name":null,"main_image_url":"","download_url":null,"documentation_url":null,"external_site_url":null}""";

    [Fact]
    public async Task Catalog_RetriesOnceWithAFreshTokenAfter401()
    {
        var fresh = "new";
        // Only requests carrying the token "new" succeed; any other token gets a bare 401.
        var handler = new ServiceHandler((request, _) => request.Headers.Authorization!.Parameter == "new"
            ? ServiceHandler.Json($$"""{"code":"OK","msg":"","data":[{{Game}},{{Soon}}]}""")
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        // The token delegate returns the current value of fresh when asked to refresh and "old"
        // otherwise; the account id is padded with spaces to check trimming.
        using var client = new GameCatalogClient("old", " acc ", handler, (refresh, _) => Task.FromResult(refresh ? fresh : "old"));

        var games = await client.GetGamesAsync(None);

        // The first call goes out with the stale token, gets 401, and is repeated once with the
        // refreshed one.
        Assert.Equal(["Bearer old", "Bearer new"], handler.Requests.Select(r => r.Request.Headers.Authorization!.ToString()));
        Assert.All(handler.Requests, r => Assert.Equal("/v1/external/games/catalog", r.Request.RequestUri!.AbsolutePath));
        // On the second request the arrears header carries 1 and the account id arrives trimmed
        // from " acc " to "acc".
        Assert.Equal("1", handler.Requests[1].Request.Headers.GetValues("X-AlvaZo-Catalog-Arrears").Single());
        Assert.Equal("acc", handler.Requests[1].Request.Headers.GetValues("X-RalnoVik-Platform-Account").Single());
        // The empty category comes back as "uncategorized", and DisallowsArrears is true for this
        // entry.
        Assert.Equal(("uncategorized", true, "game.exe"), (games[0].Category, games[0].DisallowsArrears, games[0].ExecutableName));
        Assert.True(games[1].IsComingSoon);
        // A coming-soon game yields no access decision, while the published one yields an allowed
        // decision with its id and status.
        Assert.Null(WebSocketDeliveryPolicy.FromLaunchCatalog(games[1]));
        Assert.Equal(new GameAccessDecision("g1", "published", true), WebSocketDeliveryPolicy.FromLaunchCatalog(games[0]));

        // A second 401 is final, and only one retry is made.
        fresh = "still-old";
        // The delegate again hands out "old" first, so the third request gets 401, and the
        // refreshed "still-old" gets 401 as well, making four requests in all.
        await Assert.ThrowsAsync<GameCatalogAuthenticationException>(() => client.GetGamesAsync(None));
        Assert.Equal(4, handler.Requests.Length);
    }

    [Fact]
    public async Task Catalog_RejectsUnsafeEntries_AndReadsThePublicListWithoutToken()
    {
        // The download link is downgraded to http, which must fail the whole catalog read.
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json($$"""{"code":"OK","msg":"","data":[{{Game.Replace("https://cdn", "http://cdn")}}]}"""));
        // Built without a token, this client reads the public list.
        using var client = new GameCatalogClient(handler);

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetGamesAsync(None));
        Assert.Equal("/v1/games", handler.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.Null(handler.Requests[0].Request.Headers.Authorization);
    }

    [Fact]
    public async Task DownloadAccess_AllowsOnlyAnAllowedDecision()
    {
        // The game id holds a space, to check that it is escaped into the path as g%201.
        var (status, answer) = (HttpStatusCode.OK, """{"code":"OK","msg":"","data":{"game_id":"g 1","mode":"release","allowed":true}}""");
        var handler = new ServiceHandler((_, _) => ServiceHandler.Json(answer, status));
        using var client = new GameCatalogClient("tok", null, handler);

        await client.EnsureDownloadAllowedAsync("g 1", None);
        Assert.Equal("/v1/external/games/g%201/access", handler.Requests[0].Request.RequestUri!.AbsolutePath);
        // Flipping allowed to false must refuse, and so must a 403 status with the same body.
        answer = answer.Replace("true", "false");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.EnsureDownloadAllowedAsync("g 1", None));
        status = HttpStatusCode.Forbidden;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.EnsureDownloadAllowedAsync("g 1", None));
    }

    [Fact]
    public async Task PackageDownload_RetriesAShortBodyOnce()
    {
        // Counts handler calls; Interlocked keeps the count right if attempts overlap.
        var attempts = 0;
        var handler = new ServiceHandler((_, _) =>
        {
            // The first answer declares ten bytes and sends five.
            var content = new ByteArrayContent(Interlocked.Increment(ref attempts) == 1 ? "01234"u8.ToArray() : "0123456789"u8.ToArray());
            // The declared length stays 10 for both answers, so only the first body is short.
            content.Headers.ContentLength = 10;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        using var provider = new StreamingGamePackageProvider(_root, handler);

        // The uppercase .ZIP extension comes back lowercased on the saved file.
        var path = await provider.DownloadAsync(new Uri("https://cdn.test/g1.ZIP"), new Progress<double>(), None);

        // Two attempts: the short body is discarded and the full one saved.
        Assert.Equal((2, ".zip", "0123456789"), (attempts, Path.GetExtension(path), File.ReadAllText(path)));
        // An http package URL is refused, and the single file left in the folder shows the refused
        // download wrote nothing there.
        await Assert.ThrowsAsync<InvalidDataException>(() => provider.DownloadAsync(new Uri("http://cdn.test/g1.zip"), new Progress<double>(), None));
        Assert.Single(Directory.GetFiles(_root));
    }

    [Fact]
    public async Task PackageDownload_LargeFileResumesItsRangedPartsOnRetry()
    {
        // 8 MiB plus 3 bytes gives slice = 8388611 / 4 = 2097152, so the third ranged part starts
        // at 4194304; the seeded Random makes the bytes repeatable.
        var data = new byte[8 * 1024 * 1024 + 3];
        new Random(4).NextBytes(data);
        var etag = new EntityTagHeaderValue("\"v1\"");
        var slice = data.Length / 4;
        var cutOnce = 0;
        var handler = new ServiceHandler((request, _) =>
        {
            // A request without Range gets the whole body with Accept-Ranges: bytes and an ETag,
            // which lets the client ask for ranged parts.
            if (request.Headers.Range is not { } range)
            {
                var full = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
                full.Headers.AcceptRanges.Add("bytes");
                full.Headers.ETag = etag;
                return full;
            }
            // Every ranged request must carry If-Match with the ETag, so a server can refuse parts
            // if the file has changed.
            Assert.Equal(etag, request.Headers.IfMatch.Single());
            var (from, to) = (range.Ranges.Single().From!.Value, range.Ranges.Single().To!.Value);
            // The third part breaks off halfway the first time it is asked for.
            var cut = from == 2L * slice && Interlocked.Exchange(ref cutOnce, 1) == 0;
            // The cut part sends slice / 2 = 1048576 bytes while still declaring its full length,
            // so the client sees a short part.
            var content = new ByteArrayContent(data, (int)from, (int)(cut ? slice / 2 : to - from + 1));
            content.Headers.ContentLength = to - from + 1;
            content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, data.Length);
            var part = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content };
            part.Headers.ETag = etag;
            return part;
        });
        using var provider = new StreamingGamePackageProvider(_root, handler, TimeSpan.FromSeconds(10));

        var path = await provider.DownloadAsync(new Uri("https://cdn.test/big.rar"), new Progress<double>(), None);

        Assert.True(data.AsSpan().SequenceEqual(File.ReadAllBytes(path)));
        var ranges = handler.Requests.Select(r => r.Request.Headers.Range?.Ranges.Single().From).ToArray();
        // The retry asks for the cut part from 4194304 + 1048576 = 5242880, continuing after the
        // bytes already received rather than refetching the part.
        Assert.Contains(2L * slice + slice / 2, ranges);
        // Exactly two requests go out without a Range header.
        Assert.Equal(2, ranges.Count(from => from is null));
        // No partial files remain in the resume folder after a successful download.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "resume"), "*.part", SearchOption.AllDirectories));
    }
}
