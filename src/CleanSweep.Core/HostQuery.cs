using System.Diagnostics;
using System.Text;

namespace CleanSweep.Core;

/// <summary>Starts the system programs the engine asks (winget, PowerShell, schtasks) and collects what they print.</summary>
internal static class HostQuery
{
    /// <summary>Whether <paramref name="program"/> is found on PATH.</summary>
    public static bool OnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, OperatingSystem.IsWindows() ? program + ".exe" : program)));

    public static async Task<(int Exit, string Output, string Error)> RunAsync(string program, IEnumerable<string> args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Nothing is typed in: a prompt reads the end of input rather than waiting for ever.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync(ct);
        var error = p.StandardError.ReadToEndAsync(ct);
        // The app waits for these on its UI thread, so nothing here may resume on the caller's context.
        try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { p.Kill(entireProcessTree: true); throw; }
        return (p.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }

    /// <summary>
    /// Runs a one-line Windows PowerShell script whose output is UTF-8 tab-separated lines, and returns
    /// them split; throws with the error text when the script fails.
    /// </summary>
    public static async Task<List<string[]>> PowerShellAsync(string script)
    {
        var (exit, output, error) = await RunAsync("powershell",
            ["-NoProfile", "-NonInteractive", "-Command", "[Console]::OutputEncoding = [Text.Encoding]::UTF8; " + script]).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException(error.Trim() is { Length: > 0 } e ? e : $"PowerShell exited with code {exit}");
        return output.Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Where(f => f.Length >= 4).ToList();
    }

    /// <summary>A yyyy-MM-dd date as the scripts print it; null when blank.</summary>
    public static DateTime? IsoDate(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
}
