namespace CleanSweep.Core.Engine;

public enum ElevatedOp { Analyze, Optimize, Delete }

public sealed class ElevatedJob
{
    public ElevatedOp Op { get; init; }
    public string Drive { get; init; } = "";
    public bool IsSsd { get; init; }
    public IEnumerable<string> Paths { get; init; } = [];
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
public static class ElevatedRunner
{
    public static bool IsElevatedInvocation(string[] argv, out ElevatedJob? job) => throw new NotImplementedException();

    /// <summary>Does the job, in the elevated helper.</summary>
    public static void Execute(ElevatedJob job) => throw new NotImplementedException();

    /// <summary>Null when elevation is declined.</summary>
    public static Task<ElevatedResult?> RunAsync(ElevatedJob job, Action<string>? onOutputLine = null) => throw new NotImplementedException();
}
