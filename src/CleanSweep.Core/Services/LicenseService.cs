using CalviRa.Licensing;
using CleanSweep.Core;

// The app's licence state. It lives in the engine assembly so that it runs and is tested off Windows,
// but keeps the app's namespace, where its callers look for it.
namespace CleanSweep.App.Services;

public sealed class LicenseService
{
    public static LicenseService Instance { get; } = new();

    public bool IsLicensed => Info is not null;
    public LicenseInfo? Info { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>The last key that validated, kept in the app's folder.</summary>
    private static string CachePath => Path.Combine(AppPaths.DataDirectory, "license.key");

    /// <summary>Checks a typed key; a valid one becomes the licence and is cached, a refused one leaves the state as it was.</summary>
    public Task<bool> ValidateLicenseAsync(string key) => Task.Run(() =>
    {
        if (!LicenseCodec.TryValidate(key, LicenseProduct.PcOptimizer, out var info, out var error))
        {
            LastError = error;
            return false;
        }
        Info = info;
        LastError = null;
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(CachePath, key.Trim());
        return true;
    });

    /// <summary>Re-validates the cached key; a missing, expired or tampered cache leaves the app unlicensed.</summary>
    public void RestoreFromCache()
    {
        Info = File.Exists(CachePath)
            && LicenseCodec.TryValidate(File.ReadAllText(CachePath), LicenseProduct.PcOptimizer, out var info, out _)
            ? info : null;
    }
}
