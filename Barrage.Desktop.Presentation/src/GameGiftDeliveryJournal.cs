using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Delivery claims for game gifts, one row per charge event, in the gift outbox's database.
/// billing_state goes 'waiting' (claimed, no charge queued) to 'queued' (GiftUploadOutbox took the
/// charge) to 'paid' or 'rejected'; delivery_state goes 'pending' to 'sent' once a send begins. A
/// claim is sent at most once, and only after its charge was queued, so no gift reaches a game
/// without a charge behind it.
/// </summary>
public sealed class GameGiftDeliveryJournal
{
    private readonly string _connectionString;

    public GameGiftDeliveryJournal(string? databasePath = null)
    {
        // The same file as GiftUploadOutbox, so the outbox can promote a claim and queue its
        // charge in one transaction.
        databasePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik", "gift-upload.db");
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = false
        }.ToString();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        EnsureSchema(connection);
    }

    public static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS game_gift_delivery (
    event_id TEXT PRIMARY KEY,
    account TEXT NOT NULL,
    game_id TEXT NOT NULL,
    tiktok_id TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    billing_state TEXT NOT NULL DEFAULT 'waiting',
    delivery_state TEXT NOT NULL DEFAULT 'pending',
    created_at TEXT NOT NULL,
    sent_at TEXT
);
CREATE INDEX IF NOT EXISTS game_gift_delivery_owner_idx
    ON game_gift_delivery(account, game_id);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Claims a gift that a no-arrears game saw by broadcast, under its charge_event_id (or its
    /// MsgId when it has none), so the billing side can queue its charge. Owner fields are stored
    /// the way GiftUploadOutbox matches them. Returns false for a message without an id or an event
    /// already claimed.
    /// </summary>
    public async Task<bool> RetainPrankActivityAsync(object message, string account, string gameId, string tiktokId,
        CancellationToken cancellationToken)
    {
        var json = message as string ?? JsonSerializer.Serialize(message);
        using var document = JsonDocument.Parse(json);
        var eventId = document.RootElement.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object
            ? Text(data, "charge_event_id") ?? Text(data, "MsgId")
            : null;
        if (string.IsNullOrWhiteSpace(eventId)) return false;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO game_gift_delivery (event_id, account, game_id, tiktok_id, payload_json, created_at)
VALUES ($id, $account, $game, $anchor, $payload, $now)
ON CONFLICT(event_id) DO NOTHING;
""";
        command.Parameters.AddWithValue("$id", eventId);
        command.Parameters.AddWithValue("$account", account.Trim());
        command.Parameters.AddWithValue("$game", gameId.Trim());
        command.Parameters.AddWithValue("$anchor", tiktokId.Trim().TrimStart('@').ToLowerInvariant());
        command.Parameters.AddWithValue("$payload", json);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;

        static string? Text(JsonElement data, string name) =>
            data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Claims made in proof mode stand under "key:" plus the game key. Once the backend verified
    /// the key for this account, the account's claims still waiting for billing move to the real
    /// game id. Returns the number of claims moved.
    /// </summary>
    public async Task<int> ResolveVerifiedKeyAsync(string account, string gameKey, string gameId,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE game_gift_delivery SET game_id = $game
WHERE account = $account AND game_id = $keyId AND billing_state = 'waiting';
""";
        command.Parameters.AddWithValue("$game", gameId.Trim());
        command.Parameters.AddWithValue("$account", account.Trim());
        command.Parameters.AddWithValue("$keyId", "key:" + gameKey.Trim());
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the one send slot of a claim. True only for the first call on a pending claim whose
    /// charge is queued or paid; every later call, and any call for a claim still waiting for
    /// billing or rejected, is false.
    /// </summary>
    public async Task<bool> TryBeginSendAsync(string eventId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE game_gift_delivery SET delivery_state = 'sent', sent_at = $now
WHERE event_id = $id AND delivery_state = 'pending' AND billing_state IN ('queued', 'paid');
""";
        command.Parameters.AddWithValue("$id", eventId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    public async Task<object> GetDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT billing_state, delivery_state, COUNT(*), MIN(created_at)
FROM game_gift_delivery GROUP BY billing_state, delivery_state;
""";
        var rows = new List<object>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new { billing = reader.GetString(0), delivery = reader.GetString(1), count = reader.GetInt64(2), oldest = reader.GetString(3) });
        return rows;
    }

    private Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken) =>
        SqliteConnections.OpenAsync(_connectionString, cancellationToken);
}
