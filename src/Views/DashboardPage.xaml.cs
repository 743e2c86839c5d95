using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

public sealed class DashboardPage : Page
{
    /// <summary>Selects a shell tab by its ShellTab name.</summary>
    public static Action<string>? Navigate;
}
