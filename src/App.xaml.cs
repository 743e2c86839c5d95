/*
 * Starts the WinUI app and picks one of three launch paths from the command line: an elevated
 * helper run that executes one job and exits, a headless scheduled auto-clean that exits when
 * done, or the normal windowed start. The database, settings, stats and rule catalog go into
 * static properties before the last two paths, so auto-clean and the main window share the same
 * instances. Unhandled UI exceptions are logged and marked handled.
 */
using System;
using System.IO;
using CleanSweep.App.Services;
using CleanSweep.Core.Data;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Models;
using CleanSweep.Core.Scheduling;
using CleanSweep.Core.Services;
using Microsoft.UI.Xaml;

namespace CleanSweep.App;

public partial class App : Application
{
    private Window? _window;

    /// <summary>
    /// Set only on the windowed path, so it stays null during headless runs.
    /// </summary>
    public static Window? Main { get; private set; }
    /// <summary>
    /// The null-forgiving initializers mean these services are usable only after OnLaunched assigns
    /// them; the elevated helper path exits before that happens.
    /// </summary>
    public static CleanSweepDatabase Database { get; private set; } = null!;
    public static SettingsService Settings { get; private set; } = null!;
    public static StatsService Stats { get; private set; } = null!;
    public static RuleCatalog Catalog { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var argv = Environment.GetCommandLineArgs();

        // Elevated helper invocation (spawned by ElevatedRunner) — run that
        // single job headless and exit so the helper window never appears.
        if (ElevatedRunner.IsElevatedInvocation(argv, out var spec))
        {
            ElevatedRunner.Execute(spec!);
            // Exiting here keeps the service setup and the window below from running in the helper
            // process.
            Environment.Exit(0);
            return;
        }

        // The services are built after the elevated check, so the helper process never opens the
        // database.
        Database = new CleanSweepDatabase(null);
        Settings = new SettingsService(Database);
        Stats = new StatsService(Database);
        Catalog = RuleCatalog.LoadDefault();

        // Scheduled Task AutoClean — runs the cleanse and exits, no UI,
        // so the .\SolnoTor.exe --autoclean schtasks action never
        // opens a window.
        if (Array.Exists(argv, a => a.Equals("--autoclean", StringComparison.OrdinalIgnoreCase)))
        {
            RunAutoCleanHeadless();
            Environment.Exit(0);
            return;
        }

        // Re-register the Scheduled Task so it tracks the schedule saved here.
        ServiceSchedule.Publish(Settings.Schedule, Environment.ProcessPath ?? "");

        _window = new MainWindow();
        Main = _window;
        _window.Activate();
    }

    private static void RunAutoCleanHeadless()
    {
        LicenseService.Instance.RestoreFromCache();
        // Without a license, this shows a notice and returns before any cleaning starts.
        if (!LicenseService.Instance.IsLicensed)
        {
            Notifier.Show("CalviRa AutoClean is a PRO feature",
                "Scanning stays free. Activate your license to clean automatically.");
            return;
        }
        try
        {
            var result = AutoCleanRunner.Run(Catalog, Settings, Stats);
            // Turning toasts off hides only the result notice; the cleaning has already been done.
            if (!Settings.ShowToasts) return;
            if (result.BytesFreed > 0)
                Notifier.Show($"CalviRa freed {Core.Formatting.ByteFormatter.Format(result.BytesFreed)}",
                              result.Message);
            else
                Notifier.Show("CalviRa AutoClean", result.Message);
        }
        catch (Exception ex)
        {
            // No window is up for a scheduled run — keep a trace instead.
            try { File.AppendAllText(Path.Combine(StatsService.LogDirectory, "autoclean.log"),
                $"{DateTimeOffset.Now:O}\t{ex}{Environment.NewLine}"); } catch { }
        }
        finally
        {
            // Runs after a successful or failed clean, but not after the unlicensed return, which
            // exits before the try.
            Notifier.Unregister();
        }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(StatsService.LogDirectory);
            var inner = e.Exception?.InnerException;
            File.AppendAllText(Path.Combine(StatsService.LogDirectory, "crash.log"),
                $"{DateTimeOffset.UtcNow:O}\t{e.Message}\t{e.Exception}{Environment.NewLine}{inner}{Environment.NewLine}");
        }
        catch { }
        // Marking the exception handled keeps the app running after it is logged.
        e.Handled = true;
    }
}
