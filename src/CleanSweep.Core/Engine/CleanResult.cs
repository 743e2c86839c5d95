namespace CleanSweep.Core.Engine;

/// <summary>One path a clean touched: its bytes and what happened ("Deleted", "Recycled", "Skipped", …).</summary>
public sealed record OperationLogEntry(string Path, long Bytes, string Outcome);

public sealed class CleanResult
{
    public long BytesFreed { get; init; }
    public int Deleted { get; init; }
    public int Skipped { get; init; }
    public IReadOnlyList<OperationLogEntry> Log { get; init; } = [];
}
