/*
 * Tests the gift billing pipeline and nearby workspace services. A dispatcher stores gift charges
 * in an on-disk outbox and uploads them through GiftEventUploader, then raises acknowledgement or
 * rejection events. A journal and a pending store hold game gifts until a game is connected. A PK
 * coordinator turns gifts into overlay messages. A helper ends a game's process tree. Billing HTTP
 * goes through the Billing handler, which parses each request body and lets each test choose the
 * answer per upload. Each test instance gets its own temp folder, removed in Dispose; the restart
 * test relies on reopening the same database path.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Services;

namespace Barrage.Desktop.WinUI.Tests;

public sealed class WorkspaceBillingServiceTests : IDisposable
{
    /// <summary>
    /// Upper limit for each wait on background work, so a stuck dispatcher fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(15);
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ws-services-" + Guid.NewGuid().ToString("N"));
    private readonly GiftEventFilter _filter = new();

    private string Database => Path.Combine(_root, "gift-upload.db");

    public void Dispose()
    {
        // An IOException during cleanup is ignored, which leaves the folder in place rather than
        // failing the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task AcknowledgedChargeSettlesOnceAndRejectedChargeStaysTerminal()
    {
        var uploads = new List<JsonElement>();
        var settled = new TaskCompletionSource<GiftDeductionAcknowledgement>();
        var refused = new TaskCompletionSource<GiftDeductionRejection>();
        // Incremented with Interlocked because the event handler can run on the dispatcher's
        // background loop rather than the test thread.
        var acknowledgements = 0;
        var billing = new Billing(body =>
        {
            // Uploads can arrive from another thread, so the list is guarded by its own lock, here
            // and in the assertions.
            lock (uploads) uploads.Add(body);
            // The stand-in pays nothing: gift 2 is refused as unpaid, only gift 1 is confirmed.
            return body.GetProperty("event").GetProperty("GiftId").GetString() == "1"
                ? Answer(HttpStatusCode.OK, "OK", new { old_coin = 100, new_coin = 90 })
                : Answer(HttpStatusCode.BadRequest, "UNPAID", null);
        });
        var outbox = new GiftUploadOutbox(Database);
        // The account delegate returns a padded name; the upload assertions below expect it
        // trimmed to "host".
        await using var dispatcher = new GiftUploadDispatcher(outbox, new GiftEventUploader(billing, "http://127.0.0.1/"), () => " host ");
        dispatcher.DeductionAcknowledged += ack => { Interlocked.Increment(ref acknowledgements); settled.TrySetResult(ack); };
        dispatcher.DeductionRejected += rejection => refused.TrySetResult(rejection);
        // Started and not awaited, so the dispatcher drains the outbox in the background for the
        // rest of the test.
        _ = dispatcher.RunAsync(CancellationToken.None);

        var paid = PaidMessage(Gift("m1", "1", price: 10));
        // Both charges are queued under the same game key before either answer is awaited.
        Assert.True(await dispatcher.EnqueueAsync("game-a", paid, CancellationToken.None));
        Assert.True(await dispatcher.EnqueueAsync("game-a", PaidMessage(Gift("m2", "2", price: 5)), CancellationToken.None));
        var ack = await settled.Task.WaitAsync(Bound);
        var rejection = await refused.Task.WaitAsync(Bound);
        // Extra wait after both outcomes, so a repeated upload or a second acknowledgement would
        // show up in the counts below.
        await Task.Delay(TimeSpan.FromSeconds(1.5));

        // The acknowledgement carries the balances from the OK answer's data: 100 before and 90
        // after, a drop of 10 that equals gift 1's price.
        Assert.Equal(("game-a", ChargeId(paid), 100L, 90L), (ack.GameKey, ack.ChargeEventId, ack.OldCoin, ack.NewCoin));
        Assert.Equal(1, acknowledgements);
        Assert.Equal("game-a", rejection.GameKey);
        Assert.Contains("UNPAID", rejection.Detail);
        lock (uploads)
        {
            Assert.Equal(2, uploads.Count);
            // Each upload's request_id is the charge_event_id of the serialized message.
            Assert.Equal(ChargeId(paid), uploads[0].GetProperty("request_id").GetString());
            Assert.Equal(("host", 10L), (uploads[0].GetProperty("account").GetString(), uploads[0].GetProperty("amount").GetInt64()));
        }
        // The paid row is gone; the rejected one stays, terminal, and is never uploaded again.
        Assert.Equal(1, await outbox.CountAsync());
        // Diagnostics group rows by status and count the rejected one, while no key reports
        // pending work.
        Assert.Contains("\"status\":\"rejected\",\"count\":1", JsonSerializer.Serialize(await dispatcher.GetDiagnosticsAsync()));
        Assert.Empty(await outbox.GetKeysWithPendingAsync(CancellationToken.None));
    }

    [Fact]
    public async Task FailedUploadIsRetriedAndSurvivesARestart()
    {
        var attempts = new List<string>();
        // Captured by the handler's closure, so setting it to false later changes the answers the
        // restarted dispatcher receives.
        var failing = true;
        var firstAttempt = new TaskCompletionSource();
        var billing = new Billing(body =>
        {
            lock (attempts) attempts.Add(body.GetProperty("request_id").GetString()!);
            firstAttempt.TrySetResult();
            return failing ? Answer(HttpStatusCode.ServiceUnavailable, "BUSY", null) : Answer(HttpStatusCode.OK, "OK", null);
        });
        var paid = PaidMessage(Gift("m1", "1", price: 3));
        // This dispatcher only ever sees 503 answers. Disposing it after the first attempt must
        // leave the charge in the database.
        await using (var first = new GiftUploadDispatcher(new GiftUploadOutbox(Database), new GiftEventUploader(billing, "http://127.0.0.1/"), () => "host"))
        {
            _ = first.RunAsync(CancellationToken.None);
            Assert.True(await first.EnqueueAsync("game-a", paid, CancellationToken.None));
            await firstAttempt.Task.WaitAsync(Bound);
        }
        // A new outbox on the same path still finds the row, so the charge was persisted rather
        // than held in memory.
        Assert.Equal(1, await new GiftUploadOutbox(Database).CountAsync());

        failing = false;
        var settled = new TaskCompletionSource<GiftDeductionAcknowledgement>();
        await using var restarted = new GiftUploadDispatcher(new GiftUploadOutbox(Database), new GiftEventUploader(billing, "http://127.0.0.1/"), () => "host");
        restarted.DeductionAcknowledged += ack => settled.TrySetResult(ack);
        _ = restarted.RunAsync(CancellationToken.None);
        Assert.Equal(ChargeId(paid), (await settled.Task.WaitAsync(Bound)).ChargeEventId);
        // There are exactly two attempts with the same request id: one failed before the restart
        // and one succeeded after it.
        lock (attempts) Assert.Equal([ChargeId(paid), ChargeId(paid)], attempts);
        Assert.Equal(0, await new GiftUploadOutbox(Database).CountAsync());
    }

    [Fact]
    public async Task PendingGiftsWaitForTheGameAndReachItOnceInOrderButARejectedOneNever()
    {
        var owner = new GameGiftDeliveryOwner("host", "game-1", "@Anchor");
        var journal = new GameGiftDeliveryJournal(Database);
        var store = new PendingGameGiftStore(Path.Combine(_root, "pending.db"));
        // RunAsync is never called, so the charges queued here only sit in the outbox; the test
        // exercises the game-delivery side.
        await using var dispatcher = new GiftUploadDispatcher(new GiftUploadOutbox(Database), new GiftEventUploader(new Billing(_ => throw new HttpRequestException()), "http://127.0.0.1/"), () => "host");
        var messages = new[] { "m1", "m2", "m3" }.Select(id => PaidMessage(Gift(id, "1", price: 1))).ToArray();
        foreach (var message in messages)
        {
            // As the page retains a game gift: claim, queue its charge with the claim, keep it.
            Assert.True(await journal.RetainPrankActivityAsync(message, owner.Account, owner.GameId, owner.TiktokId, CancellationToken.None));
            // The owner argument ties the queued charge to the game account that claimed the gift.
            Assert.True(await dispatcher.EnqueueAsync("key-1", message, CancellationToken.None, owner));
            Assert.True(await store.RetainAsync(ChargeId(message), "host", "key-1", JsonSerializer.Serialize(message), CancellationToken.None));
        }
        var sent = new List<string>();

        // Mirrors a page drain. Nothing happens while the game is disconnected. Otherwise each
        // pending gift is sent only if the journal grants its first send, and it is then marked
        // delivered.
        async Task DrainAsync(bool gameConnected)
        {
            if (!gameConnected) return;
            foreach (var gift in await store.GetPendingAsync("host", "key-1", CancellationToken.None))
            {
                var delivery = new GameGiftDelivery(gift);
                // A false answer means a send already began for this event, so the gift is skipped
                // without being marked.
                if (!await journal.TryBeginSendAsync(delivery.EventId, CancellationToken.None)) continue;
                sent.Add(delivery.EventId);
                await store.MarkDeliveredAsync(delivery.EventId, CancellationToken.None);
            }
        }

        await DrainAsync(false);
        Assert.Empty(sent);
        // While the game is disconnected, all three charges stay pending in the order they were
        // retained.
        Assert.Equal(messages.Select(ChargeId), (await store.GetPendingAsync("host", "key-1", CancellationToken.None)).Select(gift => gift.ChargeEventId));
        // As the page does when the wallet rejects a charge: that gift is never to be sent.
        await store.RemoveAsync(ChargeId(messages[1]), CancellationToken.None);
        await DrainAsync(true);
        // The second drain must send nothing new, because delivered gifts have left the pending
        // list.
        await DrainAsync(true);
        Assert.Equal([ChargeId(messages[0]), ChargeId(messages[2])], sent);
        // A new store on the same file sees no pending rows, so the delivery marks were persisted.
        Assert.Empty(await new PendingGameGiftStore(Path.Combine(_root, "pending.db")).GetPendingAsync("host", "key-1", CancellationToken.None));
        // Retaining a charge that was already delivered is refused.
        Assert.False(await store.RetainAsync(ChargeId(messages[0]), "host", "key-1", "{}", CancellationToken.None));
    }

    [Fact]
    public void PkRoundShowsThenUpdatesTeamScoresCountingComboGrowthOnly()
    {
        var messages = new List<JsonElement>();
        using var pk = new PkSessionCoordinator();
        // Clone gives each element a copy that is independent of its parsed document.
        pk.OverlayMessageRequested += (_, json) => messages.Add(JsonDocument.Parse(json).RootElement.Clone());
        var guest = new GiftRecipient("g-1", "guest", "Guest");

        // The first gift goes to the default recipient and scores its price, 5, for the anchor
        // team; it is expected to open the round with pk.show.
        pk.ProcessGift(Gift("m1", "1", price: 5));
        pk.ProcessGift(Gift("m2", "2", price: 1, groupId: "9", repeat: 3) with { ToUser = guest });
        pk.ProcessGift(Gift("m3", "2", price: 1, groupId: "9", repeat: 10) with { ToUser = guest });
        // Repeating m3 with the same repeat count adds nothing and sends no message, so three
        // messages are expected in all.
        pk.ProcessGift(Gift("m3", "2", price: 1, groupId: "9", repeat: 10) with { ToUser = guest });

        Assert.Equal(["pk.show", "pk.update", "pk.update"], messages.Select(message => message.GetProperty("type").GetString()));
        var teams = messages[^1].GetProperty("payload").GetProperty("teams").EnumerateArray()
            .Select(team => (team.GetProperty("id").GetString(), team.GetProperty("score").GetInt64()));
        // The guest's combo in group 9 scores 3 at repeat 3, then 7 more at repeat 10, giving 10.
        // Only growth in the repeat count is counted. The anchor has 5.
        Assert.Equal([("g-1", 10L), ("anchor", 5L)], teams);
        Assert.Equal(1, messages[0].GetProperty("payload").GetProperty("round").GetInt64());
    }

    [Fact]
    public async Task TerminateTreeEndsTheGameAndTheProcessesItStarted()
    {
        // The child lookup reads /proc, and on Windows the test returns at once.
        if (OperatingSystem.IsWindows()) return;
        // The shell puts one sleep in the background and runs the other, so it has child processes
        // of its own to be ended.
        using var process = Process.Start(new ProcessStartInfo("sh", ["-c", "sleep 60 & sleep 60"]))!;
        int[] children = [];
        using (var wait = new CancellationTokenSource(Bound))
            while (Children(process.Id).Length == 0) await Task.Delay(50, wait.Token);
        await Task.Delay(200);
        children = Children(process.Id);

        var watch = Stopwatch.StartNew();
        // With a 2-second grace given to termination, the whole call is expected to finish within
        // 5 seconds.
        Assert.True(GameProcessTermination.TerminateTree(process, TimeSpan.FromSeconds(2)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        using (var wait = new CancellationTokenSource(Bound))
            while (children.Any(Running)) await Task.Delay(50, wait.Token);
        // A second call on the already ended process returns false.
        Assert.False(GameProcessTermination.TerminateTree(process, TimeSpan.FromSeconds(2)));

        // Scans the numeric /proc entries for processes whose parent pid, field 1 of the parsed
        // stat, equals parent.
        static int[] Children(int parent) => Directory.GetDirectories("/proc")
            .Select(Path.GetFileName).Where(name => name!.All(char.IsAsciiDigit)).Select(name => int.Parse(name!))
            .Where(pid => Stat(pid) is { } stat && stat[1] == parent.ToString()).ToArray();
        // A zombie (state Z) has ended; only its parent has not collected it yet.
        static bool Running(int pid) => Stat(pid) is { } stat && stat[0] != "Z";
        static string[]? Stat(int pid)
        {
            // The command name in parentheses can contain spaces, so parsing starts two characters
            // past the last ')'. Field 0 is then the state and field 1 the parent pid.
            try { var text = File.ReadAllText($"/proc/{pid}/stat"); return text[(text.LastIndexOf(')') + 2)..].Split(' '); }
            catch (IOException) { return null; }
        }
    }

    /// <summary>
    /// Builds a gift from one viewer in one room; the group id defaults to "0" and the repeat count
    /// to 0.
    /// </summary>
    private GiftEvent Gift(string messageId, string giftId, int price, string groupId = "0", long repeat = 0) =>
        new("s1", "room-1", DateTimeOffset.UtcNow, messageId, "viewer-1", "Viewer", giftId, "Rose", 1, price,
            RepeatCount: repeat, GroupId: groupId);

    /// <summary>
    /// Picks the single serialized message of Type 4, the one whose Data carries charge_event_id.
    /// </summary>
    private object PaidMessage(GiftEvent gift) =>
        LegacyLiveEventSerializer.Serialize(gift, _filter, "anchor", "Anchor", "tiktok")
            .Single(message => JsonSerializer.SerializeToElement(message).GetProperty("Type").GetInt32() == 4);

    private static string ChargeId(object message) =>
        JsonSerializer.SerializeToElement(message).GetProperty("Data").GetProperty("charge_event_id").GetString()!;

    /// <summary>
    /// All billing answers share one envelope: code, the lowercase of code as msg, and data.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, string code, object? data) =>
        new(status) { Content = JsonContent.Create(new { code, msg = code.ToLowerInvariant(), data }) };

    private sealed class Billing(Func<JsonElement, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone());
    }
}
