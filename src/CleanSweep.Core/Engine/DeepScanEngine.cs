namespace CleanSweep.Core.Engine;

/// <summary>A leftover file Deep Clean found.</summary>
public sealed record DeepHit(string Path, long Bytes, DateTime AccessedUtc, string Type);

public static class DeepScanEngine
{
    /// <summary>Leftover temporary, backup, log and dump file patterns.</summary>
    public static IReadOnlyList<string> DefaultPatterns => throw new NotImplementedException();

    /// <summary>Walks the roots for files matching the patterns, at least <paramref name="minBytes"/> large.</summary>
    public static void Scan(IReadOnlyList<string> roots, IReadOnlyList<string> patterns, long minBytes,
        Action<DeepHit> onFound, Action<string> onProgress, CancellationToken ct) => throw new NotImplementedException();
}
