using System.Diagnostics;
using CleanSweep.Core.Models;

namespace CleanSweep.Core.Engine;

/// <summary>A browser whose data some rules clean.</summary>
public sealed record BrowserInfo(string Key, string Name, IReadOnlyList<string> ProcessNames);

public static class BrowserGuard
{
    // The keys the rules file names in "browser".
    private static readonly BrowserInfo[] Browsers =
    [
        new("chrome", "Google Chrome", ["chrome"]),
        new("edge", "Microsoft Edge", ["msedge"]),
        new("firefox", "Mozilla Firefox", ["firefox"]),
        new("brave", "Brave", ["brave"]),
        new("opera", "Opera", ["opera"]),
    ];

    /// <summary>The browser a rule belongs to (one instance per browser), or null.</summary>
    public static BrowserInfo? ForRule(CleanRule rule) => Browsers.FirstOrDefault(b => b.Key == rule.Browser);

    /// <summary>The distinct browsers of these rules that are running now.</summary>
    public static IReadOnlyList<BrowserInfo> Running(IEnumerable<CleanRule> rules) =>
        rules.Select(ForRule).OfType<BrowserInfo>().Distinct().Where(IsRunning).ToList();

    /// <summary>Asks the browser's windows to close, ends what is left after <paramref name="wait"/>; true when none runs afterwards.</summary>
    public static async Task<bool> CloseAsync(BrowserInfo browser, TimeSpan wait)
    {
        foreach (var p in Processes(browser))
            using (p)
                try { p.CloseMainWindow(); }
                catch (InvalidOperationException) { }   // it exited meanwhile
        var until = DateTime.UtcNow + wait;
        while (IsRunning(browser) && DateTime.UtcNow < until) await Task.Delay(200);
        foreach (var p in Processes(browser))
            using (p)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { p.Kill(entireProcessTree: true); await p.WaitForExitAsync(timeout.Token); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException) { }
            }
        return !IsRunning(browser);
    }

    private static IEnumerable<Process> Processes(BrowserInfo browser) =>
        browser.ProcessNames.SelectMany(Process.GetProcessesByName).ToList();

    private static bool IsRunning(BrowserInfo browser)
    {
        var processes = Processes(browser).ToList();
        foreach (var p in processes) p.Dispose();
        return processes.Count > 0;
    }
}
