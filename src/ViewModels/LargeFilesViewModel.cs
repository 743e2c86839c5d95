/*
 * Backs a page that scans a root folder for files above a size threshold, lists them as checkable
 * rows, and deletes the checked ones. A single primary button drives everything through
 * PrimaryAsync: it cancels whatever is running, deletes if a scan has left rows, and otherwise
 * starts a scan. Scan and delete work run on the thread pool, while Rows and the bound properties
 * are changed on the captured UI dispatcher through Post. Row checkbox changes feed a tri-state
 * select-all value.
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

namespace CleanSweep.App.ViewModels
{
    public sealed partial class LargeFilesViewModel : ObservableObject
    {
        /// <summary>
        /// Set only while a scan or delete is running, and disposed in their finally blocks;
        /// PrimaryAsync cancels through it when the user presses the button while busy.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// When true and rows remain, the primary button deletes instead of rescanning.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// Captured on the constructing thread so background callbacks can marshal row and path
        /// updates back to it.
        /// </summary>
        private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();

        public ObservableCollection<LargeFileRow> Rows { get; } = new();

        [ObservableProperty] private bool isScanning;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool hasRows;
        [ObservableProperty] private string headline = "Find large files in your profile folders.";
        [ObservableProperty] private string currentPath = "";
        [ObservableProperty] private string primaryButtonText = "Scan";
        /// <summary>
        /// Three-state: true when every row is checked, null when only some are, false when none
        /// are or the list is empty.
        /// </summary>
        [ObservableProperty] private bool? allChecked = false;

        public LargeFilesViewModel()
        {
            Rows.CollectionChanged += OnRowsChanged;
        }

        private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Hooks each new row so its IsChecked changes recompute AllChecked, and unhooks rows
            // that are removed individually.
            if (e.NewItems is not null)
                foreach (LargeFileRow row in e.NewItems)
                    row.PropertyChanged += OnRowPropertyChanged;
            if (e.OldItems is not null)
                foreach (LargeFileRow row in e.OldItems)
                    row.PropertyChanged -= OnRowPropertyChanged;
            UpdateAllChecked();
        }

        private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LargeFileRow.IsChecked))
                UpdateAllChecked();
        }

        private void UpdateAllChecked()
        {
            // An empty list reads as unchecked rather than vacuously all-checked, because All
            // returns true on an empty sequence.
            if (Rows.Count == 0) { AllChecked = false; return; }
            var allSelected = Rows.All(r => r.IsChecked);
            if (allSelected) { AllChecked = true; return; }
            var anySelected = Rows.Any(r => r.IsChecked);
            // For example, 2 of 5 rows checked gives null, the indeterminate state.
            AllChecked = anySelected ? null : false;
        }

        public void ResetScan()
        {
            _scanned = false; Rows.Clear(); HasRows = false;
            PrimaryButtonText = "Scan";
            Headline = "Find large files in your profile folders.";
        }

        public async Task PrimaryAsync(string root, int minMegabytes)
        {
            // Pressing the button while busy only requests cancellation; the running operation's
            // catch and finally blocks restore the UI.
            if (IsBusy)
            {
                _cts?.Cancel();
                return;
            }

            if (_scanned && Rows.Count > 0)
            {
                await DeleteAsync();
                return;
            }

            await ScanAsync(root, minMegabytes);
        }

        private async Task ScanAsync(string root, int minMegabytes)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            IsBusy = true; IsScanning = true; PrimaryButtonText = "Cancel";
            Rows.Clear(); HasRows = false;
            var count = 0; long bytes = 0;
            // Casts to long before multiplying so large thresholds don't overflow int: 3000 MB
            // gives 3,145,728,000 bytes, which is above int.MaxValue.
            var minBytes = (long)minMegabytes * 1024 * 1024;
            try
            {
                await Task.Run(() =>
                    LargeFileEngine.Scan(root, minBytes,
                        f =>
                        {
                            // The callback runs off the UI thread, so the totals are updated
                            // atomically and the rows are posted to the dispatcher.
                            Interlocked.Increment(ref count);
                            Interlocked.Add(ref bytes, f.Bytes);
                            Post(() =>
                            {
                                Rows.Add(new LargeFileRow
                                {
                                    Name = System.IO.Path.GetFileName(f.Path),
                                    Path = f.Path, Bytes = f.Bytes,
                                    SizeText = ByteFormatter.Format(f.Bytes),
                                    Modified = f.ModifiedUtc.ToLocalTime().ToString("dd MMM yyyy")
                                });
                                HasRows = Rows.Count > 0;
                            });
                        },
                        p => Post(() => CurrentPath = p), token, maxResults: 300), token);
                _scanned = true;
                // The headline uses the callback totals, not Rows.Count, because posted row
                // additions may not have run yet.
                Headline = count == 0 ? "No files above the threshold were found." : $"{count:N0} large file(s) · {ByteFormatter.Format(bytes)} total.";
                PrimaryButtonText = count > 0 ? "Delete selected" : "Scan";
            }
            catch (OperationCanceledException) { Headline = "Scan cancelled."; PrimaryButtonText = Rows.Count > 0 ? "Delete selected" : "Scan"; _scanned = Rows.Count > 0; }
            catch { Headline = "Something went wrong during the scan. Please try again."; PrimaryButtonText = Rows.Count > 0 ? "Delete selected" : "Scan"; _scanned = Rows.Count > 0; }
            finally { IsBusy = false; IsScanning = false; CurrentPath = ""; _cts?.Dispose(); _cts = null; }
        }

        private async Task DeleteAsync()
        {
            try
            {
                // Deletion needs a license check first; a negative answer or an exception stops
                // here before anything is deleted or the busy state is set.
                if (!await Services.LicenseGate.EnsureLicensedAsync(null))
                {
                    Headline = "Subscription required to delete files. Scanning stays free.";
                    return;
                }
            }
            catch
            {
                Headline = "Couldn't verify your subscription. Please try again.";
                return;
            }

            _cts = new CancellationTokenSource();
            IsBusy = true; PrimaryButtonText = "Cancel";
            // Snapshots the checked paths so later changes to the rows don't affect the background
            // delete.
            var paths = Rows.Where(r => r.IsChecked).Select(r => r.Path).ToList();
            var recycle = App.Settings.UseRecycleBin;
            try
            {
                var result = await Task.Run(() => CleanEngine.DeleteFiles(paths, recycle, _cts.Token));
                // Records totals and the per-file log, and then checkpoints the database.
                var sessionId = App.Stats.RecordClean("Large Files", result.BytesFreed, result.Deleted, result.Skipped, recycle);
                App.Database.InsertOperations(sessionId, result.Log);
                App.Database.Checkpoint();
                Post(() =>
                {
                    // Matches paths without regard to case, and walks backward so RemoveAt doesn't
                    // shift rows that haven't been checked yet.
                    var set = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    for (var i = Rows.Count - 1; i >= 0; i--)
                        if (set.Contains(Rows[i].Path)) Rows.RemoveAt(i);
                    HasRows = Rows.Count > 0;
                });
                Headline = $"Removed {result.Deleted:N0} file(s) · {ByteFormatter.Format(result.BytesFreed)} freed.";
                // Raises QuickCleanViewModel's cleaned notification after the rows are removed.
                QuickCleanViewModel.RaiseCleaned();
                _scanned = Rows.Count > 0;
                PrimaryButtonText = Rows.Count > 0 ? "Delete selected" : "Scan";
            }
            catch (OperationCanceledException) { Headline = "Delete cancelled."; }
            catch { Headline = "Something went wrong while deleting. Please try again."; }
            finally { IsBusy = false; PrimaryButtonText = Rows.Count > 0 ? "Delete selected" : "Scan"; _cts?.Dispose(); _cts = null; }
        }

        /// <summary>
        /// Each row that raises PropertyChanged for IsChecked triggers UpdateAllChecked again.
        /// </summary>
        public void SelectAll(bool value) { foreach (var r in Rows) r.IsChecked = value; }

        private void Post(Action action)
        {
            // Runs inline when there is no dispatcher or when already on its thread; otherwise
            // queues the action.
            if (_dispatcher is null || _dispatcher.HasThreadAccess) action();
            else _dispatcher.TryEnqueue(() => action());
        }
    }
}
