namespace CleanSweep.App.Services;

/// <summary>Lets a licensed user through; otherwise shows the subscription dialog.</summary>
public static class LicenseGate
{
    /// <summary>The size a scan found, shown in the subscription dialog.</summary>
    public static string? FoundSummary { get; private set; }

    public static Task<bool> EnsureLicensedAsync(string? foundSummary = null) => throw new NotImplementedException();
}
