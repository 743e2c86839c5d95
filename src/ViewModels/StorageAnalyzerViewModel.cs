/*
 * Measures folder sizes on a worker thread and turns the results into bindable rows, each with
 * size text and a relative bar width. ScanAsync both starts and cancels: a call while busy cancels
 * the shared token source instead of starting a second scan. Progress paths from the worker come
 * back through Post. The finally block resets the busy flags and releases the token source,
 * whatever the outcome.
 */
using System.Collections.ObjectModel;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Insights;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels
{
    /// <summary>Backs the storage analyzer page: largest folders on the system.</summary>
    public sealed partial class StorageAnalyzerViewModel : ObservableObject
    {
        /// <summary>
        /// Captured on the constructing thread; it is null when that thread has no dispatcher, and
        /// then Post runs actions inline.
        /// </summary>
        private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
        /// <summary>
        /// Non-null only while a scan runs; a repeat call to ScanAsync cancels it, and the scan
        /// disposes it when it ends.
        /// </summary>
        private CancellationTokenSource? _cts;

        [ObservableProperty] private string headline = "See where your disk space is going.";
        [ObservableProperty] private bool isScanning;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private string currentPath = "";
        [ObservableProperty] private bool hasRows;
        [ObservableProperty] private long totalBytes;

        public ObservableCollection<FolderUsageRow> Rows { get; } = new();
        private IReadOnlyList<FolderUsageSnapshot> _snapshots = Array.Empty<FolderUsageSnapshot>();
        public IReadOnlyList<FolderUsageSnapshot> LastSnapshots => _snapshots;

        /// <summary>Scans the standard target locations, or cancels if already running.</summary>
        public async Task ScanAsync()
        {
            if (IsBusy)
            {
                _cts?.Cancel();
                return;
            }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            IsBusy = true;
            IsScanning = true;
            // Old results are cleared before the scan, so a cancelled or failed scan leaves the
            // list empty rather than stale.
            Rows.Clear();
            HasRows = false;
            TotalBytes = 0;
            try
            {
                var targets = StorageAnalyzerEngine.DefaultTargets();
                // The token goes to both Task.Run and Analyze; the progress callback fires on the
                // worker, so CurrentPath is set through Post.
                IReadOnlyList<FolderUsage> results = await Task.Run(() =>
                    StorageAnalyzerEngine.Analyze(targets, p => Post(() => CurrentPath = p), token), token);

                // The largest size is floored at 1 so the bar division never divides by zero;
                // sizes of 4 GB and 1 GB give fractions 1.0 and 0.25, and all-zero results give 0
                // for every row.
                long max = results.Count == 0 ? 1 : Math.Max(1, results.Max(r => r.Bytes));
                // Label-and-size pairs exposed through LastSnapshots, replaced only when a scan
                // completes.
                _snapshots = results.Select(r => new FolderUsageSnapshot(r.Label, r.Bytes)).ToList();
                long total = 0;
                foreach (var r in results)
                {
                    total += r.Bytes;
                    Rows.Add(new FolderUsageRow
                    {
                        Label = r.Label,
                        Path = r.Path,
                        Bytes = r.Bytes,
                        SizeText = ByteFormatter.Format(r.Bytes),
                        BarFraction = (double)r.Bytes / max,
                    });
                }
                TotalBytes = total;
                HasRows = Rows.Count > 0;
                Headline = HasRows
                    ? $"{ByteFormatter.Format(total)} measured across {Rows.Count} locations."
                    : "No folders found to analyze.";
            }
            catch (OperationCanceledException)
            {
                Headline = "Analysis cancelled.";
            }
            catch (Exception ex)
            {
                Headline = "Analysis failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                IsScanning = false;
                CurrentPath = "";
                // Nulled after disposal so that the next ScanAsync call starts fresh instead of
                // cancelling a dead source.
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void Post(Action action)
        {
            if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return; }
            _dispatcher.TryEnqueue(() => action());
        }
    }
}
