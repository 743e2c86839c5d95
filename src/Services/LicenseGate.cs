using CleanSweep.App.Views;

namespace CleanSweep.App.Services;

/// <summary>Lets a licensed user through; otherwise shows the subscription dialog.</summary>
public static class LicenseGate
{
    /// <summary>The size a scan found, shown in the subscription dialog.</summary>
    public static string? FoundSummary { get; private set; }

    /// <summary>True at once when licensed; otherwise shows SubscriptionDialog on the main window and
    /// returns whether it activated a key. False when no window is up to show it.</summary>
    public static async Task<bool> EnsureLicensedAsync(string? foundSummary = null)
    {
        if (LicenseService.Instance.IsLicensed) return true;
        FoundSummary = foundSummary;
        var dialog = new SubscriptionDialog();
        await MainWindow.ShowDialogAsync(dialog);
        return dialog.Activated;
    }
}
