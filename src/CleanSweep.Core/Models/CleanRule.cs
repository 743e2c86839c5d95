namespace CleanSweep.Core.Models;

public enum RuleGroup
{
    Files,
    Traces,
}

/// <summary>A category of rules as the Quick Clean list shows it.</summary>
public sealed class RuleCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>A Segoe Fluent Icons glyph.</summary>
    public string Glyph { get; init; } = "";
    public RuleGroup Group { get; init; }
}

/// <summary>One cleaning rule: what it removes, and how the lists show it.</summary>
public sealed class CleanRule
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string CategoryId { get; init; } = "";
    /// <summary>Null or "" means no warning.</summary>
    public string? Warning { get; init; }
    public bool RequiresAdmin { get; init; }
    public bool CheckedByDefault { get; init; }

    /// <summary>True when a target of this rule exists on this PC.</summary>
    public bool IsPresent() => throw new NotImplementedException();
}

/// <summary>A file a rule would remove.</summary>
public sealed record FoundFile(string Path, long Bytes);

/// <summary>What a scan of one rule found. <c>new RuleFinding { RuleId = id }</c> is the empty finding.</summary>
public sealed class RuleFinding
{
    public string RuleId { get; init; } = "";
    public IReadOnlyList<FoundFile> Files { get; init; } = [];
    public long TotalBytes { get; init; }
    /// <summary>When above 0, the item count instead of Files.Count (e.g. cookies).</summary>
    public int ItemCount { get; init; }
}
