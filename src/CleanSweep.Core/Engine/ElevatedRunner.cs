using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CleanSweep.Core.Engine;

public enum ElevatedOp { Analyze, Optimize, Delete }

public sealed class ElevatedJob
{
    public ElevatedOp Op { get; init; }
    public string Drive { get; init; } = "";
    public bool IsSsd { get; init; }
    public IEnumerable<string> Paths { get; init; } = [];
    /// <summary>The job file the helper was started with; its progress lines and result go beside it.</summary>
    internal string? JobFile { get; set; }
}

public sealed class ElevatedResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Output { get; init; } = "";
    public long BytesFreed { get; init; }
    public int Deleted { get; init; }
}

/// <summary>Runs a job in an elevated copy of this program (UAC) and hands back its progress and result.</summary>
/// <remarks>
/// The job goes to a file whose path is the helper's argument. A runas launch can't redirect stdout, so the
/// helper appends its progress lines to "&lt;job&gt;.log", which the caller tails, and writes its result to
/// "&lt;job&gt;.result".
/// </remarks>
public static class ElevatedRunner
{
    internal const string Argument = "--elevated-job";
    private const int ErrorCancelled = 1223;   // the user declined the UAC prompt

    public static bool IsElevatedInvocation(string[] argv, out ElevatedJob? job)
    {
        job = null;
        var i = Array.IndexOf(argv, Argument);
        if (i < 0 || i + 1 >= argv.Length || !File.Exists(argv[i + 1])) return false;
        job = JsonSerializer.Deserialize<ElevatedJob>(File.ReadAllText(argv[i + 1]));
        if (job is null) return false;
        job.JobFile = argv[i + 1];
        return true;
    }

    /// <summary>Does the job, in the elevated helper.</summary>
    public static void Execute(ElevatedJob job)
    {
        var file = job.JobFile ?? throw new InvalidOperationException("The job was not read from a job file.");
        ElevatedResult result;
        using (var log = new StreamWriter(new FileStream(file + ".log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
        {
            try
            {
                result = job.Op == ElevatedOp.Delete ? Delete(job.Paths, log.WriteLine) : Defrag(job, log.WriteLine);
            }
            catch (Exception e)
            {
                result = new ElevatedResult { Error = e.Message };
            }
        }
        File.WriteAllText(file + ".result", JsonSerializer.Serialize(result));
    }

    /// <summary>Null when elevation is declined.</summary>
    public static async Task<ElevatedResult?> RunAsync(ElevatedJob job, Action<string>? onOutputLine = null)
    {
        var file = WriteJob(job);
        try
        {
            Process? helper;
            try
            {
                helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{Argument} \"{file}\"")
                {
                    UseShellExecute = true,
                    // The UAC prompt; no other system has the verb (off Windows the helper runs with the same rights).
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",
                });
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
            {
                return null;
            }
            if (helper is null) return null;

            using (helper)
            using (var log = new StreamReader(new FileStream(file + ".log", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                var pending = new StringBuilder();
                var buffer = new char[4096];
                void Drain()
                {
                    int n;
                    while ((n = log.Read(buffer, 0, buffer.Length)) > 0) pending.Append(buffer, 0, n);
                    // Only whole lines are handed on; a line the helper is still writing waits for the next read.
                    var text = pending.ToString();
                    var end = text.LastIndexOf('\n');
                    if (end < 0) return;
                    foreach (var line in text[..end].Split('\n')) onOutputLine?.Invoke(line.TrimEnd('\r'));
                    pending.Remove(0, end + 1);
                }
                while (!helper.HasExited)
                {
                    Drain();
                    await Task.Delay(100);
                }
                Drain();
                if (pending.Length > 0) onOutputLine?.Invoke(pending.ToString().TrimEnd('\r'));
            }
            return ReadResult(file) ?? new ElevatedResult { Error = "The elevated helper ended without a result." };
        }
        finally
        {
            foreach (var f in new[] { file, file + ".log", file + ".result" })
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes the job to a new file in the app's folder and returns its path.</summary>
    internal static string WriteJob(ElevatedJob job)
    {
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.DataDirectory, "jobs")).FullName;
        var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(job));
        return file;
    }

    /// <summary>The result the helper wrote beside the job file, or null when there is none.</summary>
    internal static ElevatedResult? ReadResult(string file) =>
        File.Exists(file + ".result")
            ? JsonSerializer.Deserialize<ElevatedResult>(File.ReadAllText(file + ".result"))
            : null;

    /// <summary>Runs the system defragmenter: analyse, optimise, or retrim an SSD.</summary>
    private static ElevatedResult Defrag(ElevatedJob job, Action<string> onLine)
    {
        var mode = job.Op == ElevatedOp.Analyze ? "/A" : job.IsSsd ? "/L" : "/O";
        var psi = new ProcessStartInfo("defrag")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // /U prints progress, /V the full report with the fragmentation figure.
        foreach (var a in new[] { job.Drive.TrimEnd(':', '\\') + ":", mode, "/U", "/V" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = new StringBuilder();
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (output) { output.AppendLine(e.Data); onLine(e.Data); } };
        p.BeginErrorReadLine();
        while (p.StandardOutput.ReadLine() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            lock (output) { output.AppendLine(line); onLine(line); }
        }
        p.WaitForExit();
        var text = output.ToString();
        return p.ExitCode == 0
            ? new ElevatedResult { Ok = true, Output = text }
            : new ElevatedResult { Output = text, Error = text.Trim().Split('\n')[^1].Trim() is { Length: > 0 } last ? last : $"defrag exited with code {p.ExitCode}." };
    }

    /// <summary>Removes each path (file or folder, %VARS% expanded), counting the files and bytes it freed.</summary>
    private static ElevatedResult Delete(IEnumerable<string> paths, Action<string> onLine)
    {
        var list = paths.Select(AppPaths.Expand).ToList();
        long bytes = 0;
        int deleted = 0, skipped = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var path = list[i];
            onLine($"Removing {path} ({100 * i / list.Count}%)");
            if (ProtectedPaths.IsProtected(path)) { skipped++; continue; }
            if (Directory.Exists(path)) RemoveTree(new DirectoryInfo(path), ref bytes, ref deleted, ref skipped);
            else if (File.Exists(path)) RemoveFile(new FileInfo(path), ref bytes, ref deleted, ref skipped);
        }
        var summary = $"Removed {deleted} files, {bytes} bytes; {skipped} skipped (100%)";
        onLine(summary);
        return new ElevatedResult { Ok = true, Output = summary, BytesFreed = bytes, Deleted = deleted };
    }

    private static void RemoveTree(DirectoryInfo dir, ref long bytes, ref int deleted, ref int skipped)
    {
        // A link (junction, symlink) is removed itself; what it points to is never touched.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            try { dir.Delete(); } catch (IOException) { skipped++; } catch (UnauthorizedAccessException) { skipped++; }
            return;
        }
        FileSystemInfo[] entries;
        try { entries = dir.GetFileSystemInfos(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; return; }
        foreach (var entry in entries)
        {
            if (entry is DirectoryInfo sub) RemoveTree(sub, ref bytes, ref deleted, ref skipped);
            else RemoveFile((FileInfo)entry, ref bytes, ref deleted, ref skipped);
        }
        try { dir.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void RemoveFile(FileInfo file, ref long bytes, ref int deleted, ref int skipped)
    {
        try
        {
            var size = file.Attributes.HasFlag(FileAttributes.ReparsePoint) ? 0 : file.Length;
            if (file.IsReadOnly) file.IsReadOnly = false;
            file.Delete();
            bytes += size;
            deleted++;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; }
    }
}
