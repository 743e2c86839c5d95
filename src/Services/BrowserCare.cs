using System.Diagnostics;
using CleanSweep.App.ViewModels;
using CleanSweep.App.Views;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Models;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Services;

/// <summary>Makes sure the browsers a clean touches are closed, and cleans a browser when it closes.</summary>
public static class BrowserCare
{
    private const string AutoCleanKey = "BrowserAutoClean";
    /// <summary>How long a browser gets to close its windows before it is ended.</summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static CancellationTokenSource? _watch;

    /// <summary>Null when the user backed out; otherwise the keys of the browsers still open.</summary>
    public static async Task<IReadOnlySet<string>?> EnsureClosedAsync(IEnumerable<CleanRule> rules)
    {
        var list = rules.ToList();
        var warned = list.Where(r => !string.IsNullOrEmpty(r.Warning)).ToList();
        if (App.Settings.ConfirmConsequentialItems && warned.Count > 0)
        {
            var confirm = new ContentDialog
            {
                Title = "Clean items with consequences?",
                Content = new TextBlock
                {
                    Text = string.Join("\n", warned.Select(r => $"• {r.Name}: {r.Warning}")),
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    MaxWidth = 420,
                },
                PrimaryButtonText = "Clean anyway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            if (await MainWindow.ShowDialogAsync(confirm) != ContentDialogResult.Primary) return null;
        }

        var running = await Task.Run(() => BrowserGuard.Running(list));
        var open = running.Select(b => b.Key).ToHashSet();
        if (open.Count == 0) return open;

        var dialog = new BrowserCloseDialog(running);
        if (await MainWindow.ShowDialogAsync(dialog) != ContentDialogResult.Primary) return null;
        // Unticked browsers stay open, so their rules are dropped by the caller.
        foreach (var browser in dialog.Selected)
            if (await BrowserGuard.CloseAsync(browser, CloseWait)) open.Remove(browser.Key);
        return open;
    }

    /// <summary>Cleans a browser's Quick-Clean-checked rules when it closes (licensed users; while the app runs).</summary>
    public static bool AutoCleanEnabled
    {
        get => App.Database.GetSetting(AutoCleanKey) == "1";
        set
        {
            App.Database.SetSetting(AutoCleanKey, value ? "1" : "0");
            Watch();
        }
    }

    /// <summary>Starts or stops the browser-exit watcher to match <see cref="AutoCleanEnabled"/>.
    /// Called by the main window at start; runs on the UI thread.</summary>
    internal static void Watch()
    {
        _watch?.Cancel();
        _watch = null;
        if (!AutoCleanEnabled) return;
        _watch = new CancellationTokenSource();
        _ = WatchAsync(_watch.Token);
    }

    private static async Task WatchAsync(CancellationToken ct)
    {
        var seen = new HashSet<string>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, ct);
                if (!LicenseService.Instance.IsLicensed) { seen.Clear(); continue; }
                var uncheckedIds = App.Settings.UncheckedRuleIds;
                var rules = await Task.Run(() => App.Catalog.Rules
                    .Where(r => r.CheckedByDefault && !uncheckedIds.Contains(r.Id) && BrowserGuard.ForRule(r) is not null && r.IsPresent())
                    .ToList(), ct);
                var running = (await Task.Run(() => BrowserGuard.Running(rules), ct)).Select(b => b.Key).ToHashSet();
                // A browser seen running on the last poll and gone now has just closed.
                foreach (var key in seen.Where(k => !running.Contains(k)))
                    await CleanAsync(rules.Where(r => BrowserGuard.ForRule(r)!.Key == key).ToList());
                seen = running;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Debug.WriteLine("[CalviRa] browser auto-clean failed: " + ex.Message); }
        }
    }

    /// <summary>Scans and cleans one closed browser's rules and records the clean.</summary>
    private static async Task CleanAsync(List<CleanRule> rules)
    {
        var work = await Task.Run(() => rules
            .Select(r => (Rule: r, Finding: ScanEngine.Scan(r, CancellationToken.None)))
            .Where(w => w.Finding.Files.Count > 0)
            .ToList());
        if (work.Count == 0) return;
        var result = await Task.Run(() => CleanEngine.Clean(work, moveToRecycleBin: false, CancellationToken.None));
        long session = App.Stats.RecordClean("Browser AutoClean", result.BytesFreed, result.Deleted, result.Skipped);
        App.Database.InsertOperations(session, result.Log);
        App.Database.Checkpoint();
        QuickCleanViewModel.RaiseCleaned();
    }
}
