/*
 * Builds a settings dialog in code with two columns: a fixed navigation list on the left and a
 * frame on the right. The frame's content is rebuilt from scratch each time the selected section
 * changes. Render assembles one section as a scrolling stack of cards from the shared builders
 * (Header, Card, Toggle, InfoCard, AboutHero, ThemeCard, LanguageCard). Each toggle writes
 * straight to App.Settings or BrowserCare through a setter delegate whenever it is flipped, so the
 * dialog only needs a Close button. The constructor must attach SelectionChanged before it sets
 * the first selection, because that assignment is what triggers the first Render.
 */
using System.Reflection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalviRa.Licensing;
using CleanSweep.Core.Services;
using CleanSweep.App.Services;

namespace CleanSweep.App.Views;

public sealed class SettingsDialog : ContentDialog
{
    /// <summary>
    /// Owning window, kept only so the theme radio buttons can call ApplyTheme and restyle it the
    /// moment a theme is picked.
    /// </summary>
    private readonly MainWindow _window;
    /// <summary>
    /// Right-hand host whose Content Render replaces on every section change, so no control from a
    /// previous section is kept.
    /// </summary>
    private readonly Frame _body = new();
    private readonly ListView _nav = new();

    /// <summary>
    /// The section argument is matched against each navigation item's Tag to choose the opening
    /// page. A name that matches no item opens the first page.
    /// </summary>
    public SettingsDialog(MainWindow window, string section = "General")
    {
        _window = window;
        Title = "Settings";
        CloseButtonText = "Close";
        DefaultButton = ContentDialogButton.Close;
        // Raises the dialog's width limit for this instance only, so the 760-pixel grid below is
        // not held back by the default maximum. The d suffix stores a double, the type this width
        // resource is read as.
        Resources["ContentDialogMaxWidth"] = 900d;

        // Each label is also the item's Tag, and Render switches on that exact string. Renaming a
        // label here without changing the matching case in Render sends that item to the default
        // branch, which renders the About page.
        foreach (var (label, glyph) in new[] { ("General", "\uE713"), ("Safety", "\uE83D"), ("Deep Clean patterns", "\uE721"), ("Notifications", "\uEA8F"), ("About", "\uE946") })
        {
            _nav.Items.Add(new ListViewItem { Tag = label, Padding = new Thickness(10, 8, 10, 8), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { new FontIcon { Glyph = glyph, FontSize = 16 }, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } } } });
        }
        // When nothing is selected, SelectedItem is null, so the handler falls back to rendering
        // General.
        _nav.SelectionChanged += (_, _) => Render((_nav.SelectedItem as ListViewItem)?.Tag as string ?? "General");
        _nav.Width = 200;
        // The size is fixed at 760 by 470. The Auto column takes the 200-wide list, the 18-pixel
        // spacing follows, and the Star column gives the body the rest: 760 - 200 - 18 = 542
        // pixels.
        var grid = new Grid { Height = 470, Width = 760, ColumnSpacing = 18 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_nav, 0); Grid.SetColumn(_body, 1);
        grid.Children.Add(_nav); grid.Children.Add(_body);
        Content = grid;
        // This assignment fires the handler attached above, which renders the first page. For
        // example, "Safety" selects the second item, while an unknown name makes FirstOrDefault
        // return null, so Items[0] (General) is chosen.
        _nav.SelectedItem = _nav.Items.OfType<ListViewItem>().FirstOrDefault(i => (string?)i.Tag == section) ?? _nav.Items[0];
    }

    /// <summary>
    /// Builds a new panel on every call and reads the current setting values at that moment, so
    /// switching away and back shows any values changed meanwhile. Any section string other than
    /// the first four cases falls to default and renders About.
    /// </summary>
    private void Render(string section)
    {
        var panel = new StackPanel { Spacing = 14, Padding = new Thickness(4) };
        switch (section)
        {
            case "General":
                panel.Children.Add(Header("\uE713", "General", "Look, language and how CalviRa runs on this PC."));
                panel.Children.Add(Card("\uE790", ThemeCard()));
                panel.Children.Add(Card("\uE774", LanguageCard()));
                // Toggle receives the current value for the switch's starting state and a lambda
                // that stores each later change.
                panel.Children.Add(Toggle("\uE74D", "Send files to the Recycle Bin where possible", "Slower, but recoverable.", App.Settings.UseRecycleBin, v => App.Settings.UseRecycleBin = v));
                panel.Children.Add(Toggle("\uE73F", "Close to notification area", "Keeps AutoClean schedules running in the background.", App.Settings.CloseToTray, v => App.Settings.CloseToTray = v));
                // This is the only toggle that reads and writes BrowserCare.AutoCleanEnabled
                // rather than a property of App.Settings.
                panel.Children.Add(Toggle("\uE774", "Clean browser data when a browser closes", "PRO · Clears the browser's cache and history you selected in Quick Clean, right after you close it. Works while CalviRa is open or in the tray.", BrowserCare.AutoCleanEnabled, v => BrowserCare.AutoCleanEnabled = v));
                panel.Children.Add(Toggle("\uE7E8", "Start with Windows", "Opens quietly when you sign in to Windows.", App.Settings.StartWithWindows, v => App.Settings.StartWithWindows = v));
                break;
            case "Safety":
                panel.Children.Add(Header("\uE83D", "Safety", "Built-in protection so cleaning never removes what matters."));
                panel.Children.Add(Toggle("\uE72E", "Safe deletion for traces and cookies", "Single-pass random overwrite before delete. Slower; no absolute guarantees are claimed.", App.Settings.SafeDeletion, v => App.Settings.SafeDeletion = v));
                panel.Children.Add(Toggle("\uE7BA", "Confirm before cleaning items with consequences", "Recycle Bin, jump lists, browser sessions.", App.Settings.ConfirmConsequentialItems, v => App.Settings.ConfirmConsequentialItems = v));
                panel.Children.Add(InfoCard("\uE8B7", "Always protected", "Documents, Desktop, Pictures, OneDrive and program files can never be cleaned, whatever is selected."));
                break;
            case "Deep Clean patterns":
                panel.Children.Add(Header("\uE721", "Deep Clean patterns", "File types Deep Clean looks for. One pattern per line — changes save automatically."));
                // The whole pattern list is edited as one multi-line string, loaded from the
                // setting when the section is rendered.
                var box = new TextBox { AcceptsReturn = true, Height = 230, FontFamily = new FontFamily("Consolas"), Text = App.Settings.DeepCleanPatterns };
                // The text is written back when the box loses focus, not on every keystroke. The
                // stored value is the full text, line breaks included.
                box.LostFocus += (_, _) => App.Settings.DeepCleanPatterns = box.Text;
                panel.Children.Add(Card("\uE8A5", box));
                panel.Children.Add(InfoCard("\uE946", "Tip", "Use * as a wildcard, e.g. *.tmp. Nothing found by Deep Clean is deleted until you tick it."));
                break;
            case "Notifications":
                panel.Children.Add(Header("\uEA8F", "Notifications", "Choose what CalviRa tells you about."));
                panel.Children.Add(Toggle("\uE7E7", "Show a toast after an AutoClean run", "\"CalviRa freed 312 MB\".", App.Settings.ShowToasts, v => App.Settings.ShowToasts = v));
                panel.Children.Add(Toggle("\uE9D9", "Send anonymous usage statistics", "Off by default. Nothing leaves this PC while off.", App.Settings.AnonymousStatistics, v => App.Settings.AnonymousStatistics = v));
                break;
            default:
                panel.Children.Add(AboutHero());
                panel.Children.Add(InfoCard("\uE72E", "Private by design", "Your files never leave this PC. Your license key is checked on this PC — nothing is sent online."));
                panel.Children.Add(InfoCard("\uE8BD", "Real people, real help", "Mon–Sat, 10 AM – 7 PM (India time) · live chat on calvira.example, WhatsApp or phone."));
                // Two equal columns; rows are added by the loop below as the links need them.
                var links = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
                links.ColumnDefinitions.Add(new ColumnDefinition());
                links.ColumnDefinitions.Add(new ColumnDefinition());
                var items = new (string Glyph, string Text, string Url)[]
                {
                    ("\uE774", "calvira.example", "https://calvira.example"),
                    ("\uE715", "support@calvira.example", "mailto:support@calvira.example"),
                    ("\uE717", "+1 555 010 0199", "tel:+15550100199"),
                    ("\uE8D7", "My licenses", "https://calvira.example/my-account/licenses/"),
                    ("\uE72E", "Privacy policy", "https://calvira.example/privacy/"),
                    ("\uE8A5", "Third-party licences", "https://calvira.example/licenses/"),
                };
                // Places links in reading order, two per row. A new Auto row is added at each even
                // index, and i / 2 and i % 2 give the cell: i = 4 goes to row 2 column 0, i = 5 to
                // row 2 column 1. The six entries fill three rows.
                for (var i = 0; i < items.Length; i++)
                {
                    if (i % 2 == 0) links.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var item = items[i];
                    // Each Url must parse as an absolute URI, since new Uri(string) throws on text
                    // it cannot read as one. The button borrows the same card brushes as Card and
                    // InfoCard so the links look like cards.
                    var link = new HyperlinkButton { NavigateUri = new Uri(item.Url), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8), Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { new FontIcon { Glyph = item.Glyph, FontSize = 15 }, new TextBlock { Text = item.Text } } } };
                    Grid.SetRow(link, i / 2); Grid.SetColumn(link, i % 2); links.Children.Add(link);
                }
                panel.Children.Add(links);
                // The year is read from the local clock each time the About page is rendered.
                panel.Children.Add(new TextBlock { Text = "© " + DateTime.Now.Year + " CalviRa. All rights reserved.", FontSize = 11.5, Opacity = 0.55 });
                break;
        }
        // Wrapping the panel in a ScrollViewer lets sections taller than the fixed 470-pixel grid
        // scroll instead of being cut off.
        _body.Content = new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Shows the program title, its version taken from the assembly, and a plan badge chosen from
    /// LicenseService.Instance.Info. It uses the same gradient as Header.
    /// </summary>
    private static Border AboutHero()
    {
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var license = LicenseService.Instance.Info;
        var border = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(18) };
        border.Background = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1), GradientStops = { new GradientStop { Color = Windows.UI.Color.FromArgb(255, 7, 26, 53), Offset = 0 }, new GradientStop { Color = Windows.UI.Color.FromArgb(255, 11, 91, 211), Offset = 1 } } };
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The logo path is resolved against the application's base directory. If the file is
        // absent, Source stays null and the white tile shows empty rather than failing.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png");
        grid.Children.Add(new Border { Width = 60, Height = 60, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Microsoft.UI.Colors.White), Child = new Microsoft.UI.Xaml.Controls.Image { Width = 42, Height = 42, Source = File.Exists(logoPath) ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath)) : null } });
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        var titles = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "CalviRa PC Optimizer", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = white });
        titles.Children.Add(new TextBlock { Text = $"Version {version} · Windows 10 & 11", FontSize = 12.5, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(210, 255, 255, 255)) });
        // A null license gives the translucent FREE badge. Any license gives the solid badge
        // marked PRO, followed by the expiry formatted as day, short month name and four-digit
        // year, or by "lifetime" when Expires is null.
        var plan = new Border { Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 3), Background = new SolidColorBrush(license is null ? Windows.UI.Color.FromArgb(60, 255, 255, 255) : Windows.UI.Color.FromArgb(255, 224, 112, 16)), Child = new TextBlock { Text = license is null ? "FREE · scanning only" : "★ PRO" + (license.Expires is { } d ? " · valid until " + d.ToString("dd MMM yyyy") : " · lifetime"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = white } };
        titles.Children.Add(plan);
        Grid.SetColumn(titles, 1); grid.Children.Add(titles);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Read-only card holding an icon and a wrapping title and text, with no control. Its border
    /// matches Card, but the icon sits bare rather than in a tinted tile.
    /// </summary>
    private static Border InfoCard(string glyph, string title, string text)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Top, Foreground = (Brush)Application.Current.Resources["BrandAccentBrush"], Margin = new Thickness(0, 2, 0, 0) });
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(stack, 1); grid.Children.Add(stack);
        return new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1), Child = grid };
    }

    /// <summary>
    /// Instance method, unlike the other builders, because its handler needs _window. It makes one
    /// radio button per AppTheme value. All share the group name "Theme", so checking one unchecks
    /// the rest.
    /// </summary>
    private StackPanel ThemeCard()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Appearance", FontWeight = FontWeights.SemiBold });
        var radios = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var theme in Enum.GetValues<AppTheme>())
        {
            // IsChecked is set in the initializer, before the Checked handler below is attached,
            // so marking the current theme does not save or reapply it.
            var option = new RadioButton { Content = theme == AppTheme.System ? "Use system setting" : theme.ToString(), IsChecked = App.Settings.Theme == theme, GroupName = "Theme" };
            // foreach gives each iteration its own theme variable, so every handler captures its
            // own value. The theme is stored first and then applied to the owning window.
            option.Checked += (_, _) => { App.Settings.Theme = theme; _window.ApplyTheme(theme); };
            radios.Children.Add(option);
        }
        panel.Children.Add(radios);
        return panel;
    }

    /// <summary>
    /// Fills a fixed list of language names and preselects the first entry.
    /// </summary>
    private static StackPanel LanguageCard()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Language", FontWeight = FontWeights.SemiBold });
        var languages = new ComboBox { Width = 280 };
        foreach (var language in new[] { "English (United States)", "Français", "Deutsch", "日本語", "Русский", "简体中文", "Tiếng Việt" })
            languages.Items.Add(language);
        languages.SelectedIndex = 0;
        panel.Children.Add(languages);
        panel.Children.Add(new TextBlock { Text = "English is fully translated; other languages are being completed.", FontSize = 12.5, Opacity = 0.75 });
        return panel;
    }

    /// <summary>
    /// Puts the wrapping label and description in the Star column and the switch in the Auto
    /// column, then wraps both in a Card. Empty On and Off text plus MinWidth 0 shrink the switch
    /// to its own track, so the text gets the remaining width.
    /// </summary>
    private static Border Toggle(string glyph, string label, string description, bool value, Action<bool> setter)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = description, FontSize = 12.5, Opacity = 0.72, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 0);
        var toggle = new ToggleSwitch { IsOn = value, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        // IsOn was set in the initializer before this handler is attached, so building the card
        // never calls the setter. Only user changes reach it, each passing the new state.
        toggle.Toggled += (_, _) => setter(toggle.IsOn);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(text); grid.Children.Add(toggle);
        return Card(glyph, grid);
    }

    /// <summary>
    /// Shared card frame: a tinted icon tile in the Auto column and the caller's element in the
    /// other. The caller's element is given its column here and parented to this grid, so it must
    /// not already belong to another panel.
    /// </summary>
    private static Border Card(string glyph, FrameworkElement content)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 11, 91, 211)), Child = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = (Brush)Application.Current.Resources["BrandAccentBrush"] } });
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1), Child = grid };
    }

    /// <summary>
    /// Page banner with an icon tile and white title and subtitle on the same gradient as
    /// AboutHero. Render uses it at the top of every section except About.
    /// </summary>
    private static Border Header(string glyph, string title, string subtitle)
    {
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(50, 255, 255, 255)), Child = new FontIcon { Glyph = glyph, FontSize = 20, Foreground = white } });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = white });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(210, 255, 255, 255)) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var border = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14) };
        border.Background = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1), GradientStops = { new GradientStop { Color = Windows.UI.Color.FromArgb(255, 7, 26, 53), Offset = 0 }, new GradientStop { Color = Windows.UI.Color.FromArgb(255, 11, 91, 211), Offset = 1 } } };
        border.Child = grid;
        return border;
    }
}
