namespace CleanSweep.Core.Engine;

public sealed record FolderUsage(string Label, string Path, long Bytes);

public static class StorageAnalyzerEngine
{
    /// <summary>The standard locations: profile folders, app data, temp, …</summary>
    public static IReadOnlyList<(string Label, string Path)> DefaultTargets() => throw new NotImplementedException();

    /// <summary>Folder sizes, largest first.</summary>
    public static IReadOnlyList<FolderUsage> Analyze(IReadOnlyList<(string Label, string Path)> targets, Action<string> onProgress,
        CancellationToken ct) => throw new NotImplementedException();
}
