/*
 * Builds the main window entirely in code: a NavigationView with one menu item per page tab,
 * footer items that run actions, a frame for the pages and the AutoClean side panel.
 * ShellViewModel owns the selected tab. Clicking a page item or a dashboard tile runs
 * SelectTabCommand, and the resulting PropertyChanged drives ShowTab, which navigates the frame
 * and moves the highlight. Footer items map to async actions that mostly open dialogs through the
 * static ShowDialogAsync, which other code also uses. With CloseToTray on, closing is cancelled
 * and the window hides behind a notification-area icon. The tray's menu and clicks are marshalled
 * back to the UI thread through the dispatcher.
 */
using System.ComponentModel;
using CleanSweep.App.Services;
using CleanSweep.App.ViewModels;
using CleanSweep.App.Views;
using CleanSweep.Core.Scheduling;
using CleanSweep.Core.Services;
using H.NotifyIcon.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App;

/// <summary>The shell: the page list and frame, the AutoClean side panel, the Message Center and the
/// dialogs. With CloseToTray on, closing hides it to a notification-area icon.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Database setting key; once it has any value, the welcome dialog is never offered again.
    /// </summary>
    private const string WelcomeKey = "WelcomeShown";

    /// <summary>
    /// The order of this array sets the menu order, independently of the enum's order. A ShellTab
    /// missing here would get no menu item, and ShowTab would then ignore it.
    /// </summary>
    private static readonly (ShellTab Tab, string Label, string Glyph, Type Page)[] Tabs =
    [
        (ShellTab.Dashboard, "Dashboard", "\uE80F", typeof(DashboardPage)),
        (ShellTab.HealthCheck, "Health Check", "\uE95E", typeof(HealthCheckPage)),
        (ShellTab.HealthWizard, "Health Wizard", "\uE945", typeof(HealthWizardPage)),
        (ShellTab.QuickClean, "Quick Clean", "\uE74D", typeof(QuickCleanPage)),
        (ShellTab.CustomClean, "Custom Clean", "\uE71C", typeof(CustomCleanPage)),
        (ShellTab.DeepClean, "Deep Clean", "\uE721", typeof(DeepCleanPage)),
        (ShellTab.LargeFiles, "Large Files", "\uE7C3", typeof(LargeFilesPage)),
        (ShellTab.Duplicates, "Duplicates", "\uE8C8", typeof(DuplicatesPage)),
        (ShellTab.Storage, "Storage", "\uEDA2", typeof(StoragePage)),
        (ShellTab.StorageAnalyzer, "Storage Analyzer", "\uE9D2", typeof(StorageAnalyzerPage)),
        (ShellTab.DriveOptimizer, "Drive Optimizer", "\uEC4A", typeof(DriveOptimizerPage)),
        (ShellTab.SystemSlim, "System Slim", "\uE7B8", typeof(SystemSlimPage)),
        (ShellTab.StartupApps, "Startup Apps", "\uE7E8", typeof(StartupAppsPage)),
        (ShellTab.Apps, "Programs", "\uE71D", typeof(AppsPage)),
        (ShellTab.Uninstaller, "Uninstaller", "\uE894", typeof(UninstallerPage)),
        (ShellTab.SoftwareUpdater, "Software Updater", "\uE895", typeof(SoftwareUpdaterPage)),
        (ShellTab.DriverUpdater, "Driver Updater", "\uE772", typeof(DriverUpdaterPage)),
        (ShellTab.Tweaks, "System Optimizer", "\uE90F", typeof(TweaksPage)),
    ];

    private readonly ShellViewModel _shell = new();
    private readonly NavigationView _nav = new()
    {
        PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
        IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
        IsSettingsVisible = false,
        OpenPaneLength = 230,
    };
    private readonly Frame _frame = new();
    /// <summary>
    /// Filled once in the constructor from Tabs. It finds the item to highlight for a tab, and
    /// OnItemInvoked scans it in reverse to find the tab for an item.
    /// </summary>
    private readonly Dictionary<ShellTab, NavigationViewItem> _tabItems = [];
    /// <summary>
    /// Footer items that run an action instead of selecting a page; OnItemInvoked checks this map
    /// first.
    /// </summary>
    private readonly Dictionary<NavigationViewItem, Func<Task>> _actions = [];
    /// <summary>
    /// Kept so UpdateLicenseItem can rewrite its label whenever the licence state may have changed.
    /// </summary>
    private readonly NavigationViewItem _licenseItem;
    /// <summary>
    /// Created on the first close-to-tray and reused afterwards; _trayIcon keeps the extracted Icon
    /// referenced while the tray uses only its handle.
    /// </summary>
    private TrayIconWithContextMenu? _tray;
    private System.Drawing.Icon? _trayIcon;
    /// <summary>
    /// Set only by the tray's Exit item, so that the Close call that follows passes through
    /// OnClosing instead of hiding the window again.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        Title = "CalviRa PC Optimizer";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1360, 860));
        // This runs before UpdateLicenseItem reads IsLicensed below, so a cached licence shows in
        // the footer label from the start.
        LicenseService.Instance.RestoreFromCache();

        foreach (var t in Tabs)
        {
            var item = new NavigationViewItem { Content = t.Label, Icon = new FontIcon { Glyph = t.Glyph } };
            _tabItems[t.Tab] = item;
            _nav.MenuItems.Add(item);
        }
        // This item does not show the dialog itself. The command flips IsMessageCenterOpen, and
        // OnShellChanged opens the dialog when it turns true.
        AddAction("\uEA8F", "Message Center", () => { _shell.OpenMessageCenterCommand.Execute(null); return Task.CompletedTask; });
        AddAction("\uE81C", "History", () => ShowDialogAsync(new HistoryDialog()));
        AddAction("\uED15", "Send feedback", () => ShowDialogAsync(new FeedbackDialog()));
        // The label starts empty; UpdateLicenseItem fills it two lines later.
        _licenseItem = AddAction("\uE8D7", "", OpenSubscriptionAsync);
        AddAction("\uE713", "Settings", () => ShowDialogAsync(new SettingsDialog(this)));
        UpdateLicenseItem();
        _nav.ItemInvoked += OnItemInvoked;

        var body = new Grid();
        // The first column takes the remaining width for the frame. The second is Auto, so it
        // sizes to the side panel's fixed 290 width.
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(_frame);
        body.Children.Add(SidePanel(_shell.SidePanel).At(1));
        _nav.Content = body;
        Content = _nav;
        ApplyTheme(App.Settings.Theme);

        // The subscription comes before ShowTab, and the initial tab is shown directly because no
        // change event fires for its starting value.
        _shell.PropertyChanged += OnShellChanged;
        // Dashboard tiles go through the same command as menu items, so every selection flows
        // through the view model.
        DashboardPage.Navigate = tab => _shell.SelectTabCommand.Execute(tab);
        ShowTab(_shell.SelectedTab);

        // This is a static event, so Closed detaches it to stop cleans from calling into a closed
        // window.
        QuickCleanViewModel.Cleaned += OnCleaned;
        BrowserCare.Watch();
        AppWindow.Closing += OnClosing;
        Closed += (_, _) =>
        {
            QuickCleanViewModel.Cleaned -= OnCleaned;
            _tray?.Dispose();
        };
        // The welcome waits for Loaded because ShowDialogAsync needs a XamlRoot and returns None
        // without one.
        _nav.Loaded += async (_, _) => await WelcomeAsync();
    }

    /// <summary>
    /// Only Light and Dark map explicitly; any other value follows the system theme.
    /// ShowDialogAsync copies this theme from the window content onto each dialog.
    /// </summary>
    public void ApplyTheme(AppTheme theme) => _nav.RequestedTheme = theme switch
    {
        AppTheme.Light => ElementTheme.Light,
        AppTheme.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>Shows a dialog over the main window, in its theme; None when no window is up.</summary>
    internal static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // If App.Main is null, its content is not a FrameworkElement, or there is no XamlRoot yet,
        // nothing is shown and None is returned. Callers then treat this as a cancel.
        if (App.Main?.Content is not FrameworkElement { XamlRoot: { } root } content) return ContentDialogResult.None;
        dialog.XamlRoot = root;
        // Copies the shell's requested theme so a dialog matches a theme chosen in Settings rather
        // than the system default.
        dialog.RequestedTheme = content.RequestedTheme;
        return await dialog.ShowAsync();
    }

    private NavigationViewItem AddAction(string glyph, string label, Func<Task> action)
    {
        // With SelectsOnInvoked off, clicking an action leaves the highlight on the current page's
        // item.
        var item = new NavigationViewItem { Content = label, Icon = new FontIcon { Glyph = glyph }, SelectsOnInvoked = false };
        _actions[item] = action;
        _nav.FooterMenuItems.Add(item);
        return item;
    }

    private async void OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer is not NavigationViewItem item) return;
        // A page item is matched by scanning _tabItems. It is selected by passing the enum name as
        // a string to the command, and the change comes back through OnShellChanged.
        if (_actions.TryGetValue(item, out var action)) await action();
        else foreach (var (tab, tabItem) in _tabItems)
            if (tabItem == item) _shell.SelectTabCommand.Execute(tab.ToString());
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The Message Center opens only when the flag becomes true. Resetting it to false after
        // the dialog raises another change, which the && check ignores.
        if (e.PropertyName == nameof(ShellViewModel.SelectedTab)) ShowTab(_shell.SelectedTab);
        else if (e.PropertyName == nameof(ShellViewModel.IsMessageCenterOpen) && _shell.IsMessageCenterOpen) _ = ShowMessageCenterAsync();
    }

    private void ShowTab(ShellTab tab)
    {
        // SelectTab also parses numbers, which may name no tab.
        if (!_tabItems.TryGetValue(tab, out var item)) return;
        // First cannot fail here, because _tabItems was built from the same Tabs array.
        var page = Tabs.First(t => t.Tab == tab).Page;
        // Skipping navigation to the page already shown keeps the frame from loading a fresh
        // instance of the same page.
        if (_frame.CurrentSourcePageType != page) _frame.Navigate(page);
        _nav.SelectedItem = item;
        // The label is refreshed on every tab switch, which picks up a licence activated from
        // inside a page.
        UpdateLicenseItem();
    }

    /// <summary>
    /// The refresh is queued on the dispatcher so it runs on the UI thread whichever thread raised
    /// Cleaned.
    /// </summary>
    private void OnCleaned() => DispatcherQueue.TryEnqueue(_shell.SidePanel.Refresh);

    private async Task ShowMessageCenterAsync()
    {
        var list = new StackPanel { Spacing = 12, Width = 420 };
        // The placeholder text is shown only when there are no release notes.
        if (!_shell.HasReleaseNotes)
            list.Children.Add(new TextBlock { Text = _shell.MessageCenterEmptyText, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        foreach (var note in _shell.ReleaseNotes)
            list.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = $"{note.Title} · {note.Version} · {note.Date:dd MMM yyyy}", FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = note.Body, Opacity = 0.8, TextWrapping = TextWrapping.Wrap },
                },
            });
        await ShowDialogAsync(new ContentDialog { Title = "Message Center", Content = new ScrollViewer { Content = list, MaxHeight = 420 }, CloseButtonText = "Close" });
        // The flag is cleared after the dialog closes so the next open command raises a change
        // again.
        _shell.IsMessageCenterOpen = false;
    }

    /// <summary>The subscription dialog when unlicensed; the plan in Settings → About when licensed.</summary>
    private async Task OpenSubscriptionAsync()
    {
        // When licensed, Settings opens on its "About" page; otherwise the gate shows the
        // subscription dialog. Either path may change the licence, so the label is refreshed
        // afterwards.
        if (LicenseService.Instance.IsLicensed) await ShowDialogAsync(new SettingsDialog(this, "About"));
        else await LicenseGate.EnsureLicensedAsync();
        UpdateLicenseItem();
    }

    private void UpdateLicenseItem() => _licenseItem.Content = LicenseService.Instance.IsLicensed ? "PRO licence" : "Activate PRO";

    /// <summary>The first run shows the welcome once; "Activate now" goes on to the subscription dialog.</summary>
    private async Task WelcomeAsync()
    {
        if (App.Database.GetSetting(WelcomeKey) is not null) return;
        // The key is written before any dialog, so the welcome counts as shown even for a licensed
        // user or when the dialog is dismissed.
        App.Database.SetSetting(WelcomeKey, "1");
        if (LicenseService.Instance.IsLicensed) return;
        // Only the primary button moves on to the subscription flow.
        if (await ShowDialogAsync(new WelcomeDialog()) == ContentDialogResult.Primary) await OpenSubscriptionAsync();
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The window closes normally when exiting from the tray's Exit item or when CloseToTray is
        // off. Otherwise the close is cancelled and the window hides.
        if (_exiting || !App.Settings.CloseToTray) return;
        args.Cancel = true;
        if (_tray is null)
        {
            // The icon's id follows the exe's path, as Windows ties it to that; its events come on its own thread.
            _trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            // If ExtractAssociatedIcon returned null, the tray gets a zero handle.
            _tray = new TrayIconWithContextMenu()
            {
                Icon = _trayIcon?.Handle ?? 0,
                ToolTip = Title,
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("Open CalviRa", (_, _) => DispatcherQueue.TryEnqueue(RestoreFromTray)),
                        new PopupMenuItem("Exit", (_, _) => DispatcherQueue.TryEnqueue(() => { _exiting = true; Close(); })),
                    },
                },
            };
            _tray.MessageWindow.MouseEventReceived += (_, e) =>
            {
                // A left click on the icon restores the window, the same as the Open item.
                if (e.MouseEvent == MouseEvent.IconLeftMouseUp) DispatcherQueue.TryEnqueue(RestoreFromTray);
            };
            _tray.Create();
        }
        else _tray.Show();
        AppWindow.Hide();
    }

    private void RestoreFromTray()
    {
        // The tray is hidden while the window is visible, so only one of the two is ever on
        // screen.
        _tray?.Hide();
        AppWindow.Show();
        Activate();
    }

    /// <summary>The AutoClean schedule editor and the lifetime figures, kept in step with the view model.</summary>
    private static Border SidePanel(SidePanelViewModel vm)
    {
        // The panel is built once. Control handlers write changes into the view model, and Sync
        // pulls every value back out after any property change.
        var value = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Ui.B(Ui.Green) };
        var unit = new TextBlock { FontSize = 16, Margin = new Thickness(6, 0, 0, 6), VerticalAlignment = VerticalAlignment.Bottom };
        var cleans = new TextBlock { FontSize = 12.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };

        var enabled = new ToggleSwitch { Header = "Clean on a schedule", IsOn = vm.AutoCleanEnabled };
        enabled.Toggled += (_, _) => vm.AutoCleanEnabled = enabled.IsOn;
        var trigger = new ComboBox { Header = "Runs", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var t in vm.Triggers) trigger.Items.Add(t == ScheduleTrigger.AtLogon ? "At sign-in" : t.ToString());
        // The >= 0 guard matters because Sync can set SelectedIndex to -1 when the value is not in
        // the list, and indexing Triggers with -1 would throw.
        trigger.SelectionChanged += (_, _) => { if (trigger.SelectedIndex >= 0) vm.Trigger = vm.Triggers[trigger.SelectedIndex]; };
        var day = new ComboBox { Header = "Day", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var d in vm.Days) day.Items.Add(d.ToString());
        day.SelectionChanged += (_, _) => { if (day.SelectedIndex >= 0) vm.DayOfWeek = vm.Days[day.SelectedIndex]; };
        var dayOfMonth = new NumberBox { Header = "Day of the month", Minimum = 1, Maximum = 31, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        // NaN arrives when the box is cleared and is ignored, so the view model keeps its last
        // day. A fractional entry is truncated: 12.7 becomes 12.
        dayOfMonth.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) vm.DayOfMonth = (int)e.NewValue; };
        var time = new TimePicker { Header = "Time", MinuteIncrement = 1 };
        time.TimeChanged += (_, e) => vm.TimeOfDay = e.NewTime;
        var deep = new ToggleSwitch { Header = "Include Deep Clean" };
        deep.Toggled += (_, _) => vm.IncludeDeepClean = deep.IsOn;
        var next = new TextBlock { FontSize = 12.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };

        // Setting a control here fires its change handler whenever the value differs, and that
        // handler writes the same value back into the view model.
        void Sync()
        {
            value.Text = vm.LifetimeValue;
            unit.Text = vm.LifetimeUnit;
            cleans.Text = vm.CleansDisplay;
            enabled.IsOn = vm.AutoCleanEnabled;
            trigger.SelectedIndex = IndexOf(vm.Triggers, vm.Trigger);
            day.SelectedIndex = IndexOf(vm.Days, vm.DayOfWeek);
            // The weekday picker shows only for Weekly and the day-of-month box only for Monthly,
            // and both also need ShowDayPicker.
            day.Visibility = vm.ShowDayPicker && vm.Trigger == ScheduleTrigger.Weekly ? Visibility.Visible : Visibility.Collapsed;
            dayOfMonth.Value = vm.DayOfMonth;
            dayOfMonth.Visibility = vm.ShowDayPicker && vm.Trigger == ScheduleTrigger.Monthly ? Visibility.Visible : Visibility.Collapsed;
            time.Time = vm.TimeOfDay;
            time.Visibility = vm.ShowTimePicker ? Visibility.Visible : Visibility.Collapsed;
            deep.IsOn = vm.IncludeDeepClean;
            next.Text = vm.NextRunDescription;
        }
        Sync();
        // Any property change, whatever its name, re-runs the whole Sync.
        vm.PropertyChanged += (_, _) => Sync();

        return new Border
        {
            Width = 290,
            Padding = new Thickness(18),
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = Ui.Res("DividerStrokeColorDefaultBrush"),
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = "Freed on this PC", FontWeight = FontWeights.SemiBold },
                        new StackPanel { Orientation = Orientation.Horizontal, Children = { value, unit } },
                        cleans,
                        new Border { Height = 1, Background = Ui.Res("DividerStrokeColorDefaultBrush") },
                        new TextBlock { Text = "AutoClean", FontWeight = FontWeights.SemiBold },
                        enabled, trigger, day, dayOfMonth, time, deep, next,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Returns -1 when the value is absent, which clears the ComboBox selection.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, T value)
    {
        for (var i = 0; i < list.Count; i++)
            if (EqualityComparer<T>.Default.Equals(list[i], value)) return i;
        return -1;
    }
}
