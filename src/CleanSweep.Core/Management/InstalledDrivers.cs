namespace CleanSweep.Core.Management;

public sealed class InstalledDriver
{
    public string Device { get; init; } = "";
    /// <summary>The friendly class (the group title).</summary>
    public string Class { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTime? Date { get; init; }
}

public static class InstalledDrivers
{
    public static IReadOnlyList<InstalledDriver> List() => throw new NotImplementedException();

    public static string FriendlyClass(string cls) => throw new NotImplementedException();

    public static string ClassGlyph(string groupName) => throw new NotImplementedException();
}
