namespace CleanSweep.Core.Engine;

public sealed record FolderUsage(string Label, string Path, long Bytes);

public static class StorageAnalyzerEngine
{
    /// <summary>The standard locations: profile folders, app data, temp, …</summary>
    public static IReadOnlyList<(string Label, string Path)> DefaultTargets()
    {
        var targets = LargeFileEngine.PersonalFolders().ToList();
        foreach (var (label, folder) in new[]
                 {
                     ("App data (roaming)", Environment.SpecialFolder.ApplicationData),
                     ("App data (local)", Environment.SpecialFolder.LocalApplicationData),
                     ("Windows", Environment.SpecialFolder.Windows),
                     ("Program Files", Environment.SpecialFolder.ProgramFiles),
                     ("Program Files (x86)", Environment.SpecialFolder.ProgramFilesX86),
                 })
            targets.Add((label, Environment.GetFolderPath(folder)));
        targets.Add(("Temporary files", Path.GetTempPath()));
        // Unknown folders (empty here), a second name for the same folder, and a folder inside another listed
        // one (Temp in local app data on Windows), which that one's size counts already, are left out.
        var listed = targets.Where(t => t.Path.Length > 0 && Directory.Exists(t.Path))
            .DistinctBy(t => Path.TrimEndingDirectorySeparator(t.Path), StringComparer.OrdinalIgnoreCase).ToList();
        return listed.Where(t => !listed.Any(o => o != t && FileWalker.IsUnder(Path.TrimEndingDirectorySeparator(t.Path), o.Path))).ToList();
    }

    /// <summary>Folder sizes, largest first.</summary>
    public static IReadOnlyList<FolderUsage> Analyze(IReadOnlyList<(string Label, string Path)> targets, Action<string> onProgress,
        CancellationToken ct) =>
        targets.Where(t => Directory.Exists(t.Path))
            .Select(t => new FolderUsage(t.Label, t.Path, FileWalker.Files(t.Path, null, onProgress, ct).Sum(f => f.Length)))
            .OrderByDescending(u => u.Bytes).ToList();
}
