using System.Globalization;

namespace CleanSweep.Core.Scheduling;

/// <summary>Keeps the Windows Scheduled Task that runs "&lt;exe&gt;" --autoclean in step with the schedule.</summary>
public static class ServiceSchedule
{
    internal const string TaskName = "CleanSweep AutoClean";

    public static void Publish(ScheduleSettings schedule, string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return;
        if (!schedule.Enabled)
        {
            // Deleting a task that was never made only prints an error, so look first.
            if (Schtasks("/Query", "/TN", TaskName) == 0) Schtasks("/Delete", "/F", "/TN", TaskName);
            return;
        }
        // /F replaces the task, so every edit of the schedule updates it in place.
        Schtasks(["/Create", "/F", "/TN", TaskName, "/TR", $"\"{exePath}\" --autoclean", .. Trigger(schedule)]);
    }

    private static string[] Trigger(ScheduleSettings s)
    {
        var time = s.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture);
        return s.Trigger switch
        {
            ScheduleTrigger.Daily => ["/SC", "DAILY", "/ST", time],
            ScheduleTrigger.Weekly => ["/SC", "WEEKLY", "/D", s.DayOfWeek.ToString()[..3].ToUpperInvariant(), "/ST", time],
            // Task Scheduler skips day 31 in shorter months; its last-day trigger runs on each month's end instead.
            ScheduleTrigger.Monthly when s.DayOfMonth >= 31 => ["/SC", "MONTHLY", "/MO", "LASTDAY", "/M", "*", "/ST", time],
            ScheduleTrigger.Monthly => ["/SC", "MONTHLY", "/D", Math.Max(s.DayOfMonth, 1).ToString(CultureInfo.InvariantCulture), "/ST", time],
            _ => ["/SC", "ONLOGON"],
        };
    }

    private static int Schtasks(params string[] args) => HostQuery.RunAsync("schtasks", args).GetAwaiter().GetResult().Exit;
}
