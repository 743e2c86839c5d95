/*
 * Tests RegistryCleaner's scan, fix-with-backup and restore, and SystemTweaksService, on a
 * registry held as files under the test directory. The constructor seeds one broken entry, which
 * points to a never-created app.exe, and one sound entry in each of three areas. Snapshot captures
 * every file and folder under the registry root, so a test can show that a fix followed by a
 * restore, or a fix that failed, leaves the registry exactly as before. A
 * HKEY_LOCAL_MACHINE.readonly marker makes machine-wide writes fail.
 */
using CleanSweep.Core;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Tweaks;
using Microsoft.Win32;

namespace CleanSweep.Tests;

/// <summary>The registry cleaner (scan, fix with backup, restore) and System Tweaks, on the registry's stand-in.</summary>
public sealed class RegistryCleanerTests : IDisposable
{
    private const string Cv = @"SOFTWARE\Microsoft\Windows\CurrentVersion\";
    /// <summary>
    /// Category names passed to Scan. They must equal the Category strings the cleaner reports.
    /// </summary>
    private static readonly HashSet<string> Areas = ["Startup entries", "Application paths", "Uninstall entries"];
    private readonly TestEnv _env = new();
    private readonly string _registry;
    /// <summary>
    /// _gone is never created on disk, and _sound is.
    /// </summary>
    private readonly string _gone, _sound;

    public RegistryCleanerTests()
    {
        _registry = _env.Dir("Registry");
        _env.Set("CLEANSWEEP_REGISTRY_ROOT", _registry);
        _gone = Path.Combine(_env.Root, "Gone", "app.exe");
        _sound = _env.File("Apps/app.exe");
        // One broken and one sound entry in each of three areas.
        var run = Key(RegistryHive.CurrentUser, Cv + "Run");
        run.SetValue("Sound", $"\"{_sound}\" --tray");
        // Quotes in the value name and a trailing backslash in the data must come back unchanged
        // after backup and restore.
        run.SetValue("Gone \"quoted\"", $"\"{_gone}\" --path \"C:\\x\\\"");
        // App Paths keep the exe path in the key's default, empty-named value.
        Key(RegistryHive.CurrentUser, Cv + @"App Paths\sound.exe").SetValue("", _sound);
        Key(RegistryHive.CurrentUser, Cv + @"App Paths\gone.exe").SetValue("", _gone);
        Key(RegistryHive.LocalMachine, Cv + @"Uninstall\Sound").SetValue("UninstallString", _sound);
        var gone = Key(RegistryHive.LocalMachine, Cv + @"Uninstall\Gone");
        gone.SetValue("DisplayName", "Gone");
        // The broken uninstall entry holds every value kind (expandable string, DWORD, binary,
        // multi-string, a QWORD at its maximum, text with CRLF) and an empty subkey, so the
        // byte-for-byte restore check covers each of them.
        gone.SetValue("UninstallString", _gone, RegistryValueKind.ExpandString);
        gone.SetValue("EstimatedSize", 1234);
        gone.SetValue("Blob", new byte[] { 0, 1, 254, 255 });
        gone.SetValue("Lines", new[] { "a", "b c" });
        gone.SetValue("Big", long.MaxValue, RegistryValueKind.QWord);
        gone.SetValue("Note", "two\r\nlines");
        gone.CreateSubKey("Empty");
    }

    public void Dispose() => _env.Dispose();

    private static RegistryKey Key(RegistryHive hive, string path) =>
        RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(path);

    /// <summary>
    /// Maps each relative path to the file's text, and each folder to an empty string, so comparing
    /// two snapshots compares both structure and contents.
    /// </summary>
    private Dictionary<string, string> Snapshot() => Directory.EnumerateFileSystemEntries(_registry, "*", SearchOption.AllDirectories)
        .ToDictionary(f => Path.GetRelativePath(_registry, f), f => File.Exists(f) ? File.ReadAllText(f) : "");

    [Fact]
    public void Scan_FindsOnlyTheBrokenEntriesOfTheAreasAsked()
    {
        // ToDictionary throws on a repeated category, so each area must yield exactly one issue.
        var issues = RegistryCleaner.Scan(Areas).ToDictionary(i => i.Category);

        Assert.Equal(Areas.Order(), issues.Keys.Order());
        Assert.All(issues.Values, i => Assert.Contains("Gone", i.Display, StringComparison.OrdinalIgnoreCase));
        // The Run and App Paths entries were written under HKCU and count as per-user. The
        // uninstall entry is under HKLM.
        Assert.Equal((true, true, false), (issues["Startup entries"].PerUser, issues["Application paths"].PerUser, issues["Uninstall entries"].PerUser));
        Assert.Equal("Application paths", Assert.Single(RegistryCleaner.Scan(new HashSet<string> { "Application paths" })).Category);
    }

    [Fact]
    public void Fix_BacksUpAndRemoves_RestoreBringsThemBackByteForByte()
    {
        var before = Snapshot();

        // Fix returns (fixed, failed, error): all three are removed, none fail, and there is no
        // error.
        Assert.Equal((3, 0, (string?)null), RegistryCleaner.Fix(RegistryCleaner.Scan(Areas)));

        Assert.Empty(RegistryCleaner.Scan(Areas));
        // Each Fix writes one backup, in RegistryBackups under the data directory, as a .reg file
        // with the Registry Editor header.
        var backup = Assert.Single(RegistryCleaner.Backups());
        Assert.Equal(Path.Combine(AppPaths.DataDirectory, "RegistryBackups"), backup.DirectoryName);
        Assert.StartsWith("Windows Registry Editor Version 5.00", File.ReadAllText(backup.FullName));
        Assert.True(RegistryCleaner.Restore(backup.FullName));
        // Equal snapshots mean the restore recreated every key, value, type and empty subkey.
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void Fix_WhenTheBackupCannotBeWritten_ChangesNothing()
    {
        _env.File("LocalAppData/CleanSweep/RegistryBackups");   // a file where the backup folder goes
        var before = Snapshot();

        var (fixedCount, failed, error) = RegistryCleaner.Fix(RegistryCleaner.Scan(Areas));

        // With the backup folder blocked, Fix must remove nothing and return an error instead of
        // counting failures.
        Assert.Equal((0, 0), (fixedCount, failed));
        Assert.NotNull(error);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void Fix_MachineWideEntryWithoutRights_IsCountedFailedAndKept()
    {
        File.WriteAllText(Path.Combine(_registry, "HKEY_LOCAL_MACHINE.readonly"), "");

        // The two per-user entries are fixed and the machine-wide one fails. A new scan still
        // finds the machine-wide one.
        Assert.Equal((2, 1, (string?)null), RegistryCleaner.Fix(RegistryCleaner.Scan(Areas)));
        Assert.Equal("Uninstall entries", Assert.Single(RegistryCleaner.Scan(Areas)).Category);
    }

    [Fact]
    public void Tweaks_ReadFollowsApplyBothWays_MachineWideNeedsRights()
    {
        var web = SystemTweaksService.All.Single(t => t.Name.Contains("web results"));
        // The tweak is found by part of its name and reads as off before it is applied.
        Assert.Equal(false, SystemTweaksService.Read(web).IsEnabled);

        Assert.True(SystemTweaksService.Apply(web, true).Ok);
        Assert.Equal(true, SystemTweaksService.Read(web).IsEnabled);
        Assert.True(SystemTweaksService.Apply(web, false).Ok);
        Assert.Equal(false, SystemTweaksService.Read(web).IsEnabled);
        // Turning the tweak off deletes its value, so the policy key is left with no values.
        Assert.Empty(Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Windows\Explorer")!.GetValueNames());

        File.WriteAllText(Path.Combine(_registry, "HKEY_LOCAL_MACHINE.readonly"), "");
        // The first tweak that needs admin rights touches the now read-only machine hive, and its
        // message mentions administrator rights.
        var (ok, message) = SystemTweaksService.Apply(SystemTweaksService.All.First(t => t.RequiresAdmin), true);
        Assert.False(ok);
        Assert.Contains("administrator", message);
    }
}
