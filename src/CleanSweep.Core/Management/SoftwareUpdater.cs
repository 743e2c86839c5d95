namespace CleanSweep.Core.Management;

public sealed class AppUpdate
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Installed { get; init; } = "";
    public string Available { get; init; } = "";
}

/// <summary>Software updates through the Windows Package Manager (winget).</summary>
public static class SoftwareUpdater
{
    public static bool IsAvailable => throw new NotImplementedException();

    public static Task<IReadOnlyList<AppUpdate>> ListAsync(CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>The installed apps that have no upgrade.</summary>
    public static Task<IReadOnlyList<AppUpdate>> ListCurrentAsync() => throw new NotImplementedException();

    /// <summary>0–3, from how far apart the versions are.</summary>
    public static int Importance(AppUpdate u) => throw new NotImplementedException();

    public static Task<(bool Ok, string Output)> UpdateAsync(AppUpdate u) => throw new NotImplementedException();
}
