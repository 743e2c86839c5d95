/*
 * Tests the installed-programs list, the uninstaller, leftover search and removal, and startup
 * entries against a registry held as folders under the test directory. In the constructor,
 * CLEANSWEEP_REGISTRY_ROOT points the registry at that directory. Each test writes keys with
 * RegistryKey, calls the service and checks what it lists or what changed on disk. A
 * HKEY_LOCAL_MACHINE.readonly marker file makes machine-wide writes fail where a test needs
 * missing rights.
 */
using CleanSweep.Core.Data;
using CleanSweep.Core.Management;
using CleanSweep.Core.Services;
using Microsoft.Win32;

namespace CleanSweep.Tests;

/// <summary>Installed programs, the Uninstaller and Startup apps, on the registry's stand-in.</summary>
public sealed class ProgramsTests : IDisposable
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own TestEnv, and Dispose
    /// releases it afterwards.
    /// </summary>
    private readonly TestEnv _env = new();

    /// <summary>
    /// This is set before any key is opened, so every registry call in these tests reads and writes
    /// under the Registry folder.
    /// </summary>
    public ProgramsTests() => _env.Set("CLEANSWEEP_REGISTRY_ROOT", _env.Dir("Registry"));

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// CreateSubKey opens the key, or creates it together with any missing parents. Registry32 is
    /// passed only to place a key in the 32-bit view.
    /// </summary>
    private static RegistryKey Key(RegistryHive hive, string path, RegistryView view = RegistryView.Registry64) =>
        RegistryKey.OpenBaseKey(hive, view).CreateSubKey(path);

    [Fact]
    public void ListApps_ReadsBothHivesAndViews_LeavesOutComponentsUpdatesAndNameless()
    {
        // Alpha carries every value the list reads. The entries after it decide which kinds are
        // kept or left out.
        var app = Key(RegistryHive.LocalMachine, Uninstall + "{A}");
        app.SetValue("DisplayName", "Alpha");
        app.SetValue("EstimatedSize", 2048);
        app.SetValue("InstallDate", "20240131");
        app.SetValue("DisplayIcon", "\"C:\\Alpha\\alpha.exe\",0");
        app.SetValue("UninstallString", "C:\\Alpha\\unins.exe /S");
        // Beta is only in the 32-bit machine view and Gamma only in the user hive, so all three
        // must appear for the list to read both hives and both views.
        Key(RegistryHive.LocalMachine, Uninstall + "Beta", RegistryView.Registry32).SetValue("DisplayName", "Beta");
        Key(RegistryHive.CurrentUser, Uninstall + "Gamma").SetValue("DisplayName", "Gamma");
        // Three entries must be left out: one marked SystemComponent = 1, one update with a
        // ParentKeyName, and one with no DisplayName.
        var component = Key(RegistryHive.LocalMachine, Uninstall + "Driver");
        component.SetValue("DisplayName", "Driver");
        component.SetValue("SystemComponent", 1);
        var update = Key(RegistryHive.CurrentUser, Uninstall + "KB1");
        update.SetValue("DisplayName", "Update for Gamma");
        update.SetValue("ParentKeyName", "Gamma");
        Key(RegistryHive.CurrentUser, Uninstall + "Nameless").SetValue("UninstallString", "x.exe");

        var apps = InstalledAppsService.ListApps();

        Assert.Equal(["Alpha", "Beta", "Gamma"], apps.Select(a => a.Name));
        // Ids must differ even though the entries come from different hives and views.
        Assert.Equal(3, apps.Select(a => a.Id).Distinct().Count());
        var alpha = apps[0];
        // EstimatedSize is in KB: 2048 KB becomes 2,097,152 bytes. InstallDate "20240131" is
        // parsed as yyyyMMdd. DisplayIcon loses its quotes and its ",0" suffix. Having an
        // UninstallString makes the app uninstallable.
        Assert.Equal((2048L * 1024, new DateTime(2024, 1, 31), "C:\\Alpha\\alpha.exe", true),
            (alpha.EstimatedBytes, alpha.InstallDate, alpha.IconPath, alpha.CanUninstall));
        // Beta has no UninstallString, so it cannot be uninstalled.
        Assert.False(apps[1].CanUninstall);
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task RunAsync_StartsTheQuotedProgramWithItsArguments_TrueOnceTheEntryIsGone()
    {
        var entry = Key(RegistryHive.CurrentUser, Uninstall + "Alpha");
        entry.SetValue("DisplayName", "Alpha");
        // This is the folder on disk that holds the entry's key, with forward slashes, and it is
        // handed to the script to delete.
        var folder = Path.Combine(_env.Root, "Registry", "HKEY_CURRENT_USER", Uninstall, "Alpha").Replace('\\', '/');
        // The uninstaller removes its own entry only when it gets the right arguments.
        var script = _env.File("Program Files/Alpha/uninstall.sh", "#!/bin/sh\n[ \"$1\" = /S ] && rm -rf \"$2\"\n");
        // The execute bit lets the script be started directly as the program.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Quoted program path first, then the arguments, the form SplitCommand separates.
        entry.SetValue("UninstallString", $"\"{script}\" /S \"{folder}\"");

        var app = Assert.Single(InstalledAppsService.ListApps());

        // The script deletes the entry only if both arguments arrived, so a true result and an
        // empty list show they were passed.
        Assert.True(await Uninstaller.RunAsync(app));
        Assert.Empty(InstalledAppsService.ListApps());
    }

    [Theory]
    [InlineData("C:\\App\\unins.exe /S /norestart", "C:\\App\\unins.exe", "/S /norestart")]
    [InlineData("\"C:\\My App\\unins.exe", "C:\\My App\\unins.exe", "")]
    public void SplitCommand_UnquotedOrUnmatchedQuote(string command, string file, string args) =>
        Assert.Equal((file, args), Uninstaller.SplitCommand(command));

    [Fact]
    public void FindLeftovers_FindsTheAppsFolderButNoRoot_RemoveLeftoversMovesIt()
    {
        _env.Set("ProgramData", _env.Dir("ProgramData"));
        // Moved leftovers go to this folder instead of the system recycle bin.
        _env.Set("CLEANSWEEP_RECYCLE_BIN", _env.Dir("RecycleBin"));
        var left = Path.GetDirectoryName(_env.File("ProgramData/Alpha/settings.json", new string('x', 100)))!;
        // InstallLocation is ProgramData itself. Only the Alpha folder inside it may be offered,
        // never the root.
        var app = new InstalledApp { Id = "HKCU\\Alpha", Name = "Alpha", InstallLocation = _env.Dir("ProgramData") };

        var found = Assert.Single(Uninstaller.FindLeftovers(app));

        Assert.Equal((left, 100L), (found.Path, found.Bytes));
        // RemoveLeftovers reports how many items it moved and their bytes: one folder of 100
        // bytes.
        Assert.Equal((1, 100L), Uninstaller.RemoveLeftovers([found]));
        Assert.False(Directory.Exists(left));
    }

    [Fact]
    public void FindLeftovers_OffersOnlyThePublisherFolder_WhenItHoldsTheAppsFolder()
    {
        // The publisher folder holds only the app's folder, so the expected single leftover is the
        // publisher folder, with its 300 bytes.
        _env.File("LocalAppData/Zeta Labs/Zeta Notes/notes.db", new string('x', 300));
        var app = new InstalledApp { Id = "HKCU\\Zeta", Name = "Zeta Notes", Publisher = "Zeta Labs" };

        var found = Assert.Single(Uninstaller.FindLeftovers(app));

        Assert.Equal((Path.Combine(_env.Root, "LocalAppData", "Zeta Labs"), 300L), (found.Path, found.Bytes));
    }

    [Fact]
    public void ListEntries_ReadsRunValuesAndStartupFolder_TogglesAndRemoves()
    {
        _env.Set("APPDATA", _env.Dir("AppData"));
        var exe = _env.File("Program Files/Alpha/alpha.exe");
        var run = Key(RegistryHive.CurrentUser, Run);
        // Alpha's target exists and is quoted, with an argument after it. Gone points through
        // %APPDATA% to an exe that is never created.
        run.SetValue("Alpha", $"\"{exe}\" --tray");
        run.SetValue("Gone", "%APPDATA%/Gone/gone.exe");
        // This StartupApproved value is what makes Alpha read as disabled in the first assertion.
        // Gone has no such value and reads as enabled.
        Key(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run")
            .SetValue("Alpha", new byte[] { 3, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, RegistryValueKind.Binary);
        // A file in the Startup folder is listed by its file name and counts as enabled.
        _env.File("AppData/Microsoft/Windows/Start Menu/Programs/Startup/Notes.lnk");

        // Entries are keyed by name, and a repeated name would throw here.
        var entries = StartupManager.ListEntries().ToDictionary(e => e.Name);

        Assert.Equal((false, true), (entries["Alpha"].Enabled, entries["Alpha"].TargetExists));
        Assert.Equal((true, false), (entries["Gone"].Enabled, entries["Gone"].TargetExists));
        Assert.True(entries["Notes.lnk"].Enabled);
        // SetEnabled returns (Ok, error). Disabling works even when the target is missing, and a
        // fresh listing shows it.
        Assert.Equal((true, null), StartupManager.SetEnabled(entries["Gone"], false));
        Assert.False(StartupManager.ListEntries().Single(e => e.Name == "Gone").Enabled);
        // Removing a Run value and removing a Startup-folder file both succeed, which leaves only
        // Gone.
        Assert.True(StartupManager.Remove(entries["Alpha"]).Ok);
        Assert.True(StartupManager.Remove(entries["Notes.lnk"]).Ok);
        Assert.Equal(["Gone"], StartupManager.ListEntries().Select(e => e.Name));
    }

    [Fact]
    public void MachineWideStartupEntry_WithoutRights_ReturnsFalseAndStays()
    {
        Key(RegistryHive.LocalMachine, Run).SetValue("Agent", "/usr/bin/agent");
        // This marker makes the machine hive read-only, so changing an HKLM Run value behaves as
        // if administrator rights were missing.
        File.WriteAllText(Path.Combine(_env.Root, "Registry", "HKEY_LOCAL_MACHINE.readonly"), "");
        var entry = Assert.Single(StartupManager.ListEntries());

        var (ok, error) = StartupManager.Remove(entry);

        Assert.False(ok);
        Assert.Contains("administrator", error);
        // Disabling fails the same way, and the entry is still listed afterwards.
        Assert.False(StartupManager.SetEnabled(entry, false).Ok);
        Assert.Single(StartupManager.ListEntries());
    }

    [Fact]
    public void StartWithWindows_RoundTripsThroughTheRunKey()
    {
        // StartWithWindows writes the quoted process path as the CleanSweep value in the user Run
        // key and reads its state back from there.
        var settings = new SettingsService(new CleanSweepDatabase(null));
        settings.StartWithWindows = true;
        Assert.Equal($"\"{Environment.ProcessPath}\"", Registry.CurrentUser.OpenSubKey(Run)!.GetValue("CleanSweep"));
        Assert.True(settings.StartWithWindows);
        settings.StartWithWindows = false;
        Assert.False(settings.StartWithWindows);
        // Turning it off deletes the value instead of leaving it empty.
        Assert.Empty(Registry.CurrentUser.OpenSubKey(Run)!.GetValueNames());
    }
}
