/*
 * Builds a content dialog that lists each running browser as a checked box and asks the user to
 * close them before cleaning. Each box is paired with its BrowserInfo in a shared list, and
 * Selected reads the boxes' current state on every call, so a caller can read it after the dialog
 * closes to learn which browsers to act on. Unchecking every box disables the primary button.
 */
using System.Collections.Generic;
using CleanSweep.Core.Engine;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CleanSweep.App.Views
{
    public sealed class BrowserCloseDialog : ContentDialog
    {
        /// <summary>
        /// Entries are added in the order of the running list given to the constructor, so Selected
        /// returns browsers in that same order.
        /// </summary>
        private readonly List<(CheckBox box, BrowserInfo info)> _boxes = new();

        public IReadOnlyList<BrowserInfo> Selected
        {
            // A new list is built on each read. It is empty when no box is checked or when no
            // browsers were passed in.
            get
            {
                var result = new List<BrowserInfo>();
                foreach (var b in _boxes)
                {
                    // IsChecked is nullable, so comparing with true treats a null state as not
                    // selected.
                    if (b.box.IsChecked == true)
                        result.Add(b.info);
                }
                return result;
            }
        }

        public BrowserCloseDialog(IReadOnlyList<BrowserInfo> running)
        {
            PrimaryButtonText = "Close all browsers";
            CloseButtonText = "Cancel";
            DefaultButton = ContentDialogButton.Primary;

            var root = new StackPanel
            {
                Width = 420,
                Spacing = 12,
            };

            root.Children.Add(new TextBlock
            {
                Text = "Please close running browsers",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            root.Children.Add(new TextBlock
            {
                Text = "To clean your browsers properly, please close them before " +
                       "continuing. Your open tabs come back the next time you open the browser.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Opacity = 0.8,
            });

            var boxes = new StackPanel { Spacing = 6, Margin = new Thickness(8, 6, 0, 0) };
            foreach (var b in running)
            {
                // Per-row chip + name
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                row.Children.Add(new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0x0B, 0x5B, 0xD3)),
                    Child = new FontIcon
                    {
                        Glyph = "\uE774",
                        FontSize = 13,
                        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandAccentBrush"],
                    },
                });
                row.Children.Add(new TextBlock { Text = b.Name, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });

                // Every box starts checked, so all running browsers are selected by default.
                var cb = new CheckBox
                {
                    IsChecked = true,
                    Content = row,
                    MinWidth = 0,
                };
                // Both handlers recount through Selected instead of keeping a counter, so the
                // primary button is enabled exactly while at least one box is checked.
                cb.Checked += (_, _) => IsPrimaryButtonEnabled = Selected.Count > 0;
                cb.Unchecked += (_, _) => IsPrimaryButtonEnabled = Selected.Count > 0;
                _boxes.Add((cb, b));
                boxes.Children.Add(cb);
            }
            root.Children.Add(boxes);

            Content = root;
        }
    }
}
