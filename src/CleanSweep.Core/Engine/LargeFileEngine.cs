namespace CleanSweep.Core.Engine;

public sealed record LargeFileHit(string Path, long Bytes, DateTime ModifiedUtc);

public static class LargeFileEngine
{
    /// <summary>The user's profile, then those of its personal folders that exist.</summary>
    public static IEnumerable<(string Name, string Path)> ProfileFolders() =>
        PersonalFolders().Prepend(("User profile", Profile));

    /// <summary>Reports the files under <paramref name="root"/> of at least <paramref name="minBytes"/>, at most <paramref name="maxResults"/>.</summary>
    public static void Scan(string root, long minBytes, Action<LargeFileHit> onFound, Action<string> onProgress,
        CancellationToken ct, int maxResults = 500)
    {
        var found = 0;
        foreach (var f in FileWalker.Files(root, null, onProgress, ct))
        {
            if (f.Length < minBytes) continue;
            onFound(new LargeFileHit(f.FullName, f.Length, f.LastWriteTimeUtc));
            if (++found >= maxResults) return;
        }
    }

    internal static string Profile => Environment.GetEnvironmentVariable("USERPROFILE") is { Length: > 0 } p
        ? p : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Downloads, Documents, Desktop, Pictures, Videos and Music under the profile, where they exist.</summary>
    internal static IEnumerable<(string Name, string Path)> PersonalFolders() =>
        new[] { "Downloads", "Documents", "Desktop", "Pictures", "Videos", "Music" }
            .Select(name => (name, Path.Combine(Profile, name)))
            .Where(f => Directory.Exists(f.Item2));
}
