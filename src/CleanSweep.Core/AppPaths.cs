namespace CleanSweep.Core;

/// <summary>Where the app keeps its own files: database, logs, licence cache, backups.</summary>
public static class AppPaths
{
    /// <summary>The app's folder under LocalApplicationData (%LOCALAPPDATA%\CleanSweep).</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } local
            ? local : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CleanSweep");

    /// <summary>Expands %VARIABLES% and turns the forward slashes of data files into this system's separator.</summary>
    public static string Expand(string path) =>
        Environment.ExpandEnvironmentVariables(path).Replace('/', Path.DirectorySeparatorChar);
}
