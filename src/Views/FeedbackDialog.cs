/*
 * Builds a dialog where the user picks a feedback category from three radio buttons and types a
 * message, then opens the user's mail app with a pre-filled message. The chosen category is kept
 * in a field that each radio's Checked handler overwrites. It is read only when the primary button
 * is clicked, together with the text box contents, the OS version and the lifetime bytes freed
 * from App.Stats, to build a mailto URI for the system launcher.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

/// <summary>
/// In-app feedback: composes an email to the support inbox (never sent without the
/// user pressing Send in their own mail app) with optional diagnostics.
/// </summary>
public sealed class FeedbackDialog : ContentDialog
{
    private const string SupportAddress = "support@mail.example";

    /// <summary>
    /// Must match one of the labels exactly, because that match decides which radio button starts
    /// checked.
    /// </summary>
    private string _category = "Suggestion";
    private readonly TextBox _body = new()
    {
        AcceptsReturn = true,
        Height = 120,
        PlaceholderText = "Tell us what happened, or what you'd like to see.",
    };

    public FeedbackDialog()
    {
        Title = "Send feedback";
        PrimaryButtonText = "Open in mail app";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;

        var panel = new StackPanel { Spacing = 14, Width = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = "Nothing is sent automatically — this opens your mail app with the message pre-filled.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            FontSize = 12.5,
        });

        var categories = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Each label is both the radio's visible text and the category written into the subject
        // line.
        foreach (var (label, glyph) in new[] { ("Suggestion", "\uEA80"), ("Bug report", "\uE7BA"), ("Other", "\uE897") })
        {
            var radio = new RadioButton
            {
                GroupName = "Feedback",
                IsChecked = label == _category,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon { Glyph = glyph, FontSize = 16 },
                        new TextBlock { Text = label },
                    },
                },
            };
            // Each lambda captures its own iteration's label, so every button writes its own
            // category rather than the last one.
            radio.Checked += (_, _) => _category = label;
            categories.Children.Add(radio);
        }
        panel.Children.Add(categories);
        panel.Children.Add(_body);
        Content = panel;

        // The handler takes no deferral, so the dialog closes without waiting for the mail app
        // launch.
        PrimaryButtonClick += OnSend;
    }

    private async void OnSend(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // EscapeDataString percent-encodes spaces, newlines, '&' and '?', so "Bug report" is sent
        // as "Bug%20report" and no text can break the mailto query.
        var subject = Uri.EscapeDataString($"CalviRa {_category}");
        var version = "1.0";
        var mailBody = Uri.EscapeDataString(
            $"{_body.Text}\n\n---\nCalviRa {version}\nWindows {Environment.OSVersion.Version}\n" +
            $"Lifetime freed: {CleanSweep.Core.Formatting.ByteFormatter.Format(App.Stats.LifetimeBytesFreed)}");

        await Windows.System.Launcher.LaunchUriAsync(new Uri($"mailto:{SupportAddress}?subject={subject}&body={mailBody}"));
    }
}
