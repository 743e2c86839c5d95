namespace CleanSweep.Core.Engine;

/// <summary>Walks a folder tree for the file tools: links are not followed, unreadable folders are passed over.</summary>
internal static class FileWalker
{
    private static readonly EnumerationOptions Options = new() { IgnoreInaccessible = true, AttributesToSkip = 0 };

    /// <summary>
    /// The files under <paramref name="root"/>, leaving out folders <paramref name="skip"/> names.
    /// Reports each folder it enters; throws OperationCanceledException on cancel.
    /// </summary>
    public static IEnumerable<FileInfo> Files(string root, Func<DirectoryInfo, bool>? skip, Action<string>? onFolder,
        CancellationToken ct)
    {
        if (!Directory.Exists(root)) yield break;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            onFolder?.Invoke(dir.FullName);
            List<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos("*", Options).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (entry is DirectoryInfo d) { if (skip?.Invoke(d) != true) pending.Push(d); }
                else if (entry is FileInfo f) yield return f;
            }
        }
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies under it.</summary>
    public static bool IsUnder(string path, string root)
    {
        var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return path.Equals(r, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
