/*
 * Runs an unattended clean: scans and cleans the qualifying rules, optionally deep-cleans the
 * fixed drives by the saved patterns, then records one "AutoClean" session with its operation log
 * and returns a summary.
 */
using CleanSweep.Core.Engine;
using CleanSweep.Core.Models;
using CleanSweep.Core.Services;

namespace CleanSweep.Core.Scheduling;

public sealed record AutoCleanResult(long BytesFreed, string Message);

/// <summary>The scheduled, windowless clean (the --autoclean start).</summary>
public static class AutoCleanRunner
{
    public static AutoCleanResult Run(RuleCatalog catalog, SettingsService settings, StatsService stats)
    {
        // The rules Quick Clean has checked, less those of browsers that are open: no window may ask to close them.
        var uncheckedIds = settings.UncheckedRuleIds;
        // A rule qualifies when it is checked by default, is not in the user's unchecked list, and
        // has a target that exists on this PC.
        var rules = catalog.Rules.Where(r => r.CheckedByDefault && !uncheckedIds.Contains(r.Id) && r.IsPresent()).ToList();
        var open = BrowserGuard.Running(rules).Select(b => b.Key).ToHashSet();
        // Rules without a browser pass; a browser rule passes only while its browser isn't
        // running. Scans that found no files are dropped before cleaning.
        var work = rules.Where(r => BrowserGuard.ForRule(r) is not { } b || !open.Contains(b.Key))
            .Select(r => (Rule: r, Finding: ScanEngine.Scan(r, CancellationToken.None)))
            .Where(w => w.Finding.Files.Count > 0).ToList();
        var results = new List<CleanResult> { CleanEngine.Clean(work) };

        if (settings.Schedule.IncludeDeepClean)
        {
            var found = new List<string>();
            DeepScanEngine.Scan(DuplicateFinderEngine.FixedDriveRoots(), DeepScanEngine.ParsePatterns(settings.DeepCleanPatterns), 0,
                hit => found.Add(hit.Path), _ => { }, CancellationToken.None);
            results.Add(CleanEngine.DeleteFiles(found, false, CancellationToken.None));
        }

        long bytes = results.Sum(r => r.BytesFreed);
        int deleted = results.Sum(r => r.Deleted), skipped = results.Sum(r => r.Skipped);
        var id = stats.RecordClean("AutoClean", bytes, deleted, skipped);
        stats.Database.InsertOperations(id, results.SelectMany(r => r.Log).ToList());
        stats.Database.Checkpoint();

        // For example, 1200 deleted and 3 skipped reads "1,200 junk files removed. 3 in-use files
        // skipped.", with digit grouping from the current culture.
        var message = deleted == 0 ? "Nothing needed cleaning." : $"{deleted:N0} junk files removed.";
        if (skipped > 0) message += $" {skipped:N0} in-use files skipped.";
        if (open.Count > 0) message += $" {open.Count} open browser(s) left alone.";
        return new AutoCleanResult(bytes, message);
    }
}
