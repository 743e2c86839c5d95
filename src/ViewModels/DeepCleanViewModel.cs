/*
 * Drives a single-button scan-then-clean cycle over whole drives. A scan runs DeepScanEngine.Scan
 * on a worker thread and sends each found file, and the path being searched, to the UI thread
 * through Post, where they become rows. A clean deletes the paths of the checked rows with
 * CleanEngine, records the result in stats and the database, then removes those rows. The shared
 * flag _scanned and the row count decide whether the next press scans or cleans, and _cts lets a
 * press during either operation cancel it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels;

/// <summary>The Deep Clean page: scan whole drives for junk files, list
/// them, clean the checked ones.</summary>
public sealed partial class DeepCleanViewModel : ObservableObject
{
    public ObservableCollection<DeepFileRow> Rows { get; } = new();
    /// <summary>
    /// Captured on the thread that builds the view model; if that thread has no dispatcher it is
    /// null, and Post then runs actions inline.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();

    [ObservableProperty] private string headline = "Find more useless files and free up more space.";
    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private bool isBusy;          // scanning or cleaning
    [ObservableProperty] private double progress;
    [ObservableProperty] private string currentPath = "";
    [ObservableProperty] private string primaryButtonText = "Scan";
    [ObservableProperty] private bool hasRows;

    private CancellationTokenSource? _cts;
    private bool _scanned;
    private long _totalBytes;

    /// <summary>One button: Scan, then Clean once scanned; Cancel while
    /// scanning or cleaning.</summary>
    public async Task PrimaryAsync(System.Collections.Generic.IReadOnlyList<string> drives)
    {
        // While busy, the same button acts as Cancel: it only signals the token, and the running
        // scan or clean unwinds through its own catch and finally.
        if (IsBusy)
        {
            _cts?.Cancel();
            return;
        }

        // Cleaning is offered only after a scan that left rows; otherwise, including after a clean
        // that emptied the list, the press starts a new scan.
        if (_scanned && Rows.Count > 0)
        {
            await CleanAsync();
        }
        else
        {
            await ScanAsync(drives);
        }
    }

    private async Task ScanAsync(System.Collections.Generic.IReadOnlyList<string> drives)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsBusy = true;
        IsScanning = true;
        PrimaryButtonText = "Cancel";
        Rows.Clear();
        _totalBytes = 0;
        HasRows = false;
        // These counters are updated from the scan callback with Interlocked and read only after
        // the await, so the headline does not depend on rows that are still queued for the UI.
        int count = 0;
        long bytes = 0;
        long start = Environment.TickCount64;
        var patterns = DeepScanEngine.ParsePatterns(App.Settings.DeepCleanPatterns);
        try
        {
            // The token goes both to the engine and to Task.Run, so a cancel ends the await with
            // the OperationCanceledException caught below.
            await Task.Run(() => DeepScanEngine.Scan(
                drives, patterns, 0,
                f =>
                {
                    Interlocked.Increment(ref count);
                    Interlocked.Add(ref bytes, f.Bytes);
                    // Rows is bound to the UI, so each add is posted to the dispatcher rather than
                    // made on the scan thread.
                    Post(() =>
                    {
                        Rows.Add(new DeepFileRow
                        {
                            Name = System.IO.Path.GetFileName(f.Path),
                            Path = f.Path,
                            Bytes = f.Bytes,
                            SizeText = ByteFormatter.Format(f.Bytes),
                            Accessed = f.AccessedUtc == System.DateTime.MinValue
                                ? ""
                                : f.AccessedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"),
                            Type = f.Type,
                        });
                        HasRows = Rows.Count > 0;
                    });
                },
                p => Post(() => CurrentPath = p),
                token), token);
            _totalBytes = Interlocked.Read(ref bytes);
            _scanned = true;
            // TickCount64 is in milliseconds, so 12400 ms gives 12.4 and is shown as "12 seconds".
            var secs = (Environment.TickCount64 - start) / 1000.0;
            Headline = count == 0
                ? "No extra junk found on the selected drives."
                : $"{count:N0} junk files. Size: {ByteFormatter.Format(_totalBytes)}. Time elapsed: {secs:0} seconds.";
            PrimaryButtonText = count > 0 ? "Clean" : "Scan";
        }
        catch (OperationCanceledException)
        {
            Headline = "Scan cancelled.";
            // Rows found before the cancel are kept and can still be cleaned.
            PrimaryButtonText = Rows.Count > 0 ? "Clean" : "Scan";
            _scanned = Rows.Count > 0;
        }
        finally
        {
            IsBusy = false;
            IsScanning = false;
            CurrentPath = "";
            Progress = 0;
        }
    }

    private async Task CleanAsync()
    {
        // The license check comes before any busy state or deletion, so a refusal leaves the page
        // as it was.
        if (!await Services.LicenseGate.EnsureLicensedAsync(null))
        {
            Headline = "A license is needed to clean. Scanning stays free.";
            return;
        }
        _cts = new CancellationTokenSource();
        IsBusy = true;
        PrimaryButtonText = "Cancel";
        // The checked paths are copied now, so ticking boxes while the clean runs does not change
        // what is deleted or later removed.
        var paths = Rows.Where(r => r.IsChecked).Select(r => r.Path).ToList();
        try
        {
            var result = await Task.Run(() => CleanEngine.DeleteFiles(paths, false, _cts.Token, null));
            var opId = App.Stats.RecordClean("Deep Clean", result.BytesFreed, result.Deleted, result.Skipped, false);
            // The operation log is stored under the id returned by RecordClean.
            App.Database.InsertOperations(opId, result.Log);
            App.Database.Checkpoint();
            // Drop the rows that were handled.
            Post(() =>
            {
                var gone = paths.ToHashSet();
                // Walking backwards keeps RemoveAt from shifting rows that have not been checked
                // yet; every selected path is dropped, including skipped ones.
                for (int i = Rows.Count - 1; i >= 0; i--)
                    if (gone.Contains(Rows[i].Path)) Rows.RemoveAt(i);
                HasRows = Rows.Count > 0;
            });
            Headline = result.Skipped == 0
                ? $"Done — {ByteFormatter.Format(result.BytesFreed)} freed."
                : $"Done — {ByteFormatter.Format(result.BytesFreed)} freed. {result.Skipped:N0} in-use files skipped.";
            // Tells other views that a clean happened.
            QuickCleanViewModel.RaiseCleaned();
            _scanned = Rows.Count > 0;
            PrimaryButtonText = Rows.Count > 0 ? "Clean" : "Scan";
        }
        catch (OperationCanceledException)
        {
            Headline = "Clean cancelled.";
            PrimaryButtonText = Rows.Count > 0 ? "Clean" : "Scan";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void SelectAll(bool value)
    {
        foreach (var row in Rows) row.IsChecked = value;
    }

    private void Post(Action action)
    {
        // Runs at once on the UI thread or when there is no dispatcher; otherwise the action is
        // queued.
        if (_dispatcher is null || _dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }
}
