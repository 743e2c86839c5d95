/*
 * Shows or hides optional page content based on the available width. Attach hooks a page's Loaded,
 * Unloaded and SizeChanged events, and each of them ends in Update. Update maps the width onto
 * three cumulative tiers and sets seven boolean flags. It writes each flag twice: as an attached
 * property on the page and, when the page is an AdaptivePage, as that page's own dependency
 * property of the same name. Every flag defaults to true, so all content shows until an update
 * with a positive width runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

public static class ShellAdapt
{
    /// <summary>
    /// Each attached flag defaults to true, so an element with no computed value yet shows
    /// everything.
    /// </summary>
    public static readonly DependencyProperty ShowPathProperty =
        DependencyProperty.RegisterAttached("ShowPath", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowAccessedProperty =
        DependencyProperty.RegisterAttached("ShowAccessed", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowTypeProperty =
        DependencyProperty.RegisterAttached("ShowType", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowLocationProperty =
        DependencyProperty.RegisterAttached("ShowLocation", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowSuggestionProperty =
        DependencyProperty.RegisterAttached("ShowSuggestion", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowDriveSpaceProperty =
        DependencyProperty.RegisterAttached("ShowDriveSpace", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowFragProperty =
        DependencyProperty.RegisterAttached("ShowFrag", typeof(bool), typeof(ShellAdapt), new PropertyMetadata(true));

    /// <summary>
    /// Get/Set pairs follow the attached-property pattern, which lets XAML read the flags as
    /// ShellAdapt.ShowPath and so on. Update writes through these setters.
    /// </summary>
    public static void SetShowPath(DependencyObject element, bool value) => element.SetValue(ShowPathProperty, value);
    public static bool GetShowPath(DependencyObject element) => (bool)element.GetValue(ShowPathProperty);
    public static void SetShowAccessed(DependencyObject element, bool value) => element.SetValue(ShowAccessedProperty, value);
    public static bool GetShowAccessed(DependencyObject element) => (bool)element.GetValue(ShowAccessedProperty);
    public static void SetShowType(DependencyObject element, bool value) => element.SetValue(ShowTypeProperty, value);
    public static bool GetShowType(DependencyObject element) => (bool)element.GetValue(ShowTypeProperty);
    public static void SetShowLocation(DependencyObject element, bool value) => element.SetValue(ShowLocationProperty, value);
    public static bool GetShowLocation(DependencyObject element) => (bool)element.GetValue(ShowLocationProperty);
    public static void SetShowSuggestion(DependencyObject element, bool value) => element.SetValue(ShowSuggestionProperty, value);
    public static bool GetShowSuggestion(DependencyObject element) => (bool)element.GetValue(ShowSuggestionProperty);
    public static void SetShowDriveSpace(DependencyObject element, bool value) => element.SetValue(ShowDriveSpaceProperty, value);
    public static bool GetShowDriveSpace(DependencyObject element) => (bool)element.GetValue(ShowDriveSpaceProperty);
    public static void SetShowFrag(DependencyObject element, bool value) => element.SetValue(ShowFragProperty, value);
    public static bool GetShowFrag(DependencyObject element) => (bool)element.GetValue(ShowFragProperty);

    /// <summary>
    /// Wires a page so its flags are recomputed on load, on window-root changes and on resize; each
    /// call adds a new set of handlers.
    /// </summary>
    public static void Attach(Page page)
    {
        page.Loaded += (_, _) =>
        {
            if (page.XamlRoot is not null)
            {
                // Loaded can fire again when the page re-enters the tree. The local function's
                // delegates within one Attach call share the same target and method, so they
                // compare equal. Removing before adding therefore keeps exactly one subscription.
                page.XamlRoot.Changed -= OnXamlRootChanged;
                page.XamlRoot.Changed += OnXamlRootChanged;
            }
            // Computes the flags as soon as the page is loaded, without waiting for a size change.
            Update(page);
        };
        page.Unloaded += (_, _) =>
        {
            // Drops the root subscription so a page that has left the tree is not updated when the
            // window changes.
            if (page.XamlRoot is not null)
                page.XamlRoot.Changed -= OnXamlRootChanged;
        };
        page.SizeChanged += (_, _) => Update(page);

        // A local function so the handler can capture the page, because XamlRoot.Changed passes
        // only the root and its arguments.
        void OnXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args) => Update(page);
    }

    private static void Update(Page page)
    {
        // Prefers the window content size from XamlRoot over the page's own width; ActualWidth is
        // used only while XamlRoot is null.
        var width = page.XamlRoot?.Size.Width ?? page.ActualWidth;
        // Before layout the width can be zero; returning here keeps the previous flags instead of
        // hiding every optional item.
        if (width <= 0)
            return;

        // Thresholds are cumulative. At width 900 only medium is true, so path, location and frag
        // show while the other four hide. At 1300 all seven show, and below 760 all seven hide.
        var medium = width >= 760;
        var large = width >= 1000;
        var wide = width >= 1240;

        SetShowPath(page, medium);
        SetShowLocation(page, medium);
        SetShowFrag(page, medium);
        SetShowType(page, large);
        SetShowSuggestion(page, large);
        SetShowDriveSpace(page, large);
        SetShowAccessed(page, wide);

        // Mirrors the same values onto AdaptivePage properties so bindings against the page's own
        // properties see the change too.
        if (page is AdaptivePage adaptivePage)
        {
            adaptivePage.ShowPath = medium;
            adaptivePage.ShowLocation = medium;
            adaptivePage.ShowFrag = medium;
            adaptivePage.ShowType = large;
            adaptivePage.ShowSuggestion = large;
            adaptivePage.ShowDriveSpace = large;
            adaptivePage.ShowAccessed = wide;
        }
    }
}

/// <summary>
/// Page base class that exposes the seven width flags as ordinary dependency properties, defaulting
/// to true; ShellAdapt.Update sets them.
/// </summary>
public class AdaptivePage : Page
{
    public static readonly DependencyProperty ShowPathProperty =
        DependencyProperty.Register(nameof(ShowPath), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowAccessedProperty =
        DependencyProperty.Register(nameof(ShowAccessed), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowTypeProperty =
        DependencyProperty.Register(nameof(ShowType), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowLocationProperty =
        DependencyProperty.Register(nameof(ShowLocation), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowSuggestionProperty =
        DependencyProperty.Register(nameof(ShowSuggestion), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowDriveSpaceProperty =
        DependencyProperty.Register(nameof(ShowDriveSpace), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowFragProperty =
        DependencyProperty.Register(nameof(ShowFrag), typeof(bool), typeof(AdaptivePage), new PropertyMetadata(true));

    /// <summary>
    /// Wrappers read and write through the dependency properties, so changes raise property-change
    /// notifications for bindings.
    /// </summary>
    public bool ShowPath { get => (bool)GetValue(ShowPathProperty); set => SetValue(ShowPathProperty, value); }
    public bool ShowAccessed { get => (bool)GetValue(ShowAccessedProperty); set => SetValue(ShowAccessedProperty, value); }
    public bool ShowType { get => (bool)GetValue(ShowTypeProperty); set => SetValue(ShowTypeProperty, value); }
    public bool ShowLocation { get => (bool)GetValue(ShowLocationProperty); set => SetValue(ShowLocationProperty, value); }
    public bool ShowSuggestion { get => (bool)GetValue(ShowSuggestionProperty); set => SetValue(ShowSuggestionProperty, value); }
    public bool ShowDriveSpace { get => (bool)GetValue(ShowDriveSpaceProperty); set => SetValue(ShowDriveSpaceProperty, value); }
    public bool ShowFrag { get => (bool)GetValue(ShowFragProperty); set => SetValue(ShowFragProperty, value); }
}
