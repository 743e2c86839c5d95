namespace CleanSweep.App.Services;

/// <summary>Toast notifications (Windows App SDK app notifications).</summary>
public static class Notifier
{
    public static void Show(string title, string message) => throw new NotImplementedException();

    public static void Unregister() => throw new NotImplementedException();
}
