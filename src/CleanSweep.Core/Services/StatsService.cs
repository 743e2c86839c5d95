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
    public long RecordClean(string operation, long bytesFreed, int items, int skipped = 0, bool recycled = false) => throw new NotImplementedException();

    public long LifetimeBytesFreed => throw new NotImplementedException();
    public long LifetimeCleans => throw new NotImplementedException();

    /// <summary>The newest sessions first, at most <paramref name="limit"/>.</summary>
    public IReadOnlyList<HistoryEntry> History(int limit) => throw new NotImplementedException();
}
