/*
 * Lists the optional Windows components present on the machine with their measured sizes, and
 * removes the ones the user checks. LoadAsync measures components on a worker thread and posts a
 * row for each present one back to the dispatcher, refreshing the headline as rows arrive.
 * RemoveSelectedAsync passes the license check, then sends the paths of all checked rows as one
 * delete job to ElevatedRunner. It records the freed bytes and drops the removed rows.
 */
using System.Collections.ObjectModel;
using CleanSweep.App.Services;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels
{
    public sealed partial class SlimRow : ObservableObject
    {
        /// <summary>
        /// The component's fields are exposed read-only for binding; only the check state and size
        /// text can change on a row.
        /// </summary>
        public required SlimComponent Component { get; init; }
        public string Glyph => Component.Glyph;
        public string Name => Component.Name;
        public string Description => Component.Description;
        public string Suggestion => Component.Suggestion;
        public bool SafeDefault => Component.SafeDefault;
        public bool RequiresAdmin => Component.RequiresAdmin;
        [ObservableProperty] private bool isChecked;
        [ObservableProperty] private string sizeText = "—";
    }

    /// <summary>Backs the System Slim page: optional, non-essential Windows components.</summary>
    public sealed partial class SystemSlimViewModel : ObservableObject
    {
        private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();

        [ObservableProperty] private string headline = "Measuring optional Windows components…";
        [ObservableProperty] private bool isBusy;
        public ObservableCollection<SlimRow> Rows { get; } = new();

        /// <summary>Enumerates present components off the UI thread, then measures each.</summary>
        public async Task LoadAsync()
        {
            IsBusy = true;
            var components = SystemSlimService.BuildComponents();
            await Task.Run(() =>
            {
                foreach (var c in components)
                {
                    SystemSlimService.Measure(c);
                    // Components measured as absent get no row, so the headline total covers only
                    // present ones.
                    if (!c.Present) continue;
                    // Measuring runs on the worker, but Rows is bound to the UI, so each add and
                    // headline refresh goes through Post.
                    Post(() =>
                    {
                        Rows.Add(new SlimRow
                        {
                            Component = c,
                            IsChecked = c.SafeDefault,
                            SizeText = ByteFormatter.Format(c.Bytes),
                        });
                        UpdateHeadline();
                    });
                }
            });
            IsBusy = false;
            // This final refresh also covers the case where no row was posted, which leaves the
            // empty-list headline.
            UpdateHeadline();
        }

        private void UpdateHeadline()
        {
            var total = Rows.Sum(r => r.Component.Bytes);
            Headline = Rows.Count == 0
                ? "No removable optional components found."
                : $"{Rows.Count} items found. {ByteFormatter.Format(total)} can be freed.";
        }

        /// <summary>Deletes the checked components; returns a result message.</summary>
        public async Task<string> RemoveSelectedAsync()
        {
            // The selection is captured before any await, so exactly these rows are removed later
            // even if check boxes change meanwhile.
            var selected = Rows.Where(r => r.IsChecked).ToList();
            if (selected.Count == 0) return "Nothing selected.";

            if (!await LicenseGate.EnsureLicensedAsync())   // removal is subscriber-only
                return "A license is needed to remove components. Scanning stays free.";

            // All checked components' paths are flattened into a single job, so one RunAsync call
            // covers the whole selection.
            var paths = selected.SelectMany(r => r.Component.Paths).ToList();
            IsBusy = true;
            try
            {
                var result = await ElevatedRunner.RunAsync(new ElevatedJob { Op = ElevatedOp.Delete, Paths = paths });
                // A null result is treated as declined permission; every early return still passes
                // through the finally block that clears IsBusy.
                if (result is null) return "Administrator permission was declined — nothing was removed.";
                if (!result.Ok) return "Removal failed: " + result.Error;

                // Persist the cumulative total — System Slim removals count all-time too.
                App.Stats.RecordClean("System Slim", result.BytesFreed, result.Deleted);
                App.Database.Checkpoint();   // fold the new ledger rows into the main file now
                QuickCleanViewModel.RaiseCleaned();
                // Drop removed rows.
                Post(() =>
                {
                    // Rows are removed only after a successful job; a failed or declined run
                    // leaves the list unchanged.
                    foreach (var r in selected) Rows.Remove(r);
                    UpdateHeadline();
                });
                return "Removed — " + ByteFormatter.Format(result.BytesFreed) + " freed.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void Post(Action action)
        {
            if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return; }
            _dispatcher.TryEnqueue(() => action());
        }
    }
}
