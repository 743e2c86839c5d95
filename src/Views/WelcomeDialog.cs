/*
 * Builds a first-run dialog entirely in code, with three buttons and a centered stack of content.
 * The secondary button opens a web page but leaves the dialog open. The content shows a round logo
 * badge, a title, a tagline, a short description and a notice that scanning is free while cleaning
 * needs a license.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CleanSweep.App.Views;

/// <summary>
/// First-run welcome: brand, value, and a Buy/Activate call to action.
/// </summary>
public sealed class WelcomeDialog : ContentDialog
{
    public WelcomeDialog()
    {
        PrimaryButtonText = "Activate now";
        SecondaryButtonText = "Buy now";
        CloseButtonText = "Continue free";
        // Enter triggers the activate button.
        DefaultButton = ContentDialogButton.Primary;

        SecondaryButtonClick += async (_, e) =>
        {
            // Cancelling the close keeps the dialog open after the browser launches, so the user
            // can still activate or continue instead of the dialog returning Secondary.
            e.Cancel = true;
            try
            {
                // Any failure to launch the page is swallowed, and the dialog simply stays open.
                await Windows.System.Launcher.LaunchUriAsync(
                    new Uri("https://calvira.example/product/pc-optimizer/"));
            }
            catch { }
        };

        var stack = new StackPanel { Width = 420, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center };
        // The logo is looked up beside the application binaries rather than in the current working
        // directory.
        var logoPath = System.IO.Path.Combine(AppContext.BaseDirectory,
            "Assets", "Logo.png");
        // Each corner radius is half the width, which turns the borders into circles: a 92 px
        // gradient ring around a 62 px white disc that holds a 42 px image. A missing logo file
        // leaves the white disc empty.
        stack.Children.Add(new Border
        {
            Width = 92, Height = 92, CornerRadius = new CornerRadius(46),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Windows.UI.Color.FromArgb(255, 7, 26, 53), Offset = 0 },
                    new GradientStop { Color = Windows.UI.Color.FromArgb(255, 11, 91, 211), Offset = 1 },
                },
            },
            Child = new Border
            {
                Width = 62, Height = 62, CornerRadius = new CornerRadius(31),
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                Child = new Microsoft.UI.Xaml.Controls.Image
                {
                    Width = 42, Height = 42,
                    Source = System.IO.File.Exists(logoPath)
                        ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath))
                        : null,
                },
            },
        });
        stack.Children.Add(new TextBlock
        {
            Text = "CalviRa PC Optimizer", FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Faster · Cleaner · Safer", FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Ui.Green),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Clean junk, manage startup apps, optimize drives and keep Windows running smoothly.",
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Opacity = 0.85,
        });
        // An alpha of 38 out of 255, about 15 percent, gives the free-version notice a light red
        // tint.
        stack.Children.Add(new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(
                Windows.UI.Color.FromArgb(38, 255, 107, 107)),
            Child = new TextBlock
            {
                Text = "You are using the free version: scanning is free. Activate a license to clean and optimize.",
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            },
        });
        // Content is assigned once, after every child has been added.
        Content = stack;
    }
}
