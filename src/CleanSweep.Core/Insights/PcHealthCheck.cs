using CleanSweep.Core.Models;

namespace CleanSweep.Core.Insights;

public enum HealthLevel { Ok, Warn, Bad }

public sealed class HealthItem
{
    public HealthLevel Level { get; init; }
    public string Glyph { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>The ShellTab name of the page that fixes it, or null.</summary>
    public string? FixTarget { get; init; }
    public string FixLabel { get; init; } = "";
}

public static class PcHealthCheck
{
    /// <summary>A score from 0 to 100 and the checks behind it.</summary>
    public static (int Score, IReadOnlyList<HealthItem> Items) Run(RuleCatalog catalog) => throw new NotImplementedException();
}
