/*
 * Scans for driver updates and shows the results as three tabs: outdated drivers, installed
 * drivers and ignored drivers. Scan results are kept in static fields, so a new instance of the
 * page redraws the cached results instead of scanning again. ScanAsync fills those fields, and
 * Render rebuilds the body for the selected tab through Grouped. Checkbox changes call
 * UpdateFooter, which enables the update button. Ignoring or restoring a driver edits a stored set
 * of titles and redraws the page. The update button does not install the checked drivers itself;
 * after a license check it opens the optional updates page in Windows Settings.
 */
using CleanSweep.App.Services;
using CleanSweep.Core.Management;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace CleanSweep.App.Views;

public sealed partial class DriverUpdaterPage : Page
{
    /// <summary>
    /// Storage key for the set of ignored driver titles, read and written through Ui.LoadSet and
    /// Ui.SaveSet.
    /// </summary>
    private const string SkipKey = "drvSkipped";

    /// <summary>
    /// Null means no scan has finished yet: Loaded then starts one, and Render draws nothing.
    /// </summary>
    private static IReadOnlyList<DriverUpdate>? _outdated;
    private static IReadOnlyList<InstalledDriver>? _current;
    /// <summary>
    /// Stays at default until the first scan, and while it does UpdateFooter leaves out the "Last
    /// scan" text.
    /// </summary>
    private static DateTime _lastScan;
    /// <summary>
    /// Message from a failed Windows Update query; while it is set, the outdated tab shows a
    /// connection error instead of a list.
    /// </summary>
    private static string? _error;

    private readonly Ui.Frame _frame = new("Driver Updater");
    private readonly Button _scan = Ui.Pill("Scan again");
    private readonly Button _update = Ui.Pill("Update selected", primary: true);
    private readonly Button _fix = Ui.Pill("Fix a problem");
    /// <summary>
    /// Maps each driver title to its checkbox on the outdated tab, and UpdateFooter counts the
    /// checked ones. The map is cleared on every Render, and because it is keyed by title, a later
    /// row with the same title replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _boxes = new();
    /// <summary>
    /// Titles the user chose to ignore, matched against DriverUpdate.Title by the Outdated and
    /// Skipped properties.
    /// </summary>
    private HashSet<string> _skipped = Ui.LoadSet(SkipKey);
    private bool _busy;

    public DriverUpdaterPage()
    {
        InitializeComponent();

        _frame.AddTab("\uE895", "Outdated drivers");
        _frame.AddTab("\uE930", "Up-to-date drivers");
        _frame.AddTab("\uE8D8", "Skipped & ignored");
        _frame.TabChanged += _ => Render();
        _frame.FooterLeft.Children.Add(_fix);
        _frame.FooterRight.Children.Add(_scan);
        _frame.FooterRight.Children.Add(_update);

        _fix.Click += async (_, _) =>
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:troubleshoot"));
        _scan.Click += async (_, _) => await ScanAsync();
        _update.Click += async (_, _) => await UpdateAsync();

        Content = _frame.Root;
        // Scans only when no cached result exists; when returning to the page, it redraws the
        // earlier scan.
        Loaded += async (_, _) =>
        {
            if (_outdated is null) await ScanAsync();
            else Render();
        };
    }

    private IEnumerable<DriverUpdate> Outdated =>
        (_outdated ?? Array.Empty<DriverUpdate>()).Where(d => !_skipped.Contains(d.Title));

    private IEnumerable<DriverUpdate> Skipped =>
        (_outdated ?? Array.Empty<DriverUpdate>()).Where(d => _skipped.Contains(d.Title));

    private async Task ScanAsync()
    {
        // Makes a click during a running scan return at once; the scan and update buttons are also
        // disabled until the scan ends.
        if (_busy) return;
        _busy = true;
        _scan.IsEnabled = false;
        _update.IsEnabled = false;
        _frame.Body.Content = Ui.Loading("Checking Windows Update for drivers… this can take a minute");

        // Reads installed drivers on the thread pool while Windows Update is queried. Any failure
        // becomes an empty list, so the installed tab then shows "No drivers found".
        var installedTask = Task.Run(() =>
        {
            try { return InstalledDrivers.List(); }
            catch { return Array.Empty<InstalledDriver>(); }
        });

        try
        {
            _outdated = await DriverUpdater.ListAsync();
            _error = null;
        }
        catch (Exception e)
        {
            // Set to an empty list rather than null, so Render still runs and can show the error.
            _outdated = Array.Empty<DriverUpdate>();
            _error = e.Message;
        }
        // Awaited only after the update query, so both lookups run at the same time.
        _current = await installedTask;
        _lastScan = DateTime.Now;

        // The update button is not re-enabled here: Render builds fresh unchecked boxes, so
        // UpdateFooter finds none checked and keeps it disabled.
        _busy = false;
        _scan.IsEnabled = true;
        Render();
    }

    // ---- rendering --------------------------------------------------------

    private void Render()
    {
        if (_outdated is null) return;

        _frame.SetTabText(0, $"Outdated drivers ({Outdated.Count()})");
        _frame.SetTabText(1, $"Up-to-date drivers ({_current?.Count ?? 0})");
        _frame.SetTabText(2, $"Skipped & ignored ({Skipped.Count()})");
        _update.Visibility = _frame.Selected == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Old checkboxes are dropped, so a tab switch, ignore or restore clears the current
        // selection.
        _boxes.Clear();
        var stack = new StackPanel { Padding = new Thickness(24, 16, 24, 24) };

        switch (_frame.Selected)
        {
            case 0:
                var outdated = Outdated.ToList();
                // A query error takes precedence over both the empty message and the list.
                if (_error is not null)
                    stack.Children.Add(Ui.Empty("Could not reach Windows Update",
                        "Check your internet connection and press Scan again.", "\uE7BA"));
                else if (outdated.Count == 0)
                    stack.Children.Add(Ui.Empty("Your drivers are up to date",
                        "Windows Update has no newer drivers for your hardware right now.", "\uE73E"));
                else
                {
                    // Adds the plural "s" only when the count isn't 1: 1 gives "1 driver", 3 gives
                    // "3 drivers".
                    stack.Children.Add(Ui.Heading($"{outdated.Count} driver{(outdated.Count == 1 ? "" : "s")}",
                        " to update", "Choose the drivers to update for fewer bugs and better security.", Ui.Orange));
                    stack.Children.Add(Ui.Table(Grouped(
                        outdated.Select(d => (group: InstalledDrivers.FriendlyClass(d.Class), item: (object)d)),
                        selectable: true)));
                }
                break;

            case 1:
                // Installed drivers are grouped by their raw Class, while updates are grouped by
                // InstalledDrivers.FriendlyClass.
                var current = _current ?? Array.Empty<InstalledDriver>();
                if (current.Count == 0)
                    stack.Children.Add(Ui.Empty("No drivers found",
                        "Press Scan again to read the drivers installed on this PC.", "\uE73E"));
                else
                {
                    stack.Children.Add(Ui.Heading("These drivers", " are up to date",
                        "Drivers currently in use on this PC.", Ui.Green));
                    stack.Children.Add(Ui.Table(Grouped(
                        current.Select(d => (group: d.Class, item: (object)d)), selectable: false)));
                }
                break;

            default:
                var skipped = Skipped.ToList();
                if (skipped.Count == 0)
                    stack.Children.Add(Ui.Empty("You haven't skipped or ignored any drivers",
                        "Use the … menu on an outdated driver to ignore it.", "\uE8D8"));
                else
                {
                    stack.Children.Add(Ui.Heading($"{skipped.Count}",
                        " ignored driver" + (skipped.Count == 1 ? "" : "s"),
                        "Restore a driver to see its update again.", Ui.Muted));
                    stack.Children.Add(Ui.Table(Grouped(
                        skipped.Select(d => (group: InstalledDrivers.FriendlyClass(d.Class), item: (object)d)),
                        selectable: false, restore: true)));
                }
                break;
        }

        _frame.Body.Content = new ScrollViewer { Content = stack };
        UpdateFooter();
    }

    /// <summary>
    /// Drivers grouped under a category row (Graphics adapters, Audio…) that
    /// collapses its drivers when tapped.
    /// </summary>
    private StackPanel Grouped(
        IEnumerable<(string group, object item)> items, bool selectable, bool restore = false)
    {
        var panel = new StackPanel();
        // Data rows below use the same column widths, so these headings line up with them.
        var header = Ui.Cols(32, 0, 160, 130, 90);
        header.Children.Add(Ui.At(Ui.HeadText("Drivers"), 1));
        // The outdated and ignored lists show provider and release date; the installed list shows
        // version and driver date.
        header.Children.Add(Ui.At(Ui.HeadText(selectable || restore ? "Provider" : "Version"), 2));
        header.Children.Add(Ui.At(Ui.HeadText(selectable || restore ? "Released" : "Driver date"), 3));
        panel.Children.Add(Ui.RowBorder(header, header: true));

        // Categories appear sorted by name, each followed by its own rows.
        foreach (var gr in items.GroupBy(i => i.group).OrderBy(g => g.Key))
        {
            var children = new StackPanel();
            // Holds only this category's checkboxes, so its select-all box sets just these rows.
            // Their Checked and Unchecked handlers then refresh the footer.
            var groupBoxes = new List<CheckBox>();

            // Category header: optional select-all, category, count, chevron.
            var bar = Ui.Cols(32, 0, 40);
            if (selectable)
            {
                var all = new CheckBox { MinWidth = 0 };
                all.Click += (_, _) =>
                {
                    // Every state other than checked, such as unchecked or indeterminate, clears
                    // the category's boxes.
                    foreach (var b in groupBoxes) b.IsChecked = all.IsChecked == true;
                };
                bar.Children.Add(Ui.At(all, 0));
            }
            bar.Children.Add(Ui.At(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new FontIcon { Glyph = InstalledDrivers.ClassGlyph(gr.Key), FontSize = 15 },
                    Ui.Cell($"{gr.Key} ({gr.Count()})", null, bold: true),
                },
            }, 1));

            var chevron = new FontIcon { Glyph = "\uE70E", FontSize = 11 };
            var toggle = new Button
            {
                Content = chevron,
                Background = Ui.B(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            toggle.Click += (_, _) =>
            {
                // Categories start expanded; each tap hides or shows the rows and swaps the
                // chevron glyph to match.
                children.Visibility = children.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible;
                chevron.Glyph = children.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D";
            };
            bar.Children.Add(Ui.At(toggle, 2));
            panel.Children.Add(Ui.RowBorder(bar, group: true));

            foreach (var (_, item) in gr)
            {
                var row = Ui.Cols(32, 0, 160, 130, 90);
                if (item is DriverUpdate d)
                {
                    if (selectable)
                    {
                        var box = new CheckBox { MinWidth = 0, IsChecked = false };
                        box.Checked += (_, _) => UpdateFooter();
                        box.Unchecked += (_, _) => UpdateFooter();
                        // Registering the box here is what lets UpdateFooter count it.
                        _boxes[d.Title] = box;
                        groupBoxes.Add(box);
                        row.Children.Add(Ui.At(box, 0));
                    }
                    row.Children.Add(Ui.At(Ui.Cell(d.Title), 1));
                    // An empty manufacturer or date is shown as an em dash.
                    row.Children.Add(Ui.At(Ui.Cell(d.Manufacturer.Length > 0 ? d.Manufacturer : "—"), 2));
                    row.Children.Add(Ui.At(Ui.Cell(d.Date.Length > 0 ? d.Date : "—",
                        selectable ? Ui.Orange : null), 3));

                    if (restore)
                    {
                        var restoreButton = Ui.Pill("Restore");
                        // Save redraws the page, so the driver moves back to the outdated tab and
                        // the tab counts change.
                        restoreButton.Click += (_, _) => { _skipped.Remove(d.Title); Save(); };
                        row.Children.Add(Ui.At(restoreButton, 4));
                    }
                    else
                    {
                        var flyout = new MenuFlyout();
                        var ignore = new MenuFlyoutItem
                        {
                            Text = "Ignore this driver",
                            Icon = new FontIcon { Glyph = "\uE8D8" },
                        };
                        // After Save redraws the page, the title filters this driver from the
                        // outdated tab into the ignored tab.
                        ignore.Click += (_, _) => { _skipped.Add(d.Title); Save(); };
                        flyout.Items.Add(ignore);
                        var more = Ui.MoreButton(flyout);
                        more.HorizontalAlignment = HorizontalAlignment.Right;
                        row.Children.Add(Ui.At(more, 4));
                    }
                }
                else if (item is InstalledDriver inst)
                {
                    row.Children.Add(Ui.At(Ui.Cell(inst.Device), 1));
                    row.Children.Add(Ui.At(Ui.Cell(inst.Version.Length > 0 ? inst.Version : "—"), 2));
                    // A missing date shows a dash; otherwise the format is day, short month, year.
                    row.Children.Add(Ui.At(Ui.Cell(inst.Date?.ToString("dd MMM yyyy") ?? "—"), 3));
                    row.Children.Add(Ui.At(new FontIcon
                        { Glyph = "\uE73E", FontSize = 13, Foreground = Ui.B(Ui.Green), HorizontalAlignment = HorizontalAlignment.Right }, 4));
                }
                children.Children.Add(Ui.RowBorder(row));
            }
            panel.Children.Add(children);
        }
        return panel;
    }

    private void Save()
    {
        // Writes the set, then reloads it so _skipped matches what was stored, then redraws every
        // tab and count.
        Ui.SaveSet(SkipKey, _skipped);
        _skipped = Ui.LoadSet(SkipKey);
        Render();
    }

    private void UpdateFooter()
    {
        var n = _boxes.Values.Count(b => b.IsChecked == true);
        // Rounds down to whole minutes: a scan 90 seconds ago gives 1.5, which shows "1 min ago",
        // and anything under 60 seconds shows "a few seconds ago". The text changes only when this
        // method runs again.
        var scanned = _lastScan == default ? "" :
            "Last scan: " + ((DateTime.Now - _lastScan).TotalMinutes < 1
                ? "a few seconds ago" : $"{(int)(DateTime.Now - _lastScan).TotalMinutes} min ago");
        // On the outdated tab, the selection count sits above the scan time; other tabs show only
        // the scan time.
        _frame.FooterText.Text = _frame.Selected == 0 ? $"{(n == 0 ? "Nothing selected" : $"{n} selected")}\n{scanned}" : scanned;
        // Needs at least one checked box and no running scan.
        _update.IsEnabled = n > 0 && !_busy;
    }

    // ---- actions ----------------------------------------------------------

    private async Task UpdateAsync()
    {
        // Stops without opening Settings when the license check returns false.
        if (!await LicenseGate.EnsureLicensedAsync(null)) return;
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri("ms-settings:windowsupdate-optionalupdates"));
    }
}
