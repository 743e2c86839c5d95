/*
 * Backs the duplicate-file screen: a scan runs the engine on a worker thread, wraps each found
 * group in a row and records a keeper path for every row. The unfiltered rows in _allRows feed the
 * visible Groups collection, which the type filter rebuilds, while a keep rule rewrites keepers
 * without rescanning. Showing a group fills FileDetails from the keeper map, and SetKeeper updates
 * those details only when its row is the recorded selection. Removal deletes every non-keeper copy
 * in the selected visible groups, records stats and an operation log, then clears all scan state.
 */
using System.Collections.ObjectModel;
using CleanSweep.App;
using CleanSweep.App.Services;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels;

public sealed partial class DuplicatesViewModel : ObservableObject
{
    /// <summary>
    /// Captured from the constructing thread; Post uses it to bring progress from the scan worker
    /// back onto that thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    public ObservableCollection<DuplicateGroupRow> Groups { get; } = new();
    public ObservableCollection<DuplicateFileDetail> FileDetails { get; } = new();

    [ObservableProperty] private string headline = "Find duplicate files in Downloads, Documents, and media folders.";
    [ObservableProperty] private string helperText = "Scans by exact file content (SHA-256), not file name or size alone.";
    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string currentPath = "";
    [ObservableProperty] private bool hasGroups;
    [ObservableProperty] private string detailTitle = "Select a duplicate group to review";

    // Unfiltered set + per-group keeper state, so the type filter and keep rule
    // re-shape the view without recomputing the scan.
    private readonly List<DuplicateGroupRow> _allRows = new();
    /// <summary>
    /// Keyed by row object, so each scan's new rows start fresh even when they describe the same
    /// files.
    /// </summary>
    private readonly Dictionary<DuplicateGroupRow, string> _keepers = new();
    private DuplicateKind? _kindFilter;
    /// <summary>
    /// Holds the enum's default until ApplyKeepRule runs; used for new scans and whenever a row has
    /// no keeper entry.
    /// </summary>
    private KeepRule _keepRule;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _removeCts;
    private DuplicateGroupRow? _selectedGroup;

    public DuplicatesViewModel()
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>Scans the current roots. Scanning stays free; only removal needs a paid plan.</summary>
    public async Task ScanAsync(DuplicateScanOptions options)
    {
        // A second call while scanning acts as a cancel button: it trips the token and returns,
        // and the running call's catch then sets the headline.
        if (IsScanning)
        {
            _scanCts?.Cancel();
            return;
        }
        // Blocks scanning while a removal is running.
        if (IsBusy)
        {
            return;
        }

        // The token is copied to a local so the worker never reads _scanCts after the finally
        // block nulls it.
        _scanCts = new CancellationTokenSource();
        var token = _scanCts.Token;
        IsBusy = true;
        IsScanning = true;
        Groups.Clear();
        FileDetails.Clear();
        _keepers.Clear();
        _allRows.Clear();
        HasGroups = false;

        try
        {
            // The progress callback fires on the worker thread, so each path is posted to the
            // dispatcher before it touches a bound property.
            var groups = await Task.Run(() =>
                DuplicateFinderEngine.Scan(options, p => Post(() => CurrentPath = p), token), token);

            foreach (var g in groups)
            {
                var row = new DuplicateGroupRow
                {
                    Summary = $"{g.Paths.Count} identical copies · {ByteFormatter.Format(g.Size)} each · " +
                              $"{ByteFormatter.Format(g.Wasted)} recoverable · hash {g.HashShort}",
                    Group = g,
                };
                _allRows.Add(row);
                // Picks under the current rule, so a rule chosen before the scan already shapes
                // the results.
                _keepers[row] = DuplicateFinderEngine.PickKeeper(g.Paths, _keepRule);
            }

            // A fresh scan always opens with every type visible.
            _kindFilter = null;
            RefreshVisible();
        }
        catch (OperationCanceledException)
        {
            // Lists were cleared before the scan, so a cancel leaves the screen empty with
            // HasGroups false.
            Headline = "Scan cancelled.";
        }
        finally
        {
            IsBusy = false;
            IsScanning = false;
            CurrentPath = "";
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>The number of duplicate groups a type filter would show, for the pill counts.</summary>
    public int CountOf(DuplicateKind? kind) =>
        kind is null ? _allRows.Count : _allRows.Count(r => r.Group.Kind == kind.Value);

    /// <summary>Narrows the visible groups to one file type (Photos, Documents, …).</summary>
    public void SetKindFilter(DuplicateKind? kind)
    {
        _kindFilter = kind;
        RefreshVisible();
    }

    /// <summary>Re-picks the keep copy in every group when the user changes "Keep which copy".</summary>
    public void ApplyKeepRule(KeepRule rule)
    {
        _keepRule = rule;
        foreach (var row in _allRows)
        {
            _keepers[row] = DuplicateFinderEngine.PickKeeper(row.Group.Paths, rule);
        }
        // Only redraws when the selected row is still visible, so a group hidden by the filter is
        // not pushed into the details.
        if (_selectedGroup is { } selected && Groups.Contains(selected))
        {
            ShowGroup(selected);
        }
    }

    private void RefreshVisible()
    {
        Groups.Clear();
        FileDetails.Clear();
        long wasted = 0;
        // Wasted bytes are summed only over visible groups, so the headline figure follows the
        // filter; two shown groups wasting 10 MB and 5 MB report 15 MB.
        foreach (var row in _allRows.Where(r => _kindFilter is null || r.Group.Kind == _kindFilter.Value))
        {
            Groups.Add(row);
            wasted += row.Group.Wasted;
        }

        HasGroups = Groups.Count > 0;
        // Tells apart a scan that found nothing from a filter that hides everything.
        Headline = _allRows.Count == 0
            ? "No duplicate files found above the threshold."
            : Groups.Count == 0
                ? "No duplicates of this file type."
                : $"{Groups.Count:N0} duplicate group(s) · up to {ByteFormatter.Format(wasted)} recoverable.";
        // The shown group is recorded as the selection, so a later keep rule refreshes its details
        // and an earlier, now stale or hidden row is not taken for it.
        _selectedGroup = Groups.Count > 0 ? Groups[0] : null;
        if (Groups.Count > 0)
        {
            ShowGroup(Groups[0]);
        }
        else
        {
            DetailTitle = "Select a duplicate group to review";
        }
    }

    public void ShowGroup(DuplicateGroupRow? row)
    {
        FileDetails.Clear();
        if (row is null)
        {
            DetailTitle = "Select a duplicate group to review";
            return;
        }

        // Falls back to the current rule and stores the result, so a later removal uses the same
        // keeper the user saw.
        var keeper = _keepers.GetValueOrDefault(row)
                     ?? DuplicateFinderEngine.PickKeeper(row.Group.Paths, _keepRule);
        _keepers[row] = keeper;
        DetailTitle = $"{row.Group.Paths.Count} identical files — pick which copy to keep";
        // Sorted case-insensitively for a stable display order; the keeper match ignores case too.
        foreach (var path in row.Group.Paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            FileDetails.Add(new DuplicateFileDetail
            {
                Path = path,
                IsKeeper = string.Equals(path, keeper, StringComparison.OrdinalIgnoreCase),
            });
        }
    }

    /// <summary>
    /// Records the keeper for any row, but the details list belongs to the selected row only, so it
    /// is repainted just when that row matches.
    /// </summary>
    public void SetKeeper(DuplicateGroupRow row, string path)
    {
        _keepers[row] = path;
        if (GroupListSelectionMatches(row))
        {
            foreach (var detail in FileDetails)
            {
                detail.IsKeeper = string.Equals(detail.Path, path, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// The view must report selection changes here, or SetKeeper and ApplyKeepRule will not refresh
    /// the shown details.
    /// </summary>
    public void SetSelectedGroup(DuplicateGroupRow? row) => _selectedGroup = row;

    private bool GroupListSelectionMatches(DuplicateGroupRow row) =>
        ReferenceEquals(_selectedGroup, row);

    /// <summary>
    /// Counts each non-keeper copy at the group's file size: a group of 4 paths at 2 MB each adds 3
    /// files and 6 MB.
    /// </summary>
    public (int groups, int files, long bytes) GetRemovalPlan()
    {
        List<string> toRemove = new();
        long bytes = 0;
        foreach (var group in Groups.Where(g => g.IsSelected))
        {
            var keeper = _keepers.GetValueOrDefault(group) ??
                         DuplicateFinderEngine.PickKeeper(group.Group.Paths, _keepRule);
            foreach (var path in group.Group.Paths)
            {
                if (string.Equals(path, keeper, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                toRemove.Add(path);
                bytes += group.Group.Size;
            }
        }

        // Counts every selected visible group, including any where no copy would be removed.
        return (Groups.Count(g => g.IsSelected), toRemove.Count, bytes);
    }

    /// <summary>
    /// Removes the non-keeper copies in the selected groups — the only paid step
    /// in this feature. Scanning and reviewing stay free.
    /// </summary>
    public async Task<(bool ok, string message)> RemoveDuplicatesAsync()
    {
        // Only visible groups qualify, so selected rows hidden by the type filter are left alone.
        var selected = Groups.Where(g => g.IsSelected).ToList();
        if (selected.Count == 0)
        {
            return (false, "Select at least one duplicate group to remove.");
        }
        // The licence check comes after the selection check, so an empty selection never triggers
        // it.
        if (!await LicenseGate.EnsureLicensedAsync())
        {
            return (false, "Subscription required to remove duplicates. Scanning stays free.");
        }

        List<string> toRemove = new();
        foreach (var group in selected)
        {
            var keeper = _keepers.GetValueOrDefault(group) ??
                         DuplicateFinderEngine.PickKeeper(group.Group.Paths, _keepRule);
            toRemove.AddRange(group.Group.Paths.Where(p => !string.Equals(p, keeper, StringComparison.OrdinalIgnoreCase)));
        }
        if (toRemove.Count == 0)
        {
            return (false, "Nothing to remove in the selected groups.");
        }

        _removeCts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            var recycle = App.Settings.UseRecycleBin;
            // The recycle setting is read once up front and passed to both the delete and the
            // stats record.
            var result = await Task.Run(() =>
                CleanEngine.DeleteFiles(toRemove, recycle, _removeCts.Token));
            // The run id returned by the stats record ties the operation log rows to this clean.
            var runId = App.Stats.RecordClean("Duplicates", result.BytesFreed, result.Deleted, result.Skipped, recycle);
            App.Database.InsertOperations(runId, result.Log);
            App.Database.Checkpoint();
            Headline = $"Removed {result.Deleted:N0} duplicate(s) · {ByteFormatter.Format(result.BytesFreed)} freed.";
            // Lets other views refresh their totals after files were freed.
            QuickCleanViewModel.RaiseCleaned();
            // Removed paths no longer exist, so all scan state is dropped and a rescan is needed;
            // the headline keeps the removal message.
            Groups.Clear();
            FileDetails.Clear();
            _keepers.Clear();
            _allRows.Clear();
            HasGroups = false;
            return (true, Headline);
        }
        catch (OperationCanceledException)
        {
            return (false, "Remove cancelled.");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a message and the groups stay as they were.
            return (false, "Could not finish removing duplicates: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            _removeCts?.Dispose();
            _removeCts = null;
        }
    }

    private void Post(Action action)
    {
        // Runs inline on the UI thread or when no dispatcher was captured; otherwise the action is
        // queued and runs later.
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            action();
        }
        else
        {
            _dispatcher.TryEnqueue(() => action());
        }
    }
}
