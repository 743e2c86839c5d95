using CleanSweep.Core.Models;

namespace CleanSweep.Core.Engine;

public static class ScanEngine
{
    /// <summary>The files a rule would remove. Throws OperationCanceledException on cancel.</summary>
    public static RuleFinding Scan(CleanRule rule, CancellationToken ct) => throw new NotImplementedException();
}
