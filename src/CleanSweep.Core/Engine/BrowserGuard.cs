using CleanSweep.Core.Models;

namespace CleanSweep.Core.Engine;

/// <summary>A browser whose data some rules clean.</summary>
public sealed record BrowserInfo(string Key, string Name, IReadOnlyList<string> ProcessNames);

public static class BrowserGuard
{
    /// <summary>The browser a rule belongs to (one instance per browser), or null.</summary>
    public static BrowserInfo? ForRule(CleanRule rule) => throw new NotImplementedException();

    /// <summary>The distinct browsers of these rules that are running now.</summary>
    public static IReadOnlyList<BrowserInfo> Running(IEnumerable<CleanRule> rules) => throw new NotImplementedException();

    /// <summary>Asks the browser's windows to close, ends what is left after <paramref name="wait"/>; true when none runs afterwards.</summary>
    public static Task<bool> CloseAsync(BrowserInfo browser, TimeSpan wait) => throw new NotImplementedException();
}
