using System.Globalization;
using System.Text.RegularExpressions;

namespace CleanSweep.Core.Engine;

public sealed class DriveEntry
{
    /// <summary>The drive letter, e.g. "C".</summary>
    public string Letter { get; init; } = "";
    public string Name { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    /// <summary>"SSD", "HDD" or "Unknown".</summary>
    public string MediaType { get; init; } = "Unknown";
    public bool IsSsd { get; init; }
}

public static class DriveService
{
    // One "<letter>=<media type>" line per lettered partition, from the disk it sits on.
    private const string MediaQuery =
        "foreach ($p in Get-Partition | Where-Object DriveLetter) { " +
        "$d = Get-PhysicalDisk | Where-Object DeviceId -eq $p.DiskNumber | Select-Object -First 1; " +
        "\"$($p.DriveLetter)=$($d.MediaType)\" }";

    /// <summary>The ready fixed drives.</summary>
    public static IEnumerable<DriveEntry> Enumerate()
    {
        var media = MediaTypes();
        var list = new List<DriveEntry>();
        foreach (var d in ReadyFixedDrives())
        {
            var root = d.Name.TrimEnd('\\', '/');
            var letter = root.TrimEnd(':') is { Length: > 0 } l ? l : d.Name;
            var type = media.GetValueOrDefault(letter, "Unknown");
            var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel;
            list.Add(new DriveEntry
            {
                Letter = letter,
                Name = $"{label} ({(root.Length > 0 ? root : d.Name)})",
                TotalBytes = d.TotalSize,
                FreeBytes = d.AvailableFreeSpace,
                MediaType = type,
                IsSsd = type == "SSD",
            });
        }
        return list;
    }

    /// <summary>The fixed drives that are ready; every drive list of the engine starts here.</summary>
    internal static IEnumerable<DriveInfo> ReadyFixedDrives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);

    /// <summary>The fragmented percentage in the defragmenter's output, or null.</summary>
    public static double? ParseFragmentation(string output)
    {
        // An optimize prints a report before and after; the last one is the drive's state now.
        var m = Regex.Matches(output, @"fragmented space\s*=\s*(\d+(?:\.\d+)?)\s*%", RegexOptions.IgnoreCase);
        return m.Count == 0 ? null : double.Parse(m[^1].Groups[1].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>Drive letter → "SSD"/"HDD"/"Unknown", from the storage cmdlets; empty when they can't be run.</summary>
    private static Dictionary<string, string> MediaTypes()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var output = HostQuery.RunAsync("powershell", ["-NoProfile", "-NonInteractive", "-Command", MediaQuery])
                .GetAwaiter().GetResult().Output;
            foreach (var line in output.Split('\n'))
            {
                var parts = line.Trim().Split('=', 2);
                if (parts.Length != 2 || parts[0].Length == 0) continue;
                map[parts[0]] = parts[1].Trim().ToUpperInvariant() switch { "SSD" => "SSD", "HDD" => "HDD", _ => "Unknown" };
            }
        }
        catch (System.ComponentModel.Win32Exception) { }   // no PowerShell: every type stays Unknown
        return map;
    }
}
