/*
 * Finds files with identical content and helps choose which copy to keep. Scan walks the roots and
 * drops empty, too-small, and (unless included) hidden or system files. It then groups the rest by
 * size and hashes only files that share a size, grouping them by SHA-256. PickKeeper orders one
 * group's paths by a KeepRule. The walk finishes before hashing starts, so onProgress first
 * reports walked paths, then each file as it is hashed.
 */
using System.Security.Cryptography;

namespace CleanSweep.Core.Engine;

public enum DuplicateKind { Image, Video, Audio, Document, Archive, Other }

/// <summary>The keep picker's order: 0 shortest path, 1 oldest file, 2 newest file.</summary>
public enum KeepRule { ShortestPath, Oldest, Newest }

public sealed class DuplicateScanOptions
{
    /// <summary>Null means the personal folders.</summary>
    public IReadOnlyList<string>? Roots { get; init; }
    public long MinBytes { get; init; }
    public bool IncludeHidden { get; init; }
    public bool IncludeSystem { get; init; }
}

/// <summary>Files with identical content. <see cref="Size"/> is per copy.</summary>
public sealed record DuplicateGroup(IReadOnlyList<string> Paths, long Size, long Wasted, string HashShort, DuplicateKind Kind);

public static class DuplicateFinderEngine
{
    /// <summary>
    /// Turns each space-separated extension list into ".ext" → kind entries, matched
    /// case-insensitively; an extension listed under two kinds would make ToDictionary throw when
    /// the class is first used.
    /// </summary>
    private static readonly Dictionary<string, DuplicateKind> Kinds = new[]
    {
        (DuplicateKind.Image, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 nef arw dng svg ico"),
        (DuplicateKind.Video, "mp4 mkv avi mov wmv m4v webm flv mpg mpeg 3gp"),
        (DuplicateKind.Audio, "mp3 wav flac aac m4a ogg oga wma opus aiff"),
        (DuplicateKind.Document, "pdf doc docx xls xlsx ppt pptx odt ods odp rtf txt csv md epub"),
        (DuplicateKind.Archive, "zip rar 7z tar gz tgz bz2 xz cab iso"),
    }.SelectMany(k => k.Item2.Split(' ').Select(e => (Ext: "." + e, Kind: k.Item1)))
     .ToDictionary(k => k.Ext, k => k.Kind, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> FixedDriveRoots() =>
        DriveService.ReadyFixedDrives().Select(d => d.Name).ToList();

    /// <summary>Groups of identical files (same size, then same SHA-256 of the whole content), most wasted space first.</summary>
    public static IEnumerable<DuplicateGroup> Scan(DuplicateScanOptions options, Action<string> onProgress, CancellationToken ct)
    {
        // This is the attribute mask of what to leave out: with IncludeHidden false and
        // IncludeSystem true it is just Hidden, and with both true it is 0, so nothing is skipped.
        var skipped = (options.IncludeHidden ? 0 : FileAttributes.Hidden) | (options.IncludeSystem ? 0 : FileAttributes.System);
        bool Skip(FileSystemInfo i) => (i.Attributes & skipped) != 0;
        var roots = options.Roots ?? LargeFileEngine.PersonalFolders().Select(f => f.Path).ToList();
        // Overlapping roots must not make a file its own duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty files are never grouped, whatever MinBytes is, and sizes held by only one file are
        // dropped, since such a file cannot have a duplicate.
        var bySize = roots.SelectMany(r => FileWalker.Files(r, Skip, onProgress, ct))
            .Where(f => f.Length > 0 && f.Length >= options.MinBytes && !Skip(f) && seen.Add(f.FullName))
            .GroupBy(f => f.Length).Where(g => g.Count() > 1).ToList();

        var groups = new List<DuplicateGroup>();
        foreach (var sameSize in bySize)
        {
            var byHash = new Dictionary<string, List<string>>();
            foreach (var f in sameSize)
            {
                onProgress(f.FullName);
                // An unreadable file is left out of its size group instead of failing the scan.
                if (Hash(f.FullName, ct) is not { } hash) continue;
                if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = [];
                list.Add(f.FullName);
            }
            // Wasted counts every copy but one: three 10 MB copies waste 20 MB. HashShort is the
            // first 8 hex digits, and the kind comes from the first path's extension.
            foreach (var (hash, paths) in byHash.Where(h => h.Value.Count > 1))
                groups.Add(new DuplicateGroup(paths, sameSize.Key, sameSize.Key * (paths.Count - 1), hash[..8],
                    Kinds.GetValueOrDefault(Path.GetExtension(paths[0]), DuplicateKind.Other)));
        }
        return groups.OrderByDescending(g => g.Wasted).ToList();
    }

    /// <summary>The copy to keep under <paramref name="rule"/>; never null.</summary>
    public static string PickKeeper(IReadOnlyList<string> paths, KeepRule rule)
    {
        var ordered = rule switch
        {
            KeepRule.Oldest => paths.OrderBy(File.GetLastWriteTimeUtc),
            KeepRule.Newest => paths.OrderByDescending(File.GetLastWriteTimeUtc),
            _ => paths.OrderBy(p => p.Length),
        };
        // Ties are broken by path, case-insensitively, so the choice is repeatable; an empty list
        // gives "" rather than null.
        return ordered.ThenBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "";
    }

    /// <summary>The SHA-256 of the file as hex, or null when it cannot be read.</summary>
    private static string? Hash(string path, CancellationToken ct)
    {
        try
        {
            // Sharing read, write and delete lets files that other programs hold open still be
            // hashed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 16];
            int n;
            while ((n = stream.Read(buffer)) > 0)
            {
                // Cancellation is checked after each 64 KiB read, and the exception is not caught
                // below, so it ends the whole Scan.
                ct.ThrowIfCancellationRequested();
                sha.AppendData(buffer, 0, n);
            }
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
