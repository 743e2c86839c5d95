namespace CleanSweep.Core.Scanners;

public sealed record DriveUsage(string Name, long Size, long Used);

public static class DiskUsageProbe
{
    /// <summary>The ready fixed drives.</summary>
    public static DriveUsage[] ProbeFixedDrives() => throw new NotImplementedException();
}
