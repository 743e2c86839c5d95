using System.IO.Enumeration;
using CleanSweep.Core.Models;
using Microsoft.Data.Sqlite;

namespace CleanSweep.Core.Engine;

public static class ScanEngine
{
    // Hidden and system files are junk too; links are not followed out of a rule's folders.
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>The files a rule would remove. Throws OperationCanceledException on cancel.</summary>
    public static RuleFinding Scan(CleanRule rule, CancellationToken ct)
    {
        var files = new List<FoundFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = 0;
        var trusted = rule.CategoryId == "cookies" ? CookieCleaner.LoadTrusted() : null;
        foreach (var target in rule.Targets)
        {
            try
            {
                foreach (var location in CleanRule.Resolve(target))
                {
                    ct.ThrowIfCancellationRequested();
                    if (ProtectedPaths.IsProtected(location)) continue;
                    if (trusted is null)
                    {
                        foreach (var file in Files(location))
                        {
                            ct.ThrowIfCancellationRequested();
                            if (seen.Add(file.Path)) files.Add(file);
                        }
                    }
                    else if (File.Exists(location) && seen.Add(location) && CookieCleaner.Count(location, trusted) is { Count: > 0 } cookies)
                    {
                        files.Add(new FoundFile(location, cookies.Bytes));
                        items += cookies.Count;
                    }
                }
            }
            // A folder that can't be read or a store that is locked (its browser runs) has nothing to offer.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException) { }
        }
        return new RuleFinding { RuleId = rule.Id, Files = files, TotalBytes = files.Sum(f => f.Bytes), ItemCount = items };
    }

    /// <summary>A file itself, or every file under a folder, leaving out the protected folders.</summary>
    private static IEnumerable<FoundFile> Files(string location)
    {
        if (File.Exists(location)) return [new FoundFile(location, new FileInfo(location).Length)];
        return new FileSystemEnumerable<FoundFile>(location, (ref FileSystemEntry e) => new FoundFile(e.ToFullPath(), e.Length), Walk)
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry e) => !ProtectedPaths.IsProtected(e.ToFullPath()),
        };
    }
}
