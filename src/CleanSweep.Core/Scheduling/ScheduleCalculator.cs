namespace CleanSweep.Core.Scheduling;

public static class ScheduleCalculator
{
    /// <summary>The next-run text, also when the schedule is off.</summary>
    public static string Describe(ScheduleSettings schedule, DateTimeOffset now) => throw new NotImplementedException();
}
