/*
 * Checks the SQLite-backed gift upload outbox and the delivery journal that shares its database
 * file. One test walks charges through enqueue, due-time ordering, failure and retry, completion,
 * rejection, quarantine and pruning of old terminal rows. The other ties a retained gift claim to
 * the queued charge that must exist before the gift can be sent. Each test works in its own
 * temporary directory, removed by Dispose, and Execute edits the database directly to age rows.
 */
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Microsoft.Data.Sqlite;

namespace Barrage.Presentation.Tests;

public sealed class GiftUploadOutboxTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("outbox-").FullName;
    /// <summary>
    /// Outbox and journal are given the same path, so within a test both work on one database file.
    /// </summary>
    private string DatabasePath => Path.Combine(_directory, "gift-upload.db");
    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Minimal request payload carrying just the charge id.
    /// </summary>
    private static string Request(string id) => $$"""{"request_id":"{{id}}"}""";

    private void Execute(string sql)
    {
        // Pooling is off so disposing the connection really closes it and does not keep the file
        // open for the recursive delete.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task Outbox_QueuesRetriesAndFinishesCharges()
    {
        var outbox = new GiftUploadOutbox(DatabasePath);
        var now = DateTimeOffset.UtcNow;
        Assert.True(await outbox.EnqueueAsync("c1", "key-a", Request("c1"), None));
        // Enqueuing the same charge id again returns false instead of adding a second row.
        Assert.False(await outbox.EnqueueAsync("c1", "key-a", Request("c1"), None));
        foreach (var id in new[] { "c2", "c3", "c4" }) await outbox.EnqueueAsync(id, "key-a", Request(id), None);
        Assert.Equal(["key-a"], await outbox.GetKeysWithPendingAsync(None));

        // Queried one second ahead, the oldest due row comes first: c1, not yet attempted.
        var next = await outbox.GetNextAsync("key-a", now.AddSeconds(1), None);
        Assert.Equal(("c1", 0, "pending"), (next!.ChargeEventId, next.AttemptCount, next.Status));
        // The failure pushes c1's next attempt five minutes out, so c2 comes next at the same
        // time; at six minutes c1 is due again with one attempt counted.
        await outbox.RecordFailureAsync("c1", now.AddMinutes(5), "timeout", blocked: false, None);
        Assert.Equal("c2", (await outbox.GetNextAsync("key-a", now.AddSeconds(1), None))!.ChargeEventId);
        var retry = await outbox.GetNextAsync("key-a", now.AddMinutes(6), None);
        Assert.Equal(("c1", 1), (retry!.ChargeEventId, retry.AttemptCount));

        await outbox.CompleteAsync("c1", None);
        await outbox.RejectAsync("c2", "insufficient", None);
        await outbox.QuarantineAsync("c3", "bad payload", None);
        Assert.Equal("c4", (await outbox.GetNextAsync("key-a", now.AddMinutes(6), None))!.ChargeEventId);
        // Complete, reject and quarantine each take a row out of the pending queue; the count of
        // three shows the completed row no longer counts while the rejected and quarantined ones
        // do.
        Assert.Equal(3, await outbox.CountAsync());

        // Terminal rows are kept for 30 days; pending ones are never pruned.
        Assert.Equal(0, await outbox.PruneTerminalHistoryAsync());
        // Backdates terminal_at on the rejected and quarantined rows so they fall outside the keep
        // period.
        Execute("UPDATE gift_upload_outbox SET terminal_at = '2000-01-01T00:00:00Z' WHERE terminal_at IS NOT NULL AND status <> 'pending';");
        Assert.Equal(2, await outbox.PruneTerminalHistoryAsync());
        Assert.Equal(1, await outbox.CountAsync());
    }

    [Fact]
    public async Task DeliveryJournal_SendsAClaimOnceAndOnlyAfterItsChargeIsQueued()
    {
        var outbox = new GiftUploadOutbox(DatabasePath);
        var journal = new GameGiftDeliveryJournal(DatabasePath);
        var gift = new { Type = 4, Data = new { MsgId = "m1", charge_event_id = "c1" } };
        // Retaining the same gift again with whitespace and case changes in the account and anchor
        // counts as a duplicate.
        Assert.True(await journal.RetainPrankActivityAsync(gift, "acct ", "key:K1", "@Anchor", None));
        Assert.False(await journal.RetainPrankActivityAsync(gift, "acct", "key:K1", "anchor", None));
        // No charge c1 is queued yet, so the send cannot begin.
        Assert.False(await journal.TryBeginSendAsync("c1", None));

        // The claim was made before the key was verified; the owner names the real game id.
        Assert.Equal(1, await journal.ResolveVerifiedKeyAsync("acct", "K1", "game-1", None));
        var owner = new GameGiftDeliveryOwner(" acct", "game-1", "@ANCHOR ");
        // An owner naming another game and an enqueue with no owner are both refused; the owner's
        // padded account and differently cased anchor still match.
        Assert.False(await outbox.EnqueueAsync("c1", "K1", Request("c1"), None, owner with { GameId = "game-2" }, "{}"));
        Assert.False(await outbox.EnqueueAsync("c1", "K1", Request("c1"), None));
        Assert.True(await outbox.EnqueueAsync("c1", "K1", Request("c1"), None, owner, JsonSerializer.Serialize(gift)));

        // The send begins once, only after the matching charge is queued; a second attempt is
        // refused.
        Assert.True(await journal.TryBeginSendAsync("c1", None));
        Assert.False(await journal.TryBeginSendAsync("c1", None));
        await outbox.CompleteAsync("c1", None);
        var states = JsonSerializer.Serialize(await journal.GetDiagnosticsAsync(None));
        // Completing the charge marks billing paid alongside delivery sent and leaves no row
        // counted in the outbox.
        Assert.Contains("\"billing\":\"paid\",\"delivery\":\"sent\",\"count\":1", states);
        Assert.Equal(0, await outbox.CountAsync());
    }
}
