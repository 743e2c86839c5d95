// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey) off Windows: only the members the
// engine calls. State lives under the folder named by $CLEANSWEEP_REGISTRY_ROOT: each key is a folder
// (HKEY_CURRENT_USER/Software/...), its values sit in a ".values" JSON file inside it. Key and value names are
// matched ignoring case, as on Windows. The 32-bit view of HKLM\SOFTWARE is HKLM\SOFTWARE\WOW6432Node.
// A file "<hive>.readonly" beside a hive's folder (e.g. HKEY_LOCAL_MACHINE.readonly) makes that hive
// read-only, as HKLM is for a user without administrator rights: writes throw what Windows throws.
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser = unchecked((int)0x80000001), LocalMachine = unchecked((int)0x80000002) }

public enum RegistryView { Default = 0, Registry64 = 0x100, Registry32 = 0x200 }

public enum RegistryValueKind { None = -1, Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11 }

public enum RegistryValueOptions { None = 0, DoNotExpandEnvironmentNames = 1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private readonly RegistryHive _hive;
    private readonly RegistryView _view;
    private readonly string[] _path;   // as asked for, from the hive's root
    private readonly bool _writable;

    private RegistryKey(RegistryHive hive, RegistryView view, string[] path, bool writable)
    {
        _hive = hive; _view = view; _path = path; _writable = writable;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new(hKey, view, [], true);

    public string Name => string.Join('\\', [HiveName(_hive), .. _path]);

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = Child(name, writable);
        if (!Directory.Exists(key.Folder())) return null;
        if (writable && ReadOnlyHive()) throw new SecurityException("Requested registry access is not allowed.");
        return key;
    }

    /// <summary>
    /// This stub checks only the hive's .readonly file, so it also creates subkeys under a key
    /// opened read-only. .NET on Windows throws UnauthorizedAccessException from CreateSubKey on a
    /// key that was not opened writable.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey)
    {
        var key = Child(subkey, true);
        if (ReadOnlyHive()) throw new UnauthorizedAccessException($"Access to the registry key '{key.Name}' is denied.");
        Directory.CreateDirectory(key.Folder());
        return key;
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        CheckWrite();
        var folder = Child(subkey, true).Folder();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        else if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
    }

    public string[] GetSubKeyNames() => Directory.Exists(Folder())
        ? Directory.GetDirectories(Folder()).Select(d => Path.GetFileName(d)).ToArray()
        : throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");

    public string[] GetValueNames() => [.. Load().Keys];

    public object? GetValue(string? name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        if (!Load().TryGetValue(name ?? "", out var v)) return defaultValue;
        return v.Kind switch
        {
            RegistryValueKind.String => v.Data.GetString(),
            RegistryValueKind.ExpandString => options == RegistryValueOptions.DoNotExpandEnvironmentNames
                ? v.Data.GetString() : Environment.ExpandEnvironmentVariables(v.Data.GetString()!),
            RegistryValueKind.MultiString => v.Data.Deserialize<string[]>(),
            RegistryValueKind.DWord => v.Data.GetInt32(),
            RegistryValueKind.QWord => v.Data.GetInt64(),
            _ => v.Data.GetBytesFromBase64(),
        };
    }

    public RegistryValueKind GetValueKind(string? name) =>
        Load().TryGetValue(name ?? "", out var v) ? v.Kind : throw new IOException("The system cannot find the file specified.");

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        CheckWrite();
        if (valueKind == RegistryValueKind.Unknown)
            valueKind = value switch
            {
                int => RegistryValueKind.DWord,
                string[] => RegistryValueKind.MultiString,
                byte[] => RegistryValueKind.Binary,
                _ => RegistryValueKind.String,
            };
        // When Convert.ToInt32 or ToInt64 cannot convert the value, this stub lets
        // FormatException, InvalidCastException or OverflowException escape. .NET on Windows wraps
        // these in an ArgumentException.
        object data = valueKind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString()!,
            RegistryValueKind.DWord => Convert.ToInt32(value),
            RegistryValueKind.QWord => Convert.ToInt64(value),
            RegistryValueKind.MultiString => value as string[] ?? throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind."),
            _ => value as byte[] ?? throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind."),
        };
        var values = Load();
        values[name ?? ""] = new Stored(valueKind, JsonSerializer.SerializeToElement(data));
        Save(values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        CheckWrite();
        var values = Load();
        if (values.Remove(name)) Save(values);
        else if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
    }

    /// <summary>
    /// Dispose does nothing here, so a disposed key keeps working. .NET on Windows throws
    /// ObjectDisposedException from a key once it is closed.
    /// </summary>
    public void Dispose() { }

    private sealed record Stored([property: JsonConverter(typeof(JsonStringEnumConverter))] RegistryValueKind Kind, JsonElement Data);

    private RegistryKey Child(string name, bool writable) =>
        new(_hive, _view, [.. _path, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)], writable);

    private static string HiveName(RegistryHive hive) =>
        hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";

    private static string Root() =>
        Environment.GetEnvironmentVariable("CLEANSWEEP_REGISTRY_ROOT") is { Length: > 0 } root
            ? root : Path.Combine(Path.GetTempPath(), "cleansweep-registry");

    private bool ReadOnlyHive() => File.Exists(Path.Combine(Root(), HiveName(_hive) + ".readonly"));

    private void CheckWrite()
    {
        if (!_writable || ReadOnlyHive()) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    /// <summary>The key's folder: each part matched to an existing folder ignoring case, HKLM\SOFTWARE redirected for the 32-bit view.</summary>
    private string Folder()
    {
        var parts = _path.ToList();
        if (_hive == RegistryHive.LocalMachine && _view == RegistryView.Registry32 && parts.Count > 0
            && parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
            && !(parts.Count > 1 && parts[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
            parts.Insert(1, "WOW6432Node");
        var folder = Path.Combine(Root(), HiveName(_hive));
        foreach (var part in parts)
        {
            var existing = Directory.Exists(folder)
                ? Directory.EnumerateDirectories(folder).FirstOrDefault(d => Path.GetFileName(d).Equals(part, StringComparison.OrdinalIgnoreCase))
                : null;
            folder = existing ?? Path.Combine(folder, part);
        }
        return folder;
    }

    private Dictionary<string, Stored> Load()
    {
        var file = Path.Combine(Folder(), ".values");
        var values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Stored>>(File.ReadAllText(file))! : [];
        return new Dictionary<string, Stored>(values, StringComparer.OrdinalIgnoreCase);
    }

    private void Save(Dictionary<string, Stored> values)
    {
        var folder = Folder();
        if (!Directory.Exists(folder)) throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        File.WriteAllText(Path.Combine(folder, ".values"), JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
    }
}
