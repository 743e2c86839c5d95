/*
 * Three XAML value converters turn view-model values into what bindings show: a visibility, the
 * brush for a status text, and a chevron glyph string. The first converts both ways; the other two
 * only convert one way.
 */
using CleanSweep.App.ViewModels;
using CleanSweep.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace CleanSweep.App.Converters;

/// <summary>bool → Visible/Collapsed; with <see cref="Invert"/>, true → Collapsed.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// The != acts as an exclusive-or with Invert, and anything other than a boxed true, including
    /// null, counts as false. With Invert off, true gives Visible; with Invert on, true gives
    /// Collapsed, and false or null gives Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This mirrors Convert: Visible gives !Invert, and Collapsed or any non-Visibility value gives
    /// Invert.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => (value is Visibility.Visible) != Invert;
}

/// <summary>A rule's or category's <see cref="FindingKind"/> → the brush of its status text.</summary>
public sealed class FindingBrushConverter : IValueConverter
{
    /// <summary>
    /// Only Found and Clean get their own colour. None, Scanning, Empty and any non-FindingKind
    /// value fall to Ui.Muted before being passed to Ui.B.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => Ui.B(value switch
        {
            FindingKind.Found => Ui.Orange,
            FindingKind.Clean => Ui.Green,
            _ => Ui.Muted,
        });

    /// <summary>
    /// Bind one-way only; a two-way binding would throw here on write-back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>IsExpanded → the chevron glyph: up when open, down when closed.</summary>
public sealed class ChevronConverter : IValueConverter
{
    /// <summary>
    /// Any value other than a boxed true, including null, is treated as closed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? "\uE70E" : "\uE70D";

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
