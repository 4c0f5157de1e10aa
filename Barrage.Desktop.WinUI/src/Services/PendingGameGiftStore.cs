using Microsoft.Data.Sqlite;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// Game gifts kept until they reached the game: one row per charge event, in arrival order, under
/// the billing account and game key they were meant for. A row is retained before its first send
/// and marked delivered once a send slot was taken, so a game that was not ready gets it later by a
/// drain, and a delivered gift is never listed again.
/// </summary>
public sealed class PendingGameGiftStore
{
    private readonly string _connectionString;

    public PendingGameGiftStore(string? databasePath = null)
    {
        databasePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik", "pending-game-gifts.db");
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS pending_game_gift (
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    charge_event_id TEXT NOT NULL UNIQUE,
    platform_account TEXT NOT NULL,
    game_key TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    delivered_at TEXT
);
CREATE INDEX IF NOT EXISTS pending_game_gift_owner_idx
    ON pending_game_gift(platform_account, game_key, delivered_at, sequence);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>False when the charge event is already retained (or was delivered).</summary>
    public async Task<bool> RetainAsync(string chargeEventId, string platformAccount, string gameKey,
        string payloadJson, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO pending_game_gift (charge_event_id, platform_account, game_key, payload_json, created_at)
VALUES ($id, $account, $key, $payload, $now)
ON CONFLICT(charge_event_id) DO NOTHING;
""";
        command.Parameters.AddWithValue("$id", chargeEventId);
        command.Parameters.AddWithValue("$account", platformAccount.Trim());
        command.Parameters.AddWithValue("$key", gameKey);
        command.Parameters.AddWithValue("$payload", payloadJson);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>The gifts of one account and game key not delivered yet, oldest first.</summary>
    public async Task<IReadOnlyList<PendingGameGift>> GetPendingAsync(string platformAccount, string gameKey,
        CancellationToken cancellationToken)
    {
        var gifts = new List<PendingGameGift>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT sequence, charge_event_id, platform_account, game_key, payload_json, created_at
FROM pending_game_gift
WHERE platform_account = $account AND game_key = $key AND delivered_at IS NULL
ORDER BY sequence;
""";
        command.Parameters.AddWithValue("$account", platformAccount.Trim());
        command.Parameters.AddWithValue("$key", gameKey);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            gifts.Add(new PendingGameGift(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), DateTimeOffset.Parse(reader.GetString(5))));
        return gifts;
    }

    public async Task MarkDeliveredAsync(string chargeEventId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE pending_game_gift SET delivered_at = $now WHERE charge_event_id = $id AND delivered_at IS NULL;";
        command.Parameters.AddWithValue("$id", chargeEventId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes out a gift that is never to be sent, as its charge was rejected; a delivered one stays.
    /// </summary>
    public async Task RemoveAsync(string chargeEventId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pending_game_gift WHERE charge_event_id = $id AND delivered_at IS NULL;";
        command.Parameters.AddWithValue("$id", chargeEventId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<object> GetDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT delivered_at IS NOT NULL, COUNT(*), MIN(created_at)
FROM pending_game_gift GROUP BY delivered_at IS NOT NULL;
""";
        var rows = new List<object>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new { delivered = reader.GetBoolean(0), count = reader.GetInt64(1), oldest = reader.GetString(2) });
        return rows;
    }

    /// <summary>
    /// Removes delivered gifts older than 30 days; gifts not delivered yet stay.
    /// </summary>
    public async Task<int> PruneDeliveredHistoryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pending_game_gift WHERE delivered_at IS NOT NULL AND julianday(delivered_at) < julianday('now','-30 days');";
        var removed = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (removed > 0) RalnoVikLog.Game("queue-retention", $"deliveredGameGiftsRemoved={removed} retentionDays=30");
        return removed;
    }

    private Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken) =>
        SqliteConnections.OpenAsync(_connectionString, cancellationToken);
}
