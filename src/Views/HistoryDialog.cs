/*
 * Builds a dialog showing the history from App.Stats.History(60). A gradient banner shows total
 * bytes freed, the clean count and the file count, followed by an empty-state message or a
 * scrollable card per entry. The totals are summed from the same entries list that the rows
 * render, so the banner and rows always agree. All content is built once in the constructor, and
 * the dialog keeps no state afterwards.
 */
using System.Linq;
using CleanSweep.Core.Formatting;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CleanSweep.App.Views;

/// <summary>Persistent clean history with a totals banner.</summary>
public sealed class HistoryDialog : ContentDialog
{
    /// <summary>
    /// One colour is shared by the banner total and every row's amount, so they match.
    /// </summary>
    private static readonly Color Green = Ui.Green;

    public HistoryDialog()
    {
        Title = "Clean history";
        CloseButtonText = "Close";
        DefaultButton = ContentDialogButton.Close;

        // This list is read several times (two sums, Count and the row loop), so it must be a
        // materialised collection rather than a one-shot sequence.
        var entries = App.Stats.History(60);
        var panel = new StackPanel { Width = 460, Spacing = 12 };

        // --- Big totals banner ---
        long totalBytes = entries.Sum(e => e.BytesFreed);
        // Summing an empty list gives 0, so the banner still renders with zero totals when there
        // is no history.
        long totalItems = entries.Sum(e => e.Items);
        var banner = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 7, 26, 53), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(255, 11, 91, 211), Offset = 1 },
                },
            },
        };
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The star-sized first column takes the remaining width for the total, and the Auto column
        // sizes to the stat lines on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var total = new StackPanel { Spacing = 2 };
        total.Children.Add(new TextBlock
        {
            Text = "Total space freed",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)),
        });
        total.Children.Add(new TextBlock
        {
            Text = ByteFormatter.Format(totalBytes),
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Green),
        });
        grid.Children.Add(total);

        var sub = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        // The noun is singular only for exactly 1: 0 gives "0 cleans", 1 gives "1 clean", and 1234
        // gives "1,234 cleans" with culture-dependent N0 grouping.
        sub.Children.Add(Stat($"{entries.Count:N0}", entries.Count == 1 ? "clean" : "cleans"));
        sub.Children.Add(Stat($"{totalItems:N0}", totalItems == 1 ? "file removed" : "files removed"));
        Grid.SetColumn(sub, 1);
        grid.Children.Add(sub);

        banner.Child = grid;
        panel.Children.Add(banner);

        // With no entries, the banner is kept but the list and ScrollViewer are skipped, and a
        // centred placeholder takes their place.
        if (entries.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No cleans recorded yet — run a scan and press Clean.",
                Margin = new Thickness(0, 30, 0, 30),
                HorizontalTextAlignment = TextAlignment.Center,
                Opacity = 0.7,
            });
            Content = panel;
            return;
        }

        // --- Entries ---
        var list = new StackPanel { Spacing = 8 };
        foreach (var e in entries)
        {
            // Theme brushes are looked up by resource key, and the cast throws if a key is missing
            // from the application resources.
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
            };
            // Three columns: the fixed icon tile, a text column that fills the rest, and the
            // auto-sized amount.
            var g = new Grid { ColumnSpacing = 12 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconTile = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(40, 11, 91, 211)),
            };
            var icon = new FontIcon
            {
                Glyph = e.Operation.StartsWith("Deep") ? "\uE721" : e.Operation.StartsWith("System") ? "\uE7F4" : "\uE74D",
                FontSize = 16,
                Foreground = (Brush)Application.Current.Resources["BrandAccentBrush"],
            };
            iconTile.Child = icon;
            g.Children.Add(iconTile);

            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock { Text = e.Operation, FontWeight = FontWeights.SemiBold });
            col.Children.Add(new TextBlock
            {
                Text = $"{e.StartedUtc.ToLocalTime():ddd, dd MMM yyyy · h:mm tt} · {e.Items:N0} files",
                FontSize = 12,
                Opacity = 0.7,
            });
            Grid.SetColumn(col, 1);
            g.Children.Add(col);

            var amount = new TextBlock
            {
                Text = ByteFormatter.Format(e.BytesFreed),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Green),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(amount, 2);
            g.Children.Add(amount);

            row.Child = g;
            list.Children.Add(row);
        }

        // MaxHeight makes only the entry list scroll, so the banner stays visible. The right
        // padding keeps the scrollbar off the amounts.
        panel.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = 340,
            Padding = new Thickness(0, 0, 12, 0),
        });
        Content = panel;
    }

    /// <summary>
    /// Joins the value and label with a space and right-aligns the line to sit flush against the
    /// banner's right edge.
    /// </summary>
    private static TextBlock Stat(string value, string label) => new()
    {
        Text = value + " " + label,
        FontSize = 12.5,
        Foreground = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
        HorizontalTextAlignment = TextAlignment.Right,
    };
}
