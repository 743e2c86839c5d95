/*
 * Reads and writes each user setting as a string in the database under its property name, giving a
 * built-in default when the value is missing or unreadable. Booleans are stored as "True" or
 * "False", the schedule as JSON and the unchecked rule ids one per line. StartWithWindows alone
 * lives outside the database.
 */
using System.Text.Json;
using CleanSweep.Core.Data;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Management;
using CleanSweep.Core.Scheduling;

namespace CleanSweep.Core.Services;

/// <summary>The user's settings, each persisted in the database.</summary>
public sealed class SettingsService
{
    /// <summary>
    /// Off, weekly on Sunday at 10:00, without deep clean; the day of month 1 only matters once the
    /// trigger is switched to monthly.
    /// </summary>
    private static readonly ScheduleSettings DefaultSchedule =
        new(false, ScheduleTrigger.Weekly, DayOfWeek.Sunday, 1, new TimeOnly(10, 0), false);

    private readonly CleanSweepDatabase _db;

    public SettingsService(CleanSweepDatabase db)
    {
        _db = db;
        // Copying the stored choice here makes CleanEngine follow the saved SafeDeletion before
        // any setter runs; the setter keeps the two in step afterwards.
        CleanEngine.SafeDeletion = SafeDeletion;
    }

    public bool UseRecycleBin { get => GetBool(nameof(UseRecycleBin), true); set => SetBool(nameof(UseRecycleBin), value); }
    public bool CloseToTray { get => GetBool(nameof(CloseToTray), false); set => SetBool(nameof(CloseToTray), value); }
    /// <summary>The app's Run value in HKCU (StartupManager keeps it).</summary>
    public bool StartWithWindows { get => StartupManager.RunsAtSignIn; set => StartupManager.RunsAtSignIn = value; }
    /// <summary>Also handed to <see cref="CleanEngine.SafeDeletion"/>.</summary>
    public bool SafeDeletion
    {
        get => GetBool(nameof(SafeDeletion), false);
        set { SetBool(nameof(SafeDeletion), value); CleanEngine.SafeDeletion = value; }
    }
    public bool ConfirmConsequentialItems { get => GetBool(nameof(ConfirmConsequentialItems), true); set => SetBool(nameof(ConfirmConsequentialItems), value); }
    public bool ShowToasts { get => GetBool(nameof(ShowToasts), true); set => SetBool(nameof(ShowToasts), value); }
    public bool AnonymousStatistics { get => GetBool(nameof(AnonymousStatistics), false); set => SetBool(nameof(AnonymousStatistics), value); }
    /// <summary>One pattern per line.</summary>
    public string DeepCleanPatterns
    {
        // Until the user saves patterns, the engine's defaults are shown joined by the platform's
        // line break.
        get => _db.GetSetting(nameof(DeepCleanPatterns)) ?? string.Join(Environment.NewLine, DeepScanEngine.DefaultPatterns);
        set => _db.SetSetting(nameof(DeepCleanPatterns), value);
    }
    public AppTheme Theme
    {
        get => Enum.TryParse<AppTheme>(_db.GetSetting(nameof(Theme)), out var theme) ? theme : AppTheme.System;
        set => _db.SetSetting(nameof(Theme), value.ToString());
    }
    public IReadOnlySet<string> UncheckedRuleIds
    {
        // Empty entries are dropped and duplicates collapse, so a missing setting gives an empty
        // set.
        get => (_db.GetSetting(nameof(UncheckedRuleIds)) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        set => _db.SetSetting(nameof(UncheckedRuleIds), string.Join('\n', value));
    }
    public ScheduleSettings Schedule
    {
        // A stored JSON null also falls back to the default schedule.
        get => _db.GetSetting(nameof(Schedule)) is { } json
            ? JsonSerializer.Deserialize<ScheduleSettings>(json) ?? DefaultSchedule : DefaultSchedule;
        set => _db.SetSetting(nameof(Schedule), JsonSerializer.Serialize(value));
    }

    private bool GetBool(string key, bool fallback) => bool.TryParse(_db.GetSetting(key), out var value) ? value : fallback;

    private void SetBool(string key, bool value) => _db.SetSetting(key, value.ToString());
}
