using CleanSweep.Core.Models;

namespace CleanSweep.Core.Engine;

public static class CleanEngine
{
    /// <summary>Overwrite trace and cookie files once before deleting them (Settings → Safe deletion).</summary>
    public static bool SafeDeletion { get; set; }

    public static CleanResult Clean(IEnumerable<(CleanRule Rule, RuleFinding Finding)> work, bool moveToRecycleBin = false,
        CancellationToken ct = default) => throw new NotImplementedException();

    public static CleanResult DeleteFiles(IEnumerable<string> paths, bool moveToRecycleBin, CancellationToken ct,
        Action<string>? onProgress = null) => throw new NotImplementedException();
}
