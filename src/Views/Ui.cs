/*
 * Provides the shared building blocks that pages assemble in code: fixed colors and brushes,
 * headings, grid-based tables, an impact-dots indicator, loading and empty states, buttons, and
 * the Frame layout with a title, tab strip, body and footer. A table is built from Cols for the
 * column layout, with each row wrapped by RowBorder and the whole stack framed by Table. The
 * installed-app list is read once into a static field and matched by name. AppIcon uses that match
 * to return a letter or glyph tile at once, and LoadIconAsync later swaps in the real icon from a
 * per-path cache. String sets are stored as one newline-joined setting through App.Database.
 */
namespace CleanSweep.App.Views;

using System.Linq;

/// Shared UI vocabulary — one set of brushes, headings, tables, pills and empty
/// states so every page reads as part of the same product.
internal static class Ui
{
    /// Runtime resource lookup returns `object`; every theme brush is a Brush.
    public static Microsoft.UI.Xaml.Media.Brush Res(string key)
        => (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Fixed accent colors used by callers and by Dots. All are fully opaque except Muted, whose
    /// alpha of 200 lets the background show through slightly.
    /// </summary>
    public static readonly Windows.UI.Color Orange = Windows.UI.Color.FromArgb(255, 255, 138, 61);
    public static readonly Windows.UI.Color Green  = Windows.UI.Color.FromArgb(255, 61, 220, 132);
    public static readonly Windows.UI.Color Amber  = Windows.UI.Color.FromArgb(255, 242, 182, 61);
    public static readonly Windows.UI.Color Muted  = Windows.UI.Color.FromArgb(200, 147, 163, 184);

    /// <summary>
    /// Creates a new SolidColorBrush on every call, so two elements given the same color never
    /// share a brush instance.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.SolidColorBrush B(Windows.UI.Color c) => new(c);

    /// Assigns Grid column (and optional row) fluently.
    public static Microsoft.UI.Xaml.FrameworkElement At(this Microsoft.UI.Xaml.FrameworkElement e, int col, int row = 0)
    {
        // Both attached properties are always set, so leaving out row puts the element in row 0
        // rather than keeping an earlier row. Returning the element lets the call sit inside
        // Children.Add.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(e, col);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(e, row);
        return e;
    }

    public static Microsoft.UI.Xaml.Controls.StackPanel Heading(string highlight, string rest, string sub, Windows.UI.Color color)
    {
        // The highlighted word and the rest are two Runs in one TextBlock, so they sit on one line
        // and wrap together. The subtitle below is dimmed to 75% opacity.
        var title = new Microsoft.UI.Xaml.Controls.TextBlock { FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.Bold, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = highlight, Foreground = B(color) });
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = rest });
        return new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 2,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 10),
            Children =
            {
                title,
                new Microsoft.UI.Xaml.Controls.TextBlock { Text = sub, Opacity = 0.75, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
            },
        };
    }

    /// Fixed + stretch columns. A 0 width means "*".
    public static Microsoft.UI.Xaml.Controls.Grid Cols(params double[] widths)
    {
        // ColumnSpacing adds 12 pixels between neighboring columns on top of their own widths.
        var g = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        foreach (var w in widths)
        {
            // Columns are added in argument order. For example, Cols(26, 0, 90) gives a 26-pixel
            // column, a star column that takes all the leftover width, and a 90-pixel column.
            // Several zeros share the leftover width equally, since each gets a star weight of 1.
            g.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            {
                Width = w == 0
                    ? new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star)
                    : new Microsoft.UI.Xaml.GridLength(w),
            });
        }
        return g;
    }

    /// <summary>
    /// Vertical padding is 8 for a header, 10 for a group row and 7 otherwise, and header wins when
    /// both flags are set. Non-header rows get a 1-pixel top divider, so a header followed by body
    /// rows draws a line between each pair and none above the header. Group rows take the card
    /// fill; all others stay transparent.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Border RowBorder(Microsoft.UI.Xaml.UIElement child, bool header = false, bool group = false)
        => new()
        {
            Padding = new Microsoft.UI.Xaml.Thickness(14, header ? 8 : group ? 10 : 7, 14, header ? 8 : group ? 10 : 7),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0, header ? 0 : 1, 0, 0),
            BorderBrush = Res("DividerStrokeColorDefaultBrush"),
            Background = group ? Res("CardBackgroundFillColorDefaultBrush") : B(Microsoft.UI.Colors.Transparent),
            Child = child,
        };

    /// CleanMyPC-style table column header.
    public static Microsoft.UI.Xaml.Controls.TextBlock HeadText(string s, bool right = false)
        => new()
        {
            Text = s,
            Opacity = 0.7,
            FontSize = 12.5,
            HorizontalAlignment = right ? Microsoft.UI.Xaml.HorizontalAlignment.Right : Microsoft.UI.Xaml.HorizontalAlignment.Left,
        };

    public static Microsoft.UI.Xaml.Controls.TextBlock Cell(string s, Windows.UI.Color? color = null, bool bold = false, bool wrap = false)
    {
        // The text either wraps or is cut with an ellipsis, never both, and bold means SemiBold
        // here.
        var t = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = s,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextTrimming = wrap ? Microsoft.UI.Xaml.TextTrimming.None : Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? Microsoft.UI.Xaml.TextWrapping.Wrap : Microsoft.UI.Xaml.TextWrapping.NoWrap,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        };
        // The pattern unwraps the nullable color only when one was passed. With no color,
        // Foreground stays unset and the theme's default text color applies.
        if (color is { } co) t.Foreground = B(co);
        return t;
    }

    /// <summary>
    /// Wraps the row stack in a rounded 1-pixel frame, and the rows' own top dividers draw the
    /// lines inside it.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Border Table(Microsoft.UI.Xaml.UIElement content)
        => new()
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            BorderBrush = Res("DividerStrokeColorDefaultBrush"),
            Child = content,
        };

    /// Three-dot impact indicator (CleanMyPC "CPU impact" style).
    public static Microsoft.UI.Xaml.Controls.StackPanel Dots(int level)
    {
        var p = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // Always draws three dots, and the first `level` of them are amber while the rest are
        // faint gray. Level 2 gives two amber dots and one gray, and level 0 or below leaves all
        // three gray.
        for (var i = 1; i <= 3; i++)
        {
            p.Children.Add(Dot(6, i <= level ? Amber : Windows.UI.Color.FromArgb(90, 160, 170, 190)));
        }
        // A level of 3 reads High, 2 reads Medium, and any other value reads Low. The label is
        // amber from level 2 upward and muted below that.
        p.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = level == 3 ? "High" : level == 2 ? "Medium" : "Low",
            Margin = new Microsoft.UI.Xaml.Thickness(6, 0, 0, 0),
            FontSize = 12.5,
            Foreground = level >= 2 ? B(Amber) : B(Muted),
        });
        return p;
    }

    /// <summary>
    /// A corner radius of half the size turns the square into a circle; for example, a size of 6
    /// gives a radius of 3.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.Border Dot(double size, Windows.UI.Color c)
        => new()
        {
            Width = size,
            Height = size,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(size / 2),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(c),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };

    /// <summary>
    /// Centers itself in whatever hosts it, with an active ring above a caption so a page can show
    /// progress while work runs.
    /// </summary>
    public static Microsoft.UI.Xaml.UIElement Loading(string text)
        => new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Children =
            {
                new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = true, Width = 56, Height = 56 },
                new Microsoft.UI.Xaml.Controls.TextBlock { Text = text, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center },
            },
        };

    /// Big centered "nothing here" state — wired controls never look dead when empty.
    public static Microsoft.UI.Xaml.UIElement Empty(string title, string detail, string glyph = "\uE73E")
        => new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 40, 0, 40),
            Children =
            {
                new Microsoft.UI.Xaml.Controls.Border
                {
                    // An 84-pixel square with radius 42 renders as a circle behind the glyph. The
                    // detail text is capped at 460 pixels wide and centered, so long explanations
                    // wrap into a compact block.
                    Width = 84, Height = 84,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(42),
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    Background = B(Windows.UI.Color.FromArgb(36, 11, 91, 211)),
                    Child = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = glyph, FontSize = 34, Foreground = Res("BrandAccentBrush") },
                },
                new Microsoft.UI.Xaml.Controls.TextBlock { Text = title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center },
                new Microsoft.UI.Xaml.Controls.TextBlock { Text = detail, Opacity = 0.7, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MaxWidth = 460 },
            },
        };

    public static Microsoft.UI.Xaml.Controls.Button Pill(string text, bool primary = false)
    {
        // The corner radius and padding are local values, so they still apply after a primary pill
        // swaps in the accent style below.
        var b = new Microsoft.UI.Xaml.Controls.Button { Content = text, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16), Padding = new Microsoft.UI.Xaml.Thickness(18, 7, 18, 7) };
        // Only primary pills get the app's AccentButtonStyle resource; other pills keep the
        // default button look.
        if (primary) b.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        return b;
    }

    /// <summary>
    /// The menu opens on click through the button's Flyout. The transparent background and zero
    /// border leave only the icon visible.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Button MoreButton(Microsoft.UI.Xaml.Controls.MenuFlyout menu)
        => new()
        {
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE712", FontSize = 14 },
            Padding = new Microsoft.UI.Xaml.Thickness(8, 4, 8, 4),
            Background = B(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Flyout = menu,
        };

    // --- Installed apps ---

    static System.Collections.Generic.IReadOnlyList<CleanSweep.Core.Management.InstalledApp>? _apps;

    /// <summary>
    /// The first read runs the scan and keeps the result in _apps, and later reads return that same
    /// list until RefreshApps clears it. A failed scan stores an empty list, so the scan is not
    /// retried before RefreshApps.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CleanSweep.Core.Management.InstalledApp> Apps
        => _apps ??= SafeApps();

    /// Force a fresh registry scan — e.g. right after installing something.
    public static void RefreshApps()
    {
        // Clearing the icon cache together with the list makes icons for rescanned apps decode
        // again on next use instead of reusing earlier results.
        _apps = null;
        IconCache.Clear();
    }

    static System.Collections.Generic.IReadOnlyList<CleanSweep.Core.Management.InstalledApp> SafeApps()
    {
        // Any exception from the listing becomes an empty list, so FindApp and AppIcon simply find
        // no match instead of failing.
        try { return CleanSweep.Core.Management.InstalledAppsService.ListApps(); }
        catch { return System.Array.Empty<CleanSweep.Core.Management.InstalledApp>(); }
    }

    public static CleanSweep.Core.Management.InstalledApp? FindApp(string name)
    {
        // Trim needs a non-null name. The three lookups below run in order, and the first hit
        // wins.
        var n = name.Trim();
        // The first lookup is an exact match that ignores case. The second strips trailing
        // ellipsis, dots and spaces from the query and takes an app whose name starts with what is
        // left; for example, "Paint…" becomes "Paint" and matches "Paint 3D". The third takes an
        // app whose name begins the query, and the length check keeps names of three characters or
        // fewer from matching.
        return Apps.FirstOrDefault(a => a.Name.Equals(n, System.StringComparison.OrdinalIgnoreCase))
            ?? Apps.FirstOrDefault(a => n.TrimEnd('…', '.', ' ') is { Length: > 0 } prefix && a.Name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            ?? Apps.FirstOrDefault(a => n.StartsWith(a.Name, System.StringComparison.OrdinalIgnoreCase) && a.Name.Length > 3);
    }

    /// Real installed-app icon, or the CalviRa glyph tile as fallback. Loaded
    /// lazily and cached — works for UWP app names ("Microsoft.Print3D…") too.
    public static Microsoft.UI.Xaml.FrameworkElement AppIcon(string name, string? iconPath = null, string fallbackGlyph = "")
    {
        // An explicit iconPath wins. Otherwise the matched app's path is used, and the path is
        // empty when nothing matches or the app has no icon path.
        var path = iconPath ?? FindApp(name)?.IconPath ?? "";
        // The host is returned with its placeholder tile at once. If LoadIconAsync finds an image
        // later, it replaces the host's children.
        var host = new Microsoft.UI.Xaml.Controls.Grid { Width = 26, Height = 26, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        // With no glyph, the tile shows the first character of the name in upper case, or "?" for
        // an empty name.
        host.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Background = B(Windows.UI.Color.FromArgb(40, 11, 91, 211)),
            Child = fallbackGlyph.Length > 0
                ? (Microsoft.UI.Xaml.FrameworkElement)new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = fallbackGlyph, FontSize = 13, Foreground = Res("BrandAccentBrush") }
                : new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 12,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                    Foreground = Res("BrandAccentBrush"),
                },
        });
        if (path.Length > 0)
        {
            // The task is discarded on purpose, and LoadIconAsync catches its own exceptions. A
            // bad path therefore just leaves the placeholder tile in place.
            _ = LoadIconAsync(host, path);
        }
        return host;
    }

    /// App icons never change during a session, so decode / extract each once.
    static readonly System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Media.ImageSource?>
        IconCache = new(System.StringComparer.OrdinalIgnoreCase);

    static async System.Threading.Tasks.Task LoadIconAsync(Microsoft.UI.Xaml.Controls.Grid host, string path)
    {
        try
        {
            // A cached path is served directly, including a cached null, which skips both decoding
            // and the file lookup.
            if (!IconCache.TryGetValue(path, out var icon))
            {
                // A .ico file is loaded straight from a URI, with decoding capped at 32 pixels
                // wide.
                if (path.EndsWith(".ico", System.StringComparison.OrdinalIgnoreCase))
                {
                    icon = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new System.Uri(path)) { DecodePixelWidth = 32 };
                }
                else
                {
                    // Any other path is opened as a StorageFile, and the single-item thumbnail the
                    // system provides for it is requested at 32 pixels.
                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                    using var thumb = await file.GetThumbnailAsync(Windows.Storage.FileProperties.ThumbnailMode.SingleItem, 32);
                    // A null thumbnail leaves icon null, and that null is still cached below.
                    if (thumb is not null)
                    {
                        var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                        await bmp.SetSourceAsync(thumb);
                        icon = bmp;
                    }
                }
                IconCache[path] = icon;   // cache the result (including "no icon")
            }
            if (icon is not null)
            {
                // Clearing removes the placeholder tile so the 24-pixel image sits alone in the
                // 26-pixel host.
                host.Children.Clear();
                host.Children.Add(new Microsoft.UI.Xaml.Controls.Image { Source = icon, Width = 24, Height = 24 });
            }
        }
        catch
        {
            // Any failure, such as a missing file or a path the Uri constructor rejects, records
            // null so the same path is not tried again.
            IconCache[path] = null;
        }
    }

    /// A newline-separated set stored as a single setting.
    public static System.Collections.Generic.HashSet<string> LoadSet(string key)
        => (App.Database.GetSetting(key) ?? "")
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// LoadSet splits the value on newlines to read it back. Empty strings disappear on reload, and
    /// entries that differ only in case collapse into one.
    /// </summary>
    public static void SaveSet(string key, System.Collections.Generic.IEnumerable<string> values)
        => App.Database.SetSetting(key, string.Join('\n', values));

    // --- Window frame shared by every section: title · tabs · content · buttons ---

    public sealed class Frame
    {
        /// <summary>
        /// Each entry pairs a tab's button with its label. The list position is the tab index used
        /// by Select, SetTabText and TabChanged.
        /// </summary>
        readonly System.Collections.Generic.List<(Microsoft.UI.Xaml.Controls.Button Btn, Microsoft.UI.Xaml.Controls.TextBlock Text)> _tabs = new();

        public Microsoft.UI.Xaml.Controls.Grid Root { get; }
        public Microsoft.UI.Xaml.Controls.StackPanel Tabs { get; }
        public Microsoft.UI.Xaml.Controls.ContentControl Body { get; }
        public Microsoft.UI.Xaml.Controls.StackPanel FooterLeft { get; }
        public Microsoft.UI.Xaml.Controls.StackPanel FooterRight { get; }
        public Microsoft.UI.Xaml.Controls.TextBlock FooterText { get; }
        /// <summary>
        /// Starts at 0, so the first added tab is painted as selected before any Select call, and
        /// TabChanged is not raised for that initial state.
        /// </summary>
        public int Selected { get; private set; }
        public event System.Action<int>? TabChanged;

        public Frame(string title)
        {
            Root = new Microsoft.UI.Xaml.Controls.Grid();
            Tabs = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 4,
                Margin = new Microsoft.UI.Xaml.Thickness(24, 0, 24, 0),
            };
            Body = new Microsoft.UI.Xaml.Controls.ContentControl
            {
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            };
            FooterLeft = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            FooterRight = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            FooterText = new Microsoft.UI.Xaml.Controls.TextBlock { TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, FontSize = 12.5 };

            // There are four rows: the title and tab strip size to their content, the third row
            // takes all remaining height for Body, and the footer sizes to content at the bottom.
            Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
            Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
            Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition());
            Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

            // Added without At, so the title sits in row 0, column 0 by default.
            Root.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = title,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Margin = new Microsoft.UI.Xaml.Thickness(24, 16, 24, 10),
            });
            var tabStrip = new Microsoft.UI.Xaml.Controls.Border
            {
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 1),
                BorderBrush = Ui.Res("DividerStrokeColorDefaultBrush"),
                Child = Tabs,
            };
            Root.Children.Add(Ui.At(tabStrip, 0, 1));
            Root.Children.Add(Ui.At(Body, 0, 2));

            var footer = new Microsoft.UI.Xaml.Controls.Grid
            {
                Padding = new Microsoft.UI.Xaml.Thickness(24, 12, 24, 12),
                ColumnSpacing = 14,
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 1, 0, 0),
                BorderBrush = Ui.Res("DividerStrokeColorDefaultBrush"),
            };
            // The left and right button panels size to their content, and FooterText fills the
            // middle star column. Its right alignment places the status text next to the
            // right-hand buttons.
            footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
            footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            // FooterLeft gets no At call and stays in column 0.
            footer.Children.Add(FooterLeft);
            footer.Children.Add(Ui.At(FooterText, 1));
            footer.Children.Add(Ui.At(FooterRight, 2));
            Root.Children.Add(Ui.At(footer, 0, 3));
        }

        public void AddTab(string glyph, string text)
        {
            // The index is read before the add, so the first tab's click handler selects 0, the
            // second selects 1, and so on.
            var i = _tabs.Count;
            var label = new Microsoft.UI.Xaml.Controls.TextBlock { Text = text, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            var b = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = new Microsoft.UI.Xaml.Controls.StackPanel
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    Spacing = 8,
                    Children = { new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = glyph, FontSize = 14 }, label },
                },
                Padding = new Microsoft.UI.Xaml.Thickness(14, 8, 14, 8),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8, 8, 0, 0),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1, 1, 1, 0),
            };
            b.Click += (_, _) => Select(i);
            _tabs.Add((b, label));
            Tabs.Children.Add(b);
            // Repainting here gives a new tab its correct look at once. While Selected is still 0,
            // the first tab shows as highlighted.
            Paint();
        }

        /// <summary>
        /// Changes only the label and keeps the glyph. The index must belong to a tab already
        /// added, or the list indexer throws.
        /// </summary>
        public void SetTabText(int index, string text) => _tabs[index].Text.Text = text;

        public void Select(int index)
        {
            // No check is made that the index changed, so selecting the current tab again still
            // repaints and raises TabChanged.
            Selected = index;
            Paint();
            // The event fires after Paint, so handlers see Selected updated and the new tab
            // already highlighted.
            TabChanged?.Invoke(index);
        }

        void Paint()
        {
            for (var i = 0; i < _tabs.Count; i++)
            {
                // The selected tab gets the card fill, an accent border and full opacity. The
                // other tabs are transparent, with a divider border and 75% opacity.
                var on = i == Selected;
                _tabs[i].Btn.Background = on ? Ui.Res("CardBackgroundFillColorDefaultBrush") : Ui.B(Microsoft.UI.Colors.Transparent);
                _tabs[i].Btn.BorderBrush = on ? Ui.Res("AccentFillColorDefaultBrush") : Ui.Res("DividerStrokeColorDefaultBrush");
                _tabs[i].Btn.Opacity = on ? 1 : 0.75;
            }
        }
    }
}
