using Microsoft.Data.Sqlite;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Opens a fresh connection for one operation of a gift store, with the 5-second busy timeout they
/// all wait with; a connection that fails to open is disposed here, since no caller receives it.
/// </summary>
public static class SqliteConnections
{
    public static async Task<SqliteConnection> OpenAsync(string connectionString, CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA busy_timeout=5000;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
