using CleanSweep.Core.Engine;

namespace CleanSweep.Core.Data;

/// <summary>The app's SQLite store: settings, clean sessions and the per-file operation log.</summary>
public sealed class CleanSweepDatabase
{
    /// <param name="path">The database file; null means the default file in <see cref="AppPaths.DataDirectory"/>.</param>
    public CleanSweepDatabase(string? path) { throw new NotImplementedException(); }

    public void InsertOperations(long sessionId, IReadOnlyList<OperationLogEntry> log) => throw new NotImplementedException();

    public void Checkpoint() => throw new NotImplementedException();

    public string? GetSetting(string key) => throw new NotImplementedException();

    public void SetSetting(string key, string value) => throw new NotImplementedException();
}
