/*
 * Runs a three-step health check on one page: a privacy clean, a disk-space clean, then a list of
 * outdated apps, drivers, startup entries and failing health checks, followed by a summary.
 * GoAsync is the single way between steps: it cancels the previous step's token, redraws the
 * stepper and shows a loading view until the step's async builder fills _body. Clean steps keep
 * scan results in _rows, whose checkboxes drive the footer; ActAsync cleans checked rows, stores
 * the step's totals and advances. The issues step stores counts that ShowSummary reuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CleanSweep.App.Services;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Insights;
using CleanSweep.Core.Management;
using CleanSweep.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CleanSweep.App.Views;

public sealed partial class HealthWizardPage : Page
{
    private static readonly Windows.UI.Color Orange = Ui.Orange;
    private static readonly Windows.UI.Color Green = Ui.Green;

    /// <summary>
    /// One scanned rule on a clean step, with the checkbox the user toggles. Items prefers the
    /// finding's ItemCount and falls back to the file count when that is zero or less, so a rule
    /// reporting ItemCount 0 with 12 files shows 12.
    /// </summary>
    private sealed record Row(CleanRule Rule, RuleFinding Finding, CheckBox Box)
    { public int Items => Finding.ItemCount > 0 ? Finding.ItemCount : Finding.Files.Count; }

    private readonly Grid _root = new();
    private readonly StackPanel _stepper = new()
    {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
        Spacing = 8, Margin = new Thickness(0, 14, 0, 6)
    };
    private readonly ContentControl _body = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly TextBlock _footerText = new() { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
    private readonly Button _skip = new() { Content = "Skip", CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 7, 18, 7) };
    private readonly Button _action = new() { CornerRadius = new CornerRadius(16), Padding = new Thickness(20, 7, 20, 7) };

    /// <summary>
    /// Current step: 0 privacy clean, 1 space clean, 2 issues, 3 or more summary. Both click
    /// handlers on _action read it to decide which of them acts.
    /// </summary>
    private int _step;
    /// <summary>
    /// Rows of the clean step on screen; replaced each time a clean step loads and read by
    /// UpdateFooter and ActAsync.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Totals of what ActAsync actually cleaned, taken from the clean result. A clean step resets
    /// its pair to zero when it loads, so skipping a step leaves them at zero and the summary marks
    /// that step as not improved.
    /// </summary>
    private long _privacyBytes;
    private long _spaceBytes;
    private int _privacyItems;
    private int _spaceItems;
    /// <summary>
    /// -1 means the count is unknown because the updater was unavailable or its listing failed;
    /// such counts are clamped to zero when adding up issues and hide the matching summary tile.
    /// </summary>
    private int _updates = -1, _drivers = -1;
    private int _startup;
    private int _score;
    /// <summary>
    /// Token source of the step currently loading; replaced by each GoAsync call and cancelled when
    /// the page unloads.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// What the summary's button does; set by RetargetSummaryAction and run by OnSummaryClick.
    /// </summary>
    private Action? _summaryAction;

    /// <summary>
    /// Privacy rules are those in the three browser-data categories; every other rule belongs to
    /// the space step, so the two clean steps split the catalog without overlap.
    /// </summary>
    private static bool IsPrivacy(CleanRule r) => r.CategoryId is "browser-cache" or "browser-traces" or "cookies";

    public HealthWizardPage()
    {
        InitializeComponent();
        // Three rows: the stepper on top at auto height, the step body filling the rest, and the
        // footer with text and buttons at auto height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition());
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.Children.Add(_stepper);
        _body.SetValue(Grid.RowProperty, 1);
        _root.Children.Add(_body);

        var footer = new Grid
        {
            Padding = new Thickness(24, 12, 24, 12),
            ColumnSpacing = 12,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"]
        };
        // The footer text takes the remaining width and sits right-aligned next to the Skip and
        // action buttons.
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(_footerText);
        _skip.SetValue(Grid.ColumnProperty, 1);
        footer.Children.Add(_skip);
        _action.SetValue(Grid.ColumnProperty, 2);
        footer.Children.Add(_action);
        footer.SetValue(Grid.RowProperty, 2);
        _root.Children.Add(footer);
        Content = _root;

        // Skip advances without cleaning; from step 2 it lands on the summary. The ActAsync
        // handler stays attached for the page's life and ignores clicks at the summary, while
        // OnSummaryClick, once attached, ignores clicks before it.
        _skip.Click += async (_, _) => await GoAsync(_step + 1);
        _action.Click += async (_, _) => await ActAsync();
        Unloaded += (_, _) => _cts?.Cancel();
        // Starts the first step without awaiting, so the constructor returns while the privacy
        // scan runs.
        _ = GoAsync(0);
    }

    private async Task GoAsync(int step)
    {
        // Cancelling first keeps a slower, earlier load, such as a scan still running when the
        // user skips, from writing its results over the new step; the late task ends through the
        // OperationCanceledException catch below.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _step = step;
        RenderStepper();

        // The summary is built synchronously from stored totals, so it needs neither the loading
        // view nor the token.
        if (step >= 3) { ShowSummary(); return; }

        _skip.Visibility = Visibility.Visible;
        // The action stays disabled until the step's content arrives and decides whether anything
        // can be acted on.
        _action.IsEnabled = false;
        _action.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        _action.Content = step == 2 ? "Resolve" : "Clean";
        _footerText.Text = "";
        _body.Content = Loading(step switch
        {
            0 => "Looking for privacy records…",
            1 => "Looking for junk files…",
            _ => "Checking apps, drivers and startup…"
        });

        // Cancellation is swallowed because a newer GoAsync call or the page unloading has already
        // taken over the body.
        try
        {
            if (step == 2) { await ShowIssuesAsync(ct); return; }
            await ShowCleanStepAsync(step == 0, ct);
        }
        catch (OperationCanceledException) { }
    }

    private async Task ShowCleanStepAsync(bool privacy, CancellationToken ct)
    {
        // Rule ids the user unchecked in settings; they override CheckedByDefault below.
        var uncheckedIds = App.Settings.UncheckedRuleIds;
        // Only rules of this step's kind whose IsPresent check passes are scanned.
        var rules = App.Catalog.Rules.Where(r => IsPrivacy(r) == privacy && r.IsPresent()).ToList();

        // Scanning runs on the thread pool; rules whose finding has no files are dropped and get
        // no row.
        var found = await Task.Run(() => rules
            .Select(r => (r, f: SafeScan(r, ct)))
            .Where(x => x.f.Files.Count > 0)
            .ToList(), ct);

        // Checked again after the scan so a cancelled step doesn't rebuild _rows or the body after
        // the user has moved on.
        ct.ThrowIfCancellationRequested();
        // && binds tighter than ||, so a row starts checked if its rule is checked by default, or
        // if it is a cookie rule on the privacy step, in both cases only while its id is not in
        // the unchecked set. A cookie rule with CheckedByDefault false and no unchecked entry
        // therefore starts checked.
        _rows = found
            .Select(x => new Row(x.r, x.f, new CheckBox
            {
                IsChecked = x.r.CheckedByDefault && !uncheckedIds.Contains(x.r.Id)
                            || (privacy && x.r.CategoryId == "cookies" && !uncheckedIds.Contains(x.r.Id)),
                MinWidth = 0
            }))
            .ToList();
        // Heading totals cover every found row, checked or not; the footer shows the checked
        // share.
        var totalBytes = _rows.Sum(r => r.Finding.TotalBytes);
        var totalItems = _rows.Sum(r => r.Items);
        // Resetting this step's cleaned totals keeps a reload, such as after Cookie settings, from
        // carrying an older result into the summary.
        if (privacy) { _privacyBytes = 0; _privacyItems = 0; } else { _spaceBytes = 0; _spaceItems = 0; }

        var stack = new StackPanel { Spacing = 14, MaxWidth = 920, Padding = new Thickness(24, 8, 24, 24) };

        var sweepHeader = new Grid();
        sweepHeader.ColumnDefinitions.Add(new ColumnDefinition());
        sweepHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sweepTitle = new StackPanel { Spacing = 2 };
        sweepTitle.Children.Add(new TextBlock
        {
            Text = privacy ? $"{totalItems:N0} records can be removed" : $"{ByteFormatter.Format(totalBytes)} can be cleaned",
            FontSize = 24, FontWeight = FontWeights.Bold
        });
        sweepTitle.Children.Add(new TextBlock
        {
            Text = privacy ? "Help protect your privacy by erasing records of your online activities." : "Reclaim disk space to make room for the files that matter.",
            Opacity = 0.75
        });
        sweepHeader.Children.Add(sweepTitle);
        if (privacy)
        {
            var cookieSettings = new Button
            {
                CornerRadius = new CornerRadius(16),
                VerticalAlignment = VerticalAlignment.Center,
                Content = IconText("\uE713", "Cookie settings")
            };
            // After the dialog closes the privacy step is reloaded through GoAsync(0), so the rows
            // are rebuilt from a fresh scan.
            cookieSettings.Click += async (_, _) =>
            {
                await new TrustedCookiesDialog { XamlRoot = XamlRoot }.ShowAsync();
                _ = GoAsync(0);
            };
            cookieSettings.SetValue(Grid.ColumnProperty, 1);
            sweepHeader.Children.Add(cookieSettings);
        }
        stack.Children.Add(sweepHeader);

        // With no rows the action stays disabled and no footer handlers are wired, since there are
        // no checkboxes.
        if (_rows.Count == 0)
        {
            stack.Children.Add(Empty(privacy ? "No privacy records found. Your browsers are already clean." : "No junk found. Your PC is already tidy."));
            _action.IsEnabled = false;
            _footerText.Text = "";
        }
        else
        {
            stack.Children.Add(Table(privacy));
            // Each row change refreshes the footer; Table adds its own group-sync handlers to the
            // same checkboxes. The direct UpdateFooter call sets the initial text and button
            // state.
            foreach (var r in _rows)
            { r.Box.Checked += (_, _) => UpdateFooter(); r.Box.Unchecked += (_, _) => UpdateFooter(); }
            UpdateFooter();
        }

        _body.Content = new ScrollViewer { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Center };
    }

    private static RuleFinding SafeScan(CleanRule r, CancellationToken ct)
    {
        // Cancellation is rethrown so the whole Task.Run ends and GoAsync catches it; any other
        // failure of one rule becomes a finding holding only the rule id, so one failing rule
        // doesn't abort the step.
        try { return ScanEngine.Scan(r, ct); }
        catch (OperationCanceledException) { throw; }
        catch { return new RuleFinding { RuleId = r.Id }; }
    }

    // Rows grouped under expandable, expanded-by-default category bars (privacy: which data type; cleanup: which category).
    private UIElement Table(bool privacy)
    {
        // A header row comes first, then per group a bold summary line with its own checkbox and
        // collapse button, followed by that group's rule lines; all share the five-column grid
        // from Columns so numbers line up.
        var card = new StackPanel();
        card.Children.Add(HeaderRow());
        // Privacy groups are fixed labels by category id, where anything other than cache or
        // cookies counts as history; cleanup groups use the catalog's category name, or "Other"
        // when the id isn't in the catalog.
        var groups = privacy
            ? _rows.GroupBy(r => r.Rule.CategoryId switch { "browser-cache" => "Temporary internet files", "cookies" => "Cookies", _ => "Browsing history" })
            : _rows.GroupBy(r => App.Catalog.Categories.FirstOrDefault(c => c.Id == r.Rule.CategoryId)?.Name ?? "Other");
        foreach (var g in groups)
        {
            var list = g.ToList();
            var groupBox = new CheckBox { MinWidth = 0, IsThreeState = false };
            // Mirrors the rows: all checked gives true, some gives null (mixed), none gives false.
            // With three rows of which two are checked the group shows mixed.
            void SyncGroup() => groupBox.IsChecked =
                list.All(r => r.Box.IsChecked == true) ? true : list.Any(r => r.Box.IsChecked == true) ? null : false;
            SyncGroup();
            // Click is raised by user input, not by the assignments in SyncGroup, so copying the
            // group's new state to every row doesn't loop; each row change then runs SyncGroup and
            // UpdateFooter through its own handlers.
            groupBox.Click += (_, _) => { var on = groupBox.IsChecked == true; foreach (var r in list) r.Box.IsChecked = on; };
            foreach (var r in list) { r.Box.Checked += (_, _) => SyncGroup(); r.Box.Unchecked += (_, _) => SyncGroup(); }

            var children = new StackPanel { Visibility = Visibility.Visible };
            var chevron = new FontIcon { Glyph = "\uE70E", FontSize = 11 };
            var toggle = new Button { Content = chevron, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
            toggle.Click += (_, _) =>
            {
                children.Visibility = children.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                chevron.Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D";
            };
            // The group line shows the sum of its rows' items and bytes, whichever rows are
            // checked.
            card.Children.Add(Line(groupBox, GroupTitle(g.Key, GroupDetail(g.Key)), list.Sum(r => r.Items), list.Sum(r => r.Finding.TotalBytes), toggle, true));
            foreach (var r in list)
            {
                // On the privacy step, rows of a recognized browser are named after the browser
                // plus a Suffix when needed; other rows use the rule's name.
                var browser = BrowserGuard.ForRule(r.Rule)?.Name;
                var name = browser != null && privacy ? browser + Suffix(r.Rule) : r.Rule.Name;
                children.Children.Add(Line(r.Box, new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(26, 0, 0, 0) }, r.Items, r.Finding.TotalBytes, null, false));
            }
            card.Children.Add(children);
        }
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            Child = card
        };
    }

    // Disambiguates duplicate rule names of the same browser within one category.
    private string Suffix(CleanRule r)
    {
        // Counts rows in the same category that map to the same browser, this one included. Two
        // such rows each get " · " plus their rule name so they can be told apart; a lone row gets
        // no suffix.
        var peers = _rows.Count(x => x.Rule.CategoryId == r.CategoryId && BrowserGuard.ForRule(x.Rule) == BrowserGuard.ForRule(r));
        return peers > 1 ? $" · {r.Name}" : "";
    }

    /// <summary>
    /// Descriptions keyed by the labels Table produces; catalog category names fall through to the
    /// generic text.
    /// </summary>
    private static string GroupDetail(string key) => key switch
    {
        "Temporary internet files" => "Remove temporary files stored by web browsers to safeguard your privacy.",
        "Cookies" => "Delete website data that tracks you. Trusted sites in Cookie settings are kept.",
        "Browsing history" => "Clear records of visited websites, searches, downloads and typed URLs.",
        _ => "Files that are safe to remove."
    };

    private static StackPanel GroupTitle(string title, string detail)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = detail, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    private static Grid HeaderRow()
    {
        // Column 0 stays empty above the checkboxes.
        var row = Columns();
        row.Padding = new Thickness(14, 10, 14, 10);
        row.Children.Add(Cell(new TextBlock { Text = "Category", Opacity = 0.7, FontSize = 12.5 }, 1));
        row.Children.Add(Cell(new TextBlock { Text = "Items", Opacity = 0.7, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right }, 2));
        row.Children.Add(Cell(new TextBlock { Text = "Size", Opacity = 0.7, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right }, 3));
        return row;
    }

    private static Grid Columns()
    {
        var row = new Grid { ColumnSpacing = 10 };
        // Shared layout: checkbox 32, title takes the rest, items 90, size 100, toggle 36. The
        // header and every Line use it, so changing a width here moves the column in all rows
        // together.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        return row;
    }

    private static FrameworkElement Cell(FrameworkElement e, int col) { Grid.SetColumn(e, col); return e; }

    private static Border Line(CheckBox box, FrameworkElement title, int items, long bytes, Button? toggle, bool group = false)
    {
        var row = Columns();
        // Rows pass in their own checkbox, so this restyles and parents the checkbox stored in
        // Row; an element can have only one parent, so each checkbox fits in just one Line.
        box.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Cell(box, 0));
        row.Children.Add(Cell(title, 1));
        row.Children.Add(Cell(new TextBlock { Text = items.ToString("N0"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontWeight = group ? FontWeights.SemiBold : FontWeights.Normal }, 2));
        row.Children.Add(Cell(new TextBlock { Text = ByteFormatter.Format(bytes), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontWeight = group ? FontWeights.SemiBold : FontWeights.Normal }, 3));
        if (toggle != null) row.Children.Add(Cell(toggle, 4));
        // Group lines get taller padding and a card background; every line draws a top divider
        // inside the table border.
        return new Border
        {
            Padding = new Thickness(14, group ? 10 : 6, 14, group ? 10 : 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            Background = group ? (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] : null,
            Child = row
        };
    }

    private void UpdateFooter()
    {
        // Only rows whose box is checked count toward the selected size and item total.
        var selected = _rows.Where(r => r.Box.IsChecked == true).ToList();
        _footerText.Text = selected.Count == 0 ? "Nothing selected"
            : $"{ByteFormatter.Format(selected.Sum(r => r.Finding.TotalBytes))} ({selected.Sum(r => r.Items):N0} items) selected\nThese items are safe to remove";
        // The Clean button is enabled exactly when at least one row is checked.
        _action.IsEnabled = selected.Count > 0;
    }

    private async Task ShowIssuesAsync(CancellationToken ct)
    {
        // The four lookups start together and are awaited afterward. Startup listing failures
        // become an empty list; Safe turns updater or driver failures, and an unavailable software
        // updater, into null.
        var healthTask = Task.Run(() => PcHealthCheck.Run(App.Catalog), ct);
        Task<List<StartupEntry>?> startupTask = Task.Run(() =>
        {
            try { return StartupManager.ListEntries().Where(e => e.Enabled).ToList(); }
            catch { return [];}
        }, ct);
        var updatesTask = Safe(async () => SoftwareUpdater.IsAvailable ? await SoftwareUpdater.ListAsync(ct) : null);
        var driversTask = Safe(async () => await DriverUpdater.ListAsync());

        var (score, health) = await healthTask;
        var startup = await startupTask;
        var updates = await updatesTask;
        var drivers = await driversTask;
        // Safe also turns cancellation into null, so this check is what stops a cancelled step
        // from rendering.
        ct.ThrowIfCancellationRequested();

        _score = score;
        _startup = startup.Count;
        // Null results are stored as -1 so later code can tell an unknown count from zero.
        _updates = updates?.Count ?? -1;
        _drivers = drivers?.Count ?? -1;
        // Checks at Ok level, and those whose FixTarget is QuickClean or DeepClean, are left out
        // of the count.
        var deeper = health.Where(h => h.Level != HealthLevel.Ok && h.FixTarget is not ("QuickClean" or "DeepClean")).ToList();
        // Startup entries don't count as issues. Example: 3 outdated apps, drivers unknown (-1)
        // and 1 remaining health check give 3 + 0 + 1 = 4.
        var issues = Math.Max(_updates, 0) + Math.Max(_drivers, 0) + deeper.Count;
        var stack = new StackPanel { Spacing = 14, MaxWidth = 920, Padding = new Thickness(24, 8, 24, 24) };

        var header = new Grid { ColumnSpacing = 20 };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        var headingText = new StackPanel { Spacing = 2 };
        var resolveHeading = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold };
        resolveHeading.Inlines.Add(new Run { Text = $"{issues} issue{(issues == 1 ? "" : "s")}", Foreground = new SolidColorBrush(issues == 0 ? Green : Orange) });
        resolveHeading.Inlines.Add(new Run { Text = $" found on your PC" });
        headingText.Children.Add(resolveHeading);
        headingText.Children.Add(new TextBlock
        {
            Text = "Resolve these issues to lower security risks and speed up your PC.",
            Opacity = 0.75
        });
        header.Children.Add(headingText);
        header.Children.Add(Cell(HealthMeter(score), 1));
        stack.Children.Add(header);

        // One rounded border around grouped rows.
        var group = new StackPanel();
        // Groups with unknown counts are left out; startup always appears, system health only when
        // it has entries.
        if (updates != null)
            group.Children.Add(IssueGroup("\uE895", "Outdated apps",
                "Update apps to avoid security risks on your PC.", updates.Count,
                [.. updates.Select(u => (u.Name + (u.Installed.Length > 0 ? " " + u.Installed : ""), "New v" + u.Available.TrimStart('v')))]));
        if (drivers != null)
            group.Children.Add(IssueGroup("\uE964", "Outdated drivers",
                "Update drivers from Windows Update to keep hardware stable and secure.", drivers.Count,
                [.. drivers.Select(d => (d.Title, d.Date.Length > 0 ? "Release date: " + d.Date : "Available"))]));
        // countsAsIssue false shows startup's count in green and starts the group collapsed.
        group.Children.Add(IssueGroup("\uE7E8", "Startup apps",
            startup.Count == 0 ? "No apps start with Windows." : "Apps that start with Windows. Turn off the ones you don't need for a faster startup.", startup.Count,
            [.. startup.Select(s => (s.Name, "Starts with Windows"))], countsAsIssue: false));
        if (deeper.Count > 0)
            group.Children.Add(IssueGroup("\uE9D9", "System health",
                "Other checks that need attention.", deeper.Count,
                [.. deeper.Select(p => (p.Title, p.Detail))]));
        stack.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            Child = group
        });

        _body.Content = new ScrollViewer { Content = stack };
        _action.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        // Resolve is enabled when there is any issue or any enabled startup entry, even if the
        // issue count is zero.
        _action.IsEnabled = issues > 0 || _startup > 0;
        _footerText.Text = issues > 0 ? $"{issues} issue{(issues == 1 ? "" : "s")} to resolve" : "";
    }

    /// <summary>
    /// Any exception, cancellation included, yields null, which the caller treats as unavailable.
    /// </summary>
    private static async Task<T?> Safe<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); } catch { return null; }
    }

    // One issue category: a soft-filled header row with a count, with its items revealed by a caret.
    private static UIElement IssueGroup(string glyph, string title, string detail, int count, List<(string Name, string Value)> rows, bool countsAsIssue = true)
    {
        var stack = new StackPanel();
        // Heading columns: icon, title with detail, count, toggle.
        var heading = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 10, 14, 10) };
        heading.Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new ColumnDefinition());
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Center });
        heading.Children.Add(Cell(GroupTitle(title, detail), 1));
        heading.Children.Add(Cell(new TextBlock
        {
            Text = count.ToString(), VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(count > 0 && countsAsIssue ? Orange : Green),
            FontWeight = FontWeights.SemiBold
        }, 2));

        // Groups that count as issues and have a nonzero count start expanded; empty groups and
        // the startup group start collapsed. The toggle is disabled when there are no rows to
        // show.
        var children = new StackPanel { Visibility = count > 0 && countsAsIssue ? Visibility.Visible : Visibility.Collapsed };
        var chevron = new FontIcon { Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D", FontSize = 11 };
        var toggle = new Button { Content = chevron, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), IsEnabled = rows.Count > 0 };
        toggle.Click += (_, _) =>
        {
            children.Visibility = children.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            chevron.Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D";
        };
        heading.Children.Add(Cell(toggle, 3));
        stack.Children.Add(new Border { BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"], Child = heading });

        foreach (var (name, value) in rows)
        {
            // The 48-unit left padding indents item lines under the group title rather than the
            // icon.
            var line = new Grid { Padding = new Thickness(48, 8, 50, 8), ColumnSpacing = 12, BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"] };
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis });
            line.Children.Add(Cell(new TextBlock
            {
                Text = value, Foreground = new SolidColorBrush(countsAsIssue ? Orange : Windows.UI.Color.FromArgb(200, 0xA0, 0xAA, 0xBE)),
                FontSize = 12.5
            }, 1));
            children.Children.Add(line);
        }
        stack.Children.Add(children);
        return stack;
    }

    private static Border HealthMeter(int score)
    {
        // Bands: 80 and up Healthy, 60 to 79 Moderate, below 60 Poor; a score of 72 gives
        // Moderate.
        var (text, color) = score >= 80 ? ("Healthy", Green)
            : score >= 60 ? ("Moderate", Ui.Amber)
            : ("Poor", Windows.UI.Color.FromArgb(255, 0xFF, 0x6B, 0x6B));
        var inner = new StackPanel { Spacing = 6 };

        var scoreText = new TextBlock { FontWeight = FontWeights.SemiBold };
        scoreText.Inlines.Add(new Run { Text = "PC health: " });
        scoreText.Inlines.Add(new Run { Text = $"{text} ({score}/100)", Foreground = new SolidColorBrush(color) });
        inner.Children.Add(scoreText);
        inner.Children.Add(new TextBlock
        {
            Text = score >= 80 ? "Your PC is in good shape." : "Your PC can do better. Fix what's holding it back.",
            FontSize = 12, Opacity = 0.75
        });
        var gauge = new Grid { Height = 6, CornerRadius = new CornerRadius(3) };
        gauge.Background = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 0),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0xE0, 0x4F, 0x4F), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x8A, 0x7A, 0x60), Offset = 0.5 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x5B, 0x9A, 0x6B), Offset = 1 }
            }
        };
        inner.Children.Add(gauge);

        var marks = new Grid();
        // The marker sits at the right edge of the first star column, so it lands at score /
        // (score + (100 - score)) of the width; 75 puts it three quarters across. Math.Max keeps
        // each weight at least 1 so both columns exist at 0 or 100. The negative margins lift the
        // marker over the gauge and center it on the column boundary.
        marks.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(score, 1), GridUnitType.Star) });
        marks.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - score, 1), GridUnitType.Star) });
        marks.Children.Add(new FontIcon { Glyph = "\uE70D", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, -14, -5, 0) });
        inner.Children.Add(marks);

        var ticks = new Grid();
        // Three equal columns put the labels at the left, middle and right of the gauge.
        ticks.ColumnDefinitions.Add(new ColumnDefinition());
        ticks.ColumnDefinitions.Add(new ColumnDefinition());
        ticks.ColumnDefinitions.Add(new ColumnDefinition());
        ticks.Children.Add(new TextBlock { Text = "Poor", FontSize = 11, Opacity = 0.7 });
        ticks.Children.Add(Cell(new TextBlock { Text = "Moderate", FontSize = 11, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center }, 1));
        ticks.Children.Add(Cell(new TextBlock { Text = "Healthy", FontSize = 11, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Right }, 2));
        inner.Children.Add(ticks);
        return new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(120, 255, 255, 255)),
            Child = inner
        };
    }

    private async Task ActAsync()
    {
        if (_step >= 3) return; // the summary step has its own handler
        if (_step == 2)
        {
            // The issues step only navigates: it opens the first tool with work, updates before
            // drivers, falling back to Startup Apps, which is why the button is also enabled when
            // only startup entries exist.
            if (!await LicenseGate.EnsureLicensedAsync()) return;
            var target = _updates > 0 ? "SoftwareUpdater"
                : _drivers > 0 ? "DriverUpdater" : "StartupApps";
            DashboardPage.Navigate?.Invoke(target);
            return;
        }
        var sel = _rows.Where(r => r.Box.IsChecked == true).ToList();
        if (sel.Count == 0) return;
        // The license prompt receives the formatted size of the selection.
        if (!await LicenseGate.EnsureLicensedAsync(ByteFormatter.Format(sel.Sum(r => r.Finding.TotalBytes)))) return;
        // A null result aborts; otherwise it holds the keys of browsers still open, and rules of
        // those browsers are dropped from the work while rules not tied to a browser are always
        // kept.
        if (await BrowserCare.EnsureClosedAsync(sel.Select(r => r.Rule)) is not { } stillOpen) return;
        var work = sel
            .Where(r => BrowserGuard.ForRule(r.Rule) is not { } b || !stillOpen.Contains(b.Key))
            .Select(r => (r.Rule, r.Finding)).ToList();
        // Both buttons are disabled while cleaning so the step can't change before the result is
        // stored under _step.
        _action.IsEnabled = false;
        _skip.IsEnabled = false;
        _body.Content = Loading("Cleaning…");
        var result = await Task.Run(() => CleanEngine.Clean(work));
        // The result feeds the shared stats and the cleaned notification before it fills this
        // step's totals.
        App.Stats.RecordClean("Health Check", result.BytesFreed, result.Deleted, result.Skipped);
        ViewModels.QuickCleanViewModel.RaiseCleaned();
        // The totals hold what was actually freed and deleted, replacing the zeros set when the
        // step loaded.
        if (_step == 0) { _privacyBytes = result.BytesFreed; _privacyItems = result.Deleted; }
        else { _spaceBytes = result.BytesFreed; _spaceItems = result.Deleted; }
        _skip.IsEnabled = true;
        // Advancing after a clean uses the same GoAsync path as Skip.
        await GoAsync(_step + 1);
    }

    private void ShowSummary()
    {
        _skip.Visibility = Visibility.Collapsed;
        var licensed = LicenseService.Instance.IsLicensed;
        // Unlike the issues step, remaining issues here count only updates and drivers, not health
        // checks.
        var issues = Math.Max(_updates, 0) + Math.Max(_drivers, 0);

        var stack = new StackPanel { Spacing = 16, MaxWidth = 720, Padding = new Thickness(24, 20, 24, 24) };
        stack.Children.Add(new TextBlock { Text = "Health Check done! Here's what improved:", FontSize = 24, FontWeight = FontWeights.Bold });
        // Each line is marked improved only if its step cleaned something: privacy by records
        // deleted, space by bytes freed.
        stack.Children.Add(Result(_privacyItems > 0, "Privacy enhanced", $"{_privacyItems:N0} records removed"));
        stack.Children.Add(Result(_spaceBytes > 0, "Disk space optimized", $"{ByteFormatter.Format(_spaceBytes)} removed"));

        // The remaining-work section appears when there are issues or any startup entry.
        if (issues > 0 || _startup > 0)
        {
            var lowerHeading = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 0) };
            lowerHeading.Inlines.Add(new Run { Text = "And here's what's left: " });
            lowerHeading.Inlines.Add(new Run { Text = $"{issues} issue{(issues == 1 ? "" : "s")}", Foreground = new SolidColorBrush(issues > 0 ? Orange : Green) });
            stack.Children.Add(lowerHeading);
            stack.Children.Add(new TextBlock
            {
                Text = licensed ? "Open each tool to resolve them."
                    : "Upgrade to PRO to resolve them and lower your risks.",
                Opacity = 0.75
            });
            var tools = new Grid { ColumnSpacing = 24, RowSpacing = 14 };
            tools.ColumnDefinitions.Add(new ColumnDefinition());
            tools.ColumnDefinitions.Add(new ColumnDefinition());
            tools.RowDefinitions.Add(new RowDefinition());
            tools.RowDefinitions.Add(new RowDefinition());
            // Fixed grid slots: drivers top left, software top right, startup bottom left; tiles
            // for unknown counts are left out, and each tile navigates to its tool.
            if (_drivers >= 0) tools.Children.Add(Tile("\uE964", "Driver Updater", $"{_drivers} outdated driver{(_drivers == 1 ? "" : "s")}", "DriverUpdater", 0, 0));
            if (_updates >= 0) tools.Children.Add(Tile("\uE895", "Software Updater", $"{_updates} outdated app{(_updates == 1 ? "" : "s")}", "SoftwareUpdater", 0, 1));
            tools.Children.Add(Tile("\uE7E8", "Startup Apps", $"{_startup} app{(_startup == 1 ? "" : "s")} start with Windows", "StartupApps", 1, 0));
            stack.Children.Add(tools);
        }

        _body.Content = new ScrollViewer { Content = stack };
        _footerText.Text = "";
        _action.IsEnabled = true;
        // Done goes to the dashboard; otherwise the button asks for a license and, when granted,
        // rebuilds the summary so it reads the license state again.
        if (licensed || issues == 0)
        {
            // Nothing to upgrade for — done is done.
            _action.Content = "Done";
            _action.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            RetargetSummaryAction(() => DashboardPage.Navigate?.Invoke("Dashboard"));
        }
        else
        {
            _action.Content = "Upgrade to resolve";
            _action.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            RetargetSummaryAction(async () =>
            {
                if (await LicenseGate.EnsureLicensedAsync()) ShowSummary();
            });
        }
    }

    private void RetargetSummaryAction(Action a)
    {
        _summaryAction = a;
        // Removing before adding keeps exactly one subscription however often the summary is
        // rebuilt.
        _action.Click -= OnSummaryClick;
        _action.Click += OnSummaryClick;
    }

    private void OnSummaryClick(object s, RoutedEventArgs e)
    {
        // ActAsync also receives every click and returns at the summary, so only one of the two
        // handlers acts per step.
        if (_step < 3) return; // the issues step has its own handler
        _summaryAction?.Invoke();
    }

    private static StackPanel Result(bool ok, string title, string detail)
    {
        // ok picks green and the first glyph; otherwise a red color and the second glyph.
        var color = ok ? Green : Windows.UI.Color.FromArgb(255, 0xE0, 0x4F, 0x4F);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), BorderThickness = new Thickness(1.5), BorderBrush = new SolidColorBrush(color), Child = new FontIcon { Glyph = ok ? "\uE73E" : "\uE711", Foreground = new SolidColorBrush(color), FontSize = 13 } });
        row.Children.Add(GroupTitle(title, detail));
        return row;
    }

    private static Button Tile(string glyph, string title, string detail, string tag, int row, int col)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The icon is orange whatever the tile's count.
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, Foreground = new SolidColorBrush(Orange) });
        stack.Children.Add(GroupTitle(title, detail));
        var btn = new Button { Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        btn.Click += (_, _) => DashboardPage.Navigate?.Invoke(tag);
        Grid.SetRow(btn, row); Grid.SetColumn(btn, col);
        return btn;
    }

    private void RenderStepper()
    {
        // Rebuilt on each step: the active step gets a larger ringed dot, earlier steps a green
        // fill and later ones a dim fill. At the summary (step 3) all three are green.
        _stepper.Children.Clear();
        string[] labels = ["More privacy", "More space", "Resolve issues"];
        for (var i = 0; i < labels.Length; i++)
        {
            var active = i == _step;
            var done = i < _step;
            var dot = new Border
            {
                Width = active ? 22 : 10, Height = active ? 22 : 10,
                CornerRadius = new CornerRadius(11), HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(active ? 2 : 0), BorderBrush = new SolidColorBrush(Orange),
                Background = new SolidColorBrush(done ? Green : active ? Microsoft.UI.Colors.Transparent
                    : Windows.UI.Color.FromArgb(120, 0xA0, 0xAA, 0xBE)),
                Child = active ? new TextBlock
                {
                    Text = "!", Foreground = new SolidColorBrush(Orange), FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 12
                } : null
            };
            var cell = new StackPanel { Spacing = 6, Width = 120, Children =
            {
                new Grid { Height = 22, Children = { dot } },
                new TextBlock { Text = labels[i], FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal, Opacity = active ? 1 : 0.7 }
            } };
            _stepper.Children.Add(cell);
        }
    }

    /// <summary>
    /// Placeholder shown while a step loads or a clean runs, until GoAsync or ActAsync replaces the
    /// body.
    /// </summary>
    private static UIElement Loading(string text) => new StackPanel
    {
        Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new ProgressRing { IsActive = true, Width = 56, Height = 56 },
            new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold }
        }
    };

    /// <summary>
    /// Shown in place of the table when a clean step finds nothing.
    /// </summary>
    private static UIElement Empty(string text) => new Border
    {
        Padding = new Thickness(20), CornerRadius = new CornerRadius(10),
        Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { new FontIcon { Glyph = "\uE73E", Foreground = new SolidColorBrush(Green) }, new TextBlock { Text = text } } }
    };

    /// <summary>
    /// Icon and label side by side, used for the Cookie settings button.
    /// </summary>
    private static StackPanel IconText(string glyph, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = { new FontIcon { Glyph = glyph, FontSize = 13 }, new TextBlock { Text = text } }
    };
}
