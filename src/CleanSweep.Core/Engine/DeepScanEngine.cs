using System.IO.Enumeration;

namespace CleanSweep.Core.Engine;

/// <summary>A leftover file Deep Clean found.</summary>
public sealed record DeepHit(string Path, long Bytes, DateTime AccessedUtc, string Type);

public static class DeepScanEngine
{
    /// <summary>Leftover temporary, backup, log and dump file patterns.</summary>
    public static IReadOnlyList<string> DefaultPatterns { get; } =
        ["*.tmp", "*.temp", "~*.*", "*.bak", "*.old", "*.log", "*.dmp", "*.chk"];

    /// <summary>The patterns of the Settings text (one per line); <see cref="DefaultPatterns"/> when it holds none.</summary>
    public static IReadOnlyList<string> ParsePatterns(string? text)
    {
        var patterns = (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return patterns.Length > 0 ? patterns : DefaultPatterns;
    }

    /// <summary>Walks the roots for files matching the patterns, at least <paramref name="minBytes"/> large.</summary>
    public static void Scan(IReadOnlyList<string> roots, IReadOnlyList<string> patterns, long minBytes,
        Action<DeepHit> onFound, Action<string> onProgress, CancellationToken ct)
    {
        // The Windows folder is never searched, besides the protected folders (Program Files among them).
        var windows = new[] { Environment.GetEnvironmentVariable("WINDIR"), Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Where(w => !string.IsNullOrEmpty(w)).ToList();
        bool Skip(DirectoryInfo d) => ProtectedPaths.IsProtected(d.FullName) || windows.Any(w => FileWalker.IsUnder(d.FullName, w!));
        foreach (var root in roots)
            foreach (var f in FileWalker.Files(root, Skip, onProgress, ct))
            {
                if (f.Length < minBytes || !patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, f.Name))) continue;
                // An unknown access time reads as the file-time epoch (1601).
                var accessed = f.LastAccessTimeUtc;
                onFound(new DeepHit(f.FullName, f.Length, accessed.Year <= 1601 ? DateTime.MinValue : accessed, TypeOf(f.Name)));
            }
    }

    private static string TypeOf(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".tmp" or ".temp" => "Temporary file",
            ".bak" or ".old" => "Backup file",
            ".log" => "Log file",
            ".dmp" => "Memory dump",
            ".chk" => "Disk check fragment",
            _ when name.StartsWith('~') => "Temporary file",
            "" => "File",
            _ => ext[1..].ToUpperInvariant() + " file",
        };
    }
}
