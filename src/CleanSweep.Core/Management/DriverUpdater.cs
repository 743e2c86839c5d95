namespace CleanSweep.Core.Management;

public sealed class DriverUpdate
{
    public string Title { get; init; } = "";
    /// <summary>The raw class name.</summary>
    public string Class { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Date { get; init; } = "";
}

/// <summary>Driver updates Windows Update offers.</summary>
public static class DriverUpdater
{
    // The Windows Update agent's search for drivers not yet installed; one line per update.
    const string Search =
        "$ErrorActionPreference = 'Stop'; " +
        "$found = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher().Search('IsInstalled=0 and Type=''Driver'''); " +
        "foreach ($u in $found.Updates) { ($u.Title, $u.DriverClass, $u.DriverManufacturer, ('{0:yyyy-MM-dd}' -f $u.DriverVerDate)) -join [char]9 }";

    /// <summary>Throws when Windows Update cannot be queried.</summary>
    public static async Task<IReadOnlyList<DriverUpdate>> ListAsync() =>
        (await HostQuery.PowerShellAsync(Search)).Select(f => new DriverUpdate
        {
            Title = f[0],
            Class = f[1],
            Manufacturer = f[2],
            Date = HostQuery.IsoDate(f[3])?.ToString("dd MMM yyyy") ?? f[3],
        }).ToList();
}
