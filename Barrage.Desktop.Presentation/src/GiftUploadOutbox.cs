/*
 * Keeps a SQLite-backed queue of coin-charge requests and, in the same database, moves matching
 * gift-delivery journal rows through their billing states. The constructor opens the file, and
 * Initialize creates the schema, drops rows without a request_id and ensures the journal schema
 * before any other call. EnqueueAsync claims a waiting journal row and inserts the queue row in
 * one transaction. A worker lists keys with GetKeysWithPendingAsync, takes the oldest due row per
 * key with GetNextAsync, and ends it with CompleteAsync, RejectAsync, QuarantineAsync or
 * RecordFailureAsync. PruneTerminalHistoryAsync trims rejected and quarantined rows.
 * LatestProgress is a separate lock-guarded holder for the most recent progress percentage.
 */
using Microsoft.Data.Sqlite;

namespace Barrage.Desktop.Presentation;

/// <summary>Durable coin queue that also closes the local delivery claim.
/// A charge and its legacy payload commit together.</summary>
public sealed class GiftUploadOutbox
{
    private readonly string _connectionString;

    /// <summary>
    /// A null path falls back to a fixed database file under the user's local application data
    /// folder, and the parent directory is created first so SQLite can create the file there.
    /// </summary>
    public GiftUploadOutbox(string? databasePath = null)
    {
        databasePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik", "gift-upload.db");
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            // The long-lived game-routes connection must not checkpoint behind
            // this short-lived queue writer. That would append WAL frames
            // after its checkpoint saw our page-1 generation.
            Pooling = false
        }.ToString();
        // Schema setup runs synchronously here, so a constructed instance already has the tables
        // and indexes that the async methods query.
        Initialize();
    }

    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // journal_mode=WAL is stored in the database file, so later connections inherit it. The
        // cleanup DELETE runs on every construction and removes any row whose JSON text does not
        // contain the quoted name request_id.
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=FULL;
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS gift_upload_outbox (
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    charge_event_id TEXT NOT NULL UNIQUE,
    game_key TEXT NOT NULL,
    request_json TEXT NOT NULL,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    next_attempt_at TEXT NOT NULL,
    last_error TEXT,
    status TEXT NOT NULL DEFAULT 'pending',
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS gift_upload_due_idx
    ON gift_upload_outbox(status, next_attempt_at, sequence);
CREATE INDEX IF NOT EXISTS gift_upload_key_idx
    ON gift_upload_outbox(game_key, sequence);

-- The same durable outbox is now the coin-deduction queue. Legacy rows
-- contain { key, event } and cannot be converted because they do not
-- carry the authenticated platform account used by the billing API.
DELETE FROM gift_upload_outbox
WHERE request_json NOT LIKE '%"request_id"%';
""";
        command.ExecuteNonQuery();
        // This runs after CREATE TABLE so the table exists when terminal_at is ensured.
        // QuarantineAsync, FinishBillingAsync and the prune query write or read that column.
        DiagnosticQueueMaintenance.EnsureTimestamp(connection,"gift_upload_outbox","terminal_at");
        // Independent process: the main app owns the
        // delivery driver, this one owns only billing state.
        GameGiftDeliveryJournal.EnsureSchema(connection);
    }

    /// <summary>
    /// Returns true only when a new queue row was inserted and committed. With an owner, both the
    /// journal claim and the insert must succeed, or the transaction is disposed uncommitted and
    /// both roll back. Without an owner, a charge id already in the journal or already queued
    /// yields false.
    /// </summary>
    public async Task<bool> EnqueueAsync(string chargeEventId, string gameKey, string requestJson,
        CancellationToken cancellationToken, GameGiftDeliveryOwner? deliveryOwner = null,
        string? deliveryPayloadJson = null)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // BeginTransactionAsync returns a DbTransaction, so the cast is needed to attach it to the
        // SqliteCommand.
        command.Transaction = (SqliteTransaction)transaction;
        if (deliveryOwner == null) {
        // Payment processes may replay Douyin messages after a restart. The
        // existing journal/outbox state is authoritative; never replace it with
        // a second route claim from the UI session.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM game_gift_delivery WHERE event_id=$id);";
        command.Parameters.AddWithValue("$id", chargeEventId);
        if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) != 0) {
            return false;
        }
        // The command is reused for the insert, which binds $id again, so the earlier binding is
        // removed first.
        command.Parameters.Clear();
        }
        if (deliveryOwner != null) {
            ArgumentException.ThrowIfNullOrWhiteSpace(deliveryPayloadJson);
            // Exactly one claim is promoted. It preserves Main's frozen
            // replay/MsgId/TraceId and never invents a second gift route.
            command.CommandText = """
UPDATE game_gift_delivery SET billing_state='queued',payload_json=$payload
WHERE event_id=$id AND account=$account AND game_id=$game AND tiktok_id=$anchor
    AND billing_state='waiting' AND delivery_state='pending';
""";
            command.Parameters.AddWithValue("$id", chargeEventId);
            command.Parameters.AddWithValue("$payload", deliveryPayloadJson);
            command.Parameters.AddWithValue("$account", deliveryOwner.Account.Trim());
            command.Parameters.AddWithValue("$game", deliveryOwner.GameId.Trim());
            // The anchor is normalised before matching, so " @Streamer " is compared as
            // "streamer"; the stored tiktok_id only matches if it is already in that form.
            command.Parameters.AddWithValue("$anchor",
                deliveryOwner.TiktokId.Trim().TrimStart('@').ToLowerInvariant());
            // Zero rows means there is no waiting, pending journal row for this exact owner.
            // Returning here leaves the transaction uncommitted, so nothing is written.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1) { return false; }
            command.Parameters.Clear();
        }
        command.CommandText = """
INSERT INTO gift_upload_outbox (
    charge_event_id, game_key, request_json, next_attempt_at, created_at)
VALUES ($id, $key, $json, $now, $now)
ON CONFLICT(charge_event_id) DO NOTHING;
""";
        // created_at and next_attempt_at share one round-trip "O" UTC timestamp, which makes a
        // fresh row due immediately. A duplicate charge id makes the insert affect zero rows.
        var timestamp=DateTimeOffset.UtcNow.ToString("O"); command.Parameters.AddWithValue("$id",chargeEventId);command.Parameters.AddWithValue("$key",gameKey);command.Parameters.AddWithValue("$json",requestJson);command.Parameters.AddWithValue("$now",timestamp);var inserted=await command.ExecuteNonQueryAsync(cancellationToken)==1;
        // `DO NOTHING` must not let this process believe it now owns a queued
        // claim. If a usable row already exists, fail closed and abort the
        // transaction rather than activating a second account/payload pair.
        if (!inserted && deliveryOwner != null) return false; 
        await transaction.CommitAsync(cancellationToken);
        // Without an owner, a duplicate still commits, but nothing was changed and the result is
        // false.
        return inserted;
    }
    public async Task<IReadOnlyList<string>> GetKeysWithPendingAsync(CancellationToken cancellationToken)
    {
        var keys=new List<string>();
        // Blocked rows count as outstanding. Keys are ordered by their oldest outstanding
        // sequence, so the longest-waiting game comes first.
        await using var connection=await OpenAsync(cancellationToken);await using var command=connection.CreateCommand();command.CommandText="SELECT game_key FROM gift_upload_outbox WHERE status IN ('pending', 'blocked') GROUP BY game_key ORDER BY MIN(sequence);";await using var reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))keys.Add(reader.GetString(0));return keys;
    }
    public async Task<PendingGiftUpload?> GetNextAsync(string gameKey, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Due time is compared as text on the "O" strings. The due filter is applied before
        // ordering, so a later due row can be returned while an earlier row for the same key still
        // waits for its retry time.
        command.CommandText = """
SELECT sequence, charge_event_id, game_key, request_json,
       attempt_count, next_attempt_at, status
FROM gift_upload_outbox
WHERE game_key = $key AND status IN ('pending', 'blocked') AND next_attempt_at <= $now
ORDER BY sequence
LIMIT 1;
""";
        command.Parameters.AddWithValue("$key", gameKey);
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Null means nothing for this key is due yet; it does not mean the key has no rows.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        return new PendingGiftUpload(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), reader.GetInt32(4), DateTimeOffset.Parse(reader.GetString(5)),
            reader.GetString(6));
    }

    public Task CompleteAsync(string chargeEventId, CancellationToken cancellationToken)
        => FinishBillingAsync(chargeEventId, "paid", null, cancellationToken);

    /// <summary>
    /// Only the queue row changes here; the journal's billing_state is left as it was.
    /// </summary>
    public Task QuarantineAsync(string chargeEventId, string reason, CancellationToken cancellationToken)
        => ExecuteAsync("UPDATE gift_upload_outbox SET status = 'quarantined', last_error = $error, terminal_at = strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE charge_event_id = $id;",
            chargeEventId, null, reason, cancellationToken);
    public Task RejectAsync(string chargeEventId, string reason, CancellationToken cancellationToken)
        => FinishBillingAsync(chargeEventId, "rejected", reason, cancellationToken);

    // The app process owns delivery; this process owns the coin ledger. Update
    // the journal and outbox together so a crash never leaves them divergent.
    private async Task FinishBillingAsync(string id,string state,string? error,
        CancellationToken cancellationToken)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=connection.BeginTransaction();
        await using var command=connection.CreateCommand();
        command.Transaction=transaction;
        // Both statements run in one command and one transaction. The journal moves only from
        // queued, so a row already in another billing state keeps it. The queue row is finished
        // either way: deleted when paid, otherwise kept as rejected with a terminal timestamp.
        command.CommandText="UPDATE game_gift_delivery SET billing_state=$state\nWHERE event_id=$id AND billing_state='queued';"+
            (state=="paid"
                ? "DELETE FROM gift_upload_outbox WHERE charge_event_id=$id;"
                : "UPDATE gift_upload_outbox SET status='rejected',last_error=$error,terminal_at=strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE charge_event_id=$id;");
        command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$state",state);
        // Only the rejected branch references $error, and a null reason is stored as an empty
        // string.
        if(state!="paid")command.Parameters.AddWithValue("$error",error??string.Empty);
        await command.ExecuteNonQueryAsync(cancellationToken);transaction.Commit();
    }

    public async Task RecordFailureAsync(string chargeEventId, DateTimeOffset nextAttemptAt,
        string error, bool blocked, CancellationToken cancellationToken)
    {
        // Each failure increments attempt_count and reschedules the row. A blocked row is still
        // picked up by GetNextAsync once next_attempt_at passes, because that query reads both
        // statuses.
        await ExecuteAsync(
            """
UPDATE gift_upload_outbox
SET attempt_count = attempt_count + 1,
    next_attempt_at = $next,
    last_error = $error,
    status = $status
WHERE charge_event_id = $id;
""", chargeEventId, nextAttemptAt.ToString("O"), error, cancellationToken, blocked ? "blocked" : "pending");
    }

    /// <summary>
    /// Counts every row, including rejected and quarantined ones kept as history.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM gift_upload_outbox;";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
    }

    public async Task<int> PruneTerminalHistoryAsync(CancellationToken cancellationToken=default){
        await using var connection=await OpenAsync(cancellationToken);await using var command=connection.CreateCommand();
        // A terminal row is deleted if terminal_at is over 30 days old or if it falls outside the
        // newest 20,000 by terminal_at; LIMIT -1 means no limit after the offset. With 20,005
        // recent terminal rows, the five oldest are deleted.
        command.CommandText="DELETE FROM gift_upload_outbox WHERE status IN ('rejected','quarantined') AND (\n"+
            "    julianday(terminal_at) < julianday('now','-30 days') OR sequence IN (\n"+
            "        SELECT sequence FROM gift_upload_outbox WHERE status IN ('rejected','quarantined')\n"+
            "        ORDER BY terminal_at DESC, sequence DESC LIMIT -1 OFFSET 20000));";
        var removed=await command.ExecuteNonQueryAsync(cancellationToken);
        if(removed>0)RalnoVikLog.Game("queue-retention",
            $"terminalBillingRowsRemoved={removed} retentionDays=30 terminalRowLimit=20000");
        return removed;
    }
    /// <summary>
    /// Returns one anonymous object per status, holding its row count, oldest created_at and
    /// highest attempt_count.
    /// </summary>
    public async Task<object> GetDiagnosticsAsync(CancellationToken cancellationToken=default){await using var connection=await OpenAsync(cancellationToken);await using var command=connection.CreateCommand();command.CommandText="SELECT status, COUNT(*), MIN(created_at), MAX(attempt_count) FROM gift_upload_outbox GROUP BY status;";var rows=new List<object>();await using var reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))rows.Add(new{status=reader.GetString(0),count=reader.GetInt64(1),oldest=reader.GetString(2),maxAttempts=reader.GetInt64(3)});return rows;}
    /// <summary>
    /// Only non-null values are bound, so each SQL string must reference just the parameters its
    /// caller supplies.
    /// </summary>
    private async Task ExecuteAsync(string sql, string id, string? next, string? error,
        CancellationToken cancellationToken, string? status = null)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        if (next != null) command.Parameters.AddWithValue("$next", next);
        if (error != null) command.Parameters.AddWithValue("$error", error);
        if (status != null) command.Parameters.AddWithValue("$status", status);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// This synchronous open is used only by Initialize from the constructor; the async methods go
    /// through the SqliteConnections helper.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken) =>
        SqliteConnections.OpenAsync(_connectionString, cancellationToken);
}

/// <summary>Delivers a snapshot while retaining only the newest queued value.</summary>
public sealed class LatestProgress : IProgress<double>
{
    private readonly object _gate = new();
    private double _value;
    /// <summary>
    /// Report sets this flag and TryTake clears it, both under _gate, so the value and the flag
    /// stay in step.
    /// </summary>
    private bool _pending;

    /// <summary>
    /// Out-of-range values are clamped, so Report(150) stores 100 and Report(-5) stores 0. Each
    /// report overwrites the previous unread one.
    /// </summary>
    public void Report(double value)
    {
        lock (_gate) { _value = Math.Clamp(value, 0, 100); _pending = true; }
    }

    public bool TryTake(out double value)
    {
        // The last stored value is returned even when nothing new arrived; the flag says whether a
        // report came in since the previous take. After Report(30) and Report(60), the first
        // TryTake gives 60 and true, and the next gives 60 and false.
        lock (_gate) { value = _value; var hadValue = _pending; _pending = false; return hadValue; }
    }
}
