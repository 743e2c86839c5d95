/*
 * Lists the installed apps that can be uninstalled in a searchable, sortable table, with a second
 * tab for folders those apps leave behind, and runs uninstalls and leftover cleanup from here.
 * LoadAsync refreshes the app list and calls Render, which rebuilds the whole body for the
 * selected tab whenever the tab, the search text or the sort changes. Checkbox state lives in two
 * dictionaries, one keyed by app Id and one by leftover path, and UpdateFooter reads them to show
 * the selection count and size and to enable the action buttons. UninstallAsync gathers leftovers
 * into a list kept across reloads, and CleanLeftoversAsync moves the checked ones to the Recycle
 * Bin; both use _busy to block overlapping runs.
 */
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Management;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CleanSweep.App.Views;

public sealed partial class UninstallerPage : Page
{
    private readonly Ui.Frame _frame = new("Uninstaller");
    private readonly Button _uninstall = Ui.Pill("Uninstall selected", primary: true);
    private readonly Button _clean = Ui.Pill("Move to Recycle Bin", primary: true);
    private readonly Button _refresh = Ui.Pill("Refresh");
    private readonly TextBox _search = new() { PlaceholderText = "Search apps…", Width = 260 };
    /// <summary>
    /// App checkboxes keyed by app Id. They outlive renders, so selections survive search, sort and
    /// reload, and an entry is dropped only after an uninstall attempt on that app.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _boxes = [];
    /// <summary>
    /// Leftover checkboxes keyed by path. They are cleared and rebuilt on every leftovers render,
    /// which resets each box to checked.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _leftBoxes = [];
    private List<InstalledApp> _apps = [];
    /// <summary>
    /// Grows across uninstall batches and LoadAsync never clears it, so leftovers found earlier
    /// stay until they are cleaned or their folder disappears.
    /// </summary>
    private List<Leftover> _leftovers = [];
    /// <summary>
    /// Holds "name", "date" or "size"; Filtered treats any other value as name order.
    /// </summary>
    private string _sort = "name";
    /// <summary>
    /// True only while an uninstall batch or a leftover cleanup runs. The action methods return
    /// early and UpdateFooter keeps the buttons disabled while it is set.
    /// </summary>
    private bool _busy;

    public UninstallerPage()
    {
        InitializeComponent();
        _frame.AddTab("\uE71D", "All apps");
        _frame.AddTab("\uE74D", "Leftovers");
        _frame.TabChanged += _ => Render();
        _frame.FooterLeft.Children.Add(_search);
        _frame.FooterRight.Children.Add(_refresh);
        _frame.FooterRight.Children.Add(_uninstall);
        _frame.FooterRight.Children.Add(_clean);
        _search.TextChanged += (_, _) => Render();
        _refresh.Click += async (_, _) => await LoadAsync();
        // Passes only checked apps that are still in _apps, in _apps order, which can differ from
        // the order on screen.
        _uninstall.Click += async (_, _) => await UninstallAsync([.. _apps.Where(c => _boxes.TryGetValue(c.Id, out var b) && b.IsChecked == true)]);
        _clean.Click += async (_, _) => await CleanLeftoversAsync();
        Content = _frame.Root;
        Loaded += async (_, _) => await LoadAsync();
    }

    // ---------------------------------------------------------------- load

    private async Task LoadAsync()
    {
        _frame.Body.Content = Ui.Loading("Reading installed apps…");
        Ui.RefreshApps();
        var all = await Task.Run(() => Ui.Apps);
        // Apps that report they cannot be uninstalled are dropped here, so no other part of the
        // page sees them.
        _apps = [.. all.Where(a => a.CanUninstall)];
        Render();
    }

    private IEnumerable<InstalledApp> Filtered()
    {
        // Text that is empty after trimming matches every app; otherwise the text must appear in
        // the name or the publisher, ignoring case.
        var q = _search.Text.Trim();
        var s = _apps.Where(a => q.Length == 0
            || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase));
        return _sort switch
        {
            "size" => s.OrderByDescending(a => a.EstimatedBytes),
            "date" => s.OrderByDescending(a => a.InstallDate ?? DateTime.MinValue),
            _ => s.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase),
        };
    }

    // -------------------------------------------------------------- render

    private void Render()
    {
        _frame.SetTabText(0, $"All apps ({_apps.Count})");
        _frame.SetTabText(1, $"Leftovers ({_leftovers.Count})");
        // Tab 0 shows apps and tab 1 shows leftovers, and the footer controls swap so that only
        // the action for the visible tab appears.
        var onApps = _frame.Selected == 0;
        _uninstall.Visibility = onApps ? Visibility.Visible : Visibility.Collapsed;
        _search.Visibility = onApps ? Visibility.Visible : Visibility.Collapsed;
        _clean.Visibility = onApps ? Visibility.Collapsed : Visibility.Visible;

        var content = new StackPanel { Padding = new Thickness(24, 16, 24, 24) };
        if (onApps) RenderApps(content); else RenderLeftovers(content);

        // A new ScrollViewer is built on each call, so every render starts scrolled to the top.
        _frame.Body.Content = new ScrollViewer { Content = content };
        UpdateFooter();
    }

    private void RenderApps(StackPanel page)
    {
        page.Children.Add(Ui.Heading("Clear out", " apps you don't use",
            "Uninstall one or several apps at once. Each app's own uninstaller runs, then we find what it left behind.", Ui.Orange));

        var list = Filtered().ToList();
        if (list.Count == 0)
        {
            page.Children.Add(Ui.Empty("No apps match your search", "Try another name or publisher.", "\uE721"));
            return;
        }

        var table = new StackPanel();
        var head = Ui.Cols(32, 0, 130, 110, 100, 40);
        var all = new CheckBox { MinWidth = 0 };
        // Select-all touches only the rows that are filtered in right now. For example, if a
        // search matches 2 of 40 apps, only those 2 toggle, and checks on hidden apps stay as they
        // were.
        all.Click += (_, _) => { foreach (var a in list) if (_boxes.TryGetValue(a.Id, out var b)) b.IsChecked = all.IsChecked == true; };
        head.Children.Add(Ui.At(all, 0));
        head.Children.Add(Ui.At(SortHead("App", "name"), 1));
        head.Children.Add(Ui.At(SortHead("Installed", "date"), 2));
        head.Children.Add(Ui.At(SortHead("Size", "size"), 3));
        head.Children.Add(Ui.At(Ui.HeadText("Version"), 4));
        table.Children.Add(Ui.RowBorder(head, header: true));

        foreach (var a in list)
        {
            // Reusing the stored box keeps its checked state across renders, and its handlers are
            // attached only once, when it is created.
            if (!_boxes.TryGetValue(a.Id, out var box))
            {
                box = new CheckBox { MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
                box.Checked += (_, _) => UpdateFooter();
                box.Unchecked += (_, _) => UpdateFooter();
                _boxes[a.Id] = box;
            }
            (box.Parent as Panel)?.Children.Remove(box);

            var row = Ui.Cols(32, 0, 130, 110, 100, 40);
            row.Children.Add(Ui.At(box, 0));
            var ident = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            ident.Children.Add(Ui.Cell(a.Name, wrap: true));
            if (a.Publisher.Length > 0)
                ident.Children.Add(new TextBlock { Text = a.Publisher, FontSize = 11.5, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis });
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            line.Children.Add(Ui.AppIcon(a.Name, a.IconPath));
            line.Children.Add(ident);
            row.Children.Add(Ui.At(line, 1));
            row.Children.Add(Ui.At(Ui.Cell(a.InstallDate?.ToString("dd MMM yyyy") ?? "—"), 2));
            row.Children.Add(Ui.At(Ui.Cell(a.EstimatedBytes > 0 ? ByteFormatter.Format(a.EstimatedBytes) : "—"), 3));
            row.Children.Add(Ui.At(Ui.Cell(a.Version.Length > 0 ? a.Version : "—"), 4));

            var menu = new MenuFlyout();
            var un = new MenuFlyoutItem { Text = "Uninstall", Icon = new FontIcon { Glyph = "\uE74D" } };
            un.Click += async (_, _) => await UninstallAsync([a]);
            menu.Items.Add(un);
            // The folder item is offered only when a location is recorded and the folder exists at
            // render time.
            if (a.InstallLocation.Length > 0 && Directory.Exists(a.InstallLocation))
            {
                var open = new MenuFlyoutItem { Text = "Open install folder", Icon = new FontIcon { Glyph = "\uE838" } };
                // The quotes make a path with spaces reach Explorer as one argument. Any launch
                // error is swallowed.
                open.Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + a.InstallLocation + "\""); } catch { } };
                menu.Items.Add(open);
            }
            var web = new MenuFlyoutItem { Text = "Search online", Icon = new FontIcon { Glyph = "\uE721" } };
            // The app name is escaped so that spaces and symbols form a valid query string.
            web.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.bing.com/search?q=" + Uri.EscapeDataString(a.Name)));
            menu.Items.Add(web);
            row.Children.Add(Ui.At(Ui.MoreButton(menu), 5));
            table.Children.Add(Ui.RowBorder(row));
        }
        page.Children.Add(Ui.Table(table));
    }

    private Button SortHead(string text, string key)
    {
        // The arrow marks the active sort column. Clicking sets the key and rebuilds the page.
        var b = new Button { Content = text + (_sort == key ? " ▾" : ""), Padding = new Thickness(0), Background = Ui.B(Colors.Transparent), BorderThickness = new Thickness(0), Opacity = 0.7, FontSize = 12.5 };
        b.Click += (_, _) => { _sort = key; Render(); };
        return b;
    }

    private void RenderLeftovers(StackPanel page)
    {
        _leftBoxes.Clear();
        if (_leftovers.Count == 0)
        {
            page.Children.Add(Ui.Empty("No leftovers to clean", "After you uninstall an app, folders it left behind appear here.", "\uE74D"));
            return;
        }
        // The heading shows the total size of all leftovers, not just the checked ones.
        page.Children.Add(Ui.Heading(ByteFormatter.Format(_leftovers.Sum(l => l.Bytes)) ?? "", " left behind",
            "Folders the uninstalled apps did not remove. They go to the Recycle Bin, so you can restore them.", Ui.Orange));
        var table = new StackPanel();
        foreach (var l in _leftovers)
        {
            var box = new CheckBox { MinWidth = 0, IsChecked = true };
            box.Checked += (_, _) => UpdateFooter();
            box.Unchecked += (_, _) => UpdateFooter();
            _leftBoxes[l.Path] = box;
            var row = Ui.Cols(32, 0, 110, 100);
            row.Children.Add(Ui.At(box, 0));
            row.Children.Add(Ui.At(Ui.Cell(l.Path), 1));
            row.Children.Add(Ui.At(Ui.Cell(l.Why), 2));
            row.Children.Add(Ui.At(Ui.Cell(ByteFormatter.Format(l.Bytes)), 3));
            table.Children.Add(Ui.RowBorder(row));
        }
        page.Children.Add(Ui.Table(table));
    }

    // -------------------------------------------------------------- action

    private void UpdateFooter()
    {
        if (_frame.Selected == 0)
        {
            // Only boxes for apps still in _apps are counted, so boxes left over for apps no
            // longer listed are ignored.
            var sel = _apps.Where(a => _boxes.TryGetValue(a.Id, out var b) && b.IsChecked == true).ToList();
            _frame.FooterText.Text = sel.Count == 0 ? "" : $"{sel.Count} selected · {ByteFormatter.Format(sel.Sum(a => a.EstimatedBytes))}";
            _uninstall.IsEnabled = sel.Count > 0 && !_busy;
            return;
        }
        var s = _leftovers.Where(l => _leftBoxes.TryGetValue(l.Path, out var b) && b.IsChecked == true).ToList();
        _frame.FooterText.Text = s.Count == 0 ? "" : $"{s.Count} selected · {ByteFormatter.Format(s.Sum(l => l.Bytes))}";
        _clean.IsEnabled = s.Count > 0 && !_busy;
    }

    private async Task UninstallAsync(List<InstalledApp> apps)
    {
        // Nothing happens for an empty list or while another action is busy. After that, the
        // license check and then the confirmation dialog must both pass.
        if (apps.Count == 0 || _busy) return;
        if (!await Services.LicenseGate.EnsureLicensedAsync()) return;
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = apps.Count == 1 ? $"Uninstall {apps[0].Name}?" : $"Uninstall {apps.Count} apps?",
            Content = "Each app's own uninstaller opens in turn — follow its steps. Afterwards CalviRa looks for folders it left behind.",
            PrimaryButtonText = "Uninstall",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // The dialog defaults to Cancel, and any result other than the primary button stops here.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        _busy = true;
        // done counts successful runs, while count is the position shown in the progress text, for
        // example "Uninstalling 2 of 3".
        int done = 0, count = 0;
        // Each uninstaller is awaited before the next one starts, so the apps are handled one
        // after another.
        foreach (var app in apps)
        {
            _frame.Body.Content = Ui.Loading($"Uninstalling {++count} of {apps.Count}: {app.Name}… follow the uninstaller's window");
            var ok = await Uninstaller.RunAsync(app);
            if (ok)
            {
                done++;
                // Leftovers are looked for only after a successful run, on a worker thread. Paths
                // already in the list, compared ignoring case, are skipped, so a folder found for
                // two apps appears once.
                var found = await Task.Run(() => Uninstaller.FindLeftovers(app));
                foreach (var l in found)
                    if (!_leftovers.Any(x => x.Path.Equals(l.Path, StringComparison.OrdinalIgnoreCase))) _leftovers.Add(l);
            }
        }
        _busy = false;
        // Dropping the boxes means an app that is still installed after the reload comes back
        // unchecked.
        foreach (var a in apps) _boxes.Remove(a.Id);
        // The leftover count includes folders found in earlier batches, not only in this one.
        Services.Notifier.Show("Uninstaller", $"{done} of {apps.Count} app{(apps.Count == 1 ? "" : "s")} removed." +
            (_leftovers.Count > 0 ? $" {_leftovers.Count} leftover folder{(_leftovers.Count == 1 ? "" : "s")} found." : ""));
        await LoadAsync();
        // Once the reload is done, the page switches to the Leftovers tab if any leftovers exist.
        if (_leftovers.Count > 0) _frame.Select(1);
    }

    private async Task CleanLeftoversAsync()
    {
        var sel = _leftovers.Where(l => _leftBoxes.TryGetValue(l.Path, out var b) && b.IsChecked == true).ToList();
        // Stops a second click, or a click during an uninstall batch, from starting another run.
        if (sel.Count == 0 || _busy) return;
        if (!await Services.LicenseGate.EnsureLicensedAsync()) return;
        _busy = true;
        _frame.Body.Content = Ui.Loading("Moving leftovers to the Recycle Bin…");
        var (n, bytes) = await Task.Run(() => Uninstaller.RemoveLeftovers(sel));
        // Entries are removed when their folder no longer exists, not because they were selected.
        // A folder that failed to move stays listed, and any other folder that vanished also drops
        // out.
        _leftovers.RemoveAll(l => !Directory.Exists(l.Path));
        _busy = false;
        // Failures are recorded as selected minus moved, so 5 selected and 4 moved records 1.
        App.Stats.RecordClean("Uninstaller leftovers", bytes, n, sel.Count - n, recycled: true);
        ViewModels.QuickCleanViewModel.RaiseCleaned();
        Services.Notifier.Show("Leftovers removed", $"{n} folder{(n == 1 ? "" : "s")} ({ByteFormatter.Format(bytes)}) moved to the Recycle Bin.");
        // Rendering rebuilds the leftover boxes, so the remaining entries show as checked again.
        Render();
    }
}
