using System.Collections.ObjectModel;
using CleanSweep.App.Services;
using CleanSweep.Core.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels;

/// <summary>One row in the startup-apps list — a bindable view of a <see cref="StartupEntry"/>.</summary>
public sealed partial class StartupRow : ObservableObject
{
    public required StartupEntry Entry { get; init; }
    public string Name => Entry.Name;
    public string Command => Entry.Command;
    public string Location => Entry.Location;
    public string Status => !Entry.TargetExists ? "Missing file" : Entry.Enabled ? "Enabled" : "Disabled";
    public bool IsEnabled => Entry.Enabled;
}

/// <summary>Model for the startup-apps page: lists the programs that launch at sign-in (from <see cref="StartupManager"/>), with a per-row on/off toggle
/// and a remove button. A filter box narrows the list by name or command.</summary>
public sealed partial class StartupAppsViewModel : ObservableObject
{
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread for Post to
    /// marshal; a null queue makes Post run actions inline.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>The filtered rows actually shown — rebuilt from <see cref="_all"/> on every load and on every filter change.</summary>
    public ObservableCollection<StartupRow> Rows { get; } = new();
    [ObservableProperty] private string headline = "Programs that launch when you sign in.";
    [ObservableProperty] private string filter = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int enabledCount;
    [ObservableProperty] private int totalCount;
    private List<StartupEntry> _all = new();

    partial void OnFilterChanged(string value) => ApplyFilter();

    public async Task LoadAsync()
    {
        // Guards re-entry; a RemoveAsync reload that arrives mid-load is skipped rather than
        // queued, leaving the list from the earlier load.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            IReadOnlyList<StartupEntry> entries;
            try
            {
                entries = await Task.Run(StartupManager.ListEntries);
                // After the await the code may resume off the UI thread; Post keeps the Rows and
                // property updates on the dispatcher.
                Post(() => { _all = entries.ToList(); ApplyFilter(); UpdateSummary(); });
            }
            catch (Exception ex)
            {
                // Clearing the list before setting Headline matters: ApplyFilter calls
                // UpdateSummary, which would overwrite the error text with "No startup entries
                // found."
                Post(() => { _all = new(); ApplyFilter(); Headline = "Couldn't load startup items: " + ex.Message; });
                // Post may only queue the work, so IsBusy can clear before the list is actually
                // updated.
                return;
            }
        }
        finally { IsBusy = false; }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        // A blank or whitespace-only filter shows every entry; matching is a case-insensitive
        // substring test on name or command.
        string f = Filter.Trim();
        foreach (var entry in _all)
            if (f.Length == 0 || entry.Name.Contains(f, StringComparison.OrdinalIgnoreCase) || entry.Command.Contains(f, StringComparison.OrdinalIgnoreCase))
                Rows.Add(new StartupRow { Entry = entry });
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Counts come from the full list, not the filtered rows, so the headline ignores the
        // filter box.
        TotalCount = _all.Count;
        EnabledCount = _all.Count(e => e.Enabled);
        Headline = TotalCount == 0 ? "No startup entries found." : $"{EnabledCount} of {TotalCount} programs launch at sign-in.";
    }

    /// <summary>Premium gate for changing or removing startup items.</summary>
    public Task<bool> EnsureLicensedAsync() => LicenseGate.EnsureLicensedAsync(null);

    /// <summary>Turn one startup program on or off. Gated unless <paramref name="checkLicense"/> is false: returns (Ok, Error).</summary>
    public async Task<(bool Ok, string? Error)> ToggleAsync(StartupRow row, bool enabled, bool checkLicense = true)
    {
        if (checkLicense && !await LicenseGate.EnsureLicensedAsync(null)) return (false, "Subscription required to change startup items.");
        // Does not reload or update the row, so Status and IsEnabled keep showing the old state
        // until the next LoadAsync.
        return await Task.Run(() => StartupManager.SetEnabled(row.Entry, enabled));
    }

    /// <summary>Permanently remove a startup program. On success reloads the list. Gated.</summary>
    public async Task<(bool Ok, string? Error)> RemoveAsync(StartupRow row, bool checkLicense = true)
    {
        if (checkLicense && !await LicenseGate.EnsureLicensedAsync(null)) return (false, "Subscription required to remove startup items.");
        var result = await Task.Run(() => StartupManager.Remove(row.Entry));
        // Only a successful removal reloads; a failed one leaves the list as is and just hands
        // back the error.
        if (result.Ok) await LoadAsync();
        return result;
    }

    /// <summary>Runs an action on the UI thread — immediately when already on it, otherwise queued to the dispatcher.</summary>
    private void Post(Action action)
    {
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return; }
        _dispatcher.TryEnqueue(() => action());
    }
}
