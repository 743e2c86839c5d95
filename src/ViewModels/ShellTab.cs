namespace CleanSweep.App.ViewModels;

/// <summary>The shell's pages. SelectTab and DashboardPage.Navigate parse these names.</summary>
public enum ShellTab
{
    Dashboard,
    QuickClean,
    CustomClean,
    DeepClean,
    LargeFiles,
    Duplicates,
    StorageAnalyzer,
    Storage,
    DriveOptimizer,
    SystemSlim,
    StartupApps,
    Apps,
    Uninstaller,
    SoftwareUpdater,
    DriverUpdater,
    Tweaks,
    HealthCheck,
    HealthWizard,
}
