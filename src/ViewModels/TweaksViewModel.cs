/*
 * Shows system tweaks with their current on/off state, filters them by text, and applies a toggle
 * on a worker thread. Load reads every tweak's state into the full list, and ApplyFilter rebuilds
 * the visible Rows from that list whenever Filter changes. SetEnabledAsync checks the license
 * first, then marks the row busy while the change is applied.
 */
using System.Collections.ObjectModel;
using CleanSweep.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels
{
    public sealed partial class TweakRow : ObservableObject
    {
        public required SystemTweak Tweak { get; init; }
        public string Category => Tweak.Category.ToString();
        public string Description => Tweak.Description;
        public bool RequiresAdmin => Tweak.RequiresAdmin;

        [ObservableProperty] private bool isEnabled;
        [ObservableProperty] private bool isBusy;
    }

    public sealed partial class TweaksViewModel : ObservableObject
    {
        [ObservableProperty] private string headline = "Privacy, performance, and gaming tweaks for Windows.";
        [ObservableProperty] private string filter = "";
        [ObservableProperty] private bool isRefreshing;

        /// <summary>Everything, so the filter can hide rows without blanking the list.</summary>
        private List<TweakRow> _all = new();

        public ObservableCollection<TweakRow> Rows { get; } = new();

        /// <summary>Reads live state for every tweak (fast — local reads only).</summary>
        public void Load()
        {
            IsRefreshing = true;
            try
            {
                _all = SystemTweaksService.All.Select(t =>
                {
                    var state = SystemTweaksService.Read(t);
                    // A null or unknown state shows as off, because only an explicit true turns
                    // the toggle on.
                    return new TweakRow { Tweak = t, IsEnabled = state.IsEnabled == true };
                }).ToList();
                ApplyFilter();
                Headline = $"{_all.Count} tweaks — toggle to apply instantly. Admin tweaks may prompt for UAC.";
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Hook called by the generated Filter setter, so each edit to the filter text refilters at
        /// once.
        /// </summary>
        partial void OnFilterChanged(string value) => ApplyFilter();

        private void ApplyFilter()
        {
            Rows.Clear();
            // The trimmed text is matched case-insensitively against name or description; " DNS "
            // becomes "dns", and an empty filter shows every row.
            string f = Filter.Trim();
            foreach (var row in _all)
            {
                if (f.Length == 0
                    || row.Tweak.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                    || row.Description.Contains(f, StringComparison.OrdinalIgnoreCase))
                    Rows.Add(row);
            }
        }

        /// <summary>Applies a change and returns (ok, message). Runs off the UI thread.</summary>
        public async Task<(bool ok, string message)> SetEnabledAsync(TweakRow row, bool enable)
        {
            // Tweaks change a person's own PC — subscriber-only.
            if (!await CleanSweep.App.Services.LicenseGate.EnsureLicensedAsync())
                return (false, "Subscription required to apply system tweaks.");

            // Set only after the license check passes; the finally block clears it even if Apply
            // throws.
            row.IsBusy = true;
            try
            {
                return await Task.Run(() => SystemTweaksService.Apply(row.Tweak, enable));
            }
            finally
            {
                row.IsBusy = false;
            }
        }
    }
}
