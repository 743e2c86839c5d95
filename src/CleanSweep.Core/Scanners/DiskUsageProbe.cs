/*
 * Reports each ready fixed drive's name, total size and used bytes, where used is total size minus
 * total free space.
 */
namespace CleanSweep.Core.Scanners;

public sealed record DriveUsage(string Name, long Size, long Used);

public static class DiskUsageProbe
{
    /// <summary>The ready fixed drives.</summary>
    public static DriveUsage[] ProbeFixedDrives() =>
        Engine.DriveService.ReadyFixedDrives().Select(d => new DriveUsage(d.Name, d.TotalSize, d.TotalSize - d.TotalFreeSpace)).ToArray();
}
