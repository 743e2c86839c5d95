namespace CleanSweep.Core.Engine;

public sealed record LargeFileHit(string Path, long Bytes, DateTime ModifiedUtc);

public static class LargeFileEngine
{
    public static IEnumerable<(string Name, string Path)> ProfileFolders() => throw new NotImplementedException();

    public static void Scan(string root, long minBytes, Action<LargeFileHit> onFound, Action<string> onProgress,
        CancellationToken ct, int maxResults = 500) => throw new NotImplementedException();
}
