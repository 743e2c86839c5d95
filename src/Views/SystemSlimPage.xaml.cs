/*
 * Builds the optional-components page in code: a checkbox table filled from ViewModel.Rows by
 * PageKit.Mirror, and a footer with the Remove button, busy ring, headline and result text. Each
 * checkbox writes straight into its row's IsChecked. Remove hands the work to RemoveSelectedAsync
 * and shows either the text it returns or the message of any exception it throws. Loading starts
 * on each navigation to the page, and Sync keeps the headline, the ring and the Remove button's
 * enabled state in step with the view model.
 */
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CleanSweep.App.Views;

/// <summary>Optional Windows components that can go: tick, see the size, remove.</summary>
public sealed partial class SystemSlimPage : Page
{
    public SystemSlimViewModel ViewModel { get; } = new();

    private readonly TextBlock _headline = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _result = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressRing _busy = new() { Width = 20, Height = 20 };
    private readonly Button _remove = Ui.Pill("Remove selected", primary: true);

    public SystemSlimPage()
    {
        InitializeComponent();
        _remove.Click += async (_, _) =>
        {
            // The exception is caught and shown in the result text rather than left to escape the
            // event handler.
            try { _result.Text = await ViewModel.RemoveSelectedAsync(); }
            catch (Exception ex) { _result.Text = "Removal failed: " + ex.Message; }
        };

        // The columns match Row's: checkbox, component text, admin tag and size. The header labels
        // only the second and fourth.
        var head = Ui.Cols(32, 0, 70, 100);
        head.Children.Add(Ui.HeadText("Component").At(1));
        head.Children.Add(Ui.HeadText("Size", right: true).At(3));
        var rows = new StackPanel();
        PageKit.Mirror(ViewModel.Rows, rows, Row);
        var table = new StackPanel { Children = { Ui.RowBorder(head, header: true), rows } };

        var footer = new Grid { ColumnSpacing = 12 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The last footer column takes the remaining width, so long result text wraps there
        // instead of pushing the button and headline aside.
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.Children.Add(_remove);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _busy, _headline } }.At(1));
        footer.Children.Add(_result.At(2));

        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(Ui.Heading("System", " Slim", "Optional Windows components you may never use. Nothing is removed until you press Remove.", Ui.Green));
        root.Children.Add(Ui.Table(new ScrollViewer { Content = table }).At(0, 1));
        root.Children.Add(footer.At(0, 2));
        Content = root;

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
        // Remove is disabled while IsBusy is true, so another press is refused until the view
        // model clears it.
        _remove.IsEnabled = !ViewModel.IsBusy;
    }

    private static UIElement Row(SlimRow r)
    {
        var grid = Ui.Cols(32, 0, 70, 100);
        var box = new CheckBox { IsChecked = r.IsChecked, MinWidth = 0 };
        // Click fires only on user input. The value goes straight into the row object held in
        // ViewModel.Rows, where RemoveSelectedAsync can read it.
        box.Click += (_, _) => r.IsChecked = box.IsChecked == true;
        grid.Children.Add(box);
        var text = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new FontIcon { Glyph = r.Glyph, FontSize = 14 }, Ui.Cell(r.Name, bold: true) } },
                Ui.Cell(r.Description, Ui.Muted, wrap: true),
            },
        };
        // The amber suggestion line is added only when its text is non-empty.
        if (r.Suggestion.Length > 0) text.Children.Add(Ui.Cell(r.Suggestion, Ui.Amber, wrap: true));
        grid.Children.Add(text.At(1));
        if (r.RequiresAdmin) grid.Children.Add(Ui.Cell("Admin", Ui.Muted).At(2));
        var size = Ui.Cell(r.SizeText, bold: true);
        size.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(size.At(3));
        return Ui.RowBorder(grid);
    }
}
