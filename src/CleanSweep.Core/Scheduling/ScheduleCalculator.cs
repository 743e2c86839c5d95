/*
 * Works out when an AutoClean schedule next fires and builds the sentence the app shows for it.
 * Times are built in now's own offset. The at-logon trigger has no clock time, so Describe shows a
 * sign-in sentence for it instead.
 */
namespace CleanSweep.Core.Scheduling;

public static class ScheduleCalculator
{
    /// <summary>The next-run text, also when the schedule is off.</summary>
    public static string Describe(ScheduleSettings schedule, DateTimeOffset now)
    {
        if (!schedule.Enabled) return "AutoClean is off.";
        if (NextRun(schedule, now) is not { } next) return "Runs each time you sign in to Windows.";
        // Labels compare calendar dates, so a run at 09:00 tomorrow reads "tomorrow" even when it
        // is less than a day away.
        var day = (next.Date - now.Date).Days switch
        {
            0 => "today",
            1 => "tomorrow",
            _ => next.ToString("ddd, d MMM"),
        };
        return $"Next run: {day} at {next:t}";
    }

    /// <summary>The next clock time the schedule fires after <paramref name="now"/>; null for a trigger without one.</summary>
    internal static DateTimeOffset? NextRun(ScheduleSettings schedule, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(now.Date);
        DateTimeOffset At(DateOnly date) => new(date.ToDateTime(schedule.TimeOfDay), now.Offset);

        switch (schedule.Trigger)
        {
            case ScheduleTrigger.Daily:
                return At(today) > now ? At(today) : At(today.AddDays(1));
            case ScheduleTrigger.Weekly:
                // Adding 7 before the modulo keeps the offset in 0 to 6: a Sunday (0) schedule
                // seen on a Wednesday (3) gives (0 - 3 + 7) % 7 = 4 days ahead.
                var weekday = today.AddDays(((int)schedule.DayOfWeek - (int)today.DayOfWeek + 7) % 7);
                return At(weekday) > now ? At(weekday) : At(weekday.AddDays(7));
            case ScheduleTrigger.Monthly:
                var thisMonth = At(DayInMonth(schedule.DayOfMonth, today.Year, today.Month));
                if (thisMonth > now) return thisMonth;
                var nextMonth = today.AddMonths(1);
                return At(DayInMonth(schedule.DayOfMonth, nextMonth.Year, nextMonth.Month));
            default:
                return null;
        }
    }

    // Day 31 runs on the last day of a shorter month.
    private static DateOnly DayInMonth(int day, int year, int month) =>
        new(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)));
}
