/*
 * Runs PcHealthCheck on a background thread whenever the page is shown or the button is clicked,
 * then fills a score ring, a verdict, a count line and one card per returned item. RunAsync owns
 * the busy state: it disables the button and clears the list before the check, and hands the
 * button back on both the success and the failure path. Row builds each card in code, giving items
 * with a fix target a button that navigates through DashboardPage.Navigate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using CleanSweep.App;
using CleanSweep.Core.Insights;

namespace CleanSweep.App.Views;

/// <summary>
/// The one-click PC diagnostic. It reads local state, scores it and links to the page that
/// owns each fix.
/// </summary>
public sealed partial class HealthCheckPage : Page
{
    public HealthCheckPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The task is discarded, so RunAsync must catch its own failures, which it does around the
        // check.
        _ = RunAsync();
    }

    private void OnRunClick(object sender, RoutedEventArgs e) => _ = RunAsync();

    private async Task RunAsync()
    {
        RunButton.IsEnabled = false;
        RunText.Text = "Checking…";
        Busy.Visibility = Visibility.Visible;
        List.Children.Clear();

        (int Score, IReadOnlyList<HealthItem> Items) result;
        // Task.Run keeps the read off the UI thread, and the await resumes on it so the controls
        // below can be touched.
        try { result = await Task.Run(() => PcHealthCheck.Run(App.Catalog)); }
        catch (Exception ex)
        {
            // A failed read shows its error and gives the button back rather than spinning for ever.
            Verdict.Text = "The health check could not finish: " + ex.Message;
            Counts.Text = "";
            Busy.Visibility = Visibility.Collapsed;
            RunText.Text = "Run again";
            RunButton.IsEnabled = true;
            return;
        }
        var (score, items) = result;

        ScoreText.Text = score.ToString();
        ScoreRing.Value = score;
        // Same bands as the verdict: 80 and up, 60 to 79, and below 60, e.g. a score of 72 gets
        // amber and "needs a little attention".
        ScoreRing.Foreground = new SolidColorBrush(
            score >= 80 ? Ui.Green
            : score >= 60 ? Ui.Amber
            : Windows.UI.Color.FromArgb(255, 255, 107, 107));

        // Anything neither Bad nor Warn is counted as OK, e.g. 10 items with 2 Bad and 3 Warn read
        // "2 problems · 3 warnings · 5 OK".
        var bad = items.Count(i => i.Level == Core.Insights.HealthLevel.Bad);
        var warn = items.Count(i => i.Level == Core.Insights.HealthLevel.Warn);
        Verdict.Text = score >= 80 ? "Your PC is in good shape."
            : score >= 60 ? "Your PC needs a little attention."
            : "Your PC needs attention now.";
        Counts.Text = $"{bad} problem{(bad == 1 ? "" : "s")} · {warn} warning{(warn == 1 ? "" : "s")} · {items.Count - bad - warn} OK";

        foreach (var item in items)
        {
            List.Children.Add(Row(item));
        }

        Busy.Visibility = Visibility.Collapsed;
        RunText.Text = "Run again";
        RunButton.IsEnabled = true;
    }

    private static Border Row(HealthItem item)
    {
        // Any level other than Bad or Warn falls through to green.
        var color = item.Level switch
        {
            Core.Insights.HealthLevel.Bad => Windows.UI.Color.FromArgb(255, 255, 107, 107),
            Core.Insights.HealthLevel.Warn => Ui.Amber,
            _ => Ui.Green,
        };

        // Columns are icon (auto), text (takes the remaining width) and an optional action (auto).
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(46, color.R, color.G, color.B)),
            Child = new FontIcon { Glyph = item.Glyph, FontSize = 17, Foreground = new SolidColorBrush(color) },
        };
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = item.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = item.Detail,
            FontSize = 12.5,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Copied to a local so the click handler captures the value that was null-checked here.
        var fixTarget = item.FixTarget;
        if (fixTarget is not null)
        {
            var fix = new Button
            {
                Content = item.FixLabel,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 6, 14, 6),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // If no navigator is set, the click does nothing.
            fix.Click += (_, _) => DashboardPage.Navigate?.Invoke(fixTarget);
            Grid.SetColumn(fix, 2);
            grid.Children.Add(fix);
        }
        else if (item.Level == Core.Insights.HealthLevel.Ok)
        {
            var check = new FontIcon { Glyph = "\uE73E", Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }

        return new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(item.Level == Core.Insights.HealthLevel.Ok ? (byte)0 : (byte)90, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
    }
}
