using System.Runtime.CompilerServices;

// Tests change process-wide environment variables (the stand-ins' folders, LOCALAPPDATA, PATH), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanSweep.Tests;

/// <summary>
/// A temporary folder for one test, and environment variables set for its lifetime: Dispose puts every
/// variable back and deletes the folder.
/// </summary>
public sealed class TestEnv : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TestEnv()
    {
        Root = Directory.CreateTempSubdirectory("cleansweep-test-").FullName;
        // The app's own folder (database, logs, licence cache) goes under the temporary tree.
        Set("LOCALAPPDATA", Dir("LocalAppData"));
    }

    /// <summary>The temporary folder.</summary>
    public string Root { get; }

    /// <summary>The repository's stubs/ folder.</summary>
    public static string Stubs { get; } = Path.Combine(RepoRoot(), "stubs");

    /// <summary>Sets a variable until Dispose.</summary>
    public void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Creates (if needed) and returns a folder under <see cref="Root"/>.</summary>
    public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    /// <summary>Writes a file under <see cref="Root"/>, creating its folder, and returns its full path.</summary>
    public string File(string relative, string content = "x")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Puts stubs/bin first on PATH, so the engine starts the stand-ins.</summary>
    public void UseStubPrograms() =>
        Set("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
}
