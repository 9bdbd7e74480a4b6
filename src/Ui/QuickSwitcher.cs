using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nova.Models;
namespace Nova.Ui;
/// <summary>
/// Command palette. One box, searched together: the screens, and every channel and film in the
/// playlist. Enter goes there, Esc or a click away gets out.
/// </summary>
public sealed class QuickSwitcher : Window
{
    /// <summary>
    /// Only one palette exists at a time; Toggle reads this to close the open one, and Closed
    /// clears it so the next Toggle builds a fresh window.
    /// </summary>
    private static QuickSwitcher? _open;
    private readonly TextBox _box = new() {Tag = "Jump to a channel, film, show or screen…", FontSize = 17,
                                           Height = 48, Padding = new Thickness(44, 0, 12, 0)};
    private readonly ListBox _list = new() {MaxHeight = 440, Margin = new Thickness(0, 10, 0, 0)};
    private List<Entry> _commands = [];

    public static void Toggle()
    {
        if (_open is not null) { _open.Close(); return; }
        new QuickSwitcher().Show();
    }

    private QuickSwitcher()
    {
        _open = this;
        var main = Application.Current.MainWindow!;
        Owner = main;
        // Chrome-less and transparent, then sized to the MAIN window rather than the whole
        // monitor, so it stays uncluttered on a wide second monitor too.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        FontFamily = (FontFamily)FindResource("Nova.Sans");
        Foreground = (Brush)FindResource("Nova.Text");
        UiScale.Prepare(this);

        var b = main.WindowState == WindowState.Maximized
                ? UiScale.ScreenOf(main)
                : new Rect(main.Left, main.Top, main.ActualWidth, main.ActualHeight);
        // Borderless fullscreen owns the whole monitor, so cover the main window's screen.
        if (main.WindowStyle == WindowStyle.None && main.WindowState == WindowState.Maximized)
            b = UiScale.ScreenOf(main, whole: true);
        // The palette covers the whole area worked out above, so the dimmed backdrop lies over the
        // app and takes any click outside the box.
        Left = b.Left; Top = b.Top; Width = b.Width; Height = b.Height;
        _list.ItemContainerStyle = (Style)FindResource("Nova.ListItem");
        _list.ItemTemplate = BuildTemplate();

        // One row: the search glyph as a leading icon INSIDE the field, the hint in the footer.
        var box = new Grid();
        box.Children.Add(_box);
        box.Children.Add(new TextBlock {Text = G.Search, Style = (Style)FindResource("Nova.Icon"), FontSize = 17,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(15, 0, 0, 0), IsHitTestVisible = false});

        var panel = new StackPanel();
        panel.Children.Add(box);
        panel.Children.Add(_list);
        panel.Children.Add(new TextBlock
        {
            Text = "↑ ↓ to choose, Enter to open, Esc to close",
            Style = (Style)FindResource("Nova.Dim"), Margin = new Thickness(4, 10, 0, 0),
        });

        var palette = new Border
        {
            Width = 680, VerticalAlignment = VerticalAlignment.Top,
            // Centred horizontally over the app window and sitting high over its top.
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, Math.Max(60, b.Height * 0.14), 0, 0),
            Background = (Brush)FindResource("Nova.Surface"), BorderBrush = (Brush)FindResource("Nova.Border"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14),
            Child = panel,
            // A floating box needs to read as floating, or the dim backdrop behind it looks like a mistake.
            Effect = new System.Windows.Media.Effects.DropShadowEffect {BlurRadius = 50, ShadowDepth = 0, Opacity = 0.7},
        };
        // Marking the press handled stops it bubbling up to the window's own MouseDown, which
        // closes the palette on any click on the backdrop.
        palette.MouseDown += (_, e) => e.Handled = true;   // a click INSIDE it must not land on the backdrop and close it
        UiScale.Bind(palette);
        Content = palette;

        // Click anywhere outside, or switch away, and it goes rather than lingering over the app.
        MouseDown += (_, _) => Close();
        // Deactivated can fire while the window is still being shown, before Loaded, so closing is
        // held back until it is loaded or the palette would vanish as it opens.
        Deactivated += (_, _) => { if (IsLoaded) Close(); };
        Closed += (_, _) => _open = null;

        _commands = Commands();
        _box.TextChanged += (_, _) => Refresh();
        _box.PreviewKeyDown += OnKey;
        _list.MouseLeftButtonUp += (_, _) => Go(_list.SelectedItem as Entry);
        // Focus and the first list wait until the window is loaded, so the box can take keyboard
        // focus and the empty-query list shows at once.
        Loaded += (_, _) => { _box.Focus(); Refresh(); };
    }

    private DataTemplate BuildTemplate()
    {
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        dock.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "bd";
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(Border.PaddingProperty, new Thickness(12, 9, 12, 9));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);

        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetValue(FrameworkElement.StyleProperty, FindResource("Nova.Icon"));
        icon.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Glyph"));
        icon.SetValue(FrameworkElement.WidthProperty, 30.0);
        icon.SetValue(DockPanel.DockProperty, Dock.Left);

        var sub = new FrameworkElementFactory(typeof(TextBlock));
        sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Sub"));
        sub.SetValue(DockPanel.DockProperty, Dock.Right);
        sub.SetValue(TextBlock.ForegroundProperty, FindResource("Nova.TextDim"));
        sub.SetValue(TextBlock.FontSizeProperty, 12.5);
        sub.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
        label.SetValue(TextBlock.FontFamilyProperty, FindResource("Nova.Display"));
        label.SetValue(TextBlock.FontSizeProperty, 15.5);
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        dock.AppendChild(icon);
        // Sub is docked right before the label is added, so the label fills what is left and trims
        // with an ellipsis before it pushes the sub-text out.
        dock.AppendChild(sub);
        dock.AppendChild(label);
        bd.AppendChild(dock);

        var template = new DataTemplate { VisualTree = bd };
        var trigger = new DataTrigger
        {
            Binding = new System.Windows.Data.Binding("IsSelected")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) },
            Value = true,
        };
        // The row's border is named "bd" so this setter can target it and show the selected row
        // with a filled background.
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, FindResource("Nova.Surface3"), "bd"));
        template.Triggers.Add(trigger);
        return template;
    }

    /// <summary>The app's own screens and one-shot actions. Channels and films are added by searching.</summary>
    private static List<Entry> Commands()
    {
        var mw = MainWindow.Instance;
        return
        [
            new("Home", "Screen", G.Tv, () => mw.GoSection("home")),
            new("Live TV", "Screen", G.Tv, () => mw.GoSection("live")),
            new("Movies", "Screen", G.Movie, () => mw.GoSection("movies")),
            new("Series", "Screen", G.Series, () => mw.GoSection("series")),
            new("TV guide", "Screen", G.Guide, () => mw.GoSection("guide")),
            new("Multi-view", "Screen", "\uE80A", () => mw.GoSection("multiview")),
            new("Recordings", "Screen", "\uE7C8", () => mw.GoSection("recordings")),
            new("Search", "Screen", G.Search, () => mw.GoSection("search")),
            new("Settings", "Screen", G.Settings, () => mw.GoSection("settings")),
            new("Switch playlist", "Screen", G.Swap, () => mw.GoSection("playlists")),
            new("Reload playlist", "Action", G.Refresh, () => App.State.Refresh()),
            new("Full screen", "Action", G.FullScreen, () => mw.SetFullscreen(!mw.IsFullscreen)),
        ];
    }

    private void Refresh()
    {
        var q = _box.Text.Trim();
        var s = App.State;
        List<Entry> results = [];
        if (q.Length == 0)
        {
            // With no query the palette lists the first nine commands and up to six recents, with
            // no ranking or overall cap.
            results.AddRange(_commands.Take(9));
            foreach (var r in s.Recents().Take(6))
            {
                // A recent whose Kind does not parse is looked up among live channels. If the
                // playlist no longer holds it, the stored recent is turned into a channel so it
                // can still be opened.
                var ch = s.ChannelsFor(Enum.TryParse<ContentKind>(r.Kind, out var k) ? k : ContentKind.LIVE)
                         .FirstOrDefault(c => c.Id == r.ChannelId) ?? r.ToChannel();
                results.Add(new Entry(ch.Name, "Recently watched", G.History,
                    () => MainWindow.Instance.OpenContent(ch)));
            }
        }
        else
        {
            // The records are copied with a fresh Rank; screens and actions that score 0 drop out,
            // so a typed query shows only those that match.
            var scored = _commands.Select(c => c with { Rank = Score(c.Title, q) })
                                  .Where(c => c.Rank > 0);
            results.AddRange(scored);

            // Playlist channels and films. Capped overall so a one-letter query stays usable;
            // the screens themselves are where you browse properly.
            var playlist = s.Content;
            if (playlist is not null)
            {
                var guide = s.Guide;    // read ONCE off the playlist, not once per channel
                void Add(IEnumerable<Channel> list, string kind)
                {
                    foreach (var c in list)
                    {
                        // Channels in excluded groups never appear, even on an exact name or
                        // number match.
                        if (s.IsExcluded(c.Group)) continue;
                        var rank = Score(c.Name, q);
                        // Live rows carry the channel NUMBER, and typing that number switches
                        // straight to the channel. The number only earns its rank on an exact
                        // hit, which sits below a real name match.
                        if (rank == 0 && c.IsLive && q.All(char.IsDigit) && c.Number.ToString() == q)
                            rank = 95;
                        if (rank == 0) continue;
                        // Live rows say what is ON, which is what anyone choosing a channel
                        // actually wants to know, not which list it came from.
                        string sub;
                        if (!c.IsLive) sub = kind;
                        else
                        {
                            // Only live rows ask the guide, since a film or series row shows its
                            // kind instead.
                            var now = Data.EpgRepository.NowNext(guide, c.EpgId).Now?.Title;
                            // The channel number leads either way; the group fills in when the
                            // guide has nothing on now for this channel.
                            sub = now is not null ? $"{c.Number}  {now}" : $"{c.Number}  {c.Group}";
                        }
                        // Each row's action captures this local, so it opens the channel it was
                        // built for.
                        var channel = c;
                        results.Add(new Entry(c.Name, sub,
                            c.Kind == ContentKind.LIVE ? G.Tv : c.Kind == ContentKind.MOVIE ? G.Movie : G.Series,
                            () => MainWindow.Instance.OpenContent(channel), rank));
                    }
                }
                Add(playlist.Live, "Live");
                Add(playlist.Movies, "Movie");
                Add(playlist.Series, "Series");
            }
            // Best match first, then the shorter, simpler name. Capped so it stays a palette,
            // not a second list of every episode of every show.
            results = [.. results.OrderByDescending(r => r.Rank).ThenBy(r => r.Title.Length).Take(60)];
        }

        _list.ItemsSource = results;
        // The first row is selected whenever there is one, so Enter works straight after typing;
        // with no rows Enter does nothing, because Go ignores null.
        if (results.Count > 0) _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Ranked matching rather than "contains", because in a playlist of 20,000 names one
    /// substring hit set is not a list anyone can use: typing 'News' would give 400 rows.
    /// Exact and prefix hits rank first, then a word's start, then the words' initials,
    /// then any substring.
    /// </summary>
    private static int Score(string name, string q)
    {
        // Each test is only reached when the stronger ones failed, so a name gets the highest
        // score it earns. Every test ignores case under the current culture.
        if (name.Equals(q, StringComparison.CurrentCultureIgnoreCase)) return 100;
        if (name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)) return 90;

        // Empty pieces are dropped here, so every word has at least one character and w[0] below
        // cannot fail.
        string[] words = name.Split(new[] {' ', '-', '_', '.', '|', ':', '(', ')'}, StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => w.StartsWith(q, StringComparison.CurrentCultureIgnoreCase))) return 70;

        // The first letter of each WORD, with numbers kept whole, so abbreviations people
        // actually use line up.
        var firsts = string.Concat(words.Select(w => char.IsDigit(w[0]) ? w : w[0].ToString()));
        // A one-letter query would hit almost every name's initials, so initials count only from
        // two letters up. "Sky Sports 2" gives initials "SS2", matched by "ss" or "ss2".
        if (q.Length >= 2 && firsts.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)) return 60;

        // Last, because it is the loosest: a film whose genre is "Mystery" would otherwise
        // outrank the show actually called that.
        if (name.Contains(q, StringComparison.CurrentCultureIgnoreCase)) return 40;
        // Zero means no match, and callers drop such rows.
        return 0;
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Escape:
                Close(); e.Handled = true; break;
            case System.Windows.Input.Key.Down:
                // Down stops on the last row. On an empty list the index computes to -1, which
                // clears the selection.
                _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; break;
            case System.Windows.Input.Key.Up:
                // Up stops at the first row.
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                _list.ScrollIntoView(_list.SelectedItem); e.Handled = true; break;
            case System.Windows.Input.Key.Enter:
                Go(_list.SelectedItem as Entry); e.Handled = true; break;
        }
    }

    private void Go(Entry? entry)
    {
        if (entry is null) return;
        Close();
        // Deferred past this quick handler so closing the palette cannot fight the navigation it triggers.
        Application.Current.Dispatcher.BeginInvoke(entry.Go);
    }

    private sealed record Entry(string Title, string Sub, string Glyph, Action Go, int Rank = 0);
}
