using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace CleanSweep.App.Services;

/// <summary>Toast notifications (Windows App SDK app notifications).</summary>
public static class Notifier
{
    private static bool _registered;

    /// <summary>Registers the app on first use; does nothing where app notifications are unsupported.</summary>
    public static void Show(string title, string message)
    {
        if (!AppNotificationManager.IsSupported()) return;
        if (!_registered)
        {
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        AppNotificationManager.Default.Show(new AppNotificationBuilder().AddText(title).AddText(message).BuildNotification());
    }

    /// <summary>Removes the registration Show made; called as the headless run exits.</summary>
    public static void Unregister()
    {
        if (!_registered) return;
        AppNotificationManager.Default.Unregister();
        _registered = false;
    }
}
