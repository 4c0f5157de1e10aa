/*
 * Adds a missing text timestamp column to a SQLite table and backfills existing rows.
 */
using Microsoft.Data.Sqlite;

namespace Barrage.Desktop.Presentation;

internal static class DiagnosticQueueMaintenance
{
    public static void EnsureTimestamp(SqliteConnection connection, string table, string column)
    {
        using var info = connection.CreateCommand();
        info.CommandText = "PRAGMA table_info(" + Quote(table) + ");";
        using (var reader = info.ExecuteReader()) while (reader.Read()) if (reader.GetString(1) == column) return;
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {Quote(table)} ADD COLUMN {Quote(column)} TEXT;";
        alter.ExecuteNonQuery();
        alter.CommandText = $"UPDATE {Quote(table)} SET {Quote(column)} = $now;";
        alter.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any inner quote so it reads as one name;
    /// null becomes an empty quoted name.
    /// </summary>
    private static string Quote(string? identifier) => "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
