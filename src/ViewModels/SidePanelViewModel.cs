using CleanSweep.App.Services;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Scheduling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

/// <summary>Model for the side summary panel: an auto-clean schedule (saved on app + service) and lifetime-stats readouts.</summary>
public sealed partial class SidePanelViewModel : ObservableObject
{
    public IReadOnlyList<ScheduleTrigger> Triggers { get; } = Enum.GetValues<ScheduleTrigger>();
    public IReadOnlyList<DayOfWeek> Days { get; } = Enum.GetValues<DayOfWeek>();

    [ObservableProperty] private long lifetimeBytesFreed;
    [ObservableProperty] private long lifetimeCleans;

    [ObservableProperty] private bool autoCleanEnabled;
    [ObservableProperty] private ScheduleTrigger trigger = ScheduleTrigger.Weekly;
    [ObservableProperty] private DayOfWeek dayOfWeek;
    [ObservableProperty] private int dayOfMonth = 1;
    [ObservableProperty] private TimeSpan timeOfDay = new TimeSpan(18, 27, 0);
    [ObservableProperty] private bool includeDeepClean;

    public SidePanelViewModel()
    {
        // Assigns the backing fields directly, so loading saved values raises no change events and
        // calls no Persist, which would rewrite settings and republish the schedule on every panel
        // construction.
        var s = App.Settings.Schedule;
        autoCleanEnabled = s.Enabled;
        trigger = s.Trigger;
        dayOfWeek = s.DayOfWeek;
        dayOfMonth = s.DayOfMonth;
        timeOfDay = s.TimeOfDay.ToTimeSpan();
        includeDeepClean = s.IncludeDeepClean;
        lifetimeBytesFreed = App.Stats.LifetimeBytesFreed;
        lifetimeCleans = App.Stats.LifetimeCleans;
    }

    /// <summary>"5.2 GB", or "0 B" before anything's been cleared (the empty state is <see cref="CleansDisplay"/>).</summary>
    public string LifetimeDisplay => ByteFormatter.Format(LifetimeBytesFreed);
    /// <summary>The number half of <see cref="LifetimeDisplay"/>.</summary>
    public string LifetimeValue => LifetimeDisplay.Split(' ')[0];
    /// <summary>The unit half — <see cref="string.Empty"/> when <see cref="LifetimeDisplay"/> has none.</summary>
    public string LifetimeUnit => LifetimeDisplay.Split(' ').Length > 1 ? LifetimeDisplay.Split(' ')[1] : string.Empty;
    /// <summary>The label under <see cref="LifetimeDisplay"/>: how many cleans produced it, or an empty-state hint on a fresh install.</summary>
    public string CleansDisplay => LifetimeCleans == 0 ? "Nothing cleaned yet — run a scan."
                                  : LifetimeCleans == 1 ? "1 clean recorded on this PC"
                                  : $"{LifetimeCleans:N0} cleans recorded on this PC";

    public bool ShowDayPicker => Trigger is ScheduleTrigger.Weekly or ScheduleTrigger.Monthly;                                    // only weekly and monthly runs pick a day
    public bool ShowTimePicker => Trigger is ScheduleTrigger.Daily or ScheduleTrigger.Weekly or ScheduleTrigger.Monthly;         // clock-based triggers need a time of day

    /// <summary>
    /// Reads the clock on each get, so it only refreshes when Persist raises its change; it can go
    /// stale while the panel stays open and nothing changes.
    /// </summary>
    public string NextRunDescription => ScheduleCalculator.Describe(CurrentSchedule, DateTimeOffset.Now);

    /// <summary>
    /// Builds a new snapshot from the current fields on each read; Persist reads it twice, and
    /// nothing here clamps DayOfMonth.
    /// </summary>
    public ScheduleSettings CurrentSchedule => new(AutoCleanEnabled, Trigger, DayOfWeek, DayOfMonth,
        TimeOnly.FromTimeSpan(TimeOfDay), IncludeDeepClean);

    /// <summary>
    /// The three readouts are computed from LifetimeBytesFreed, so each needs its own change
    /// notification or bindings keep the old text.
    /// </summary>
    partial void OnLifetimeBytesFreedChanged(long value)
    {
        OnPropertyChanged(nameof(LifetimeDisplay));
        OnPropertyChanged(nameof(LifetimeValue));
        OnPropertyChanged(nameof(LifetimeUnit));
    }
    partial void OnLifetimeCleansChanged(long value) => OnPropertyChanged(nameof(CleansDisplay));

    partial void OnAutoCleanEnabledChanged(bool value) => Persist();
    /// <summary>
    /// Changing the trigger flips which pickers apply, so both visibility flags are re-raised
    /// before saving.
    /// </summary>
    partial void OnTriggerChanged(ScheduleTrigger value) { OnPropertyChanged(nameof(ShowDayPicker)); OnPropertyChanged(nameof(ShowTimePicker)); Persist(); }
    partial void OnDayOfWeekChanged(DayOfWeek value) => Persist();
    partial void OnDayOfMonthChanged(int value) => Persist();
    partial void OnTimeOfDayChanged(TimeSpan value) => Persist();
    partial void OnIncludeDeepCleanChanged(bool value) => Persist();

    /// <summary>
    /// Every single field edit saves and republishes the whole schedule, so dragging a time picker
    /// publishes once per change.
    /// </summary>
    private void Persist()
    {
        App.Settings.Schedule = CurrentSchedule;
        ServiceSchedule.Publish(CurrentSchedule, Environment.ProcessPath ?? "");            // so the auto-clean service picks it up too
        OnPropertyChanged(nameof(NextRunDescription));
    }

    /// <summary>Call after a clean so the readouts pick up the just-added lifetime saving.</summary>
    public void Refresh()
    {
        LifetimeBytesFreed = App.Stats.LifetimeBytesFreed;
        LifetimeCleans = App.Stats.LifetimeCleans;
    }
}
