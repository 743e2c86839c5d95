/*
 * Builds a fixed list of Windows folders that can be cleared and measures how many bytes each one
 * holds. BuildComponents returns descriptive SlimComponent objects whose Present and Bytes start
 * as false and zero. Measure fills in those two properties in place by expanding each path and
 * summing file sizes. A caller must run Measure on a component before its size or presence means
 * anything.
 */
namespace CleanSweep.Core.Engine;

/// <summary>An optional Windows component that can be removed by deleting its folders.</summary>
public sealed class SlimComponent
{
    public string Glyph { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Suggestion { get; init; } = "";
    /// <summary>
    /// True for three of the six entries built below: downloaded updates, the Delivery Optimization
    /// cache and error reports.
    /// </summary>
    public bool SafeDefault { get; init; }
    /// <summary>
    /// Every entry built below sets this to true.
    /// </summary>
    public bool RequiresAdmin { get; init; }
    /// <summary>Its folders, with environment variables.</summary>
    public IEnumerable<string> Paths { get; init; } = [];
    /// <summary>
    /// Measure sets this to true exactly when Bytes is above zero, so an existing but empty folder
    /// counts as absent.
    /// </summary>
    public bool Present { get; set; }
    /// <summary>
    /// The sum over all Paths; zero until Measure runs.
    /// </summary>
    public long Bytes { get; set; }
}

public static class SystemSlimService
{
    /// <summary>
    /// Each call creates new objects, so measurements written into one list are not seen in
    /// another.
    /// </summary>
    public static IEnumerable<SlimComponent> BuildComponents() =>
    [
        new()
        {
            Glyph = "\uE896", Name = "Downloaded Windows updates",
            Description = "Update packages Windows Update already installed.",
            Suggestion = "Safe to remove; Windows downloads again what it still needs.",
            SafeDefault = true, RequiresAdmin = true,
            Paths = ["%WINDIR%/SoftwareDistribution/Download"],
        },
        new()
        {
            Glyph = "\uE81C", Name = "Previous Windows installation",
            Description = "The copy of the old Windows kept after an upgrade (Windows.old).",
            Suggestion = "Remove only if you will not go back to the previous version.",
            SafeDefault = false, RequiresAdmin = true,
            Paths = ["%SystemDrive%/Windows.old"],
        },
        new()
        {
            Glyph = "\uE7C4", Name = "Windows upgrade files",
            Description = "Temporary files left by a Windows upgrade.",
            Suggestion = "Safe to remove once the upgrade has finished.",
            SafeDefault = false, RequiresAdmin = true,
            Paths = ["%SystemDrive%/$Windows.~BT", "%SystemDrive%/$Windows.~WS"],
        },
        new()
        {
            Glyph = "\uE753", Name = "Delivery Optimization cache",
            Description = "Update pieces kept to share with other PCs.",
            Suggestion = "Safe to remove.",
            SafeDefault = true, RequiresAdmin = true,
            Paths = ["%WINDIR%/ServiceProfiles/NetworkService/AppData/Local/Microsoft/Windows/DeliveryOptimization/Cache"],
        },
        new()
        {
            Glyph = "\uE7BA", Name = "Error report archives",
            Description = "Windows Error Reporting reports, sent and queued.",
            Suggestion = "Safe to remove.",
            SafeDefault = true, RequiresAdmin = true,
            Paths = ["%ProgramData%/Microsoft/Windows/WER/ReportArchive", "%ProgramData%/Microsoft/Windows/WER/ReportQueue"],
        },
        new()
        {
            Glyph = "\uE7B8", Name = "Installer patch cache",
            Description = "Backup copies of files that installed patches replaced.",
            Suggestion = "Remove only if you don't need to uninstall those patches.",
            SafeDefault = false, RequiresAdmin = true,
            Paths = ["%WINDIR%/Installer/$PatchCache$"],
        },
    ];

    /// <summary>Sets <see cref="SlimComponent.Present"/> and <see cref="SlimComponent.Bytes"/>.</summary>
    public static void Measure(SlimComponent c)
    {
        // Links are not followed (Windows.old holds junctions into the live system).
        long bytes = 0;
        // Paths are expanded before probing; a component with two paths, such as the upgrade
        // files, gets the sum of both.
        foreach (var path in c.Paths.Select(AppPaths.Expand))
        {
            // A path that names a single file adds its own length; any other path is walked as a
            // folder.
            if (File.Exists(path)) bytes += new FileInfo(path).Length;
            else bytes += FileWalker.Files(path, null, null, CancellationToken.None).Sum(f => f.Length);
        }
        c.Bytes = bytes;
        // Derived from the total rather than from folder existence, so Present is never true
        // without a size behind it.
        c.Present = bytes > 0;
    }
}
