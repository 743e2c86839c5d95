/*
 * Builds the home page in code: a heading, a card with the lifetime freed total and clean count, a
 * drive-usage card filled asynchronously, and a grid of tool tiles. The totals are read once, when
 * the page is constructed. The tiles do not navigate themselves; they call the static Navigate
 * hook with a ShellTab name, which the main window wires to its tab command. Drive probing runs on
 * the thread pool after Loaded. Its result or error replaces a progress ring in the drive card.
 */
using CleanSweep.App.ViewModels;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Scanners;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

/// <summary>The home page: drive usage, what has been freed so far, and the way into the main tools.</summary>
public sealed partial class DashboardPage : Page
{
    /// <summary>Selects a shell tab by its ShellTab name.</summary>
    public static Action<string>? Navigate;

    /// <summary>
    /// Holds a progress ring until LoadDrivesAsync replaces it with one bar per drive or with a
    /// message.
    /// </summary>
    private readonly StackPanel _drives = new() { Spacing = 14 };

    public DashboardPage()
    {
        InitializeComponent();
        var root = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
        root.Children.Add(Ui.Heading("Your PC", " at a glance", "How full your drives are, what CalviRa has freed so far, and the tools that keep it tidy.", Ui.Green));

        root.Children.Add(PageKit.Card(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = "Freed on this PC", Opacity = 0.75 },
                new TextBlock { Text = ByteFormatter.Format(App.Stats.LifetimeBytesFreed), FontSize = 32, FontWeight = FontWeights.Bold, Foreground = Ui.B(Ui.Green) },
                new TextBlock { Text = $"{App.Stats.LifetimeCleans:N0} cleans recorded", Opacity = 0.75 },
            },
        }));

        root.Children.Add(PageKit.Section("Drive usage"));
        _drives.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24 });
        root.Children.Add(PageKit.Card(_drives));

        root.Children.Add(PageKit.Section("Tools"));
        // The cells are a fixed 250 by 86 and wrap onto new rows as the page narrows.
        var tools = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 250, ItemHeight = 86 };
        // The tiles cover eight of the shell's tabs and pass the tab as its enum name, which the
        // main window parses back.
        foreach (var (tab, glyph, title, detail) in new[]
        {
            (ShellTab.QuickClean, "\uE74D", "Quick Clean", "Junk files and traces in one pass"),
            (ShellTab.HealthCheck, "\uE95E", "Health Check", "Score your PC and fix what's off"),
            (ShellTab.DeepClean, "\uE721", "Deep Clean", "Leftover temp and log files anywhere"),
            (ShellTab.LargeFiles, "\uE7C3", "Large Files", "The biggest files in your folders"),
            (ShellTab.Duplicates, "\uE8C8", "Duplicates", "Copies of the same file"),
            (ShellTab.StartupApps, "\uE7E8", "Startup Apps", "What launches when you sign in"),
            (ShellTab.SoftwareUpdater, "\uE895", "Software Updater", "Outdated apps on this PC"),
            (ShellTab.DriveOptimizer, "\uEDA2", "Drive Optimizer", "Defragment and trim your drives"),
        })
        {
            var tile = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(12),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 12,
                    Children =
                    {
                        new FontIcon { Glyph = glyph, FontSize = 22, Foreground = Ui.Res("BrandAccentBrush") },
                        new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock { Text = title, FontWeight = FontWeights.SemiBold },
                                new TextBlock { Text = detail, FontSize = 12.5, Opacity = 0.72, TextWrapping = TextWrapping.Wrap, MaxWidth = 170 },
                            },
                        },
                    },
                },
            };
            // If Navigate was never set, the null-conditional call makes the click do nothing.
            tile.Click += (_, _) => Navigate?.Invoke(tab.ToString());
            tools.Children.Add(tile);
        }
        root.Children.Add(tools);
        Content = new ScrollViewer { Content = root };
        // Loaded can fire again when the page re-enters the visual tree, and each time the drives
        // are probed anew.
        Loaded += async (_, _) => await LoadDrivesAsync();
    }

    private async Task LoadDrivesAsync()
    {
        DriveUsage[] drives;
        // The probe runs off the UI thread. Any exception replaces the ring with a message that
        // includes the exception text.
        try { drives = await Task.Run(DiskUsageProbe.ProbeFixedDrives); }
        catch (Exception ex)
        {
            _drives.Children.Clear();
            _drives.Children.Add(new TextBlock { Text = "Couldn't read your drives: " + ex.Message, TextWrapping = TextWrapping.Wrap });
            return;
        }
        // Clearing the panel removes the progress ring before the bars are added.
        _drives.Children.Clear();
        foreach (var d in drives) _drives.Children.Add(PageKit.DriveBar(d));
        // An empty probe result would otherwise leave the card blank, so a note is shown instead.
        if (drives.Length == 0) _drives.Children.Add(new TextBlock { Text = "No fixed drives found.", Opacity = 0.75 });
    }
}
