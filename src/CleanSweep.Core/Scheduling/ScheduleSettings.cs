/*
 * Names the four AutoClean triggers and the record holding a schedule's trigger, day, time and
 * deep-clean choice.
 */
namespace CleanSweep.Core.Scheduling;

public enum ScheduleTrigger
{
    Daily,
    Weekly,
    Monthly,
    AtLogon,
}

/// <summary>The AutoClean schedule.</summary>
public sealed record ScheduleSettings(bool Enabled, ScheduleTrigger Trigger, DayOfWeek DayOfWeek, int DayOfMonth,
    TimeOnly TimeOfDay, bool IncludeDeepClean);
