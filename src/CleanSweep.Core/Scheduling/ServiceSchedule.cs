namespace CleanSweep.Core.Scheduling;

/// <summary>Keeps the Windows Scheduled Task that runs "&lt;exe&gt;" --autoclean in step with the schedule.</summary>
public static class ServiceSchedule
{
    public static void Publish(ScheduleSettings schedule, string exePath) => throw new NotImplementedException();
}
