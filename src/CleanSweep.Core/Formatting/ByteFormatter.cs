namespace CleanSweep.Core.Formatting;

public static class ByteFormatter
{
    /// <summary>"&lt;number&gt; &lt;unit&gt;" with exactly one space, 1024-based; "0 B" for 0.</summary>
    public static string Format(long bytes) => throw new NotImplementedException();

    /// <summary>The status text a rule or category shows after a scan.</summary>
    public static string FormatFinding(long files, long bytes) => throw new NotImplementedException();
}
