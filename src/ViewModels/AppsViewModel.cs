/*
 * Loads the installed-program inventory off the UI thread and keeps the full list in _all, while
 * Rows holds only the entries matching the current filter text. Rows is rebuilt from _all whenever
 * loading finishes or Filter changes, so _all must be set before ApplyFilter runs. Post moves the
 * result handling onto the dispatcher captured at construction. LaunchUninstaller starts a row's
 * registry uninstall command and reports only whether the process could be started.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace CleanSweep.App.ViewModels;

/// <summary>One row on the Programs page.</summary>
public sealed partial class InstalledAppRow : ObservableObject
{
    public required InstalledApp App { get; init; }
    public string Name => App.Name;
    /// <summary>
    /// Blank or whitespace-only publisher and version values show as a dash rather than an empty
    /// cell.
    /// </summary>
    public string Publisher => string.IsNullOrWhiteSpace(App.Publisher) ? "—" : App.Publisher;
    public string Version => string.IsNullOrWhiteSpace(App.Version) ? "—" : App.Version;
    /// <summary>
    /// Zero or negative size estimates show as a dash.
    /// </summary>
    public string SizeText => App.EstimatedBytes > 0
        ? ByteFormatter.Format(App.EstimatedBytes) : "—";
}

/// <summary>
/// "Installed programs" — the Programs &amp; Features inventory.
/// </summary>
public sealed partial class AppsViewModel : ObservableObject
{
    /// <summary>
    /// Captured on the constructing thread, so the view model must be created on the UI thread for
    /// Post to marshal back to it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();

    [ObservableProperty] private string headline = "Installed programs on this PC.";
    [ObservableProperty] private string filter = "";
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<InstalledAppRow> Rows { get; } = new();

    private List<InstalledApp> _all = new();

    public async Task LoadAsync()
    {
        // A second call made while a load is running returns at once instead of starting another
        // scan.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var apps = await Task.Run(InstalledAppsService.ListApps);
            // Both _all and Rows are updated inside one posted action, so the list and the
            // headline come from the same snapshot.
            Post(() =>
            {
                _all = apps.ToList();
                ApplyFilter();
                Headline = $"{_all.Count:N0} programs installed.";
            });
        }
        finally { IsBusy = false; }
    }

    /// <summary>Re-render the list against whatever's typed in the filter box.</summary>
    partial void OnFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Rows.Clear();
        // Whitespace-only filter text trims to empty and shows every program.
        var q = Filter.Trim();
        foreach (var a in _all)
        {
            // Case-insensitive substring match on name or publisher, so typing "tool" keeps a
            // program named "Paint Tool".
            if (q.Length == 0 ||
                a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                a.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase))
                Rows.Add(new InstalledAppRow { App = a });
        }
    }

    /// <summary>
    /// Uninstall helper: split the registry's uninstall string into program
    /// and arguments (a quoted program path, or everything up to the first
    /// space) and start it through the shell with UseShellExecute.
    /// </summary>
    public bool LaunchUninstaller(InstalledAppRow row)
    {
        // Rows whose app is not uninstallable are refused without starting anything.
        if (!row.App.CanUninstall) return false;
        var (file, args) = Uninstaller.SplitCommand(row.App.UninstallCommand);
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = true,
            });
            // True means only that the process was started, not that the uninstall finished.
            return true;
        }
        catch { return false; }
    }

    private void Post(Action action)
    {
        // Runs the action inline when no dispatcher exists or the caller is already on its thread,
        // and otherwise queues it.
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return; }
        _dispatcher.TryEnqueue(() => action());
    }
}
