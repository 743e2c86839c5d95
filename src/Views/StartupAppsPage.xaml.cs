/*
 * Builds the sign-in programs page in code: a filter box and Refresh button above a header row, a
 * list of rows that PageKit.Mirror fills from ViewModel.Rows, and a footer with a busy ring,
 * headline and error line. Typing writes ViewModel.Filter, and both Refresh and each navigation to
 * the page call LoadAsync. Each row's switch calls ToggleAsync and reloads on success. Each row's
 * Remove button asks for confirmation before calling RemoveAsync, and both actions put any
 * returned error into the one shared error line. Sync copies Headline and IsBusy into the footer
 * whenever the view model raises PropertyChanged.
 */
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CleanSweep.App.Views;

/// <summary>Programs that launch at sign-in: a filter, a per-row on/off switch and remove.</summary>
public sealed partial class StartupAppsPage : Page
{
    public StartupAppsViewModel ViewModel { get; } = new();

    private readonly TextBlock _headline = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _error = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("DangerBrush") };
    private readonly ProgressRing _busy = new() { Width = 20, Height = 20 };

    public StartupAppsPage()
    {
        InitializeComponent();
        var filter = new TextBox { PlaceholderText = "Filter by name or command…", Width = 280 };
        filter.TextChanged += (_, _) => ViewModel.Filter = filter.Text;
        var refresh = Ui.Pill("Refresh");
        refresh.Click += async (_, _) => await ViewModel.LoadAsync();

        // The widths 0, 200, 110, 70, 90 are the same ones Row passes to Ui.Cols, which keeps the
        // header cells over the matching data cells; a change to one list must be made in the
        // other.
        var head = Ui.Cols(0, 200, 110, 70, 90);
        head.Children.Add(Ui.HeadText("Program"));
        head.Children.Add(Ui.HeadText("Location").At(1));
        head.Children.Add(Ui.HeadText("Status").At(2));
        head.Children.Add(Ui.HeadText("On").At(3));
        var rows = new StackPanel();
        // Row is handed to Mirror as the builder for each item of ViewModel.Rows.
        PageKit.Mirror(ViewModel.Rows, rows, Row);
        var table = new StackPanel { Children = { Ui.RowBorder(head, header: true), rows } };

        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row has no Auto height, so it takes whatever space is left and the table's
        // ScrollViewer scrolls inside it while filter and footer stay put.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(Ui.Heading("Startup", " apps", "Fewer programs at sign-in means a faster start. Turning one off keeps it installed.", Ui.Orange));
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { filter, refresh } }.At(0, 1));
        root.Children.Add(Ui.Table(new ScrollViewer { Content = table }).At(0, 2));
        root.Children.Add(new StackPanel { Spacing = 4, Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _busy, _headline } }, _error } }.At(0, 3));
        Content = root;

        // Any property change, whatever its name, refreshes both the headline and the ring; the
        // direct call below sets them before the first event arrives.
        ViewModel.PropertyChanged += (_, _) => Sync();
        Sync();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The load is started without awaiting, so navigation is not held up, and it runs again on
        // every visit to the page.
        _ = ViewModel.LoadAsync();
    }

    private void Sync()
    {
        _headline.Text = ViewModel.Headline;
        _busy.IsActive = ViewModel.IsBusy;
    }

    private UIElement Row(StartupRow r)
    {
        var grid = Ui.Cols(0, 200, 110, 70, 90);
        grid.Children.Add(new StackPanel { Children = { Ui.Cell(r.Name, bold: true), Ui.Cell(r.Command, Ui.Muted) } });
        grid.Children.Add(Ui.Cell(r.Location, Ui.Muted).At(1));
        // The status text turns amber when the entry's target does not exist.
        grid.Children.Add(Ui.Cell(r.Status, r.Entry.TargetExists ? null : Ui.Amber).At(2));

        var toggle = new ToggleSwitch { IsOn = r.IsEnabled, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        toggle.Toggled += async (_, _) =>
        {
            // Setting IsOn back after a failure toggles again; that second event has nothing to do.
            if (toggle.IsOn == r.IsEnabled) return;
            // The switch's new position is what gets requested. On success the list is reloaded so
            // the rows show the new state. On failure the switch is set back, which raises Toggled
            // again and stops at the guard above.
            var (ok, error) = await ViewModel.ToggleAsync(r, toggle.IsOn);
            // An empty string clears an earlier message once a later action succeeds.
            _error.Text = error ?? "";
            if (ok) await ViewModel.LoadAsync();
            else toggle.IsOn = r.IsEnabled;
        };
        grid.Children.Add(toggle.At(3));

        var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
        remove.Click += async (_, _) =>
        {
            // Cancel is the default button, so pressing Enter in the dialog does not remove
            // anything.
            var confirm = new ContentDialog
            {
                Title = "Remove startup item",
                Content = $"Stop \"{r.Name}\" from launching at sign-in and remove its entry? The program stays installed.",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Only the primary button goes on; Cancel or any other way of closing the dialog
            // returns here.
            if (await MainWindow.ShowDialogAsync(confirm) != ContentDialogResult.Primary) return;
            // The success flag is ignored and, unlike the toggle, no reload follows here.
            var (_, error) = await ViewModel.RemoveAsync(r);
            _error.Text = error ?? "";
        };
        grid.Children.Add(remove.At(4));
        return Ui.RowBorder(grid);
    }
}
