using CleanSweep.Core.Engine;

namespace CleanSweep.Core.Scanners;

public sealed record FolderReport(IReadOnlyList<FolderUsage> Items);

public static class FolderMeasurer
{
    /// <summary>The well-known folders and their sizes (the Storage Analyzer's locations).</summary>
    public static FolderReport List() =>
        new(StorageAnalyzerEngine.Analyze(StorageAnalyzerEngine.DefaultTargets(), _ => { }, CancellationToken.None));
}
