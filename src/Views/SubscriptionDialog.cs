/*
 * Builds a license purchase and activation dialog entirely in code: a gradient header with the app
 * mark and a PRO badge, an optional scan-result callout, a benefits list, a button that opens the
 * store page, and a key entry box. The constructor lays out the controls and keeps the key box,
 * status text and progress ring in fields so that OnActivate can use them later. Pressing the
 * primary button validates the typed key through the license service while the dialog stays open.
 * Only a successful validation sets Activated and closes the dialog; a failure shows an error
 * message and leaves the dialog open for another try.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CleanSweep.App.Services;

namespace CleanSweep.App.Views;

/// <summary>Paywall with license-key entry as the primary purchase action.</summary>
public sealed class SubscriptionDialog : ContentDialog
{
    /// <summary>
    /// Blue is also the end stop of the header gradient; Teal colors the benefit icons.
    /// </summary>
    private static readonly global::Windows.UI.Color Blue = global::Windows.UI.Color.FromArgb(255, 11, 91, 211);
    private static readonly global::Windows.UI.Color Teal = global::Windows.UI.Color.FromArgb(255, 0, 167, 196);
    private static readonly global::Windows.UI.Color Green = Ui.Green;
    /// <summary>
    /// These three controls are created in the constructor and reused by OnActivate on every
    /// activation attempt.
    /// </summary>
    private readonly TextBox _key;
    private readonly TextBlock _status;
    private readonly ProgressRing _ring;

    /// <summary>
    /// Starts false and becomes true only after a key validates. Callers can read it once the
    /// dialog closes to tell an activation apart from a dismissal.
    /// </summary>
    public bool Activated { get; private set; }

    public SubscriptionDialog()
    {
        _key = new TextBox
        {
            PlaceholderText = "CMPC-XXXXX-XXXXX-…",
            FontFamily = new FontFamily("Consolas"),
            Header = "Already bought? Paste your license key",
        };
        // The status line starts collapsed and appears only after a failed validation, using the
        // app-level DangerBrush resource.
        _status = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["DangerBrush"],
            TextWrapping = TextWrapping.Wrap,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            FontSize = 12.5,
        };
        _ring = new ProgressRing { IsActive = false, Width = 18, Height = 18 };

        // There is no title because the gradient header grid supplies the heading.
        Title = null;
        PrimaryButtonText = "Activate";
        CloseButtonText = "Not now";
        DefaultButton = ContentDialogButton.Primary;
        // Zeroing the dialog's content padding lets the header gradient run to the edges; the body
        // panel adds its own padding back.
        Resources["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0);

        var root = new StackPanel { Width = 440 };

        // Header
        var header = new Grid
        {
            Padding = new Microsoft.UI.Xaml.Thickness(24, 22, 24, 22),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8, 8, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0, 0),
                EndPoint = new global::Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = global::Windows.UI.Color.FromArgb(255, 7, 26, 53), Offset = 0 },
                    new GradientStop { Color = Blue, Offset = 1 },
                }
            },
        };
        // The Auto column sizes to the 56-pixel mark, and the star column gives the header text
        // the remaining width.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnSpacing = 16;

        // Brand mark
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png");
        // If Logo.png is missing from the Assets folder under the app base directory, the image
        // source is null and the mark shows as an empty white tile.
        var mark = new Border
        {
            Width = 56, Height = 56, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Background = new SolidColorBrush(Colors.White),
            Child = new Image
            {
                Width = 40, Height = 40,
                Source = File.Exists(logoPath) ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath)) : null
            },
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        header.Children.Add(mark);

        var hText = new StackPanel { Spacing = 4, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        var badge = new Border
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2),
            Background = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0, 0.5), EndPoint = new global::Windows.Foundation.Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = global::Windows.UI.Color.FromArgb(255, 246, 163, 26), Offset = 0 },
                    new GradientStop { Color = global::Windows.UI.Color.FromArgb(255, 224, 112, 16), Offset = 1 },
                }
            },
            Child = new TextBlock { Text = "★ PRO", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White), CharacterSpacing = 60 },
        };
        hText.Children.Add(badge);
        hText.Children.Add(new TextBlock { Text = "Unlock one-click cleaning", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), TextWrapping = TextWrapping.Wrap });
        hText.Children.Add(new TextBlock { Text = "Scanning is free. Cleaning and optimizing need a CalviRa license.", FontSize = 12.5, Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(220, 255, 255, 255)), TextWrapping = TextWrapping.Wrap });
        // Puts the badge and headline stack in column 1, beside the mark in column 0.
        Grid.SetColumn(hText, 1);
        header.Children.Add(hText);

        root.Children.Add(header);

        var body = new StackPanel { Spacing = 14, Padding = new Microsoft.UI.Xaml.Thickness(24, 18, 24, 6) };

        // Scan result hook
        if (!string.IsNullOrEmpty(LicenseGate.FoundSummary))
        {
            var found = new Border
            {
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10), Padding = new Microsoft.UI.Xaml.Thickness(14, 10, 14, 10),
                Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(40, 61, 220, 132)),
                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(120, 61, 220, 132)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            };
            var fs = new StackPanel { Spacing = 2 };
            fs.Children.Add(new TextBlock { Text = "Your scan found", FontSize = 12, Opacity = 0.8 });
            fs.Children.Add(new TextBlock { Text = LicenseGate.FoundSummary, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Green) });
            fs.Children.Add(new TextBlock { Text = "ready to remove safely with PRO", FontSize = 12, Opacity = 0.8 });
            found.Child = fs;
            body.Children.Add(found);
        }

        // Benefits
        foreach (var (icon, text) in new[]
        {
            ("\uE74D", "Clean junk files, caches and traces in one click"),
            ("\uE945", "Deep Clean, System Slim and Drive Optimizer"),
            ("\uE823", "AutoClean on a schedule, plus support from real technicians"),
        })
        {
            var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new FontIcon { Glyph = icon, FontSize = 16, Foreground = new SolidColorBrush(Teal) });
            row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
            body.Children.Add(row);
        }

        // Primary — buy button, branded
        var buy = new Button
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, MinHeight = 44,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(22),
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["BuyNowButton"],
            Content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, Children =
            {
                new FontIcon { Glyph = "\uE7BF", FontSize = 16, Foreground = new SolidColorBrush(Colors.White) },
                new TextBlock { Text = "Buy license on calvira.example", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White) },
            } },
        };
        // Opens the product page in the system's default handler and leaves the dialog open. Any
        // exception from the launch is swallowed, so a failed launch does nothing visible.
        buy.Click += async (_, _) => { try { await global::Windows.System.Launcher.LaunchUriAsync(new Uri("https://calvira.example/product/pc-optimizer/")); } catch { } };
        body.Children.Add(buy);

        body.Children.Add(new Border { Height = 1, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0), Background = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"] });
        body.Children.Add(_key);

        // The ring and the status text sit side by side below the key box: the ring spins during
        // validation, and the text shows any error afterward.
        var statusRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        statusRow.Children.Add(_ring);
        statusRow.Children.Add(_status);
        body.Children.Add(statusRow);

        body.Children.Add(new TextBlock
        {
            Text = "Your key is in your order email and in My Account → Licenses on calvira.example.",
            FontSize = 11.5, Opacity = 0.7, TextWrapping = TextWrapping.Wrap
        });

        root.Children.Add(body);
        Content = root;

        // Activation goes through the dialog's primary button, not the buy button.
        PrimaryButtonClick += OnActivate;
    }

    private async void OnActivate(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral makes the dialog wait for this async handler. Setting Cancel to true first
        // keeps the dialog open unless validation succeeds.
        var deferral = args.GetDeferral();
        args.Cancel = true;
        // Hides any earlier error so a retry starts from a clean state. Disabling the primary
        // button blocks a second submission while one is still pending.
        _status.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        _ring.IsActive = true;
        IsPrimaryButtonEnabled = false;

        // The key text is passed exactly as typed; any trimming or format check is done by the
        // license service.
        bool ok = await LicenseService.Instance.ValidateLicenseAsync(_key.Text);

        _ring.IsActive = false;
        IsPrimaryButtonEnabled = true;

        // Activated is set and Cancel cleared before Hide, so the caller sees the activation as
        // soon as the dialog closes.
        if (ok) { Activated = true; args.Cancel = false; Hide(); }
        else
        {
            // Uses the service's LastError when it has one, and falls back to a generic
            // invalid-or-expired message when it is null.
            _status.Text = LicenseService.Instance.LastError ?? "Invalid or expired license key.";
            _status.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        // Completing the deferral releases the dialog on both paths, so it either closes or stays
        // open according to the final Cancel value.
        deferral.Complete();
    }
}
