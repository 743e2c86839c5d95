/*
 * Lists installed programs through its view model and runs an uninstall flow for the selected row.
 * Loading starts on each navigation to the page and on refresh. The uninstall handler checks four
 * things in order: a row is selected, the app can be uninstalled, the license gate passes, and the
 * user confirms. It stops at the first check that fails, and only after all four does it ask the
 * view model to launch the uninstaller.
 */
using System.Threading.Tasks;
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

public sealed partial class AppsPage : Page
{
    public AppsViewModel ViewModel { get; } = new AppsViewModel();

    public AppsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The load task is discarded, so navigation returns before loading finishes.
        _ = ViewModel.LoadAsync();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) =>
        _ = ViewModel.LoadAsync();

    private async void OnUninstallClick(object sender, RoutedEventArgs e)
    {
        var row = AppsList.SelectedItem as InstalledAppRow;
        if (row is null)
        {
            await ShowMessage("Select a program to uninstall.");
            return;
        }

        if (!row.App.CanUninstall)
        {
            await ShowMessage("This program does not expose a standard uninstall command.");
            return;
        }

        // When the license check returns false, the handler ends without showing a message of its
        // own.
        if (!await CleanSweep.App.Services.LicenseGate.EnsureLicensedAsync()) return;

        ContentDialog dialog = new()
        {
            Title = "Uninstall program",
            Content = $"Open the uninstaller for \"{row.Name}\"?\n\nWindows will run the program's own setup.",
            PrimaryButtonText = "Uninstall",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // A false result means the uninstaller could not be launched.
        if (!ViewModel.LaunchUninstaller(row))
            await ShowMessage("Could not start the uninstaller.");
    }

    private async Task ShowMessage(string text)
    {
        // Setting XamlRoot to the page's own root tells the dialog which window to appear in.
        ContentDialog dialog = new()
        {
            Title = "Programs",
            Content = text,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }
}
