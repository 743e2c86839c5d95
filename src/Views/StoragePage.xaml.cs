/*
 * Builds the read-only storage view in code: a drive list and a folder table, each filled by
 * PageKit.Mirror from the view model's Drives and Folders collections, under a Refresh button,
 * busy ring and headline. LoadAsync runs on Refresh and each time the page is navigated to, and
 * Sync copies Headline and IsBusy whenever PropertyChanged fires.
 */
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CleanSweep.App.Views;

/// <summary>The Storage tab: a bar per drive and the heaviest well-known folders. Only measures.</summary>
public sealed partial class StoragePage : Page
{
    public StorageViewModel ViewModel { get; } = new();

    private readonly TextBlock _headline = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressRing _busy = new() { Width = 20, Height = 20 };

    public StoragePage()
    {
        InitializeComponent();
        var refresh = Ui.Pill("Refresh");
        refresh.Click += async (_, _) => await ViewModel.LoadAsync();

        var drives = new StackPanel { Spacing = 14 };
        // Drive rows use PageKit's shared DriveBar builder, and folder rows use the local Folder
        // method.
        PageKit.Mirror(ViewModel.Drives, drives, PageKit.DriveBar);
        var folders = new StackPanel();
        PageKit.Mirror(ViewModel.Folders, folders, Folder);

        var root = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
        root.Children.Add(Ui.Heading("Storage", " at a glance", "How full your drives are, and which folders take the most room.", Ui.Orange));
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { refresh, _busy, _headline } });
        root.Children.Add(PageKit.Section("Drives"));
        root.Children.Add(PageKit.Card(drives));
        root.Children.Add(PageKit.Section("Heaviest folders"));
        root.Children.Add(Ui.Table(folders));
        // The whole stack scrolls as one, heading included, rather than only the table scrolling.
        Content = new ScrollViewer { Content = root };

        ViewModel.PropertyChanged += (_, _) => Sync();
        Sync();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _ = ViewModel.LoadAsync();
    }

    private void Sync()
    {
        _headline.Text = ViewModel.Headline;
        _busy.IsActive = ViewModel.IsBusy;
    }

    private static UIElement Folder(FolderUsageRow f)
    {
        var grid = Ui.Cols(0, 200, 90);
        grid.Children.Add(new StackPanel { Children = { Ui.Cell(f.Label, bold: true), Ui.Cell(f.Path, Ui.Muted) } });
        // BarFraction is read against a maximum of 1, so a value of 0.25 fills a quarter of the
        // bar.
        grid.Children.Add(new ProgressBar { Maximum = 1, Value = f.BarFraction, VerticalAlignment = VerticalAlignment.Center }.At(1));
        var size = Ui.Cell(f.SizeText, bold: true);
        size.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(size.At(2));
        return Ui.RowBorder(grid);
    }
}
