using CleanSweep.Core.Models;
using CleanSweep.Core.Services;

namespace CleanSweep.Core.Scheduling;

public sealed record AutoCleanResult(long BytesFreed, string Message);

/// <summary>The scheduled, windowless clean (the --autoclean start).</summary>
public static class AutoCleanRunner
{
    public static AutoCleanResult Run(RuleCatalog catalog, SettingsService settings, StatsService stats) => throw new NotImplementedException();
}
