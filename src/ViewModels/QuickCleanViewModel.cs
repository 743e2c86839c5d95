/*
 * Builds the Quick Clean tree of groups, categories and rules from the app catalog and the saved
 * set of unchecked rule ids, and runs one primary button through scan, clean and cancel.
 * PrimaryAsync picks the branch: while IsScanning it cancels the current token source, after a
 * scan that found files it cleans, and otherwise it scans. ScanAsync scans the checked rules in
 * parallel, posts each result to the UI thread and rolls it up into the rule's category, then
 * stores the findings in _findings. CleanAsync deletes from those findings, records the session
 * and clears them, so the next press scans again.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels;

/// <summary>The two scan/clean sections of Quick Clean plus the category and rule the tree holds.</summary>
public sealed partial class QuickCleanViewModel : ObservableObject
{
    public ObservableCollection<GroupNode> Groups { get; } = new();
    public IEnumerable<CategoryNode> AllCategories => Groups.SelectMany(g => g.Categories);

    [ObservableProperty] private string headline = "Fast and easy to clean up useless files and traces.";
    [ObservableProperty] private string subline = "Remove junk files and traces to free up space and protect your privacy.";
    [ObservableProperty] private string primaryButtonText = "Scan";   // Scan → Clean → Cancel
    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private double progress;
    [ObservableProperty] private string currentRuleName = "";

    /// <summary>Fires when a clean frees space, so sibling screens refresh their numbers.</summary>
    public static event Action? Cleaned;
    public static void RaiseCleaned() => Cleaned?.Invoke();

    private CancellationTokenSource? _cts;
    /// <summary>
    /// Captured on the constructing thread; when that thread has no dispatcher it is null and Post
    /// runs actions inline.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    
    public IEnumerable<RuleNode> AllRules => Groups.SelectMany(g => g.Categories).SelectMany(c => c.Rules);

    /// <summary>
    /// Keyed by rule id and filled only after a scan finishes without cancellation; CleanAsync
    /// reads it.
    /// </summary>
    private readonly Dictionary<string, RuleFinding> _findings = new();
    /// <summary>
    /// True only when the last finished scan found at least one file; it makes PrimaryAsync clean
    /// instead of scan.
    /// </summary>
    private bool _hasResults;

    public QuickCleanViewModel()
    {
        var catalog = App.Catalog;
        var uncheckedIds = App.Settings.UncheckedRuleIds;

        foreach (RuleGroup group in Enum.GetValues<RuleGroup>())
        {
            // Every group value other than Files gets the traces title.
            var node = new GroupNode(group == RuleGroup.Files ? "Files in Computer" : "Traces in Computer");
            foreach (var category in catalog.Categories.Where(c => c.Group == group))
            {
                var catNode = new CategoryNode(category.Id, category.Name, category.Glyph);
                foreach (var rule in catalog.ForCategory(category.Id).Where(r => r.IsPresent()))
                    catNode.Rules.Add(new RuleNode(catNode, rule) { IsChecked = rule.CheckedByDefault && !uncheckedIds.Contains(rule.Id) });
                // Categories with no present rules are left out, and so are groups left with no
                // categories.
                if (catNode.Rules.Count > 0) { catNode.RefreshTriState(); node.Categories.Add(catNode); }
            }
            if (node.Categories.Count > 0) Groups.Add(node);
        }
    }

    [RelayCommand]
    private void SelectRecommended() => Apply(r => r.Rule.CheckedByDefault);
    [RelayCommand]
    private void SelectAll() => Apply(_ => true);
    [RelayCommand]
    private void SelectNone() => Apply(_ => false);

    private void Apply(Func<RuleNode, bool> predicate)
    {
        foreach (var r in AllRules) r.IsChecked = predicate(r);
        // Category tri-states are recomputed only after all rules are set, so each category sees
        // its final rule states.
        foreach (var g in Groups) foreach (var c in g.Categories) c.RefreshTriState();
        PersistSelection();
    }

    /// <summary>Saves the selection after every change of it (presets, a category's box, a rule's box) and refreshes the summary line.</summary>
    public void PersistSelection()
    {
        // The saved set is rebuilt from only the rules in the tree, i.e. those that were present
        // at construction.
        App.Settings.UncheckedRuleIds = AllRules.Where(r => !r.IsChecked).Select(r => r.Rule.Id).ToHashSet();
        // SelectionSummary is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(SelectionSummary));
    }

    public string SelectionSummary =>
        $"{AllRules.Count(r => r.IsChecked)} of {AllRules.Count()} rules selected";

    public async Task PrimaryAsync()
    {
        // CleanAsync also sets IsScanning, so this branch cancels a running clean as well as a
        // scan.
        if (IsScanning) { _cts?.Cancel(); return; }
        if (_hasResults) await CleanAsync();
        else await ScanAsync();
    }

    private async Task ScanAsync()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsScanning = true;
        PrimaryButtonText = "Cancel";
        // Cleared up front so results from an earlier scan can never feed a clean after this one.
        _findings.Clear();

        var targets = AllRules.Where(r => r.IsChecked).ToList();
        // The counts are reset too, so a rule unchecked since an earlier scan adds nothing to its
        // category's total.
        foreach (var node in AllRules) { node.Status = ""; node.Kind = FindingKind.None; node.FilesFound = 0; node.BytesFound = 0; }
        foreach (var cat in AllCategories) { cat.Status = ""; cat.Kind = FindingKind.None; }
        foreach (var node in targets) { node.Kind = FindingKind.Scanning; node.Status = "(Scanning...)"; }

        long totalBytes = 0, totalFiles = 0;
        int done = 0;

        // Concurrent scan with dispatcher updates.
        var findings = new System.Collections.Concurrent.ConcurrentDictionary<string, RuleFinding>();
        // At least two scans run at once: on 8 logical processors 8 run, on 1 processor 2 run.
        var gate = new SemaphoreSlim(Math.Max(2, Environment.ProcessorCount));

        try
        {
            await Task.WhenAll(targets.Select(async node =>
            {
                // If cancelled while waiting for a slot this throws OperationCanceledException,
                // which the catch below handles.
                await gate.WaitAsync(token);
                try
                {
                    Post(() => CurrentRuleName = "Scanning: " + node.Name);
                    // The scan runs on the thread pool so the blocking file walk stays off the UI
                    // thread.
                    var finding = await Task.Run(() => ScanEngine.Scan(node.Rule, token), token);
                    findings[node.Rule.Id] = finding;
                    // Tasks finish on pool threads concurrently, so the totals are added
                    // atomically.
                    Interlocked.Add(ref totalBytes, finding.TotalBytes);
                    Interlocked.Add(ref totalFiles, finding.Files.Count);

                    // The count is taken here so the posted lambda uses this task's value: the 3rd
                    // of 12 finishing sets Progress to 25.
                    var completed = Interlocked.Increment(ref done);
                    // Post to dispatcher for UI
                    Post(() =>
                    {
                        node.FilesFound = finding.Files.Count;
                        node.BytesFound = finding.TotalBytes;
                        node.Kind = finding.Files.Count == 0 ? FindingKind.Empty : FindingKind.Found;
                        node.Status = ByteFormatter.FormatFinding(finding.Files.Count, finding.TotalBytes);
                        // Runs on the dispatcher, so the sibling rules it sums are read on the
                        // same thread that writes them.
                        RollUp(node.Parent);
                        Progress = completed * 100.0 / targets.Count;
                    });
                }
                finally { gate.Release(); }
            }));

            // Reached only when every task finished; on cancellation this is skipped and _findings
            // stays empty.
            foreach (var kv in findings)
                _findings[kv.Key] = kv.Value;

            // Bytes alone do not count; a scan needs at least one file to switch the button to
            // Clean.
            _hasResults = Interlocked.Read(ref totalFiles) > 0;
            Headline = _hasResults
                ? $"{Interlocked.Read(ref totalFiles):N0} junk files found. Size: {ByteFormatter.Format(Interlocked.Read(ref totalBytes))}."
                : "Nothing to clean — your PC is already tidy.";
            PrimaryButtonText = _hasResults ? "Clean" : "Scan";
        }
        catch (OperationCanceledException)
        {
            Headline = "Scan cancelled.";
            PrimaryButtonText = "Scan";
            _hasResults = false;
        }
        finally
        {
            IsScanning = false;
            CurrentRuleName = "";
            Progress = 0;
        }
    }

    private static void RollUp(CategoryNode category)
    {
        // Only checked rules can still be scanning; the sums include unchecked rules, whose counts
        // ScanAsync zeroed.
        bool scanning = category.Rules.Where(r => r.IsChecked).Any(r => r.Kind == FindingKind.Scanning);
        long files = category.Rules.Sum(r => r.FilesFound);
        long bytes = category.Rules.Sum(r => r.BytesFound);
        // Example: one rule still scanning gives Scanning; none scanning and 0 files total gives
        // Empty; otherwise Found.
        category.Kind = scanning ? FindingKind.Scanning : files == 0 ? FindingKind.Empty : FindingKind.Found;
        category.Status = scanning ? "(Scanning...)" : ByteFormatter.FormatFinding(files, bytes);
    }

    private void Post(Action action)
    {
        // Runs inline when already on the UI thread, and queues the action otherwise.
        if (_dispatcher is null || _dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }

    private async Task CleanAsync()
    {
        // The bytes from the last scan of the checked rules; when that is zero no size text is
        // passed to the license prompt.
        long toRemove = AllRules.Where(r => r.IsChecked).Sum(r => r.BytesFound);
        // On refusal nothing is reset, so _hasResults stays true and the next press tries the
        // clean again.
        if (!await Services.LicenseGate.EnsureLicensedAsync(toRemove > 0 ? ByteFormatter.Format(toRemove) + " of junk" : null))
        {
            Headline = "A license is needed to clean. Scanning stays free.";
            return;
        }

        _cts = new CancellationTokenSource();
        IsScanning = true;
        PrimaryButtonText = "Cancel";
        // Only rules checked now that found files in the last scan are cleaned; a rule checked
        // after the scan has no finding and is skipped.
        var work = AllRules.Where(r => r.IsChecked && _findings.TryGetValue(r.Rule.Id, out var f) && f.Files.Count > 0)
            .Select(r => (r.Rule, _findings[r.Rule.Id])).ToList();

        var stillOpen = await Services.BrowserCare.EnsureClosedAsync(work.Select(w => w.Rule));
        // A null result means the user cancelled; the findings are kept and the button stays on
        // Clean.
        if (stillOpen is null)
        {
            Headline = "Clean cancelled — close your browsers and press Clean again.";
            IsScanning = false;
            PrimaryButtonText = "Clean";
            return;
        }
        // Drop rules against a browser that's still running rather than cleaning half a browser.
        work = work.Where(w =>
        {
            var browser = BrowserGuard.ForRule(w.Rule);
            return browser is null || !stillOpen.Contains(browser.Key);
        }).ToList();
        try
        {
            // Files are deleted outright rather than moved to the recycle bin.
            var result = await Task.Run(() => CleanEngine.Clean(work, moveToRecycleBin: false, _cts.Token));

            // The session row is written first because its id tags the per-file log entries.
            long sessionId = App.Stats.RecordClean("Quick Clean", result.BytesFreed, result.Deleted, result.Skipped);
            App.Database.InsertOperations(sessionId, result.Log);
            App.Database.Checkpoint();

            Headline = result.Skipped == 0
                ? "Done — " + ByteFormatter.Format(result.BytesFreed) + " freed."
                : $"Done — {ByteFormatter.Format(result.BytesFreed)} freed. {result.Skipped:N0} in-use files skipped.";
            // Only the rules that were cleaned are marked, not ones unchecked, dropped for a running
            // browser or with zero files.
            var cleaned = work.Select(w => w.Rule).ToHashSet();
            foreach (var node in AllRules.Where(r => cleaned.Contains(r.Rule)))
            {
                node.Status = "(Cleaned)";
                node.Kind = FindingKind.Clean;
            }
            foreach (var cat in AllCategories.Where(c => c.Rules.Any(r => cleaned.Contains(r.Rule))))
            {
                cat.Status = "(Cleaned)";
                cat.Kind = FindingKind.Clean;
            }
            RaiseCleaned();
        }
        catch (OperationCanceledException)
        {
            Headline = "Clean cancelled — nothing else was touched.";
        }
        finally
        {
            // Runs on success, cancellation or failure, so any outcome leaves the button ready to
            // scan again.
            _findings.Clear();
            _hasResults = false;
            PrimaryButtonText = "Scan";
            IsScanning = false;
        }
    }
}

/// <summary>
/// One top-level section of the tree, holding its title and its non-empty categories.
/// </summary>
public sealed class GroupNode(string title)
{
    public string Title { get; } = title;
    public ObservableCollection<CategoryNode> Categories { get; } = new();
}
