using CalviRa.Licensing;

// The app's licence state. It lives in the engine assembly so that it runs and is tested off Windows,
// but keeps the app's namespace, where its callers look for it.
namespace CleanSweep.App.Services;

public sealed class LicenseService
{
    public static LicenseService Instance { get; } = new();

    public bool IsLicensed => Info is not null;
    public LicenseInfo? Info { get; private set; }
    public string? LastError { get; private set; }

    public Task<bool> ValidateLicenseAsync(string key) => throw new NotImplementedException();

    public void RestoreFromCache() => throw new NotImplementedException();
}
