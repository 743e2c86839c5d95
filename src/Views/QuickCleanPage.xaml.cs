/*
 * Code-behind for the quick-clean page: each click handler acts on the CategoryNode in the
 * sender's Tag or calls the page-owned view model, which saves the selection after every checkbox
 * click.
 */
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

public sealed partial class QuickCleanPage : Page
{
    public QuickCleanViewModel ViewModel { get; } = new();

    public QuickCleanPage()
    {
        InitializeComponent();
    }

    private async void CookieSettings_Click(object sender, RoutedEventArgs e)
    {
        // WinUI needs XamlRoot set on a ContentDialog before ShowAsync can display it.
        var d = new TrustedCookiesDialog { XamlRoot = XamlRoot };
        await d.ShowAsync();
    }

    private void OnExpanderClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is CategoryNode cat)
            cat.IsExpanded = !cat.IsExpanded;
    }

    private void OnCategoryCheckClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not CategoryNode cat)
            return;
        // A null (mixed) value counts as checked, so SetAll receives true.
        var on = cat.IsChecked ?? true;
        cat.SetAll(on);
        ViewModel.PersistSelection();
    }

    private void OnRuleCheckClick(object sender, RoutedEventArgs e)
    {
        // The two-way binding has already set the rule's IsChecked when Click fires.
        ViewModel.PersistSelection();
    }

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Work is handed to the view model.
        await ViewModel.PrimaryAsync();
    }
}
