/*
 * Shows up to four live channels at once in a grid, each tile with its own VLC player, and unmutes
 * only the one the viewer picked. The constructor builds the header and four tiles, then puts back
 * the channel ids saved in settings. OnShown lays out the visible tiles and starts them, and
 * OnHidden stops them. Arrange rebuilds the grid from Visible(), and Refresh builds each tile's
 * overlay. Start and StopTile share a per-tile token, so a superseded start gives up, and a
 * per-tile task chain, so native stops run one after another off the UI thread. The fields
 * _layout, _active and _solo are shared by key handling, clicks and UpdateAudio.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibVLCSharp.Shared;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Nova.Views;

/// <summary>One group of channels, several pictures and one sound.
/// Clicking a picture picks the one that is heard. One player per tile,
/// each with its own connection to the provider.</summary>
public sealed class MultiViewView : UserControl, INavView, IDisposable
{
    private AppState S => App.State;
    public string RailKey => "multiview";

    private readonly Grid _grid = new();
    /// <summary>
    /// All four tiles always exist; _layout only decides how many of them are placed in the grid.
    /// </summary>
    private readonly Tile[] _tiles = new Tile[4];
    /// <summary>
    /// Either 2 or 4, set only by the two layout chips; Visible() takes this many tiles from the
    /// front.
    /// </summary>
    private int _layout = 4;
    /// <summary>
    /// Index of the tile meant to be heard. UpdateAudio unmutes it only while it lies inside the
    /// layout and holds a channel.
    /// </summary>
    private int _active;
    /// <summary>
    /// Index of the tile shown alone after a double-click; null means the normal mosaic.
    /// </summary>
    private int? _solo;

    private readonly RadioButton _two, _four;

    public MultiViewView()
    {
        Background = (Brush)FindResource("Nova.Bg");
        var dock = new DockPanel();

        var head = new DockPanel { Margin = new Thickness(28, 20, 24, 14) };
        var title = new TextBlock { Text = "Multi-view", Style = (Style)FindResource("Nova.Title"), FontSize = 30 };
        _two = new RadioButton { Style = (Style)FindResource("Nova.Chip"), Content = "2 pictures", GroupName = "mv", Margin = new Thickness(0, 0, 6, 0) };
        _four = new RadioButton { Style = (Style)FindResource("Nova.Chip"), Content = "4 pictures", GroupName = "mv", Margin = new Thickness(0) };
        // Setting IsChecked at the end of the constructor fires this before the view is loaded, so
        // SetLayout then only updates state.
        _two.Checked += (_, _) => SetLayout(2);
        _four.Checked += (_, _) => SetLayout(4);
        var layout = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        layout.Children.Add(new TextBlock { Text = "Click a picture to hear it. Each one uses its own connection to your provider.", Style = (Style)FindResource("Nova.Dim"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) });
        layout.Children.Add(_two);
        layout.Children.Add(_four);
        DockPanel.SetDock(layout, Dock.Right);
        head.Children.Add(layout);
        head.Children.Add(title);
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);

        _grid.Margin = new Thickness(24, 0, 24, 24);
        dock.Children.Add(_grid);
        Content = dock;

        for (var i = 0; i < 4; i++) _tiles[i] = BuildTile(i);

        // restore the mosaic the viewer left
        var restored = S.MultiView.Select(id => S.ChannelsFor(ContentKind.LIVE).FirstOrDefault(c => c.Id == id))
            .OfType<Channel>().ToList();
        // At most four channels are restored. Ids missing from the live list were already dropped,
        // so the saved channels fill the first slots in order.
        for (var i = 0; i < restored.Count && i < 4; i++) _tiles[i].Channel = restored[i];
        // Worked: no restored channels gives 4, one or two give 2, three or four give 4.
        _layout = restored.Count > 2 ? 4 : restored.Count == 0 ? 4 : 2;
        (_layout == 2 ? _two : _four).IsChecked = true;
    }

    public void OnShown()
    {
        // Arrange must come first: Start waits for the host's native window, which exists only
        // once the host is in the tree.
        Arrange();
        foreach (var t in Visible()) Start(t);
        UpdateAudio();
    }

    public void OnHidden()
    {
        // Players and channels stay on the tiles, so a later OnShown can restart the same mosaic.
        foreach (var t in _tiles) StopTile(t);
    }

    public void Dispose()
    {
        foreach (var t in _tiles)
        {
            StopTile(t);
            var player = t.Player;
            var media = t.Media;
            var host = t.Host;
            // Fields are cleared so a Start still waiting on an await finds Player null and
            // returns. The locals keep the objects for the queued stop.
            t.Player = null;
            t.Media = null;
            if (host != null) { host.MediaPlayer = null; host.Dispose(); }
            // It follows the tile's background stops, so the two never run on the player at once.
            if (player != null) _ = t.Stopping.ContinueWith(_ =>
            {
                // Errors from the native player during teardown are ignored.
                try { player.Stop(); player.Dispose(); media?.Dispose(); } catch { }
            }, TaskScheduler.Default);
        }
    }

    public bool HandleKey(KeyEventArgs e)
    {
        if (VisualHelpers.IsTyping) return false;
        if (e.Key is >= Key.D1 and <= Key.D4)
        {
            // D1 to D4 map to tile indexes 0 to 3.
            var pick = e.Key - Key.D1;
            // Number keys beyond the current layout, or while one picture is shown on its own, are
            // still consumed, but change nothing.
            if (pick < _layout && _solo == null) { _active = pick; UpdateAudio(); }
            return true;
        }
        if (e.Key == Key.F)
        {
            MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen);
            return true;
        }
        // Leaving solo calls Start on every visible tile, so each one resolves and plays its
        // stream again.
        if (e.Key == Key.Escape && _solo != null) { _solo = null; Arrange(); foreach (var s in Visible()) Start(s); UpdateAudio(); return true; }
        return false;
    }

    /// <summary>
    /// Gives the first _layout tiles, or only the solo tile while one is set.
    /// </summary>
    private IEnumerable<Tile> Visible() => _tiles.Take(_layout).Where(t => _solo == null || t.Index == _solo);

    private void SetLayout(int n)
    {
        // An empty grid means nothing has been arranged yet, so the first call always goes through
        // even if the layout is unchanged.
        if (_layout == n && _grid.Children.Count > 0) return;
        _layout = n;
        _solo = null;
        // Example: tile 3 is active and the layout drops to 2, so tile 0 becomes the active one.
        if (_active >= n) _active = 0;
        // Hidden tiles keep their channel, so going back to 4 pictures brings them back.
        foreach (var t in _tiles.Skip(n)) StopTile(t);
        // Before the view is loaded only the state changes; OnShown does the layout later.
        if (IsLoaded) { Arrange(); foreach (var t in Visible()) Start(t); UpdateAudio(); }
    }

    private void Arrange()
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _grid.ColumnDefinitions.Clear();
        var shown = Visible().ToList();
        var cols = shown.Count == 1 ? 1 : 2;
        // Worked: one shown tile gives 1x1, two give two columns in one row, four give a 2x2 grid.
        var rows = shown.Count <= 2 ? 1 : 2;
        for (var c = 0; c < cols; c++) _grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var r = 0; r < rows; r++) _grid.RowDefinitions.Add(new RowDefinition());
        for (var i = 0; i < shown.Count; i++)
        {
            var t = shown[i];
            Grid.SetColumn(t.Root, i % cols);
            Grid.SetRow(t.Root, i / cols);
            // A 6-pixel gutter sits only left of the second column and above the second row. Index
            // 3 is column 1, row 1, so its margin is (6,6,0,0).
            t.Root.Margin = new Thickness(i % cols == 0 ? 0 : 6, i / cols == 0 ? 0 : 6, 0, 0);
            _grid.Children.Add(t.Root);
            Refresh(t);
        }
    }

    private Tile BuildTile(int i) => new() { Index = i, Root = new Grid { Background = Brushes.Black } };

    /// <summary>Repaint one tile for its current channel, so changing what a
    /// picture shows while it plays does not reload the stream from scratch.</summary>
    private void Refresh(Tile t)
    {
        if (t.Channel == null)
        {
            // Clearing Root also removes a video host left from an earlier channel. The host and
            // player stay on the tile for reuse.
            t.Root.Children.Clear();
            // an empty slot is a way in, not a dead end
            var add = new Button
            {
                Style = (Style)FindResource("Nova.Bare"),
                Background = (Brush)FindResource("Nova.Surface"),
                Content = new Border
                {
                    BorderBrush = (Brush)FindResource("Nova.Border"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = G.Add, Style = (Style)FindResource("Nova.Icon"), FontSize = 30, Foreground = (Brush)FindResource("Nova.Accent") },
                            new TextBlock { Text = "Add a channel", FontFamily = (FontFamily)FindResource("Nova.Display"), FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Center },
                        },
                    },
                },
            };
            add.Click += (_, _) => Pick(t);
            t.Root.Children.Add(add);
            return;
        }
        // Host and player are made once per tile and reused when the channel changes. They start
        // muted, so nothing is heard until Start or UpdateAudio sets the mute.
        if (t.Host == null)
        {
            t.Host = new VideoHost();
            t.Player = new MediaPlayer(VlcEngine.Lib)
            {
                EnableHardwareDecoding = S.Settings.HardwareDecoding,
                EnableMouseInput = false,
                EnableKeyInput = false,
                Mute = true,
            };
            t.Host.MediaPlayer = t.Player;
        }
        var glass = new Grid { Background = (Brush)FindResource("Nova.HitTransparent") };
        glass.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks that land on one of the tile's buttons are left to the button and do not
            // change the active tile.
            if (VisualHelpers.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) != null) return;
            // The first click of a double-click has already made this tile active. The second
            // toggles solo on this tile or back to the mosaic.
            if (e.ClickCount == 2) { _solo = _solo == null ? t.Index : null; Arrange(); foreach (var s in Visible()) Start(s); UpdateAudio(); }
            else { _active = t.Index; UpdateAudio(); }
        };

        t.Frame = new Border { BorderThickness = new Thickness(3), BorderBrush = Brushes.Transparent };
        // The accent frame is drawn on top but lets clicks through to the glass below it.
        t.Frame.IsHitTestVisible = false;

        t.Speaker = new TextBlock { Text = G.Volume, Style = (Style)FindResource("Nova.Icon"), FontSize = 18, Foreground = (Brush)FindResource("Nova.Accent"), Margin = new Thickness(0, 0, 10, 0) };
        DockPanel.SetDock(t.Speaker, Dock.Left);
        var number = new TextBlock { Text = t.Channel.Number.ToString(), Style = (Style)FindResource("Nova.Number"), FontSize = 28, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(number, Dock.Left);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        t.Name = new TextBlock { Text = t.Channel.Name, FontFamily = (FontFamily)FindResource("Nova.Display"), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
        t.Now = new TextBlock { FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), TextTrimming = TextTrimming.CharacterEllipsis };
        stack.Children.Add(t.Name);
        stack.Children.Add(t.Now);
        var info = new DockPanel();
        info.Children.Add(t.Speaker);
        info.Children.Add(number);
        // the last child is the one that takes the slack
        info.Children.Add(stack);
        glass.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = (Brush)FindResource("Nova.BottomScrim"),
            Padding = new Thickness(16, 40, 16, 12),
            IsHitTestVisible = false,
            Child = info,
        });

        // tile controls
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8) };
        Button Ctrl(string glyph, string tip, Action a)
        {
            var b = new Button { Style = (Style)FindResource("Nova.PlayerButton"), Content = glyph, ToolTip = tip, Width = 36, Height = 36, FontSize = 14, Margin = new Thickness(3, 0, 0, 0) };
            b.Click += (_, _) => a();
            return b;
        }
        controls.Children.Add(Ctrl(G.Swap, "Change channel", () => Pick(t)));
        controls.Children.Add(Ctrl(G.FullScreen, "Watch on its own", () => { if (t.Channel is { } c) MainWindow.Instance.Play(c); }));
        // The player stays on the tile. Arrange then shows the add button because the channel is
        // null.
        controls.Children.Add(Ctrl(G.Close, "Remove", () => { StopTile(t); t.Channel = null; Save(); Arrange(); UpdateAudio(); }));
        glass.Children.Add(controls);
        glass.Children.Add(t.Frame);
        t.Host.OverlayContent = glass;
        // The host is moved into Root only when it is not already there, so repainting a playing
        // tile leaves its video in place.
        if (!ReferenceEquals(t.Host.Parent, t.Root))
        {
            t.Root.Children.Clear();
            t.Root.Children.Add(t.Host);
        }
        UpdateInfo(t);
    }

    private void UpdateInfo(Tile t)
    {
        if (t.Channel == null || t.Now == null) return;
        var np = S.NowNext(t.Channel);
        // With a programme this reads like "News, until 21:00"; without guide data it shows the
        // channel's group.
        t.Now.Text = np.Now != null ? $"{np.Now.Title}, until {np.Now.StopLocal:HH:mm}" : t.Channel.Group;
    }

    /// <summary>Put a channel into a picture, replacing what it showed.</summary>
    private void Pick(Tile t)
    {
        var picked = Dialog.PickChannel(t.Channel == null ? "Add a channel" : "Change channel");
        // A null result means the dialog was cancelled and the tile is left as it was.
        if (picked == null) return;
        StopTile(t);
        t.Channel = picked;
        Save();
        Arrange();
        Start(t);
        // A newly picked channel becomes the one heard.
        _active = t.Index;
        UpdateAudio();
    }

    private void Save()
    {
        // Empty slots are skipped, so [A, empty, C] saves as [A, C] and comes back in slots 0 and
        // 1.
        S.Settings.MultiViewChannels = _tiles.Where(x => x.Channel != null).Select(x => x.Channel!.Id).ToList();
        S.Settings.Save();
    }

    private async void Start(Tile t)
    {
        if (t.Channel == null || t.Player == null || t.Host == null || Http.NetworkBlocked) return;
        // Captures this start's generation. StopTile or a later Start bumps Token, and the checks
        // after each await then abandon this run.
        var token = ++t.Token;
        try
        {
            // the host has to be in the tree and measured before the native window
            // exists, or VLC opens at 0x0 and never resizes to the tile
            for (var i = 0; i < 40 && t.Player.Hwnd == IntPtr.Zero; i++) await Task.Delay(25);
            var url = await S.ResolveUrlAsync(t.Channel);
            if (token != t.Token || t.Player == null) return;
            var old = t.Media;
            // The new media is stored before playing, and the previous one is disposed only after
            // the new one has been handed to the player.
            var media = t.Media = VlcEngine.NewMedia(url, S.Settings, true);
            var player = t.Player;
            var mute = t.Index != _active;
            // Play runs on the thread pool to keep the UI thread free. Mute uses the active tile
            // at the moment of the start, and volume is capped at 100.
            await Task.Run(() => { player.Play(media); player.Mute = mute; player.Volume = Math.Min(100, S.Settings.Volume); });
            old?.Dispose();
        }
        catch (Exception ex)
        {
            // The error replaces the programme line, if the tile's overlay exists.
            if (t.Now != null) t.Now.Text = "Couldn't play: " + AppState.Friendly(ex);
        }
    }

    private void StopTile(Tile t)
    {
        // Bumping the token makes any Start still awaiting give up.
        t.Token++;
        var p = t.Player;
        // Each stop is chained onto the last, so stops for one player run in order, and Dispose's
        // final stop waits for them.
        if (p != null) t.Stopping = t.Stopping.ContinueWith(_ => { try { p.Stop(); } catch { } }, TaskScheduler.Default);
    }

    private void UpdateAudio()
    {
        foreach (var t in _tiles)
        {
            // A tile is heard only if it is the active one, lies inside the layout and has a
            // channel.
            bool audible = t.Index == _active && t.Index < _layout && t.Channel != null;
            var p = t.Player;
            // The mute change runs on the thread pool without waiting, and errors from the player
            // are ignored.
            if (p != null) { var mute = !audible; _ = Task.Run(() => { try { p.Mute = mute; } catch { } }); }
            // The accent frame marks the heard tile only in the mosaic, not while one picture is
            // shown alone.
            if (t.Frame != null) t.Frame.BorderBrush = audible && _layout > 1 && _solo == null ? (Brush)FindResource("Nova.Accent") : Brushes.Transparent;
            if (t.Speaker != null) t.Speaker.Visibility = audible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Holds the state of one picture slot: its channel, video host, player, current media and
    /// overlay parts.
    /// </summary>
    private sealed class Tile
    {
        public int Index;
        public Channel? Channel;
        public Grid Root = null!;
        public VideoHost? Host;
        public MediaPlayer? Player;
        public Media? Media;
        public Border? Frame;
        public TextBlock? Name, Now, Speaker;
        /// <summary>
        /// Start generation counter, compared after each await.
        /// </summary>
        public int Token;
        /// <summary>
        /// Tail of this tile's chain of background stops, starting already complete.
        /// </summary>
        public Task Stopping = Task.CompletedTask;
    }
}
