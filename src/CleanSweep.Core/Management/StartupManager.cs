namespace CleanSweep.Core.Management;

public sealed class StartupEntry
{
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>Where it lives (registry key or Startup folder).</summary>
    public string Location { get; init; } = "";
    public bool Enabled { get; init; }
    public bool TargetExists { get; init; }
}

public static class StartupManager
{
    public static IReadOnlyList<StartupEntry> ListEntries() => throw new NotImplementedException();

    public static (bool Ok, string? Error) SetEnabled(StartupEntry entry, bool enabled) => throw new NotImplementedException();

    public static (bool Ok, string? Error) Remove(StartupEntry entry) => throw new NotImplementedException();

    /// <summary>This app's own HKCU Run value (Settings → Start with Windows).</summary>
    internal static bool RunsAtSignIn { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
