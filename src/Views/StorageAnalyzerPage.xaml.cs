/*
 * Code-behind that creates its own storage analyzer view model and starts a scan from a button
 * click, or on arrival when no results are shown yet.
 */
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CleanSweep.App.Views;

public sealed partial class StorageAnalyzerPage : Page
{
    public StorageAnalyzerViewModel ViewModel { get; } = new();

    public StorageAnalyzerPage() => InitializeComponent();

    private async void OnScanClick(object sender, RoutedEventArgs e) => await ViewModel.ScanAsync();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Skips the scan when rows exist or one is running, so returning to the page keeps
        // results; the task runs unawaited.
        if (!ViewModel.HasRows && !ViewModel.IsBusy) _ = ViewModel.ScanAsync();
    }
}
