/*
 * A dialog for editing a working copy of the trusted cookie sites, which is loaded from
 * CookieCleaner when the dialog is built and written back only when Save is pressed. Every edit
 * changes _sites and then calls Render. Typed entries and popular presets both go through AddSite,
 * which skips duplicates and keeps the list sorted. Render rebuilds the visible rows from the
 * current list each time.
 */
using CleanSweep.Core.Engine;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using WinRT.Interop;

namespace CleanSweep.App.Views;

/// <summary>Manage the websites whose cookies survive cleaning.</summary>
public sealed class TrustedCookiesDialog : ContentDialog
{
    /// <summary>
    /// A working list shared by all handlers; changes stay in memory until the Save handler passes
    /// it to SaveTrusted.
    /// </summary>
    private readonly List<string> _sites = CookieCleaner.LoadTrusted();
    private readonly StackPanel _list = new();
    private readonly TextBox _input = new() { PlaceholderText = "example.com", Width = 300 };
    private readonly TextBlock _error = new()
    {
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.IndianRed),
        FontSize = 12, Visibility = Visibility.Collapsed
    };

    public TrustedCookiesDialog()
    {
        PrimaryButtonText = "Save";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        // This is the only place the list is persisted, so edits, including Remove all, are
        // dropped if the dialog is closed with Cancel.
        PrimaryButtonClick += (_, _) => CookieCleaner.SaveTrusted(_sites);

        var panel = new StackPanel { Width = 460, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Keep cookies from trusted sites", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "Sites you trust will keep their cookies, so you stay signed in. Cookies from sites not on the list are removed during cleaning.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.8
        });

        var popular = new Button { Content = "Add popular websites" };
        popular.Click += (_, _) =>
        {
            foreach (var site in CookieCleaner.Popular) AddSite(site);
        };
        var clear = new Button { Content = "Remove all" };
        clear.Click += (_, _) =>
        {
            // Clears only the working copy; the stored list changes only on Save.
            _sites.Clear();
            Render();
        };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { popular, clear } });

        var add = new Button { Content = "Add", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        add.Click += (_, _) => AddTyped();
        // Enter adds the typed site just as the Add button does. Marking the key handled keeps it
        // from travelling on to the dialog, where Enter could trigger the default Save button.
        _input.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                AddTyped();
                e.Handled = true;
            }
        };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _input, add } });
        panel.Children.Add(_error);

        panel.Children.Add(new TextBlock { Text = "Trusted sites", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 320 });

        Content = panel;
        Render();
    }

    private void AddTyped()
    {
        // An empty result from Normalize counts as invalid input. The error stays visible until
        // the next successful add hides it, and the text box keeps its contents so the entry can
        // be corrected.
        var site = CookieCleaner.Normalize(_input.Text);
        _error.Visibility = site.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _error.Text = "Enter a website like example.com";
        if (site.Length == 0) return;
        AddSite(site);
        _input.Text = "";
    }

    private void AddSite(string site)
    {
        // Contains compares exact strings, so only entries that Normalize turns into identical
        // text are caught as duplicates. Sorting after each add keeps the list alphabetical, and
        // removals keep that order.
        if (!_sites.Contains(site)) _sites.Add(site);
        _sites.Sort();
        Render();
    }

    private void Render()
    {
        // Old rows and their handlers are thrown away, so each row always matches the current
        // list.
        _list.Children.Clear();
        if (_sites.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "No trusted sites yet. All cookies are removed when you clean them.",
                Opacity = 0.6, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6)
            });
            return;
        }
        foreach (var site in _sites)
        {
            var row = new Grid { Padding = new Thickness(4, 6, 0, 6), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(40, 128, 128, 128)) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = site, VerticalAlignment = VerticalAlignment.Center });
            var remove = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 }, Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
            ToolTipService.SetToolTip(remove, "Remove");
            // Each handler captures its own row's site, removes that entry and re-renders, which
            // replaces this button.
            remove.Click += (_, _) =>
            {
                _sites.Remove(site);
                Render();
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            _list.Children.Add(row);
        }
    }
}
