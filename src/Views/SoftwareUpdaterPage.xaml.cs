/*
 * Shows apps reported by SoftwareUpdater as outdated or up to date, lets the user tick outdated
 * rows and update them one at a time, and keeps a saved set of skip keys that hides entries.
 * ScanAsync fills the static lists, so a page created later reuses the last results instead of
 * scanning again on load. Render rebuilds the whole body for the selected tab from those lists and
 * the skip set, and UpdateFooter recomputes the selection count and button state from the
 * checkboxes Render created. Menu clicks and Restore change the skip set, then Save stores it and
 * re-renders, and an update run ends with a fresh scan.
 */
using CleanSweep.App.Services;
using CleanSweep.Core.Management;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Button = Microsoft.UI.Xaml.Controls.Button;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace CleanSweep.App.Views;

/// <summary>Software Updater: scan for outdated software and update through winget.</summary>
public sealed partial class SoftwareUpdaterPage : Page
{
    /// <summary>
    /// Key under which the skip set is loaded and saved; an entry is either a bare app id, which
    /// hides every version of that app, or "id@version", which hides that one available version.
    /// </summary>
    const string SkipKey = "swSkipped";

    /// <summary>
    /// Static, so results and scan time outlive the page instance; a null _outdated means no scan
    /// has succeeded yet, which Loaded and Render both test.
    /// </summary>
    static IReadOnlyList<AppUpdate> _outdated;      // cached across visits
    static IReadOnlyList<AppUpdate> _current;
    static DateTime _lastScan;

    readonly Ui.Frame _frame = new("Software Updater");
    readonly Button _scan = Ui.Pill("Scan again");
    readonly Button _update = Ui.Pill("Update all", primary: true);
    /// <summary>
    /// Checkboxes keyed by app id, filled only by OutdatedTable and cleared on each Render, so on
    /// the other tabs it is empty and the footer counts zero.
    /// </summary>
    readonly Dictionary<string, CheckBox> _boxes = new();
    /// <summary>
    /// Set during a scan or update run; a scan started meanwhile returns at once, and UpdateFooter
    /// keeps the Update button disabled.
    /// </summary>
    bool _busy;
    HashSet<string> _skipped = Ui.LoadSet(SkipKey);

    public SoftwareUpdaterPage()
    {
        InitializeComponent();
        _frame.AddTab("\uE895", "Outdated software");
        _frame.AddTab("\uE930", "Up-to-date software");
        _frame.AddTab("\uE8D8", "Skipped & ignored");
        _frame.TabChanged += _ => Render();
        _frame.FooterRight.Children.Add(_scan);
        _frame.FooterRight.Children.Add(_update);
        _scan.Click += async (_, _) => await ScanAsync();
        _update.Click += async (_, _) => await UpdateSelectedAsync();
        Content = _frame.Root;
        // The first visit scans; later visits draw the cached lists without scanning.
        Loaded += async (_, _) => { if (_outdated == null) await ScanAsync(); else Render(); };
    }

    bool IsSkipped(AppUpdate u) => _skipped.Contains(u.Id) || _skipped.Contains(u.Id + "@" + u.Available);
    IEnumerable<AppUpdate> Outdated => (_outdated ?? Array.Empty<AppUpdate>()).Where(u => !IsSkipped(u));
    IEnumerable<AppUpdate> Skipped => (_outdated ?? Array.Empty<AppUpdate>()).Where(IsSkipped);

    async Task ScanAsync()
    {
        if (_busy) return;
        if (!SoftwareUpdater.IsAvailable)
        {
            _frame.Body.Content = Ui.Empty("Windows Package Manager is missing", "Install \"App Installer\" from the Microsoft Store to use the Software Updater.", "\uE7BA");
            return;
        }
        _busy = true;
        _scan.IsEnabled = false;
        _update.IsEnabled = false;
        _frame.Body.Content = Ui.Loading("Checking your apps for updates…");
        try
        {
            // Both listings are started before either is awaited, so they run at the same time.
            var outdated = SoftwareUpdater.ListAsync();
            var current = SoftwareUpdater.ListCurrentAsync();
            _outdated = await outdated;
            // A failed current-version listing only empties the up-to-date tab, while a failed
            // outdated listing goes to the catch below.
            try { _current = await current; } catch { _current = Array.Empty<AppUpdate>(); }
        }
        catch (Exception e)
        {
            // A failed scan shows its error instead of an empty or an earlier list, and is not
            // stamped as a scan.
            _busy = false;
            _scan.IsEnabled = true;
            _frame.Body.Content = Ui.Empty("Could not check for updates", e.Message + " Press Scan again to retry.", "\uE7BA");
            return;
        }
        // The Update button is left for Render's footer pass to re-enable.
        _lastScan = DateTime.Now;
        _busy = false;
        _scan.IsEnabled = true;
        Render();
    }

    void Render()
    {
        // Nothing is drawn before the first successful scan, so the loading or error view stays in
        // place.
        if (_outdated == null) return;
        _frame.SetTabText(0, $"Outdated software ({Outdated.Count()})");
        _frame.SetTabText(1, $"Up-to-date software ({_current?.Count ?? 0})");
        _frame.SetTabText(2, $"Skipped & ignored ({Skipped.Count()})");
        _update.Visibility = _frame.Selected == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clearing before building keeps checkboxes from an earlier render out of the selection
        // count.
        _boxes.Clear();
        var page = new StackPanel { Padding = new(24, 16, 24, 24) };

        switch (_frame.Selected)
        {
            case 0:
                // Highest importance first, with ties ordered by name.
                var outdated = Outdated.OrderByDescending(SoftwareUpdater.Importance).ThenBy(u => u.Name).ToList();
                if (outdated.Count == 0)
                    page.Children.Add(Ui.Empty("All your software is up to date", "Nice work. We'll show new versions here the next time you scan.", "\uE73E"));
                else
                {
                    // Singular or plural wording: 1 gives "1 update is", 3 gives "3 updates are".
                    page.Children.Add(Ui.Heading($"{outdated.Count} update{(outdated.Count == 1 ? " is" : "s are")}", " ready for you", "Keep your software updated for better speed, stability and security.", Ui.Orange));
                    page.Children.Add(Ui.Table(OutdatedTable(outdated)));
                }
                break;

            case 1:
                var current = (_current ?? Array.Empty<AppUpdate>()).OrderBy(u => u.Name).ToList();
                if (current.Count == 0)
                    page.Children.Add(Ui.Empty("No up-to-date apps found", "Apps from Windows Package Manager appear here when they are on the latest version.", "\uE73E"));
                else
                {
                    page.Children.Add(Ui.Heading($"{current.Count} app{(current.Count == 1 ? " is" : "s are")}", " up to date", "These apps already have the latest version.", Ui.Green));
                    page.Children.Add(Ui.Table(SimpleTable(current, "Current version", u => u.Installed)));
                }
                break;

            default:
                var skipped = Skipped.OrderBy(u => u.Name).ToList();
                if (skipped.Count == 0)
                    page.Children.Add(Ui.Empty("You haven't skipped or ignored any software", "Use the … menu on an outdated app to skip one version or ignore the app.", "\uE8D8"));
                else
                {
                    page.Children.Add(Ui.Heading($"{skipped.Count}", " skipped or ignored app" + (skipped.Count == 1 ? "" : "s"), "Bring an app back to see its updates again.", Ui.Muted));
                    page.Children.Add(Ui.Table(SimpleTable(skipped, "New version", u => u.Available, u =>
                    {
                        var restore = Ui.Pill("Restore");
                        // Both key forms are removed, so Restore undoes either a version skip or
                        // an app ignore for this entry, and Save redraws the tab.
                        restore.Click += (_, _) => { _skipped.Remove(u.Id); _skipped.Remove(u.Id + "@" + u.Available); Save(); };
                        return restore;
                    })));
                }
                break;
        }
        _frame.Body.Content = new ScrollViewer { Content = page };
        UpdateFooter();
    }

    StackPanel OutdatedTable(List<AppUpdate> list)
    {
        var panel = new StackPanel();
        // Starts checked to match the rows, which also start checked.
        var all = new CheckBox { MinWidth = 0, IsChecked = true };
        // The same column widths are passed for the header and every row so the cells line up.
        var header = Ui.Cols(32, 0, 150, 150, 130, 40);
        header.Children.Add(Ui.At(all, 0));
        header.Children.Add(Ui.At(Ui.HeadText("Software"), 1));
        header.Children.Add(Ui.At(Ui.HeadText("Current version"), 2));
        header.Children.Add(Ui.At(Ui.HeadText("New version"), 3));
        header.Children.Add(Ui.At(Ui.HeadText("Importance"), 4));
        panel.Children.Add(Ui.RowBorder(header, header: true));

        foreach (var u in list)
        {
            var box = new CheckBox { MinWidth = 0, IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            box.Checked += (_, _) => UpdateFooter();
            box.Unchecked += (_, _) => UpdateFooter();
            // If two entries share an id, the later box replaces the earlier one in the
            // dictionary.
            _boxes[u.Id] = box;

            var row = Ui.Cols(32, 0, 150, 150, 130, 40);
            row.Children.Add(Ui.At(box, 0));
            row.Children.Add(Ui.At(NameCell(u.Name), 1));
            row.Children.Add(Ui.At(Ui.Cell(Version(u.Installed)), 2));
            row.Children.Add(Ui.At(Ui.Cell(Version(u.Available), Ui.Green, bold: true), 3));
            row.Children.Add(Ui.At(Ui.Dots(SoftwareUpdater.Importance(u)), 4));
            var menu = new MenuFlyout();
            var skipOne = new MenuFlyoutItem { Text = "Skip version " + u.Available, Icon = new FontIcon { Glyph = "\uE893" } };
            // Save re-renders, so the row moves to the skipped tab at once.
            skipOne.Click += (_, _) => { _skipped.Add(u.Id + "@" + u.Available); Save(); };
            var ignore = new MenuFlyoutItem { Text = "Ignore this app", Icon = new FontIcon { Glyph = "\uE8D8" } };
            ignore.Click += (_, _) => { _skipped.Add(u.Id); Save(); };
            menu.Items.Add(skipOne);
            menu.Items.Add(ignore);
            row.Children.Add(Ui.At(Ui.MoreButton(menu), 5));
            panel.Children.Add(Ui.RowBorder(row));
        }
        // Pushes the header state to every row; setting IsChecked fires each row's Checked or
        // Unchecked handler, which refreshes the footer. Ticking rows one by one does not change
        // the header box.
        all.Click += (_, _) => { foreach (var b in _boxes.Values) b.IsChecked = all.IsChecked == true; };
        return panel;
    }

    /// <summary>
    /// Read-only table for the up-to-date and skipped tabs: value picks which version string to
    /// show, and action, when given, adds a button in a third column of each row.
    /// </summary>
    static StackPanel SimpleTable(List<AppUpdate> list, string col, Func<AppUpdate, string> value, Func<AppUpdate, Button> action = null)
    {
        var panel = new StackPanel();
        var header = Ui.Cols(0, 180, 110);
        header.Children.Add(Ui.At(Ui.HeadText("Software"), 0));
        header.Children.Add(Ui.At(Ui.HeadText(col), 1));
        panel.Children.Add(Ui.RowBorder(header, header: true));
        foreach (var u in list)
        {
            var row = Ui.Cols(0, 180, 110);
            row.Children.Add(Ui.At(NameCell(u.Name), 0));
            row.Children.Add(Ui.At(Ui.Cell(Version(value(u))), 1));
            if (action != null) row.Children.Add(Ui.At(action(u), 2));
            panel.Children.Add(Ui.RowBorder(row));
        }
        return panel;
    }

    /// <summary>Icon + name cell shared by the update tables.</summary>
    static StackPanel NameCell(string name)
    {
        var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        cell.Children.Add(Ui.AppIcon(name));
        cell.Children.Add(Ui.Cell(name, bold: true));
        return cell;
    }

    /// <summary>Winget versions are glued to the app name ("Google Chrome146.0.x"), so cut the name off.</summary>
    static string Version(string v)
    {
        // Missing versions and "Unknown" are shown as a dash.
        if (string.IsNullOrWhiteSpace(v) || v == "Unknown") return "—";
        int i = v.IndexOfAny("0123456789".ToCharArray());
        // The prefix is cut only if it is made of letters and spaces: "Name1.2" gives "1.2",
        // "v2-beta" gives "2-beta", and "1.2" (digit first, i = 0) is returned unchanged.
        return i > 0 && v[..i].All(c => char.IsLetter(c) || c == ' ') ? v[i..] : v;
    }

    void Save()
    {
        Ui.SaveSet(SkipKey, _skipped);
        // Reloading after saving makes the in-memory set match what was stored.
        _skipped = Ui.LoadSet(SkipKey);
        Render();
    }

    void UpdateFooter()
    {
        int selected = _boxes.Values.Count(b => b.IsChecked == true);
        // Empty until a scan has succeeded.
        string last = _lastScan == default ? "" : "Last scan: " + Ago(_lastScan);
        _frame.FooterText.Text =
            _frame.Selected == 0 ? $"{selected} selected\n{last}" : last;
        _update.IsEnabled = selected > 0 && !_busy;
        // With every box checked the label is "Update all"; with no boxes, 0 equals 0, so it also
        // reads "Update all" while disabled.
        _update.Content = selected == _boxes.Count ? "Update all" : "Update selected";
    }

    static string Ago(DateTime t)
    {
        // Minutes are truncated: 59 seconds gives "a few seconds ago", 90 seconds gives "1 minute
        // ago", and an hour or more shows the scan's day and time instead.
        int m = (int)(DateTime.Now - t).TotalMinutes;
        return m < 1 ? "a few seconds ago" : m < 60 ? $"{m} minute{(m == 1 ? "" : "s")} ago" : t.ToString("dd MMM, HH:mm");
    }

    async Task UpdateSelectedAsync()
    {
        // Takes only non-skipped outdated entries whose box is checked, so only rows drawn on the
        // outdated tab can be chosen.
        var todo = Outdated.Where(u => _boxes.TryGetValue(u.Id, out var box) && box.IsChecked == true).ToList();
        if (todo.Count == 0) return;
        // If the license check fails, the method returns before any state changes.
        if (!await LicenseGate.EnsureLicensedAsync()) return;
        _busy = true;
        _update.IsEnabled = false;
        _scan.IsEnabled = false;
        int ok = 0, n = 0;
        var failed = new List<string>();
        foreach (var u in todo)
        {
            // The progress view replaces the body before each update, and ++n makes the count
            // start at 1.
            _frame.Body.Content = Ui.Loading($"Updating {++n} of {todo.Count}: {u.Name}…");
            (bool good, _) = await SoftwareUpdater.UpdateAsync(u);
            if (good) ok++; else failed.Add(u.Name);
        }
        _busy = false;
        Notifier.Show("Software Updater", failed.Count == 0
            ? $"{ok} app{(ok == 1 ? "" : "s")} updated."
            : $"{ok} updated, {failed.Count} could not be updated: {string.Join(", ", failed.Take(3))}");
        // _busy was cleared first so this scan does not return early; the scan re-enables the
        // buttons and redraws the lists.
        await ScanAsync();
    }
}
