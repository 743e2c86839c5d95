namespace CleanSweep.Core.Engine;

/// <summary>A registry entry that points at something that no longer exists.</summary>
public sealed record RegistryIssue(string Category, string Problem, string Display, bool PerUser);

public static class RegistryCleaner
{
    public static IEnumerable<string> Categories => throw new NotImplementedException();

    public static List<RegistryIssue> Scan(IReadOnlySet<string> categories) => throw new NotImplementedException();

    /// <summary>Backs up, then removes each entry. A non-null Error means the backup failed and nothing changed.</summary>
    public static (int Fixed, int Failed, string? Error) Fix(IReadOnlyList<RegistryIssue> issues) => throw new NotImplementedException();

    /// <summary>The backup files, newest first.</summary>
    public static IReadOnlyList<FileInfo> Backups() => throw new NotImplementedException();

    public static bool Restore(string backupPath) => throw new NotImplementedException();
}
