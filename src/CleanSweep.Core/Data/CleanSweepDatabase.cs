/*
 * Keeps the app's settings, clean sessions and per-file operation log in one SQLite file. The
 * constructor prepares the file, folder and tables. Every later method opens its own short-lived
 * connection through Open and disposes it before returning, so the instance holds only the
 * connection string. InsertOperations takes the id of a sessions row.
 */
using CleanSweep.Core.Engine;
using Microsoft.Data.Sqlite;

namespace CleanSweep.Core.Data;

/// <summary>The app's SQLite store: settings, clean sessions and the per-file operation log.</summary>
public sealed class CleanSweepDatabase
{
    /// <summary>
    /// The IF NOT EXISTS clauses let this run on every start: an existing file keeps its tables and
    /// rows, and a new one gets them created.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS sessions (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            operation TEXT NOT NULL,
            started_utc TEXT NOT NULL,
            bytes_freed INTEGER NOT NULL,
            items INTEGER NOT NULL,
            skipped INTEGER NOT NULL,
            recycled INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS operations (
            id INTEGER PRIMARY KEY,
            session_id INTEGER NOT NULL REFERENCES sessions(id),
            path TEXT NOT NULL,
            bytes INTEGER NOT NULL,
            outcome TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS operations_session ON operations(session_id);
        """;

    private readonly string _connectionString;

    /// <param name="path">The database file; null means the default file in <see cref="AppPaths.DataDirectory"/>.</param>
    public CleanSweepDatabase(string? path)
    {
        // A relative path is made absolute here, so the stored connection string keeps naming the
        // same file if the working directory changes later.
        path = Path.GetFullPath(path ?? Path.Combine(AppPaths.DataDirectory, "cleansweep.db"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        using var connection = Open();
        // WAL mode persists in the file itself, so setting it once covers later connections, and
        // readers can run while a writer holds the file.
        Execute(connection, "PRAGMA journal_mode=WAL;");
        Execute(connection, Schema);
    }

    /// <summary>An open connection; one per call keeps the store usable from any thread (the pool reuses them).</summary>
    internal SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public void InsertOperations(long sessionId, IReadOnlyList<OperationLogEntry> log)
    {
        using var connection = Open();
        // The whole batch commits once; a failure before Commit rolls this call's rows back when
        // the transaction is disposed. An empty log commits nothing.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO operations (session_id, path, bytes, outcome) VALUES ($session, $path, $bytes, $outcome)";
        command.Parameters.AddWithValue("$session", sessionId);
        var path = command.Parameters.Add("$path", SqliteType.Text);
        var bytes = command.Parameters.Add("$bytes", SqliteType.Integer);
        var outcome = command.Parameters.Add("$outcome", SqliteType.Text);
        foreach (var entry in log)
        {
            path.Value = entry.Path;
            bytes.Value = entry.Bytes;
            outcome.Value = entry.Outcome;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Folds the write-ahead log into the main file.</summary>
    public void Checkpoint()
    {
        using var connection = Open();
        // TRUNCATE also shrinks the -wal file to zero bytes after its pages are copied in.
        Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE);");
    }

    public string? GetSetting(string key)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // With no row for the key, ExecuteScalar gives null and the cast keeps it, so an unset
        // setting reads as null.
        return command.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // An upsert: a new key is inserted and an existing one has its value replaced, so a key
        // never gets two rows.
        command.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
