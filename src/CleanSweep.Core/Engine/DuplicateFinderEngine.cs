namespace CleanSweep.Core.Engine;

public enum DuplicateKind { Image, Video, Audio, Document, Archive, Other }

/// <summary>The keep picker's order: 0 shortest path, 1 oldest file, 2 newest file.</summary>
public enum KeepRule { ShortestPath, Oldest, Newest }

public sealed class DuplicateScanOptions
{
    /// <summary>Null means the personal folders.</summary>
    public IReadOnlyList<string>? Roots { get; init; }
    public long MinBytes { get; init; }
    public bool IncludeHidden { get; init; }
    public bool IncludeSystem { get; init; }
}

/// <summary>Files with identical content. <see cref="Size"/> is per copy.</summary>
public sealed record DuplicateGroup(IReadOnlyList<string> Paths, long Size, long Wasted, string HashShort, DuplicateKind Kind);

public static class DuplicateFinderEngine
{
    public static IReadOnlyList<string> FixedDriveRoots() => throw new NotImplementedException();

    public static IEnumerable<DuplicateGroup> Scan(DuplicateScanOptions options, Action<string> onProgress, CancellationToken ct) => throw new NotImplementedException();

    /// <summary>The copy to keep under <paramref name="rule"/>; never null.</summary>
    public static string PickKeeper(IReadOnlyList<string> paths, KeepRule rule) => throw new NotImplementedException();
}
