using CleanSweep.Core.Data;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Management;
using CleanSweep.Core.Scheduling;

namespace CleanSweep.Core.Services;

/// <summary>The user's settings, each persisted in the database.</summary>
public sealed class SettingsService
{
    public SettingsService(CleanSweepDatabase db) { throw new NotImplementedException(); }

    public bool UseRecycleBin { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool CloseToTray { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    /// <summary>The app's Run value in HKCU (StartupManager keeps it).</summary>
    public bool StartWithWindows { get => StartupManager.RunsAtSignIn; set => StartupManager.RunsAtSignIn = value; }
    /// <summary>Also handed to <see cref="CleanEngine.SafeDeletion"/>.</summary>
    public bool SafeDeletion { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool ConfirmConsequentialItems { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool ShowToasts { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool AnonymousStatistics { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    /// <summary>One pattern per line.</summary>
    public string DeepCleanPatterns { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public AppTheme Theme { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public IReadOnlySet<string> UncheckedRuleIds { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public ScheduleSettings Schedule { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
