namespace CleanSweep.Core.Management;

/// <summary>A program from the Uninstall keys.</summary>
public sealed class InstalledApp
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    /// <summary>0 means unknown.</summary>
    public long EstimatedBytes { get; init; }
    public DateTime? InstallDate { get; init; }
    public string? IconPath { get; init; }
    public bool CanUninstall { get; init; }
    /// <summary>The raw registry uninstall string.</summary>
    public string UninstallCommand { get; init; } = "";
}

public static class InstalledAppsService
{
    public static IReadOnlyList<InstalledApp> ListApps() => throw new NotImplementedException();
}
