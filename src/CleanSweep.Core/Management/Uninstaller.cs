using System.Diagnostics;
using CleanSweep.Core.Engine;

namespace CleanSweep.Core.Management;

/// <summary>A folder an uninstalled program left behind.</summary>
public sealed record Leftover(string Path, string Why, long Bytes);

public static class Uninstaller
{
    /// <summary>
    /// Splits a registry uninstall string into program and arguments: a quoted program path, or
    /// everything up to the first space.
    /// </summary>
    public static (string File, string Args) SplitCommand(string command)
    {
        var cmd = command.Trim();
        // A quoted path may contain spaces; everything after the closing quote becomes the
        // arguments. An unmatched quote treats the whole string as the program with no arguments.
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            return end < 0 ? (cmd.Trim('"'), "") : (cmd[1..end], cmd[(end + 1)..].Trim());
        }
        var sp = cmd.IndexOf(' ');
        return sp < 0 ? (cmd, "") : (cmd[..sp], cmd[(sp + 1)..].Trim());
    }

    /// <summary>Runs the app's uninstaller and waits for it; true when the app is gone afterwards.</summary>
    public static async Task<bool> RunAsync(InstalledApp app)
    {
        if (!app.CanUninstall) return false;
        var (file, args) = SplitCommand(app.UninstallCommand);
        try
        {
            // Through the shell, so an uninstaller that needs administrator rights gets its UAC prompt.
            using var process = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = true });
            if (process is not null) await process.WaitForExitAsync();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
        return !InstalledAppsService.ListApps().Any(a => a.Id == app.Id);
    }

    /// <summary>The folders where programs keep their files and data.</summary>
    private static IEnumerable<string> Roots() =>
        new[] { "%ProgramFiles%", "%ProgramFiles(x86)%", "%ProgramData%", "%APPDATA%", "%LOCALAPPDATA%" }
            .Select(AppPaths.Expand).Where(r => !r.Contains('%')).Distinct(StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<Leftover> FindLeftovers(InstalledApp app)
    {
        var found = new List<(string Path, string Why)>();
        if (app.InstallLocation.Length > 0) found.Add((app.InstallLocation, "Install folder"));
        // A publisher's folder is only offered once none of its programs is left.
        var publisherGone = !InstalledAppsService.ListApps()
            .Any(a => a.Id != app.Id && a.Publisher.Equals(app.Publisher, StringComparison.OrdinalIgnoreCase));
        // Names become one folder level each, never a path of their own.
        static bool Plain(string s) => s.Trim('.', ' ').Length > 0 && s.IndexOfAny(['/', '\\']) < 0;
        foreach (var root in Plain(app.Name) ? Roots() : [])
        {
            found.Add((Path.Combine(root, app.Name), "Named after the app"));
            if (Plain(app.Publisher)) found.Add((Path.Combine(root, app.Publisher, app.Name), "Named after the app"));
            if (publisherGone && Plain(app.Publisher)) found.Add((Path.Combine(root, app.Publisher), "Named after the publisher"));
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var offered = found.Select(f => (Path: Path.GetFullPath(f.Path).TrimEnd(Path.DirectorySeparatorChar), f.Why))
            .Where(f => Directory.Exists(f.Path) && Removable(f.Path) && seen.Add(f.Path)).ToList();
        // A folder inside another offered one (the app's in its publisher's) goes, and is counted, with that one.
        foreach (var (full, why) in offered)
            if (!offered.Any(o => o.Path != full && FileWalker.IsUnder(full, o.Path)))
                yield return new Leftover(full, why, Size(full));
    }

    /// <summary>Never a drive, a program/data root itself, or anything in the user's protected folders.</summary>
    private static bool Removable(string full)
    {
        static string Norm(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
        if (Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar) == full
            || Roots().Concat(ProtectedPaths.Roots()).Any(r => Norm(r).Equals(full, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Program Files is protected from cleaning, but an uninstalled program's own folder there may go.
        var programFiles = new[] { "%ProgramFiles%", "%ProgramFiles(x86)%" }.Select(AppPaths.Expand).Where(r => !r.Contains('%'));
        return !ProtectedPaths.IsProtected(full)
            || programFiles.Any(r => full.StartsWith(Norm(r) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static long Size(string folder) => FileWalker.Files(folder, null, null, CancellationToken.None).Sum(f => f.Length);

    /// <summary>Moves each leftover to the Recycle Bin.</summary>
    public static (int Moved, long Bytes) RemoveLeftovers(IReadOnlyList<Leftover> items)
    {
        int moved = 0;
        long bytes = 0;
        foreach (var item in items)
            if (Directory.Exists(item.Path) && RecycleBin.Send(item.Path)) { moved++; bytes += item.Bytes; }
        return (moved, bytes);
    }
}
