namespace CleanSweep.Core.Formatting;

public static class ByteFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>"&lt;number&gt; &lt;unit&gt;" with exactly one space, 1024-based; "0 B" for 0.</summary>
    public static string Format(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // Moves up while the value would round to 1024 or more in the current unit.
        while (unit < Units.Length - 1 && Math.Abs(value) >= 1023.95)
        {
            value /= 1024;
            unit++;
        }
        // Whole bytes; one decimal below 100 of a larger unit ("5.2 GB"), none above ("312 MB").
        return unit == 0 ? $"{bytes} B" : $"{value.ToString(Math.Abs(value) < 99.95 ? "0.#" : "0")} {Units[unit]}";
    }

    /// <summary>The status text a rule or category shows after a scan.</summary>
    public static string FormatFinding(long files, long bytes) =>
        files == 0 ? "Nothing found" : $"({files:N0} {(files == 1 ? "file" : "files")}) {Format(bytes)}";
}
