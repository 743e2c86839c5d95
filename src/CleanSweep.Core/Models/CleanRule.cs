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
    /// <summary>The key of the browser whose data this rule cleans, or null.</summary>
    public string? Browser { get; init; }
    /// <summary>
    /// Paths with %VARIABLES% and forward slashes; any segment may hold * and ?. A folder found by a plain
    /// last segment is a container (its contents go); one found by a wildcard is an item (it goes too).
    /// Rules of the "cookies" category name browser cookie stores, which are cleaned, not deleted.
    /// </summary>
    public IReadOnlyList<string> Targets { get; init; } = [];
    /// <summary>The group of the rule's category, set by the catalogue.</summary>
    internal RuleGroup Group { get; set; }

    /// <summary>True when a target of this rule exists on this PC.</summary>
    public bool IsPresent() => Targets.Any(t => Resolve(t).Any());

    private static readonly EnumerationOptions Matching = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    /// <summary>The existing files and folders a target names on this PC.</summary>
    internal static IEnumerable<string> Resolve(string target)
    {
        var path = AppPaths.Expand(target);
        // A variable this PC doesn't set stays as %NAME%, leaving a relative path: nothing to find.
        if (!Path.IsPathFullyQualified(path)) return [];
        var root = Path.GetPathRoot(path)!;
        var parts = path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<string> found = [root];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var last = i == parts.Length - 1;
            found = part.IndexOfAny(['*', '?']) < 0
                ? found.Select(p => Path.Combine(p, part))
                : found.Where(Directory.Exists).SelectMany(p => last
                    ? Directory.EnumerateFileSystemEntries(p, part, Matching)
                    : Directory.EnumerateDirectories(p, part, Matching));
        }
        return found.Where(p => File.Exists(p) || Directory.Exists(p));
    }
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
