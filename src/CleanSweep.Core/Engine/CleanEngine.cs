/*
 * Deletes, recycles or empties what cleaning rules found, and tallies each outcome. Clean routes
 * protected paths, cookie stores and ordinary files per rule, then prunes emptied folders.
 * DeleteFiles runs the same Delete on a plain path list without overwriting. Each outcome passes
 * through one Tally that becomes the CleanResult. SafeDeletion is static, so it affects every
 * later call.
 */
using System.Security.Cryptography;
using CleanSweep.Core.Models;
using Microsoft.Data.Sqlite;

namespace CleanSweep.Core.Engine;

public static class CleanEngine
{
    /// <summary>Overwrite trace and cookie files once before deleting them (Settings → Safe deletion).</summary>
    public static bool SafeDeletion { get; set; }

    private static readonly EnumerationOptions Folders = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    public static CleanResult Clean(IEnumerable<(CleanRule Rule, RuleFinding Finding)> work, bool moveToRecycleBin = false,
        CancellationToken ct = default)
    {
        var tally = new Tally();
        foreach (var (rule, finding) in work)
        {
            // Overwrite needs SafeDeletion on, no recycling, and a trace rule or the cookies
            // category; for example, recycling a trace file with SafeDeletion on leaves its
            // content unwritten.
            var overwrite = SafeDeletion && !moveToRecycleBin && (rule.Group == RuleGroup.Traces || rule.CategoryId == "cookies");
            foreach (var file in finding.Files)
            {
                // Cancelling throws out of Clean, so no CleanResult is returned for the work
                // already done.
                ct.ThrowIfCancellationRequested();
                if (ProtectedPaths.IsProtected(file.Path)) tally.Add(new(file.Path, 0, "Protected"));
                else if (rule.CategoryId == "cookies") CleanCookies(file.Path, overwrite, tally);
                else tally.Add(Delete(file.Path, moveToRecycleBin, overwrite));
            }
            // This runs after all of the rule's files, so folders emptied by this rule's deletions
            // count as empty.
            RemoveEmptyFolders(rule);
        }
        return tally.Result();
    }

    public static CleanResult DeleteFiles(IEnumerable<string> paths, bool moveToRecycleBin, CancellationToken ct,
        Action<string>? onProgress = null)
    {
        var tally = new Tally();
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            onProgress?.Invoke(path);
            tally.Add(Delete(path, moveToRecycleBin, overwrite: false));
        }
        return tally.Result();
    }

    /// <summary>Deletes or recycles one file; a file another program holds, or one this user may not remove, is skipped.</summary>
    private static OperationLogEntry Delete(string path, bool recycle, bool overwrite)
    {
        long bytes = 0;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new(path, 0, "Missing");
            bytes = info.Length;
            // Opening it unshared fails while anyone holds it: a sharing violation on Windows, the advisory
            // lock .NET takes for FileShare elsewhere. Deleting an open file would otherwise succeed off Windows.
            using (var stream = new FileStream(path, FileMode.Open, overwrite ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None))
                if (overwrite) Overwrite(stream);
            // The stream is already closed here; a failed Recycle Bin move logs Skipped, whose
            // bytes Tally never adds.
            if (recycle) return new(path, bytes, RecycleBin.Send(path) ? "Recycled" : "Skipped");
            File.Delete(path);
            return new(path, bytes, "Deleted");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(path, bytes, "Skipped"); }
    }

    private static void Overwrite(FileStream stream)
    {
        var buffer = new byte[64 * 1024];
        // Writes exactly the file's length from position 0 in 64 KiB blocks of fresh random bytes:
        // a 100,000-byte file gets 65,536 bytes, then 34,464.
        for (long left = stream.Length; left > 0; left -= buffer.Length)
        {
            RandomNumberGenerator.Fill(buffer);
            stream.Write(buffer, 0, (int)Math.Min(buffer.Length, left));
        }
        stream.Flush(flushToDisk: true);
    }

    private static void CleanCookies(string store, bool overwrite, Tally tally)
    {
        try
        {
            var (removed, freed) = CookieCleaner.Clean(store, overwrite);
            // Passing the removed count as items makes one store add every removed cookie to
            // Deleted: 12 cookies removed add 12, not 1.
            tally.Add(new(store, freed, $"Deleted {removed} cookies"), removed);
        }
        // The store is locked while its browser runs.
        catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException) { tally.Add(new(store, 0, "Skipped")); }
    }

    /// <summary>Removes the folders a rule's clean left empty: below a container target, and a folder a wildcard named.</summary>
    private static void RemoveEmptyFolders(CleanRule rule)
    {
        foreach (var target in rule.Targets)
        {
            // A target whose last segment holds * or ? names the folders themselves, so they may
            // go too. For a plain target, only the empty folders below it go.
            var item = Path.GetFileName(target).IndexOfAny(['*', '?']) >= 0;
            foreach (var folder in CleanRule.Resolve(target).Where(Directory.Exists).ToList())
                RemoveIfEmpty(folder, item);
        }
    }

    private static void RemoveIfEmpty(string folder, bool self)
    {
        if (ProtectedPaths.IsProtected(folder)) return;
        try
        {
            // Children go first, depth-first, so nested empty folders empty bottom-up before the
            // parent is checked; reparse points are not followed.
            foreach (var sub in Directory.GetDirectories(folder, "*", Folders)) RemoveIfEmpty(sub, true);
            if (self && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed class Tally
    {
        private readonly List<OperationLogEntry> _log = new();
        private long _bytes;
        private int _deleted, _skipped;

        public void Add(OperationLogEntry entry, int items = 1)
        {
            _log.Add(entry);
            // Protected and Skipped count as skipped, and Missing only enters the log. Every other
            // outcome (Deleted, Recycled, the cookie message) adds its items and bytes.
            if (entry.Outcome is "Skipped" or "Protected") _skipped++;
            else if (entry.Outcome != "Missing") { _deleted += items; _bytes += entry.Bytes; }
        }

        public CleanResult Result() => new() { BytesFreed = _bytes, Deleted = _deleted, Skipped = _skipped, Log = _log };
    }
}
