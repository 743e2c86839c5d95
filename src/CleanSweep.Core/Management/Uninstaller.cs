namespace CleanSweep.Core.Management;

/// <summary>A folder an uninstalled program left behind.</summary>
public sealed record Leftover(string Path, string Why, long Bytes);

public static class Uninstaller
{
    /// <summary>Runs the app's uninstaller and waits for it; true when the app is gone afterwards.</summary>
    public static Task<bool> RunAsync(InstalledApp app) => throw new NotImplementedException();

    public static IEnumerable<Leftover> FindLeftovers(InstalledApp app) => throw new NotImplementedException();

    /// <summary>Moves each leftover to the Recycle Bin.</summary>
    public static (int Moved, long Bytes) RemoveLeftovers(IReadOnlyList<Leftover> items) => throw new NotImplementedException();
}
