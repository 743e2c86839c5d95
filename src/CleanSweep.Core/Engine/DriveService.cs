namespace CleanSweep.Core.Engine;

public sealed class DriveEntry
{
    /// <summary>The drive letter, e.g. "C".</summary>
    public string Letter { get; init; } = "";
    public string Name { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    /// <summary>"SSD", "HDD" or "Unknown".</summary>
    public string MediaType { get; init; } = "Unknown";
    public bool IsSsd { get; init; }
}

public static class DriveService
{
    /// <summary>The ready fixed drives.</summary>
    public static IEnumerable<DriveEntry> Enumerate() => throw new NotImplementedException();

    /// <summary>The fragmented percentage in the defragmenter's output, or null.</summary>
    public static double? ParseFragmentation(string output) => throw new NotImplementedException();
}
