namespace CleanSweep.Core.Engine;

/// <summary>
/// The folders no engine ever cleans (the Settings dialog promises it): Documents, Desktop, Pictures,
/// OneDrive and Program Files.
/// </summary>
internal static class ProtectedPaths
{
    public static IEnumerable<string> Roots()
    {
        var profile = Environment.GetEnvironmentVariable("USERPROFILE") is { Length: > 0 } p
            ? p : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var name in new[] { "Documents", "Desktop", "Pictures", "OneDrive" })
            yield return Path.Combine(profile, name);
        // Redirected shell folders; elsewhere these fall back to the home folder itself.
        if (OperatingSystem.IsWindows())
            foreach (var folder in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory,
                         Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                if (Environment.GetFolderPath(folder) is { Length: > 0 } f) yield return f;
        foreach (var variable in new[] { "OneDrive", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
            if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v) yield return v;
    }

    /// <summary>True when <paramref name="path"/> is one of the protected folders or lies under one.</summary>
    public static bool IsProtected(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return Roots().Any(root => FileWalker.IsUnder(full, root));
    }
}
