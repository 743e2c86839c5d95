using CleanSweep.Core.Engine;

namespace CleanSweep.Core.Scanners;

public sealed record FolderReport(IReadOnlyList<FolderUsage> Items);

public static class FolderMeasurer
{
    /// <summary>The well-known folders and their sizes.</summary>
    public static FolderReport List() => throw new NotImplementedException();
}
