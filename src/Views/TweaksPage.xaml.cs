using System;
using System.Threading.Tasks;

using CleanSweep.App.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CleanSweep.App.Views;

/// <summary>System Optimizer page: toggle reversible tweaks on and off.</summary>
public sealed partial class TweaksPage : Page
{
    /// <summary>The page's view-model, the source of its bindings.</summary>
    public TweaksViewModel ViewModel { get; } = new();

    public TweaksPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        ViewModel.Load();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => ViewModel.Load();

    private bool _suppress;

    private async void OnTweakToggled(object sender, RoutedEventArgs e)
    {
        // Setting IsOn in code raises Toggled again; the flag stops the revert below from calling
        // SetEnabledAsync a second time. The binding showing a row's state is no change either.
        if (_suppress || sender is not ToggleSwitch toggle || toggle.DataContext is not TweakRow row || toggle.IsOn == row.IsEnabled) return;

        // Read before awaiting, so the value applied and the value reverted from match even if the
        // switch moves meanwhile.
        bool enable = toggle.IsOn;
        string? error = null;
        try
        {
            var (ok, message) = await ViewModel.SetEnabledAsync(row, enable);
            if (ok)
            {
                row.IsEnabled = enable;
                return;
            }
            error = message;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Failed: revert the switch without handling the toggled event again.
        _suppress = true;
        try { toggle.IsOn = !enable; } finally { _suppress = false; }
        // The switch already shows its previous state when the dialog opens.
        await ShowMessage(error);
    }

    private async Task ShowMessage(string? text) => await new ContentDialog
    {
        Title = "System Tweaks",
        Content = text,
        CloseButtonText = "OK",
        XamlRoot = XamlRoot,
    }.ShowAsync();
}
