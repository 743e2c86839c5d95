/*
 * Builds a three-tab cleaning page where nothing is scanned or removed until the user asks. The
 * Junk and Browser tabs share one list of rule rows. ScanAsync fills every row's finding in the
 * background, and RenderRules draws the current tab's rows in groups with totals. CleanAsync sends
 * the ticked rows that found something to the clean engine, after a license check and a request to
 * close browsers, then rescans. The Registry tab keeps its own area checkboxes, issue list and set
 * of unticked issues, and fixing or restoring rescans afterwards. Render rebuilds the body on each
 * tab change or scan, while checkboxes and count cells live in fields so ticks survive, and
 * UpdateFooter derives the footer text and button states from that shared state.
 */
using CleanSweep.App.Services;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace CleanSweep.App.Views;

/// <summary>The manual cleaner, done properly: scan first, see what each rule found,
/// then act. Nothing here runs until you press Scan.</summary>
public sealed partial class CustomCleanPage : Page
{
    /// <summary>
    /// Holds one catalogue rule with the controls that outlive each render, so its tick and count
    /// cells are moved into the fresh table rather than recreated.
    /// </summary>
    private sealed class RuleRow
    {
        public required CleanRule Rule { get; init; }
        public required CheckBox Box { get; init; }
        public RuleFinding? Finding { get; set; }
        /// <summary>
        /// Prefers the finding's ItemCount and falls back to its file count when ItemCount is zero
        /// or less; no finding yet counts as 0. For example ItemCount 0 with 3 files gives 3, while
        /// ItemCount 12 gives 12 whatever the file list holds.
        /// </summary>
        public int Count => Finding is null ? 0 : Finding.ItemCount > 0 ? Finding.ItemCount : Finding.Files.Count;
        public TextBlock Items { get; } = Ui.Cell("", null, false);
        public TextBlock Size { get; } = Ui.Cell("", null, false);
        /// <summary>The current render's group sync on Box, removed before the next render adds its own.</summary>
        public RoutedEventHandler? GroupSync { get; set; }
    }

    /// <summary>
    /// Tab index 2 is handled as the registry tab and index 1 as the browser tab throughout; any
    /// other index shows junk rules.
    /// </summary>
    private readonly Ui.Frame _frame;
    private readonly Button _scan, _clean, _restore;
    private readonly List<RuleRow> _rows = new();
    private readonly Dictionary<string, CheckBox> _regBoxes = new();
    private List<RegistryIssue> _issues = new();
    /// <summary>
    /// Records the issues the user has unticked rather than ticked, so every new issue starts
    /// selected; it is cleared on each registry scan.
    /// </summary>
    private readonly HashSet<RegistryIssue> _issueOff = new();

    /// <summary>
    /// _scanned covers both Junk and Browser because one scan fills every rule, while _regScanned
    /// is separate; _busy disables the footer buttons while work runs.
    /// </summary>
    private bool _scanned, _regScanned, _busy;
    /// <summary>
    /// Only the rule scan uses this token: a new scan cancels the previous one, and unloading the
    /// page cancels any running one.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// These three category ids decide which rules appear on the Browser tab; every other rule
    /// belongs to Junk.
    /// </summary>
    private static bool IsBrowser(CleanRule r)
        => r.CategoryId is "browser-cache" or "browser-traces" or "cookies";

    public CustomCleanPage()
    {
        InitializeComponent();

        _frame = new Ui.Frame("Custom Clean");
        _frame.AddTab("\uE74D", "Junk");
        _frame.AddTab("\uE774", "Browser");
        _frame.AddTab("\uE71D", "Registry");
        _frame.TabChanged += _ => Render();

        _scan = Ui.Pill("Scan");
        _clean = Ui.Pill("Clean and fix", primary: true);
        _restore = Ui.Pill("Restore a backup");
        _frame.FooterLeft.Children.Add(_restore);
        _frame.FooterRight.Children.Add(_scan);
        _frame.FooterRight.Children.Add(_clean);
        // Scan and Clean are shared buttons, so each click is routed by the tab selected at the
        // moment of the click.
        _scan.Click += async (_, _) => { if (_frame.Selected == 2) await ScanRegistryAsync(); else await ScanAsync(); };
        _clean.Click += async (_, _) => { if (_frame.Selected == 2) await FixRegistryAsync(); else await CleanAsync(); };
        _restore.Click += async (_, _) => await RestoreAsync();
        Unloaded += (_, _) => _cts?.Cancel();

        // Only rules reporting IsPresent get a row. A rule starts ticked when the catalogue checks
        // it by default and the saved settings do not list its id as unticked.
        var uncheckedIds = App.Settings.UncheckedRuleIds;
        foreach (var rule in App.Catalog.Rules.Where(r => r.IsPresent()))
        {
            var box = new CheckBox { Content = null, MinWidth = 0 };   // added to a cell at render time
            box.IsChecked = rule.CheckedByDefault && !uncheckedIds.Contains(rule.Id);
            var row = new RuleRow { Rule = rule, Box = box };
            box.Checked += (_, _) => UpdateFooter();
            box.Unchecked += (_, _) => UpdateFooter();
            _rows.Add(row);
        }
        // Registry areas start unticked, so the registry Scan button stays disabled until one is
        // chosen.
        foreach (var name in RegistryCleaner.Categories)
        {
            var box = new CheckBox { Content = null, MinWidth = 0, IsChecked = false };
            box.Checked += (_, _) => UpdateFooter();
            box.Unchecked += (_, _) => UpdateFooter();
            _regBoxes[name] = box;
        }
        Content = _frame.Root;
        Render();
    }

    // --- rendering ---

    private void Render()
    {
        // Restore appears only on the registry tab, and the scan label reads "Scan again" once the
        // current tab's kind of scan has run.
        _restore.Visibility = _frame.Selected == 2 ? Visibility.Visible : Visibility.Collapsed;
        _scan.Content = (_frame.Selected == 2 ? _regScanned : _scanned) ? "Scan again" : "Scan";
        _clean.Content = _frame.Selected == 2 ? "Fix selected issues" : "Clean and fix";

        var page = new StackPanel { Padding = new Thickness(24, 16, 24, 24), Spacing = 10 };
        if (_frame.Selected == 2)
            RenderRegistry(page);
        else
            RenderRules(page, _frame.Selected == 1);

        // The whole body is replaced on each render; only the controls held in fields carry over.
        _frame.Body.Content = new ScrollViewer { Content = page };
        UpdateFooter();
    }

    private void RenderRules(StackPanel page, bool browser)
    {
        var shown = _rows.Where(r => IsBrowser(r.Rule) == browser).ToList();

        if (_scanned)
        {
            // Only rows that found something count towards the heading; a Count above zero implies
            // a finding exists, which the null-forgiving access relies on.
            var found = shown.Where(r => r.Count > 0).ToList();
            page.Children.Add(Ui.Heading(
                $"{found.Sum(r => r.Count):N0} items",
                " found · " + ByteFormatter.Format(found.Sum(r => r.Finding!.TotalBytes)),
                "Tick what you want to remove. Items marked safe are already selected.", Ui.Orange));
        }
        else
        {
            page.Children.Add(Ui.Heading("Choose", " what to clean",
                "Select the areas to scan, then press Scan. Nothing is removed until you press Clean and fix.", Ui.Orange));
        }

        // Select all
        var allBox = new CheckBox { Content = "Select all", MinWidth = 0 };
        // Three states: ticked when every shown row is ticked, indeterminate (null) when only some
        // are, and clear when none are.
        allBox.IsChecked = shown.All(r => r.Box.IsChecked == true) ? true
                         : shown.Any(r => r.Box.IsChecked == true) ? null : false;
        // Applies the box's new state to every row of this tab only, treating anything but ticked
        // as clear, then re-renders so the group boxes and heading agree.
        allBox.Click += (_, _) =>
        {
            foreach (var r in shown) r.Box.IsChecked = allBox.IsChecked == true;
            Render();
        };
        page.Children.Add(allBox);

        // Junk rules group by the catalogue's categories, browser rules by browser;
        // groups are listed by name.
        var table = new StackPanel();
        var header = Ui.Cols(32, 0, 110, 110, 40);
        header.Children.Add(Ui.At(Ui.HeadText("Name", false), 1, 0));
        header.Children.Add(Ui.At(Ui.HeadText("Items", true), 2, 0));
        header.Children.Add(Ui.At(Ui.HeadText("Size", true), 3, 0));
        table.Children.Add(Ui.RowBorder(header, header: true));

        // Browser rules without a BrowserGuard match fall into "Other browsers", and junk rules
        // with an unknown category fall into "Other"; groups are then sorted by that name.
        var groups = browser
            ? shown.GroupBy(r => BrowserGuard.ForRule(r.Rule)?.Name ?? "Other browsers")
            : shown.GroupBy(r => App.Catalog.Categories.FirstOrDefault(c => c.Id == r.Rule.CategoryId)?.Name ?? "Other");
        foreach (var group in groups.OrderBy(g => g.Key))
        {
            var list = group.ToList();

            // A category can be folded away to keep the list readable. Collapsing it
            // hides the rows but is purely visual — the kept selection does not move.
            var groupBox = new CheckBox { Content = null, MinWidth = 0 };
            // Same three-state rule as Select all, but over this group's rows only.
            void SyncGroup()
            {
                groupBox.IsChecked = list.All(r => r.Box.IsChecked == true) ? true
                                     : list.Any(r => r.Box.IsChecked == true) ? null : false;
            }
            SyncGroup();
            // Setting each row box fires its Checked or Unchecked handlers, which refresh the
            // footer and call SyncGroup back for this group.
            groupBox.Click += (_, _) => { foreach (var r in list) r.Box.IsChecked = groupBox.IsChecked == true; };
            foreach (var r in list)
            {
                // Row boxes persist across renders, so the handler from the previous render's
                // group is removed before one bound to this render's groupBox is attached;
                // otherwise handlers for discarded groups would pile up. Removing a null handler
                // does nothing.
                r.Box.Checked -= r.GroupSync;
                r.Box.Unchecked -= r.GroupSync;
                r.GroupSync = (_, _) => SyncGroup();
                r.Box.Checked += r.GroupSync;
                r.Box.Unchecked += r.GroupSync;
            }

            // A group starts expanded only after a scan and only if one of its rules found
            // something; before any scan every group is folded.
            var children = new StackPanel { Visibility = _scanned && list.Any(r => r.Count > 0) ? Visibility.Visible : Visibility.Collapsed };
            var chevron = new FontIcon { Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D", FontSize = 11 };
            var toggle = new Button { Content = chevron, Background = Ui.B(Colors.Transparent), BorderThickness = new Thickness(0) };
            toggle.Click += (_, _) =>
            {
                children.Visibility = children.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                chevron.Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D";
            };
            // list[0] exists because GroupBy yields no empty groups. The category's own glyph is
            // used when the category is found, else a fixed fallback.
            var glyph = browser
                ? "\uE774"
                : App.Catalog.Categories.FirstOrDefault(c => c.Id == list[0].Rule.CategoryId)?.Glyph ?? "\uE74E";

            var g = Ui.Cols(32, 0, 110, 110, 40);
            g.Children.Add(Ui.At(groupBox, 0));
            g.Children.Add(Ui.At(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new FontIcon { Glyph = glyph, FontSize = 15 },
                    Ui.Cell(group.Key, null, true),
                }
            }, 1));
            // Group totals add up each row's Count and bytes, and rows with no finding add zero.
            if (_scanned)
            {
                g.Children.Add(Ui.At(new TextBlock
                {
                    Text = list.Sum(r => r.Count).ToString("N0"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                }, 2));
                g.Children.Add(Ui.At(new TextBlock
                {
                    Text = ByteFormatter.Format(list.Sum(r => r.Finding?.TotalBytes ?? 0)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                }, 3));
            }
            g.Children.Add(Ui.At(toggle, 4));
            table.Children.Add(Ui.RowBorder(g, group: true));

            foreach (var r in list)
            {
                var row = Ui.Cols(32, 0, 110, 110, 40);
                // A XAML element can have only one parent, so the persistent box is detached from
                // the previous render's row before it is added here; the Items and Size cells
                // below get the same treatment.
                if (r.Box.Parent is Panel currentParent) currentParent.Children.Remove(r.Box);
                row.Children.Add(Ui.At(r.Box, 0));
                var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(26, 0, 0, 0) };
                // Browser rule names drop the browser name already shown in the group heading and
                // are trimmed of spaces and hyphens; if nothing is left, the full name is kept. In
                // a group "Foo", "Foo - Cache" becomes "Cache" while "Foo" stays "Foo".
                var displayName = browser
                    ? r.Rule.Name.Replace(group.Key, "").Trim(' ', '-') is { Length: > 0 } rest ? rest : r.Rule.Name
                    : r.Rule.Name;
                label.Children.Add(Ui.Cell(displayName, null, false));
                if (!string.IsNullOrEmpty(r.Rule.Warning))
                    label.Children.Add(new TextBlock { Text = r.Rule.Warning, FontSize = 11.5, Foreground = Ui.B(Ui.Amber) });
                row.Children.Add(Ui.At(label, 1));
                // Before a scan the count cells are blanked rather than showing zeros.
                r.Items.Text = _scanned ? r.Count.ToString("N0") : "";
                r.Items.HorizontalAlignment = HorizontalAlignment.Right;
                r.Size.Text = _scanned ? ByteFormatter.Format(r.Finding?.TotalBytes ?? 0) : "";
                r.Size.HorizontalAlignment = HorizontalAlignment.Right;
                if (r.Items.Parent is Panel itemsParent) itemsParent.Children.Remove(r.Items);
                if (r.Size.Parent is Panel sizeParent) sizeParent.Children.Remove(r.Size);
                row.Children.Add(Ui.At(r.Items, 2));
                row.Children.Add(Ui.At(r.Size, 3));
                children.Children.Add(Ui.RowBorder(row));
            }
            table.Children.Add(children);
        }
        page.Children.Add(Ui.Table(table));
    }

    private void RenderRegistry(StackPanel page)
    {
        // After a scan the heading turns green when no issues were found and orange otherwise.
        if (_regScanned)
            page.Children.Add(Ui.Heading(
                $"{_issues.Count} registry issue{(_issues.Count == 1 ? "" : "s")}",
                " found",
                "Only entries that point to programs or files that no longer exist. A backup is saved before anything is fixed.",
                _issues.Count > 0 ? Ui.Orange : Ui.Green));
        else
            page.Children.Add(Ui.Heading("Registry", " cleaner",
                "Finds leftover entries from removed programs. Cleaning the registry rarely makes a PC faster — use it to tidy up after uninstalling apps. A backup is saved before every fix.",
                Ui.Orange));

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var i = 0;
        // Areas are laid out two per row: area i goes to column i % 2 and row i / 2, with a new
        // auto-height row started on every even index. The fourth area, i = 3, lands in column 1
        // of row 1.
        foreach (var (name, check) in _regBoxes)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Once a scan has run, each area label gains the number of issues found in that
            // category.
            var count = _issues.Count(x => x.Category == name);
            check.Content = _regScanned ? $"{name} ({count})" : name;
            if (check.Parent is Panel regBoxPanel) regBoxPanel.Children.Remove(check);
            grid.Children.Add(Ui.At(check, i % 2, i / 2));
            i++;
        }
        var selAll = Ui.Pill("Select all");
        // Ticking each box raises its Checked handler, which refreshes the footer without a full
        // render.
        selAll.Click += (_, _) => { foreach (var b in _regBoxes.Values) b.IsChecked = true; };
        page.Children.Add(new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Res("CardBackgroundFillColorDefaultBrush"),
            Child = new StackPanel { Spacing = 8, Children = { grid, selAll } },
        });

        // The issue table appears only after a scan that returned issues; an empty scan shows a
        // notice instead.
        if (!_regScanned || _issues.Count == 0)
        {
            if (_regScanned) page.Children.Add(Ui.Empty("No registry issues found", "The selected areas have no leftover entries.", "\uE73E"));
            return;
        }

        var table = new StackPanel();
        var header = Ui.Cols(32, 170, 0);
        header.Children.Add(Ui.At(Ui.HeadText("Category", false), 1));
        header.Children.Add(Ui.At(Ui.HeadText("Problem", false), 2));
        table.Children.Add(Ui.RowBorder(header, header: true));
        foreach (var issue in _issues)
        {
            // Issue boxes are rebuilt on every render and take their state from _issueOff, so
            // unticked issues stay unticked across tab changes until the next scan.
            var box = new CheckBox { Content = null, MinWidth = 0 };
            box.IsChecked = !_issueOff.Contains(issue);
            box.Checked += (_, _) => { _issueOff.Remove(issue); UpdateFooter(); };
            box.Unchecked += (_, _) => { _issueOff.Add(issue); UpdateFooter(); };
            var row = Ui.Cols(32, 170, 0);
            row.Children.Add(Ui.At(box, 0));
            row.Children.Add(Ui.At(Ui.Cell(issue.Category, null, true), 1));
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = issue.Problem, TextWrapping = TextWrapping.Wrap });
            // Issues that are not per-user are flagged as needing admin rights.
            info.Children.Add(new TextBlock
            {
                Text = issue.Display + (issue.PerUser ? "" : "  · needs admin"),
                FontSize = 11.5, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(Ui.At(info, 2));
            table.Children.Add(Ui.RowBorder(row));
        }
        page.Children.Add(Ui.Table(table));
    }

    private void UpdateFooter()
    {
        // On the registry tab, Scan needs at least one area ticked, and Fix needs a completed scan
        // with at least one selected issue.
        if (_frame.Selected == 2)
        {
            var selected = _issues.Count(x => !_issueOff.Contains(x));
            _frame.FooterText.Text = _regScanned
                ? $"{selected} selected"
                : $"{_regBoxes.Values.Count(b => b.IsChecked == true)} areas selected";
            _clean.IsEnabled = !_busy && _regScanned && selected > 0;
            _scan.IsEnabled = !_busy && _regBoxes.Values.Any(b => b.IsChecked == true);
            return;
        }

        // Only ticked rows of the current tab are counted. After a scan the footer sums their
        // bytes and items; before a scan it only counts the areas.
        var selectedRows = _rows.Where(r => IsBrowser(r.Rule) == (_frame.Selected == 1) && r.Box.IsChecked == true).ToList();
        _frame.FooterText.Text = _scanned
            ? $"{ByteFormatter.Format(selectedRows.Sum(r => r.Finding?.TotalBytes ?? 0))} ({selectedRows.Sum(r => r.Count):N0} items) selected"
            : $"{selectedRows.Count} areas selected";
        // Cleaning is allowed only when a ticked row actually found something.
        _clean.IsEnabled = !_busy && _scanned && selectedRows.Any(r => r.Count > 0);
        _scan.IsEnabled = !_busy;
    }

    // --- scan ---

    private async Task ScanAsync()
    {
        // Cancels any scan still running, so only the latest one writes findings and renders.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _busy = true; UpdateFooter();
        _frame.Body.Content = Ui.Loading("Scanning…");
        try
        {
            // Every rule is scanned, not only the current tab's, so one scan fills both Junk and
            // Browser; the list is copied before work leaves the UI thread.
            var targets = _rows.ToList();
            await Task.Run(() =>
            {
                foreach (var row in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    // A failing rule gets an empty finding holding just its id, so it shows zero
                    // items instead of stopping the scan; cancellation is rethrown to end the
                    // whole loop.
                    try { row.Finding = ScanEngine.Scan(row.Rule, ct); }
                    catch (OperationCanceledException) { throw; }
                    catch { row.Finding = new RuleFinding { RuleId = row.Rule.Id }; }
                }
            }, ct);
            _scanned = true;
        }
        catch (OperationCanceledException) { return; }
        finally { _busy = false; }
        // A cancelled scan returns before reaching this render.
        Render();
    }

    // --- clean ---

    private async Task CleanAsync()
    {
        // Work is limited to ticked rows of the current tab with a non-zero Count, so every
        // selected row has a finding.
        var sel = _rows.Where(r => IsBrowser(r.Rule) == (_frame.Selected == 1)
                                   && r.Box.IsChecked == true
                                   && r.Count > 0).ToList();
        if (sel.Count == 0) return;

        // Cleaning is a paid feature. The scan above was free.
        if (!await LicenseGate.EnsureLicensedAsync(ByteFormatter.Format(sel.Sum(r => r.Finding!.TotalBytes))))
            return;

        // Ask to close open browsers first; rules of browsers left open are skipped.
        var stillOpen = await BrowserCare.EnsureClosedAsync(sel.Select(r => r.Rule));
        // A null answer from EnsureClosedAsync stops the clean entirely; otherwise it holds the
        // keys of the browsers still open.
        if (stillOpen is null) return;
        // Rules tied to a still-open browser are dropped, while rules with no browser match are
        // kept.
        var work = sel.Where(r =>
        {
            var b = BrowserGuard.ForRule(r.Rule);
            return b is null || !stillOpen.Contains(b.Key);
        }).Select(r => (r.Rule, r.Finding!)).ToList();

        _busy = true; UpdateFooter();
        _frame.Body.Content = Ui.Loading("Cleaning…");
        var result = await Task.Run(() => CleanEngine.Clean(work));

        // The result's freed bytes, deleted count and skipped count feed both the stats record and
        // the notification.
        App.Stats.RecordClean("Custom Clean", result.BytesFreed, result.Deleted, result.Skipped);
        ViewModels.QuickCleanViewModel.RaiseCleaned();
        _busy = false;
        Notifier.Show("Custom Clean finished",
            $"Removed {ByteFormatter.Format(result.BytesFreed)} ({result.Deleted:N0} items)."
            + (result.Skipped > 0 ? $" {result.Skipped:N0} items were in use and skipped." : ""));
        // Rescanning refreshes every row's finding, so the tables show what remains after the
        // clean.
        await ScanAsync();
    }

    // --- registry ---

    private async Task ScanRegistryAsync()
    {
        // Only ticked areas are scanned, and with none ticked nothing happens.
        var cats = _regBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToHashSet();
        if (cats.Count == 0) return;
        _busy = true; UpdateFooter();
        _frame.Body.Content = Ui.Loading("Scanning the registry…");
        _issues = await Task.Run(() => RegistryCleaner.Scan(cats));
        // A fresh issue list starts fully selected.
        _issueOff.Clear();
        _regScanned = true;
        _busy = false;
        Render();
    }

    private async Task FixRegistryAsync()
    {
        var sel = _issues.Where(x => !_issueOff.Contains(x)).ToList();
        if (sel.Count == 0) return;

        if (!await LicenseGate.EnsureLicensedAsync()) return;

        // The message pluralises by count: 1 gives "1 entry" and 2 gives "2 entries".
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Fix registry issues?",
            Content = $"{sel.Count} entr{(sel.Count == 1 ? "y" : "ies")} will be removed. A backup is saved first, and you can restore it any time with \"Restore a backup\".",
            PrimaryButtonText = "Back up and fix",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        _busy = true; UpdateFooter();
        _frame.Body.Content = Ui.Loading("Saving a backup and fixing…");
        // Fix returns the number fixed, the number that failed and an error. A non-null error
        // means the backup could not be saved, and the message then reports that nothing was
        // changed.
        var (fixedCount, failed, error) = await Task.Run(() => RegistryCleaner.Fix(sel));
        _busy = false;
        // When some entries failed, the admin-rights notice replaces the backup sentence in the
        // success message.
        Notifier.Show(error is null ? "Registry fixed" : "Nothing changed",
            error is null
                ? $"{fixedCount} entr{(fixedCount == 1 ? "y" : "ies")} fixed." + (failed > 0 ? $" {failed} need administrator rights and were skipped." : " A backup was saved.")
                : "Nothing was changed because the backup could not be saved.");
        // Rescanning the same ticked areas removes the fixed entries from the list.
        await ScanRegistryAsync();
    }

    private async Task RestoreAsync()
    {
        var files = RegistryCleaner.Backups();
        // With no backup files, the user only gets an explanatory dialog.
        if (files.Count == 0)
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot, Title = "No backups yet",
                Content = "A backup is saved automatically each time you fix registry issues.",
                CloseButtonText = "OK",
            }.ShowAsync();
            return;
        }
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 300 };
        // Each entry shows the file's write time and its size in kilobytes to one optional
        // decimal, so 1536 bytes reads "1.5 KB"; the full path is carried in Tag.
        foreach (var f in files)
            list.Items.Add(new ListViewItem
            {
                Content = $"{f.LastWriteTime:dd MMM yyyy, HH:mm}  ·  {f.Length / 1024.0:0.#} KB",
                Tag = f.FullName,
            });
        // The first backup is preselected, so a file is chosen from the start.
        list.SelectedIndex = 0;
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Restore a registry backup",
            Content = list,
            PrimaryButtonText = "Restore", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // Returns quietly if no item with a path is selected when the dialog closes.
        if (list.SelectedItem is not ListViewItem item || item.Tag is not string file) return;
        var ok = await Task.Run(() => RegistryCleaner.Restore(file));
        Notifier.Show("Registry backup", ok ? "The backup was restored." :
            "Some entries could not be restored. Machine-wide entries need administrator rights.");
        // The issue list is refreshed only if a registry scan has already been shown.
        if (_regScanned) await ScanRegistryAsync();
    }
}
