/*
 * Lists, switches on and off, and removes programs that start at sign-in, taken from the Run
 * registry keys and the Startup folders. Sources describes every location, and ListEntries reads
 * each entry's on/off state from the matching StartupApproved value. SetEnabled and Remove go
 * through Change, which finds the Source again by the entry's Location, so they expect entries as
 * ListEntries produced them. RunsAtSignIn manages this app's own Run value.
 */
using System.Security;
using Microsoft.Win32;

namespace CleanSweep.Core.Management;

public sealed class StartupEntry
{
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>Where it lives (registry key or Startup folder).</summary>
    public string Location { get; init; } = "";
    public bool Enabled { get; init; }
    /// <summary>
    /// Always true for folder entries; Run entries check the program that their command starts.
    /// </summary>
    public bool TargetExists { get; init; }
}

public static class StartupManager
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string AppValueName = "CleanSweep";

    /// <summary>
    /// Where startup entries live: the Run keys and the Startup folders, each with the StartupApproved
    /// key (always in the 64-bit view) and value kind that Task Manager's on/off switch uses for it.
    /// </summary>
    private sealed record Source(string Location, RegistryHive Hive, RegistryView View, string? Folder, string Approved);

    private static IEnumerable<Source> Sources()
    {
        yield return new(@"HKCU\" + RunKey, RegistryHive.CurrentUser, RegistryView.Default, null, "Run");
        yield return new(@"HKLM\" + RunKey, RegistryHive.LocalMachine, RegistryView.Registry64, null, "Run");
        // A separate 32-bit view exists only on 64-bit Windows; it gets its own Location and the
        // Run32 approved key.
        if (Environment.Is64BitOperatingSystem)
            yield return new(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", RegistryHive.LocalMachine, RegistryView.Registry32, null, "Run32");
        foreach (var (hive, folder) in new[] { (RegistryHive.CurrentUser, "%APPDATA%"), (RegistryHive.LocalMachine, "%ProgramData%") })
        {
            var path = AppPaths.Expand(folder + "/Microsoft/Windows/Start Menu/Programs/Startup");
            // A path that still holds '%' is skipped, so an unexpanded variable never becomes a
            // folder source.
            if (!path.Contains('%')) yield return new(path, hive, RegistryView.Registry64, path, "StartupFolder");
        }
    }

    public static IReadOnlyList<StartupEntry> ListEntries()
    {
        var list = new List<StartupEntry>();
        foreach (var s in Sources())
        {
            // Always opened in the 64-bit view; a missing key leaves approved null, so every entry
            // in that source reads as on.
            using var approved = RegistryKey.OpenBaseKey(s.Hive, RegistryView.Registry64).OpenSubKey(ApprovedKey + s.Approved);
            // First byte 2 is on, 3 is off; no value means on.
            bool Enabled(string name) => approved?.GetValue(name) is not byte[] { Length: > 0 } b || b[0] != 3;
            if (s.Folder is not null)
            {
                if (!Directory.Exists(s.Folder)) continue;
                foreach (var file in Directory.EnumerateFiles(s.Folder))
                {
                    var name = Path.GetFileName(file);
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new StartupEntry { Name = name, Command = file, Location = s.Location, Enabled = Enabled(name), TargetExists = true });
                }
                continue;
            }
            // Opened in the Source's view, so the two HKLM sources read different Run keys.
            using var run = RegistryKey.OpenBaseKey(s.Hive, s.View).OpenSubKey(RunKey);
            if (run is null) continue;
            foreach (var name in run.GetValueNames())
            {
                var command = run.GetValue(name)?.ToString() ?? "";
                list.Add(new StartupEntry
                {
                    Name = name, Command = command, Location = s.Location,
                    Enabled = Enabled(name), TargetExists = ProgramExists(ProgramPath(command)),
                });
            }
        }
        return list;
    }

    public static (bool Ok, string? Error) SetEnabled(StartupEntry entry, bool enabled) => Change(entry, s =>
    {
        // Creates the approved key when it is missing; for HKLM sources this needs write access,
        // and Change turns a denial into a message.
        using var approved = RegistryKey.OpenBaseKey(s.Hive, RegistryView.Registry64).CreateSubKey(ApprovedKey + s.Approved);
        // 12 bytes: 2 (on) or 3 (off), three zero bytes, then when it was turned off (a FILETIME).
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        // Bytes 4 to 11 take the current UTC time as a FILETIME; enabling leaves them zero.
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        approved.SetValue(entry.Name, data, RegistryValueKind.Binary);
    });

    public static (bool Ok, string? Error) Remove(StartupEntry entry) => Change(entry, s =>
    {
        if (s.Folder is not null) File.Delete(Path.Combine(s.Folder, entry.Name));
        else
        {
            using var run = RegistryKey.OpenBaseKey(s.Hive, s.View).OpenSubKey(RunKey, true);
            // Passing false makes a missing value no error, so removing an entry twice still
            // succeeds.
            run?.DeleteValue(entry.Name, false);
        }
        using var approved = RegistryKey.OpenBaseKey(s.Hive, RegistryView.Registry64).OpenSubKey(ApprovedKey + s.Approved, true);
        // The on/off record is cleared too, so none is left behind for the removed name.
        approved?.DeleteValue(entry.Name, false);
    });

    private static (bool Ok, string? Error) Change(StartupEntry entry, Action<Source> change)
    {
        // Location must match exactly; for a folder entry it is the expanded folder path.
        var source = Sources().FirstOrDefault(s => s.Location == entry.Location);
        if (source is null) return (false, "Unknown startup location: " + entry.Location);
        try { change(source); return (true, null); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            // A denied HKLM change gets a message about administrator rights, while a denied HKCU
            // change keeps the exception's message; exceptions other than these and IOException
            // propagate.
            return (false, source.Hive == RegistryHive.LocalMachine
                ? "This entry starts for every user; changing it needs administrator rights." : ex.Message);
        }
        catch (IOException ex) { return (false, ex.Message); }
    }

    /// <summary>This app's own HKCU Run value (Settings → Start with Windows).</summary>
    internal static bool RunsAtSignIn
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // True only when the value is a string whose program equals this process's path,
            // ignoring case; a value that points at another copy of the app reads as false.
            return run?.GetValue(AppValueName) is string command
                && ProgramPath(command).Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted, which sends it through ProgramPath's quoted branch when it is
            // read back.
            if (value) run.SetValue(AppValueName, $"\"{Environment.ProcessPath}\"");
            else run.DeleteValue(AppValueName, false);
        }
    }

    /// <summary>
    /// The program a command line starts, variables expanded: the quoted part, else up to ".exe",
    /// else up to the first space.
    /// </summary>
    internal static string ProgramPath(string command)
    {
        var cmd = Environment.ExpandEnvironmentVariables(command).Trim();
        if (cmd.StartsWith('"')) return Uninstaller.SplitCommand(cmd).File;
        // "C:\Program Files\App\app.exe --min" gives "C:\Program Files\App\app.exe", spaces
        // included; a command that starts with ".exe" falls through to SplitCommand.
        var exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? cmd[..(exe + 4)] : Uninstaller.SplitCommand(cmd).File;
    }

    /// <summary>A full path must exist; a bare name is looked up on PATH, as Windows does.</summary>
    internal static bool ProgramExists(string program)
    {
        // An empty program, as from a blank command, is reported as missing.
        if (program.Length == 0) return false;
        if (Path.IsPathRooted(program)) return File.Exists(program);
        // A bare name is tried in every PATH folder both as given and with ".exe" added, so
        // "notepad" matches notepad.exe.
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, program)) || File.Exists(Path.Combine(dir, program + ".exe")));
    }
}
