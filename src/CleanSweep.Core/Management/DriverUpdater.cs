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
    /// <summary>Throws when Windows Update cannot be queried.</summary>
    public static Task<IReadOnlyList<DriverUpdate>> ListAsync() => throw new NotImplementedException();
}
