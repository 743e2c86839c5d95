using System.Text.RegularExpressions;

namespace CleanSweep.Core.Management;

public sealed class AppUpdate
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Installed { get; init; } = "";
    public string Available { get; init; } = "";
}

/// <summary>Software updates through the Windows Package Manager (winget).</summary>
public static class SoftwareUpdater
{
    public static bool IsAvailable => HostQuery.OnPath("winget");

    public static async Task<IReadOnlyList<AppUpdate>> ListAsync(CancellationToken ct = default) =>
        (await TableAsync("upgrade", ct)).Where(r => r.App.Available.Length > 0).Select(r => r.App).ToList();

    /// <summary>The installed apps that have no upgrade.</summary>
    /// <remarks>Only apps a winget source knows (a Source is shown): winget cannot tell whether others are current.</remarks>
    public static async Task<IReadOnlyList<AppUpdate>> ListCurrentAsync() =>
        (await TableAsync("list", default)).Where(r => r.Source.Length > 0 && r.App.Available.Length == 0).Select(r => r.App).ToList();

    /// <summary>0–3, from how far apart the versions are.</summary>
    /// <remarks>3 for a new major version, 2 for a minor one, 1 for anything further down or unreadable, 0 for none.</remarks>
    public static int Importance(AppUpdate u)
    {
        string[] a = Parts(u.Installed), b = Parts(u.Available);
        if (a.Length == 0 || b.Length == 0) return 1;
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            if ((a.ElementAtOrDefault(i) ?? "") != (b.ElementAtOrDefault(i) ?? "")) return i switch { 0 => 3, 1 => 2, _ => 1 };
        return 0;

        // The numbers of a version without leading zeros, so "1.02" equals "1.2" and "1.2" equals "1.2.0".
        static string[] Parts(string v) => Regex.Matches(v, @"\d+").Select(m => m.Value.TrimStart('0')).ToArray();
    }

    public static async Task<(bool Ok, string Output)> UpdateAsync(AppUpdate u)
    {
        var (exit, output, error) = await HostQuery.RunAsync("winget",
            ["upgrade", "--id", u.Id, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements"]);
        return (exit == 0, (output + error).Trim());
    }

    static async Task<List<(AppUpdate App, string Source)>> TableAsync(string command, CancellationToken ct)
    {
        // The agreements are accepted up front, or winget waits for a Y/N answer.
        var (_, output, _) = await HostQuery.RunAsync("winget", [command, "--accept-source-agreements"], ct);
        return ParseTables(output);
    }

    /// <summary>
    /// The rows of every table in winget's output. A table is the line above a line of dashes (the
    /// header: its words give the column starts) and the lines below, up to a blank line; the spinner
    /// before it and the summary sentences after it are no rows.
    /// </summary>
    static List<(AppUpdate App, string Source)> ParseTables(string output)
    {
        var rows = new List<(AppUpdate, string)>();
        // What the console would show: a spinner frame is overwritten after a carriage return.
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => Cells(l[(l.LastIndexOf('\r') + 1)..])).ToList();
        int[] starts = [];
        int available = -1, source = -1;
        for (int i = 1; i < lines.Count; i++)
        {
            var line = lines[i].TrimEnd();
            if (line.Length > 2 && line.All(c => c == '-'))
            {
                var header = lines[i - 1];
                starts = Enumerable.Range(0, header.Length).Where(k => header[k] != ' ' && (k == 0 || header[k - 1] == ' ')).ToArray();
                var words = header.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // By name where winget speaks English, else by place (Name, Id, Version, Available, Source).
                available = Array.IndexOf(words, "Available") is >= 0 and var a ? a : words.Length >= 5 ? 3 : -1;
                source = Array.IndexOf(words, "Source") is >= 0 and var s ? s : words.Length >= 5 ? 4 : -1;
                continue;
            }
            if (line.Length == 0) { starts = []; continue; }
            // "2 upgrades available." and the notes end in a full stop; a row ends in a version or source.
            if (starts.Length < 3 || line.EndsWith('.')) continue;
            var f = Cut(line, starts);
            if (f[1].Length == 0 || f[2].Length == 0) continue;
            rows.Add((new AppUpdate
            {
                Name = f[0],
                Id = f[1],
                Installed = f[2],
                Available = available >= 0 ? f[available] : "",
            }, source >= 0 ? f[source] : ""));
        }
        return rows;
    }

    /// <summary>
    /// Cuts a row at the column starts. A name longer than its column runs on and pushes the rest of the
    /// row right: the shift is the smallest that puts every later column start after a space.
    /// </summary>
    static string[] Cut(string row, int[] starts)
    {
        bool Fits(int s) => starts.Skip(1).All(p => p + s >= row.Length || row[p + s - 1] == ' ');
        int shift = Enumerable.Range(0, Math.Max(row.Length - starts[1], 0)).FirstOrDefault(Fits);
        var at = starts.Select((p, c) => c == 0 ? 0 : Math.Min(p + shift, row.Length)).Append(row.Length).ToArray();
        return starts.Select((_, c) => row[at[c]..at[c + 1]].Replace("\0", "").Trim()).ToArray();
    }

    /// <summary>
    /// winget pads its columns by screen cells, and an East Asian wide character takes two: each gets a
    /// '\0' after it, so that character positions match the header's.
    /// </summary>
    static string Cells(string line) => Regex.Replace(line,
        "[\u1100-\u115F\u2E80-\uA4CF\uAC00-\uD7A3\uF900-\uFAFF\uFE30-\uFE4F\uFF00-\uFF60\uFFE0-\uFFE6]", "$0\0");
}
