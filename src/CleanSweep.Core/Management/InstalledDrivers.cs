/*
 * Lists the drivers of the devices present through a PowerShell CIM query and groups them under
 * Device Manager titles. List runs the query synchronously, turns each tab-separated line into an
 * InstalledDriver, and maps its class through FriendlyClass. ClassGlyph then takes such a title
 * and picks an icon. Groups is matched ignoring case while Glyphs is matched exactly, so
 * ClassGlyph expects the titles that FriendlyClass returns.
 */
namespace CleanSweep.Core.Management;

public sealed class InstalledDriver
{
    /// <summary>
    /// The device name; the query filters out devices that have none.
    /// </summary>
    public string Device { get; init; } = "";
    /// <summary>The friendly class (the group title).</summary>
    public string Class { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>
    /// Null when the printed date is blank or not in yyyy-MM-dd form.
    /// </summary>
    public DateTime? Date { get; init; }
}

public static class InstalledDrivers
{
    // The signed Plug and Play drivers of the devices present; one line per named device.
    const string Query =
        "$ErrorActionPreference = 'Stop'; " +
        "Get-CimInstance Win32_PnPSignedDriver | Where-Object DeviceName | ForEach-Object { " +
        "($_.DeviceName, $_.DeviceClass, $_.DriverVersion, ('{0:yyyy-MM-dd}' -f $_.DriverDate)) -join [char]9 }";

    // Device Manager's group titles for the setup class names (Windows Update and WMI spell them in any case).
    static readonly Dictionary<string, string> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Display"] = "Display adapters",
        ["Media"] = "Sound, video and game controllers",
        ["AudioEndpoint"] = "Audio inputs and outputs",
        ["Net"] = "Network adapters",
        ["Bluetooth"] = "Bluetooth",
        ["System"] = "System devices",
        ["USB"] = "Universal Serial Bus controllers",
        ["HIDClass"] = "Human Interface Devices",
        ["Keyboard"] = "Keyboards",
        ["Mouse"] = "Mice and other pointing devices",
        ["Monitor"] = "Monitors",
        ["Processor"] = "Processors",
        ["DiskDrive"] = "Disk drives",
        ["HDC"] = "IDE ATA/ATAPI controllers",
        ["SCSIAdapter"] = "Storage controllers",
        ["Camera"] = "Cameras",
        ["Image"] = "Imaging devices",
        ["Printer"] = "Printers",
        ["Battery"] = "Batteries",
        ["Biometric"] = "Biometric devices",
        ["Firmware"] = "Firmware",
        ["SoftwareComponent"] = "Software components",
        ["SoftwareDevice"] = "Software devices",
        ["SecurityDevices"] = "Security devices",
        ["Extension"] = "Extensions",
    };

    /// <summary>
    /// Keys are the group titles from Groups, and several titles share one glyph; a title without a
    /// key gets the fallback in ClassGlyph.
    /// </summary>
    static readonly Dictionary<string, string> Glyphs = new()
    {
        ["Display adapters"] = "\uE7F4",
        ["Monitors"] = "\uE7F4",
        ["Sound, video and game controllers"] = "\uE767",
        ["Audio inputs and outputs"] = "\uE767",
        ["Network adapters"] = "\uE839",
        ["Bluetooth"] = "\uE702",
        ["Universal Serial Bus controllers"] = "\uE88E",
        ["Keyboards"] = "\uE765",
        ["Mice and other pointing devices"] = "\uE962",
        ["Disk drives"] = "\uEDA2",
        ["Storage controllers"] = "\uEDA2",
        ["Cameras"] = "\uE722",
        ["Imaging devices"] = "\uE722",
        ["Printers"] = "\uE749",
        ["Batteries"] = "\uE83F",
        ["Security devices"] = "\uE72E",
    };

    /// <summary>
    /// GetResult blocks the calling thread until PowerShell exits and rethrows the script's
    /// failure. PowerShellAsync has already dropped lines with fewer than four fields, so f[0] to
    /// f[3] always exist.
    /// </summary>
    public static IReadOnlyList<InstalledDriver> List() =>
        HostQuery.PowerShellAsync(Query).GetAwaiter().GetResult().Select(f => new InstalledDriver
        {
            Device = f[0],
            Class = FriendlyClass(f[1]),
            Version = f[2],
            Date = HostQuery.IsoDate(f[3]),
        }).ToList();

    /// <summary>The group title users know from Device Manager; an unknown class keeps its own name.</summary>
    public static string FriendlyClass(string cls) =>
        Groups.TryGetValue(cls, out var title) ? title : cls.Length > 0 ? cls : "Other devices";

    /// <summary>
    /// An unknown title, such as a raw class name that FriendlyClass kept, gets the fallback glyph.
    /// </summary>
    public static string ClassGlyph(string groupName) => Glyphs.GetValueOrDefault(groupName, "\uE964");
}
