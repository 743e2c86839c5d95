/*
 * Scans chosen areas of the registry for entries whose absolute target path no longer exists, then
 * backs them up and removes them, and can write a backup back. Scan yields RegistryIssue objects
 * whose Key holds the full hive name; Fix and Restore turn that name back into a hive and path
 * with Split, so Fix expects keys under HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE. Fix first writes
 * every affected key or value in regedit's text format into one timestamped file in BackupFolder,
 * and deletes only after that file is saved. Restore reads that format back, and Backups lists the
 * saved files.
 */
using System.Globalization;
using System.Security;
using System.Text;
using CleanSweep.Core.Management;
using Microsoft.Win32;

namespace CleanSweep.Core.Engine;

/// <summary>A registry entry that points at something that no longer exists.</summary>
public sealed record RegistryIssue(string Category, string Problem, string Display, bool PerUser)
{
    /// <summary>The full key, e.g. HKEY_CURRENT_USER\SOFTWARE\...</summary>
    internal string Key { get; init; } = "";
    /// <summary>The value to remove; null removes the whole key.</summary>
    internal string? Value { get; init; }
}

public static class RegistryCleaner
{
    private const string Cv = @"SOFTWARE\Microsoft\Windows\CurrentVersion\";
    private const string Header = "Windows Registry Editor Version 5.00";

    /// <summary>An entry and the file or program it points at.</summary>
    private sealed record Found(RegistryHive Hive, string Key, string? Value, string Target, string Problem);

    /// <summary>
    /// Each area pairs a category name with a lazy scan whose check returns the target path and a
    /// message; Scan, not the check, decides whether that target is missing. Shared DLLs is read
    /// only on the machine side and uses the value name itself as the path, while MUI cache is read
    /// only for the current user.
    /// </summary>
    private static readonly (string Name, Func<IEnumerable<Found>> Scan)[] Areas =
    [
        ("Uninstall entries", () => SubKeys(Places(Cv + "Uninstall"), (k, name) =>
            (StartupManager.ProgramPath(k.GetValue("UninstallString")?.ToString() ?? ""),
             $"\"{k.GetValue("DisplayName") ?? name}\" is listed as installed, but its uninstaller is gone"))),
        ("Application paths", () => SubKeys(Places(Cv + "App Paths"), (k, name) =>
            (StartupManager.ProgramPath(k.GetValue("")?.ToString() ?? ""), $"The path registered for {name} points to a missing program"))),
        ("Startup entries", () => Values(Places(Cv + "Run"), (name, data) =>
            (StartupManager.ProgramPath(data?.ToString() ?? ""), $"Startup entry \"{name}\" points to a missing program"))),
        ("Shared DLLs", () => Values(Places(Cv + "SharedDLLs", user: false), (name, _) =>
            (name, "A shared file that no longer exists"))),
        ("MUI cache", () => Values(Places(@"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", machine: false),
            // Names are "<program path>.FriendlyAppName" and the like.
            (name, _) => (name.LastIndexOf('.') is > 0 and var dot ? name[..dot] : name, "Cached name of a program that no longer exists"))),
        ("File associations", () => SubKeys(Places(@"SOFTWARE\Classes"), (k, name) =>
        {
            using var command = k.OpenSubKey(@"shell\open\command");
            return (StartupManager.ProgramPath(command?.GetValue("")?.ToString() ?? ""), $"Files of type \"{name}\" open with a missing program");
        })),
    ];

    /// <summary>
    /// The names come in Areas order, and Scan matches them against the given set using that set's
    /// comparer.
    /// </summary>
    public static IEnumerable<string> Categories => Areas.Select(a => a.Name);

    /// <summary>
    /// Issues come out grouped by area in Areas order, then in the order Places lists the
    /// locations; an area not named in categories is never read.
    /// </summary>
    public static List<RegistryIssue> Scan(IReadOnlySet<string> categories)
    {
        var issues = new List<RegistryIssue>();
        foreach (var (name, scan) in Areas.Where(a => categories.Contains(a.Name)))
            foreach (var f in scan())
            {
                // Only absolute paths that are gone: a bare program name is found through PATH.
                if (f.Target.Length == 0 || !Path.IsPathRooted(f.Target) || File.Exists(f.Target) || Directory.Exists(f.Target)) continue;
                // Display uses the short hive prefix, while Key uses the full name that Split
                // understands, e.g. "HKCU\SOFTWARE\…\Run → Foo" beside
                // "HKEY_CURRENT_USER\SOFTWARE\…\Run".
                var perUser = f.Hive == RegistryHive.CurrentUser;
                issues.Add(new RegistryIssue(name, f.Problem, (perUser ? "HKCU\\" : "HKLM\\") + f.Key + (f.Value is null ? "" : " → " + f.Value), perUser)
                {
                    Key = HiveName(f.Hive) + "\\" + f.Key,
                    Value = f.Value,
                });
            }
        return issues;
    }

    /// <summary>The key in HKCU and HKLM, and for machine keys under SOFTWARE its 32-bit (WOW6432Node) twin.</summary>
    private static IEnumerable<(RegistryHive Hive, string Path)> Places(string path, bool user = true, bool machine = true)
    {
        // For Cv + "Uninstall" this yields HKCU and HKLM with that path, then HKLM with
        // SOFTWARE\WOW6432Node\Microsoft\…\Uninstall. The WOW6432Node path must be named outright
        // because Open always uses the 64-bit view.
        if (user) yield return (RegistryHive.CurrentUser, path);
        if (!machine) yield break;
        yield return (RegistryHive.LocalMachine, path);
        // Slicing off "SOFTWARE\" assumes every path reaching here with machine set starts with
        // it.
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + path[@"SOFTWARE\".Length..]);
    }

    /// <summary>
    /// Found values from here carry a null Value, so Fix deletes the whole subkey tree.
    /// </summary>
    private static IEnumerable<Found> SubKeys(IEnumerable<(RegistryHive Hive, string Path)> places, Func<RegistryKey, string, (string Target, string Problem)> check) =>
        places.SelectMany(p => Readable(() =>
        {
            var found = new List<Found>();
            using var root = Open(p.Hive, p.Path);
            // Each subkey is read inside its own Readable, so one unreadable subkey drops only
            // itself and not its siblings.
            foreach (var name in root?.GetSubKeyNames() ?? [])
                found.AddRange(Readable(() =>
                {
                    using var key = root!.OpenSubKey(name);
                    if (key is null) return [];
                    var (target, problem) = check(key, name);
                    return new[] { new Found(p.Hive, p.Path + "\\" + name, null, target, problem) };
                }));
            return found;
        }));

    private static IEnumerable<Found> Values(IEnumerable<(RegistryHive Hive, string Path)> places, Func<string, object?, (string Target, string Problem)> check) =>
        places.SelectMany(p => Readable(() =>
        {
            // ToList runs the lazy Select while the key is still open and inside Readable's try;
            // without it, values would be read after the using had disposed the key.
            using var key = Open(p.Hive, p.Path);
            return key is null ? [] : key.GetValueNames().Select(name =>
            {
                var (target, problem) = check(name, key.GetValue(name));
                return new Found(p.Hive, p.Path, name, target, problem);
            }).ToList();
        }));

    /// <summary>A key the user may not read is skipped.</summary>
    private static IEnumerable<T> Readable<T>(Func<IEnumerable<T>> read)
    {
        // Only exceptions raised while read() runs are caught, which is why callers return
        // finished lists. Other exception types propagate.
        try { return read(); }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return []; }
    }

    /// <summary>
    /// OpenSubKey gives null for a missing path, and callers treat that as nothing found.
    /// </summary>
    private static RegistryKey? Open(RegistryHive hive, string path, bool writable = false) =>
        RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(path, writable);

    /// <summary>
    /// Any hive other than CurrentUser maps to HKEY_LOCAL_MACHINE; Places only produces these two.
    /// </summary>
    private static string HiveName(RegistryHive hive) => hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";

    /// <summary>"HKEY_…\path" → hive and path; null for another hive.</summary>
    private static (RegistryHive Hive, string Path)? Split(string fullKey)
    {
        // "HKEY_CURRENT_USER\SOFTWARE\X" gives (CurrentUser, "SOFTWARE\X") and a name with no
        // backslash gives an empty path. The hive is compared without regard to case, and
        // "HKEY_CLASSES_ROOT\…" gives null.
        var cut = fullKey.IndexOf('\\');
        var (hive, path) = cut < 0 ? (fullKey, "") : (fullKey[..cut], fullKey[(cut + 1)..]);
        return hive.ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" => (RegistryHive.CurrentUser, path),
            "HKEY_LOCAL_MACHINE" => (RegistryHive.LocalMachine, path),
            _ => null,
        };
    }

    private static string BackupFolder => Path.Combine(AppPaths.DataDirectory, "RegistryBackups");

    /// <summary>Backs up, then removes each entry. A non-null Error means the backup failed and nothing changed.</summary>
    public static (int Fixed, int Failed, string? Error) Fix(IReadOnlyList<RegistryIssue> issues)
    {
        try
        {
            // All issues go into one file before anything is deleted; an issue whose key is
            // already gone adds nothing to it.
            var text = new StringBuilder(Header + "\r\n");
            foreach (var issue in issues)
            {
                var (hive, path) = Split(issue.Key)!.Value;
                using var key = Open(hive, path);
                if (key is not null) Export(text, key, issue.Key, issue.Value);
            }
            Directory.CreateDirectory(BackupFolder);
            // Millisecond timestamps keep two quick fixes from sharing a name, and the text is
            // written as UTF-16, the encoding of regedit's version 5 files.
            File.WriteAllText(Path.Combine(BackupFolder, $"registry-{DateTime.Now:yyyyMMdd-HHmmss-fff}.reg"), text.ToString(), Encoding.Unicode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return (0, 0, "The backup could not be saved: " + ex.Message);
        }

        // A deletion counts as fixed whenever it does not throw. That includes a key or value that
        // was already gone, because the missing parent is skipped and throwOnMissing is false.
        int fixedCount = 0, failed = 0;
        foreach (var issue in issues)
        {
            var (hive, path) = Split(issue.Key)!.Value;
            try
            {
                if (issue.Value is null)
                {
                    // "SOFTWARE\Classes\foo" splits into the parent "SOFTWARE\Classes" and the
                    // leaf "foo". Keys from SubKeys always contain a backslash.
                    var cut = path.LastIndexOf('\\');
                    using var parent = Open(hive, path[..cut], writable: true);
                    parent?.DeleteSubKeyTree(path[(cut + 1)..], false);
                }
                else
                {
                    using var key = Open(hive, path, writable: true);
                    key?.DeleteValue(issue.Value, false);
                }
                fixedCount++;
            }
            // Machine-wide entries need administrator rights.
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { failed++; }
        }
        return (fixedCount, failed, null);
    }

    /// <summary>Writes a key in regedit's format: one value, or the whole key with its subkeys.</summary>
    private static void Export(StringBuilder text, RegistryKey key, string fullName, string? onlyValue)
    {
        // Whole-key exports write the key's values, then recurse depth first, so each subkey gets
        // its own [ ] section after its parent.
        text.Append("\r\n[").Append(fullName).Append("]\r\n");
        foreach (var name in onlyValue is null ? key.GetValueNames() : [onlyValue])
        {
            // Environment names are kept unexpanded so that %VAR% text survives a restore. A value
            // that has vanished returns null and writes no line.
            var data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (data is null) continue;
            text.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
            // Strings without CR, LF or NUL are quoted. A DWord of -1 becomes dword:ffffffff.
            // Everything else is written as hex(kind) bytes: a string with line breaks as hex(1)
            // with a closing NUL, a multi-string as hex(7) with each item NUL-ended plus one more
            // NUL, and a QWord as hex(b). Kind None is written as hex(0).
            var kind = key.GetValueKind(name);
            text.Append(kind switch
            {
                RegistryValueKind.String when data.ToString()!.IndexOfAny(['\r', '\n', '\0']) < 0 => Quote(data.ToString()!),
                RegistryValueKind.DWord => "dword:" + ((uint)(int)data).ToString("x8"),
                RegistryValueKind.Binary => "hex:" + Hex((byte[])data),
                _ => $"hex({(kind == RegistryValueKind.None ? 0 : (int)kind):x}):" + Hex(kind switch
                {
                    RegistryValueKind.String or RegistryValueKind.ExpandString => Encoding.Unicode.GetBytes(data + "\0"),
                    RegistryValueKind.MultiString => Encoding.Unicode.GetBytes(string.Concat(((string[])data).Select(s => s + "\0")) + "\0"),
                    RegistryValueKind.QWord => BitConverter.GetBytes((long)data),
                    _ => (byte[])data,
                }),
            }).Append("\r\n");
        }
        // A single-value export leaves out subkeys because Fix removes only that value.
        if (onlyValue is not null) return;
        foreach (var sub in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(sub);
            if (child is not null) Export(text, child, fullName + "\\" + sub, null);
        }
    }

    /// <summary>
    /// C:\a"b becomes "C:\\a\"b", which Unquote reverses.
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// For example, bytes 0A FF become "0a,ff", all on one line.
    /// </summary>
    private static string Hex(byte[] bytes) => string.Join(',', bytes.Select(b => b.ToString("x2")));

    /// <summary>The backup files, newest first.</summary>
    public static IReadOnlyList<FileInfo> Backups()
    {
        var folder = new DirectoryInfo(BackupFolder);
        // When two files share a write time, the name breaks the tie; a missing folder gives an
        // empty list.
        return folder.Exists ? folder.GetFiles("*.reg").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).ToList() : [];
    }

    /// <summary>Writes every key and value of a regedit file back; false when any could not be written.</summary>
    public static bool Restore(string backupPath)
    {
        string[] lines;
        try { lines = File.ReadAllLines(backupPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        // Leading blank lines are skipped, but the first text must be the exact header.
        if (lines.FirstOrDefault(l => l.Trim().Length > 0)?.Trim() != Header) return false;

        var ok = true;
        // Value lines that come before any [ ] section are ignored while key is still null.
        RegistryKey? key = null;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Long hex values go on over lines that end in a backslash.
            while (line.EndsWith('\\') && line.Contains("=hex") && i + 1 < lines.Length) line = line[..^1] + lines[++i].Trim();
            try
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    key?.Dispose();
                    // Clearing key before CreateSubKey means that if the open throws, the next
                    // value lines cannot land in the previous section's key.
                    key = null;
                    // CreateSubKey makes missing keys. A section in another hive leaves key null
                    // and fails the restore, and its values are skipped.
                    key = Split(line[1..^1]) is { } k ? RegistryKey.OpenBaseKey(k.Hive, RegistryView.Registry64).CreateSubKey(k.Path) : null;
                    ok &= key is not null;
                }
                else if (key is not null && (line.StartsWith('"') || line.StartsWith("@=")))
                {
                    var pos = 0;
                    // Unquote leaves pos past the closing quote, so the '=' search skips any '='
                    // inside the name; for "@=" the search from 0 finds index 1.
                    var name = line[0] == '@' ? "" : Unquote(line, ref pos);
                    var data = line[(line.IndexOf('=', pos) + 1)..];
                    var (value, kind) = Parse(data);
                    key.SetValue(name, value, kind);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException or FormatException or ArgumentException)
            {
                // A bad line marks the restore as failed, but later lines are still written.
                ok = false;
            }
        }
        key?.Dispose();
        return ok;
    }

    /// <summary>A quoted, backslash-escaped string starting at pos; pos ends after its closing quote.</summary>
    private static string Unquote(string s, ref int pos)
    {
        var sb = new StringBuilder();
        // pos starts on the opening quote. A backslash takes the next character as it is, so
        // "a\\b" yields a\b. An unclosed string stops at the end.
        for (pos++; pos < s.Length && s[pos] != '"'; pos++)
            sb.Append(s[pos] == '\\' && pos + 1 < s.Length ? s[++pos] : s[pos]);
        pos++;
        return sb.ToString();
    }

    private static (object Value, RegistryValueKind Kind) Parse(string data)
    {
        if (data.StartsWith('"')) { var pos = 0; return (Unquote(data, ref pos), RegistryValueKind.String); }
        // dword:ffffffff parses as the uint 4294967295 and is stored as the int -1.
        if (data.StartsWith("dword:")) return ((int)uint.Parse(data[6..], NumberStyles.HexNumber), RegistryValueKind.DWord);
        var colon = data.IndexOf(':');
        // The kind is the hex number in the parentheses, so hex(2) gives ExpandString and hex(b)
        // gives QWord; the first colon ends that prefix.
        var kind = data.StartsWith("hex(") ? (RegistryValueKind)int.Parse(data[4..data.IndexOf(')')], NumberStyles.HexNumber)
            : data.StartsWith("hex:") ? RegistryValueKind.Binary : throw new FormatException("Unknown value: " + data);
        if (kind == 0) kind = RegistryValueKind.None;   // hex(0) is REG_NONE
        var hex = data[(colon + 1)..].Replace(",", "").Replace(" ", "");
        // An odd digit count or a non-hex character throws FormatException, which Restore counts
        // as a failed line.
        var bytes = Convert.FromHexString(hex);
        var text = Encoding.Unicode.GetString(bytes);
        // The multi-string "a\0b\0\0" splits into a, b, "", "", and dropping the last two leaves
        // [a, b]. A string loses its single trailing NUL.
        return kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => (text.EndsWith('\0') ? text[..^1] : text, kind),
            RegistryValueKind.MultiString => (text.Split('\0') is { Length: >= 2 } parts ? parts[..^2] : [], kind),
            RegistryValueKind.QWord => (BitConverter.ToInt64(bytes), kind),
            RegistryValueKind.DWord => (BitConverter.ToInt32(bytes), kind),
            _ => (bytes, kind),
        };
    }
}
