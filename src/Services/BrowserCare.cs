using CleanSweep.Core.Models;

namespace CleanSweep.App.Services;

/// <summary>Makes sure the browsers a clean touches are closed, and cleans a browser when it closes.</summary>
public static class BrowserCare
{
    /// <summary>Null when the user backed out; otherwise the keys of the browsers still open.</summary>
    public static Task<IReadOnlySet<string>?> EnsureClosedAsync(IEnumerable<CleanRule> rules) => throw new NotImplementedException();

    public static bool AutoCleanEnabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
