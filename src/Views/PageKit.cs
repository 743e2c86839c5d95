/*
 * Static helpers shared by the code-built pages. Mirror keeps a panel's children in step with an
 * ObservableCollection, updating only the affected children for adds and removes. Card and Section
 * give the common card border and section heading. DriveBar turns one DriveUsage into a text row
 * and a percentage bar, coloured when the drive is low.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CleanSweep.App.ViewModels;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Scanners;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

/// <summary>Pieces the code-built shell pages share: a card, a drive bar, and a panel kept in step with a
/// view model's collection.</summary>
internal static class PageKit
{
    /// <summary>Keeps <paramref name="panel"/> holding one element per item of <paramref name="source"/>.</summary>
    public static void Mirror<T>(ObservableCollection<T> source, Panel panel, Func<T, UIElement> build)
    {
        // The panel must hold only mirrored children, because the incremental cases below use
        // collection indexes directly as panel child indexes.
        void Reset()
        {
            panel.Children.Clear();
            foreach (var item in source) panel.Children.Add(build(item));
        }
        source.CollectionChanged += (_, e) =>
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each new item is inserted at NewStartingIndex plus its offset, so a block of
                    // added items lands in order.
                    for (var i = 0; i < e.NewItems!.Count; i++)
                        panel.Children.Insert(e.NewStartingIndex + i, build((T)e.NewItems[i]!));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (var i = 0; i < e.OldItems!.Count; i++)
                        panel.Children.RemoveAt(e.OldStartingIndex);
                    break;
                default:
                    // Replace, Move and Reset rebuild every child from the collection.
                    Reset();
                    break;
            }
        };
        // This initial fill runs after subscribing, and the handler is never detached, so the
        // panel tracks the collection for as long as both live.
        Reset();
    }

    public static Border Card(UIElement child) => new()
    {
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 14, 16, 14),
        Background = Ui.Res("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Ui.Res("DividerStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
        Child = child,
    };

    public static TextBlock Section(string text)
        => new() { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>One drive as a <see cref="DriveUsageRow"/>: name, used of size, free space and a bar.</summary>
    public static UIElement DriveBar(DriveUsage d)
    {
        var row = new DriveUsageRow
        {
            Name = d.Name,
            Detail = $"{ByteFormatter.Format(d.Used)} used of {ByteFormatter.Format(d.Size)}",
            Free = ByteFormatter.Format(d.Size - d.Used) + " free",
            Percent = d.Size > 0 ? d.Used * 100.0 / d.Size : 0,
        };
        var head = Ui.Cols(120, 0, 140);
        head.Children.Add(Ui.Cell(row.Name, bold: true));
        head.Children.Add(Ui.Cell(row.Detail, Ui.Muted).At(1));
        // The free-space text and, below, the bar turn orange when row.IsLow is set; otherwise the
        // cell takes its default colour.
        var free = Ui.Cell(row.Free, row.IsLow ? Ui.Orange : null);
        free.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(free.At(2));
        // The bar's range is 0–100, matching Percent.
        var bar = new ProgressBar { Maximum = 100, Value = row.Percent, Height = 6 };
        if (row.IsLow) bar.Foreground = Ui.B(Ui.Orange);
        return new StackPanel { Spacing = 6, Children = { head, bar } };
    }
}
