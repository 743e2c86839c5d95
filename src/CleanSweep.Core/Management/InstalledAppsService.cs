/*
 * Lists installed programs from the registry's Uninstall keys. ListApps walks each key from
 * Sources and skips entries that are unnamed, marked as system components or children of another
 * entry. It normalises values through Text and Number and returns InstalledApp objects sorted by
 * name. A program listed under two hives appears twice, with different Ids.
 */
using System.Globalization;
using Microsoft.Win32;

namespace CleanSweep.Core.Management;

/// <summary>A program from the Uninstall keys.</summary>
public sealed class InstalledApp
{
    /// <summary>
    /// The source tag and subkey name, such as "HKCU\Foo", which stays unique even when two hives
    /// use the same subkey name.
    /// </summary>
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
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>The Uninstall keys: HKLM in both views (the 32-bit one only exists on a 64-bit system) and HKCU.</summary>
    private static IEnumerable<(string Tag, RegistryHive Hive, RegistryView View)> Sources()
    {
        yield return ("HKLM64", RegistryHive.LocalMachine, RegistryView.Registry64);
        if (Environment.Is64BitOperatingSystem) yield return ("HKLM32", RegistryHive.LocalMachine, RegistryView.Registry32);
        yield return ("HKCU", RegistryHive.CurrentUser, RegistryView.Default);
    }

    public static IReadOnlyList<InstalledApp> ListApps()
    {
        var apps = new List<InstalledApp>();
        foreach (var (tag, hive, view) in Sources())
        {
            // A hive without the Uninstall key is skipped.
            using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(UninstallKey);
            if (root is null) continue;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub);
                if (key is null) continue;
                var name = Text(key, "DisplayName");
                // Nameless entries, system components and updates of another entry are not programs.
                if (name.Length == 0 || Number(key, "SystemComponent") == 1 || Text(key, "ParentKeyName").Length > 0) continue;
                var uninstall = Text(key, "UninstallString");
                var icon = Text(key, "DisplayIcon");
                // DisplayIcon is "path" or "path,index".
                var comma = icon.LastIndexOf(',');
                // "C:\App\app.exe,0" becomes "C:\App\app.exe"; a comma followed by anything other
                // than an integer is kept as part of the path.
                if (comma > 0 && int.TryParse(icon[(comma + 1)..], out _)) icon = icon[..comma];
                // Spaces are trimmed before quotes so that quotes hidden inside padding are
                // removed; variables are expanded after that.
                icon = Environment.ExpandEnvironmentVariables(icon.Trim().Trim('"'));
                // EstimatedSize is taken as kilobytes and multiplied by 1024, with negatives
                // clamped to 0, so 2048 gives 2 MiB; an InstallDate not in yyyyMMdd form gives
                // null.
                apps.Add(new InstalledApp
                {
                    Id = tag + "\\" + sub,
                    Name = name,
                    Publisher = Text(key, "Publisher"),
                    Version = Text(key, "DisplayVersion"),
                    InstallLocation = Text(key, "InstallLocation").Trim('"'),
                    EstimatedBytes = Math.Max(0, Number(key, "EstimatedSize")) * 1024,
                    InstallDate = DateTime.TryParseExact(Text(key, "InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var date) ? date : null,
                    IconPath = icon.Length > 0 ? icon : null,
                    CanUninstall = uninstall.Length > 0,
                    UninstallCommand = uninstall,
                });
            }
        }
        // Sorts case-insensitively in the current culture, so "app" and "App" sort together.
        apps.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return apps;
    }

    /// <summary>
    /// A missing value gives an empty string, never null, and every result is trimmed.
    /// </summary>
    private static string Text(RegistryKey key, string name) => key.GetValue(name)?.ToString()?.Trim() ?? "";

    /// <summary>
    /// A DWORD arrives as an int and is read unsigned, so a stored 0xFFFFFFFF gives 4294967295
    /// rather than −1. A QWORD passes through unchanged. Any other value is parsed as text, and a
    /// missing or unreadable one gives 0.
    /// </summary>
    private static long Number(RegistryKey key, string name) => key.GetValue(name) switch
    {
        int i => (uint)i,
        long l => l,
        var v => long.TryParse(v?.ToString(), out var n) ? n : 0,
    };
}
