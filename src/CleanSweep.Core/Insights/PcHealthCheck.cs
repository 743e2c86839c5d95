/*
 * Rates the PC with five checks and turns them into a score from 0 to 100. Run calls the checks in
 * a fixed order: free space on the system drive, junk from rules checked by default, leftover
 * files on the system drive, enabled startup entries and removable components. Each check maps its
 * measurement to a level and passes it to Item. All of this work runs synchronously on the
 * caller's thread, with no cancellation. DriveSpace is a replaceable static delegate, so tests can
 * supply drive sizes.
 */
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Management;
using CleanSweep.Core.Models;

namespace CleanSweep.Core.Insights;

public enum HealthLevel { Ok, Warn, Bad }

public sealed class HealthItem
{
    public HealthLevel Level { get; init; }
    public string Glyph { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>The ShellTab name of the page that fixes it, or null.</summary>
    public string? FixTarget { get; init; }
    public string FixLabel { get; init; } = "";
}

public static class PcHealthCheck
{
    private const long MB = 1024L * 1024;

    /// <summary>Total and free bytes of the drive holding a folder (a seam for tests: no test can fill a real disk).</summary>
    internal static Func<string, (long Total, long Free)> DriveSpace = root =>
    {
        var d = new DriveInfo(root);
        return (d.TotalSize, d.AvailableFreeSpace);
    };

    /// <summary>The system drive's root: %SystemDrive% ("C:" → "C:\"), else the root of this system.</summary>
    internal static string SystemDrive =>
        Environment.GetEnvironmentVariable("SystemDrive") is { Length: > 0 } d
            ? (d.EndsWith(':') ? d + Path.DirectorySeparatorChar : d)
            : Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } r ? r : Path.GetPathRoot(Path.GetFullPath("."))!;

    /// <summary>A score from 0 to 100 and the checks behind it.</summary>
    public static (int Score, IReadOnlyList<HealthItem> Items) Run(RuleCatalog catalog)
    {
        var items = new List<HealthItem> { FreeSpace(), Junk(catalog), Leftovers(), Startup(), Components() };
        // Bad costs 25 points and Warn costs 10; one Bad and two Warn give 100 − 25 − 20 = 55.
        var score = 100 - items.Sum(i => i.Level switch { HealthLevel.Bad => 25, HealthLevel.Warn => 10, _ => 0 });
        // Four Bad checks plus a Warn from Components would reach −10, which the clamp lifts to 0.
        return (Math.Clamp(score, 0, 100), items);
    }

    private static HealthItem FreeSpace()
    {
        var (total, free) = DriveSpace(SystemDrive);
        // A drive that reports a total size of zero counts as fully free, which avoids dividing by
        // zero.
        var share = total == 0 ? 1 : (double)free / total;
        // Below 5% free is Bad and below 15% is Warn; 40 GB free of 500 GB is 8%, so Warn.
        var level = share < 0.05 ? HealthLevel.Bad : share < 0.15 ? HealthLevel.Warn : HealthLevel.Ok;
        return Item(level, "\uEDA2", "Free space on the system drive",
            $"{ByteFormatter.Format(free)} free of {ByteFormatter.Format(total)} ({share:P0}).", "StorageAnalyzer", "Find what uses space");
    }

    private static HealthItem Junk(RuleCatalog catalog)
    {
        // Only rules checked by default are scanned, each one to completion, and their byte totals
        // are added.
        var bytes = catalog.Rules.Where(r => r.CheckedByDefault).Sum(r => ScanEngine.Scan(r, CancellationToken.None).TotalBytes);
        return Item(BySize(bytes), "\uE74D", "Junk files",
            bytes == 0 ? "No junk found." : $"{ByteFormatter.Format(bytes)} of temporary files, caches and logs.", "QuickClean", "Clean now");
    }

    private static HealthItem Leftovers()
    {
        long bytes = 0;
        // The callback adds with Interlocked.Add, so the total stays correct if it is called from
        // several threads.
        DeepScanEngine.Scan([SystemDrive], DeepScanEngine.DefaultPatterns, 0, h => Interlocked.Add(ref bytes, h.Bytes), _ => { }, CancellationToken.None);
        return Item(BySize(bytes), "\uE721", "Leftover files",
            bytes == 0 ? "No leftover temporary or backup files." : $"{ByteFormatter.Format(bytes)} of leftover temporary, backup and dump files.", "DeepClean", "Deep clean");
    }

    private static HealthItem Startup()
    {
        var count = StartupManager.ListEntries().Count(e => e.Enabled);
        // Up to 6 enabled entries is Ok, 7 to 12 is Warn, and 13 or more is Bad.
        var level = count > 12 ? HealthLevel.Bad : count > 6 ? HealthLevel.Warn : HealthLevel.Ok;
        return Item(level, "\uE7E8", "Startup programs",
            $"{count} program{(count == 1 ? " starts" : "s start")} with Windows.", "StartupApps", "Manage startup");
    }

    private static HealthItem Components()
    {
        var components = SystemSlimService.BuildComponents().ToList();
        components.ForEach(SystemSlimService.Measure);
        var bytes = components.Sum(c => c.Bytes);
        // This check is never Bad: 1 GiB or more gives only a Warn.
        return Item(bytes >= 1024 * MB ? HealthLevel.Warn : HealthLevel.Ok, "\uE74C", "Removable Windows components",
            bytes == 0 ? "None found." : $"{ByteFormatter.Format(bytes)} in optional components.", "SystemSlim", "Review");
    }

    /// <summary>
    /// 100 MiB gives Warn and 1 GiB gives Bad, so 150 MiB gives Warn; MB is a long, so these
    /// products cannot overflow int.
    /// </summary>
    private static HealthLevel BySize(long bytes) =>
        bytes >= 1024 * MB ? HealthLevel.Bad : bytes >= 100 * MB ? HealthLevel.Warn : HealthLevel.Ok;

    /// <summary>The fix button is shown only where there is something to fix.</summary>
    private static HealthItem Item(HealthLevel level, string glyph, string title, string detail, string fixTarget, string fixLabel) => new()
    {
        Level = level,
        Glyph = glyph,
        Title = title,
        Detail = detail,
        FixTarget = level == HealthLevel.Ok ? null : fixTarget,
        FixLabel = level == HealthLevel.Ok ? "" : fixLabel,
    };
}
