/*
 * Stores clean sessions in the database's sessions table and reads them back as history and
 * lifetime totals. Each query opens its own connection and disposes it before returning. Start
 * times are written as round-trip UTC text, so they sort by time and parse back exactly.
 */
using System.Globalization;
using CleanSweep.Core.Data;

namespace CleanSweep.Core.Services;

/// <summary>One stored clean session.</summary>
public sealed record HistoryEntry(long Id, string Operation, DateTime StartedUtc, long BytesFreed, int Items, int Skipped, bool Recycled);

/// <summary>Clean sessions and lifetime figures, kept in the database.</summary>
public sealed class StatsService
{
    public StatsService(CleanSweepDatabase db) { Database = db; }

    /// <summary>The database the sessions live in; the operation log of a session goes there too.</summary>
    public CleanSweepDatabase Database { get; }

    /// <summary>The app's log folder (crash.log, autoclean.log); callers create it on demand.</summary>
    public static string LogDirectory => Path.Combine(AppPaths.DataDirectory, "Logs");

    /// <summary>Stores a session and returns its id.</summary>
    public long RecordClean(string operation, long bytesFreed, int items, int skipped = 0, bool recycled = false)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO sessions (operation, started_utc, bytes_freed, items, skipped, recycled)
            VALUES ($operation, $started, $bytes, $items, $skipped, $recycled) RETURNING id
            """;
        command.Parameters.AddWithValue("$operation", operation);
        // The "O" format gives a fixed-width ISO 8601 UTC string, so ordering started_utc as text
        // matches ordering by time.
        command.Parameters.AddWithValue("$started", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$bytes", bytesFreed);
        command.Parameters.AddWithValue("$items", items);
        command.Parameters.AddWithValue("$skipped", skipped);
        command.Parameters.AddWithValue("$recycled", recycled);
        // RETURNING id hands back the new row's key as the scalar, which is read as a long.
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// COALESCE turns the NULL sum of an empty table into 0, so a fresh database reports 0 bytes.
    /// </summary>
    public long LifetimeBytesFreed => Scalar("SELECT COALESCE(SUM(bytes_freed), 0) FROM sessions");
    public long LifetimeCleans => Scalar("SELECT COUNT(*) FROM sessions");

    /// <summary>The newest sessions first, at most <paramref name="limit"/>.</summary>
    public IReadOnlyList<HistoryEntry> History(int limit)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        // Sessions that share a start time fall back to id order, newest first.
        command.CommandText = """
            SELECT id, operation, started_utc, bytes_freed, items, skipped, recycled FROM sessions
            ORDER BY started_utc DESC, id DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var entries = new List<HistoryEntry>();
        while (reader.Read())
        {
            // RoundtripKind keeps the stored UTC marker, so StartedUtc comes back with Kind Utc.
            entries.Add(new HistoryEntry(reader.GetInt64(0), reader.GetString(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetInt64(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetBoolean(6)));
        }
        return entries;
    }

    /// <summary>
    /// Runs a single-value query and casts the result to long, the integer type the two aggregates
    /// return.
    /// </summary>
    private long Scalar(string sql)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }
}
