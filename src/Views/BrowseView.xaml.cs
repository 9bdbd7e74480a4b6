using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;
using LibVLCSharp.Shared;

namespace Nova.Views;

/// <summary>Live, Movies and Series — all three share one browsing UI, configured by the content kind.</summary>
public partial class BrowseView : UserControl, INavView, INotifyPropertyChanged, IDisposable
{
    private const string Fav = "★ Favourites";
    private const string All = "All";
    private readonly ContentKind _kind;
    private string _group;
    private ChannelItem? _selected;
    private bool _grid;
    private bool _downWasSelected;

    /// <summary>Monotonic id so a filter pass that finished after the selection moved on can't clobber fresher results.</summary>
    private int _filterVersion;

    /// <summary>True while the category list is being repopulated, so those ItemsSource/Selected writes don't
    /// fire SelectionChanged and kick off a second (or third) full filter pass.</summary>
    private bool _suppressCategory;

    private MediaPlayer? _preview;
    private Media? _previewMedia;
    private int _previewToken;
    private int _playToken;
    /// <summary>The preview player's background stops, one after another, so its disposal can follow them.</summary>
    private Task _previewStop = Task.CompletedTask;

    public double CardWidth  => _kind == ContentKind.LIVE ? 150 : 146;
    public double CardArtHeight => _kind == ContentKind.LIVE ? 112 : 216;
    private AppState S => App.State;
    private bool PreviewEnabled => _kind == ContentKind.LIVE && S.Settings.ChannelPreviewEnabled;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public BrowseView(ContentKind kind)
    {
        InitializeComponent();
        DataContext = this;
        _kind  = kind;
        // Each content kind remembers its own last category.
        _group = S.BrowseGroup(kind);
        _grid  = S.Settings.IsGridView;
        TitleText.Text = kind switch { ContentKind.LIVE => "Live TV", ContentKind.MOVIE => "Movies", _ => "Series" };
        PreviewPanel.Visibility = kind == ContentKind.LIVE ? Visibility.Visible : Visibility.Collapsed;
        // The preview player is created on Loaded, once the video host is in the visual tree.
        if (PreviewEnabled) Loaded += (_, _) => EnsurePreviewPlayer();
        UpdateViewToggle();

        _searchDebounce.Tick  += (_, _) => { _searchDebounce.Stop();  Apply(); };
        _resizeDebounce.Tick  += (_, _) => { _resizeDebounce.Stop();  Rechunk(); };
        _previewDebounce.Tick += (_, _) => { _previewDebounce.Stop(); if (_selected != null) StartPreview(_selected.Channel); };

        ContentHost.SizeChanged += (_, e) =>
        {
            // Only a width change alters the column count; height-only or sub-pixel changes are
            // ignored.
            if (Math.Abs(e.PreviousSize.Width - e.NewSize.Width) > 1) _resizeDebounce.Start();
        };
    }

    private List<Channel> _all = [];
    private readonly HashSet<string> _unlocked = []; // groups unlocked this session
    private string _query = "";
    private List<ChannelItem> _visible = [];   // everything matching the current filter
    private readonly DispatcherTimer _searchDebounce  = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private readonly DispatcherTimer _resizeDebounce  = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _previewDebounce = new() { Interval = TimeSpan.FromMilliseconds(450) };

    public void OnShown()
    {
        S.ContentChanged   += Reload;
        S.GuideChanged     += OnGuide;
        S.LibraryChanged   += OnLibrary;
        S.Downloads.Changed += OnDownloads;
        Reload();
    }

    public void OnHidden()
    {
        S.ContentChanged    -= Reload;
        S.GuideChanged      -= OnGuide;
        S.LibraryChanged    -= OnLibrary;
        S.Downloads.Changed -= OnDownloads;
        StopPreview();
    }

    public void Dispose()
    {
        StopPreview();
        // The fields are cleared before disposal so later code sees no player.
        var mp = _preview; var media = _previewMedia;
        _preview = null; _previewMedia = null;
        PreviewVideo.MediaPlayer = null;   // detach the video host first so it can't reference a disposed player
        PreviewVideo.Dispose();
        // Dispose off the UI thread so a wedged libvlc call can't freeze the app, after any stop
        // still running there.
        if (mp != null) _previewStop.ContinueWith(_ => { try { mp.Stop(); mp.Dispose(); media?.Dispose(); } catch { } }, TaskScheduler.Default);
    }

    public bool HandleKey(KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        { SearchBox.Focus(); SearchBox.SelectAll(); return true; }
        if (e.Key == Key.Escape && SearchBox.IsKeyboardFocused && SearchBox.Text.Length > 0)
        { SearchBox.Text = ""; return true; }
        if (e.Key == Key.Down && SearchBox.IsKeyboardFocused)
        {
            if (!_grid && ChannelList.Items.Count > 0)
            {
                // SelectedIndex is -1 when nothing is selected; this moves to the first row.
                ChannelList.SelectedIndex = Math.Max(0, ChannelList.SelectedIndex);
                (ChannelList.ItemContainerGenerator.ContainerFromIndex(ChannelList.SelectedIndex) as ListBoxItem)?.Focus();
            }
            // Down is consumed even in grid view, so it doesn't fall through to other handlers.
            return true;
        }
        return false;
    }

    // --- filtering ---------------------------------------------------------------------

    private void Reload()
    {
        _all = S.ChannelsFor(_kind);
        BuildCategories();
        Apply();
    }

    private void OnGuide() { if (_kind == ContentKind.LIVE) Apply(keepSelection: true); }

    private void OnLibrary()
    {
        // Favourites may have changed what each row would show. Refresh the star state without
        // rebuilding, and only re-filter when the Favourites category is actually on screen.
        var favs = S.FavoriteIds();
        // Only the rows on screen are updated in place; category counts are not recomputed here.
        foreach (var it in _visible) it.IsFavorite = favs.Contains(it.Channel.Id);
        if (_group == Fav) Apply(keepSelection: true);
    }

    private void OnDownloads()
    {
        foreach (var it in _visible.Where(i => i.Channel.Kind == ContentKind.MOVIE))
            it.DownloadPct = S.Downloads.Progress(it.Channel.Id);
    }

    private void BuildCategories()
    {
        using (App.Time("Browse.BuildCategories"))
        {
        var counts = _all.GroupBy(c => c.Group).ToDictionary(g => g.Key, g => g.Count());
        var favIds = S.FavoriteIds();
        var favCount = favIds.Count == 0 ? 0
            : _all.Count(c => favIds.Contains(c.Id));   // _all is already kind-specific

        var items = new List<CategoryItem> { new() { Key = Fav, Label = Fav, Count = favCount }, new() { Key = All, Label = AllLabel, Count = _all.Count } };
        items.AddRange(counts.Keys.Where(k => !S.IsHidden(k)).OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase)
                             .Select(g => new CategoryItem { Key = g, Label = g, Count = counts[g], Locked = S.IsGroupLocked(g) }));

        // The saved group may since have been hidden or vanished from the playlist, or be locked and
        // not unlocked in this view; fall back to All.
        if (items.All(i => i.Key != _group) || S.IsGroupLocked(_group) && !_unlocked.Contains(_group)) _group = All;
        // Repopulating the list isn't a user selection, so SelectionChanged is suppressed while the
        // list and its selected item are set.
        _suppressCategory = true;
        Categories.ItemsSource = items;
        // First cannot throw: Favourites and All are always in the list, and _group is one of the
        // keys by now.
        var sel = items.First(i => i.Key == _group);
        sel.IsSelected = true;        // drives the CategoryItem's own highlight
        Categories.SelectedItem = sel;
        Categories.ScrollIntoView(sel);
        _suppressCategory = false;
        }
    }

    /// <summary>Right-click a category to hide it from the list.</summary>
    private void OnCategoryRightClick(object sender, MouseButtonEventArgs e)
    {
        var item = (VisualHelpers.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext) as CategoryItem;
        if (item is null || item.Key is Fav or All) return;   // pinned entries stay
        var menu = new ContextMenu();
        var hide = new MenuItem { Header = $"Hide \"{item.Label}\"" };
        // If the visible group is the one being hidden, the view falls back to All.
        hide.Click += (_, _) => { S.SetHidden(item.Key, true); if (_group == item.Key) _group = All; };
        menu.Items.Add(hide);
        menu.PlacementTarget = Categories;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCategory || Categories.SelectedItem is not CategoryItem item) return;

        if (item.Locked && !_unlocked.Contains(item.Key))
            if (Dialog.AskPin("Locked category", $"\"{item.Label}\" is protected. Enter your parental PIN.", S.CheckPin) is null)
            {
                _suppressCategory = true;   // this revert re-enters the handler; don't re-run the PIN check
                Categories.SelectedItem = (Categories.ItemsSource as List<CategoryItem>)?.FirstOrDefault(c => c.Key == _group);
                _suppressCategory = false;
                return;
            }
            else _unlocked.Add(item.Key);

        // Mirrors the ListBox selection into each CategoryItem, which drives the bold label.
        foreach (var c in (List<CategoryItem>)Categories.ItemsSource) c.IsSelected = c == item;
        _group = item.Key;
        S.SetBrowseGroup(_kind, _group);
        Apply();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _query = SearchBox.Text.Trim();
        _searchDebounce.Stop(); _searchDebounce.Start();   // coalesce keystrokes on big lists
    }

    private async void Apply(bool keepSelection = false)
    {
        // Each pass takes a new number before any await. After the await it compares against the
        // field, so only the most recent call writes to the UI, even if an older pass finishes
        // later.
        var version = ++_filterVersion;

        // The filter itself is cheap, but building item view-models for thousands of channels is not —
        // so only big lists and searches hop to a worker thread.
        var all = _all; var group = _group; var query = _query;
        var favs = S.FavoriteIds();
        // With no PIN set, nothing counts as locked, but hidden groups are still added below, so
        // they stay out of All and Favourites either way.
        var locked = S.Settings.ParentalPin is null ? [] : S.Settings.LockedGroups.Where(g => !_unlocked.Contains(g)).ToHashSet();
        locked.UnionWith(S.Settings.HiddenGroups);
        var guide = S.Guide; var isLive = _kind == ContentKind.LIVE;
        var prevId = keepSelection ? _selected?.Channel.Id : null;

        List<ChannelItem> Build()
        {
            // A specific group is not filtered by the locked set: it can only be selected after
            // passing the PIN check in OnCategoryChanged. All and Favourites must exclude locked
            // and hidden groups themselves.
            IEnumerable<Channel> src = group switch
            {
                All => all.Where(c => !locked.Contains(c.Group)),
                Fav => all.Where(c => favs.Contains(c.Id) && !locked.Contains(c.Group)),
                _   => all.Where(c => c.Group == group),
            }; // locked groups stay out of every view until unlocked
            if (query.Length > 0)
            {
                var tokens = SearchText.Tokens(query);
                // A non-numeric query yields -1 here, used as the channel number to compare
                // against.
                var number = int.TryParse(query, out var n) ? n : -1;
                src = src.Where(c => SearchText.Matches(c.Name, tokens) || (isLive && c.Number == number));
            }
            return src.Select(c => new ChannelItem(c, favs.Contains(c.Id), isLive ? EpgRepository.Now(guide, c.EpgId) : null)
                { DownloadPct = c.Kind == ContentKind.MOVIE ? S.Downloads.Progress(c.Id) : null }).ToList();
        }

        // Small, unsearched lists are built inline so the screen updates in the same dispatcher
        // turn. Over 2000 items, or with any query, the build runs on the thread pool. Build only
        // reads the locals captured above.
        var items = all.Count > 2000 || query.Length > 0 ? await Task.Run(Build) : Build();
        if (version != _filterVersion) return;   // a newer keystroke has taken over

        using var _ = App.Time("Browse.Apply(ui)");
        _visible = items;
        CountText.Text = $"{items.Count:N0} {(_kind == ContentKind.LIVE ? (items.Count == 1 ? "channel" : "channels") : _kind == ContentKind.MOVIE ? (items.Count == 1 ? "movie" : "movies") : "series")}";
        EmptyPanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = group == Fav && query.Length == 0 ? "No favourites yet — right-click anything and choose “Add to favourites”" : "Nothing here";
        ChannelList.Visibility = !_grid && items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        GridList.Visibility    =  _grid && items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The old items were just replaced, so the previous selection object no longer belongs to
        // the list.
        _selected = null;

        // The grid lays the items out in rows of cards sized to the current width.
        if (_grid) Rechunk();
        else ChannelList.ItemsSource = items;

        // Rows are rebuilt as new ChannelItem objects on every pass, so the previous selection is
        // found again by channel Id, not by reference.
        var prev = prevId is null ? null : items.FirstOrDefault(i => i.Channel.Id == prevId);
        if (prev != null)
        {
            prev.IsSelected = true;
            _selected = prev;
            if (!_grid) ChannelList.SelectedItem = prev;
            UpdatePreviewInfo(prev);
        }
        else if (!keepSelection)
        {
            if (!_grid) ChannelList.ScrollIntoView(items.FirstOrDefault());
            else if (GridList.Items.Count > 0) GridList.ScrollIntoView(GridList.Items[0]);
        }
    }

    private void Rechunk()
    {
        using var _ = App.Time("Browse.Rechunk");
        if (!_grid) return;
        // Example: 800 px wide gives usable 766. Live cards step 162, so 4 columns; other kinds
        // step 158, also 4. The 200 floor keeps at least one column before layout has a width.
        var usable = Math.Max(200, ContentHost.ActualWidth - 34);
        var step = CardWidth + 12; // card width + horizontal margin
        var cols = Math.Max(1, (int)(usable / step));
        // Ceiling division: 10 items in 4 columns needs 3 rows. The last row holds the remainder.
        var rows = new List<RowOf<ChannelItem>>((_visible.Count + cols - 1) / cols);
        for (var i = 0; i < _visible.Count; i += cols)
            rows.Add(new RowOf<ChannelItem>(_visible.GetRange(i, Math.Min(cols, _visible.Count - i))));
        GridList.ItemsSource = rows;
    }

    // --- view + selection ---------------------------------------------------------

    private void UpdateViewToggle()
    {
        // The button shows the icon of the view it switches to.
        ViewToggle.Content = _grid ? G.List : G.Grid;
        ViewToggle.ToolTip = _grid ? "List view" : "Grid view";
    }

    private void OnToggleView(object sender, RoutedEventArgs e)
    {
        _grid = !_grid;
        S.Settings.IsGridView = _grid;
        S.Settings.Save();
        UpdateViewToggle();
        Apply(keepSelection: true);
    }

    private void Select(ChannelItem item)
    {
        if (_selected != null && !ReferenceEquals(_selected, item)) _selected.IsSelected = false;
        _selected = item;
        item.IsSelected = true;

        if (_kind != ContentKind.LIVE) return;
        UpdatePreviewInfo(item);
        if (PreviewEnabled) { _previewDebounce.Stop(); _previewDebounce.Start(); }
    }

    private void Activate(ChannelItem item)
    {
        StopPreview();   // main window connects to the same URL a moment later
        // The PIN gate is repeated here so every path into playback is covered, including the
        // context menu and the preview button.
        if (S.IsGroupLocked(item.Channel.Group) && !_unlocked.Contains(item.Channel.Group))
            if (Dialog.AskPin("Locked category", "Enter your parental PIN to watch this.", S.CheckPin) is null) return;
            else _unlocked.Add(item.Channel.Group);
        MainWindow.Instance.OpenContent(item.Channel);
    }

    // the item comes from the element's Tag or its DataContext — works for list, grid and poster layouts alike
    private static ChannelItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.Tag as ChannelItem ?? (sender as FrameworkElement)?.DataContext as ChannelItem;
    private static bool FromButton(RoutedEventArgs e) => VisualHelpers.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null;

    // With preview on, the first click on a row only selects it; clicking a row that already had the
    // highlight opens it. The highlight is read on mouse-down, before the click's own selection lands.
    private void OnRowDown(object sender, MouseButtonEventArgs e) => _downWasSelected = ItemOf(sender)?.IsSelected == true;

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (FromButton(e) || ItemOf(sender) is not { } item) return;
        // _downWasSelected was captured in OnRowDown, before ListBox selection ran for this click.
        if (PreviewEnabled && !_downWasSelected) return;   // first click only selects
        Activate(item);
    }

    private void OnListSelection(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is ChannelItem c) Select(c);
    }

    private void OnListKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ChannelList.SelectedItem is ChannelItem c)
        { Activate(c); e.Handled = true; }
        else if (e.Key == Key.Space && ChannelList.SelectedItem is ChannelItem f)
        { S.ToggleFavorite(f.Channel); e.Handled = true; }
    }

    // cards: with preview on, the first click just selects (highlight + video start); clicking the
    // card you already selected — or pressing its play button — actually opens the item.
    private void OnCardClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // Cards are not in a selecting ListBox, so selection is done by hand here.
        if (PreviewEnabled && !item.IsSelected) { Select(item); return; }
        Activate(item);
    }

    private void OnFavClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (ItemOf(sender) is { } item) S.ToggleFavorite(item.Channel);
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (ItemOf(sender) is { } item) Activate(item);
    }

    private void OnItemRightClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemOf(sender) is not { } item || sender is not FrameworkElement el) return;
        var menu = ChannelMenu.Build(item.Channel, () => Activate(item));
        menu.PlacementTarget = el;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private string AllLabel => _kind switch { ContentKind.LIVE => "All channels", ContentKind.MOVIE => "All movies", _ => "All series" };

    /// <summary>Shell section that matches this view, so channels started from here can wire Up and Back.</summary>
    public string RailKey => _kind switch { ContentKind.LIVE => "live", ContentKind.MOVIE => "movies", _ => "series" };

    // --- live preview -------------------------------------------------------------

    private void UpdatePreviewInfo(ChannelItem item)
    {
        var (now, next) = S.NowNext(item.Channel);
        PreviewHint.Visibility = Visibility.Collapsed;
        PreviewInfo.Visibility = Visibility.Visible;
        PreviewName.Text       = $"{item.Channel.Number}   {item.Name}";
        Img.SetUrl(PreviewLogo, item.LogoUrl);
        PreviewNow.Text        = now is not null ? $"{now.Title}, until {now.StopLocal:HH:mm}" : "No programme information";
        PreviewProgress.Value  = now?.Progress(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) ?? 0;
        PreviewProgress.Visibility = now != null ? Visibility.Visible : Visibility.Collapsed;
        PreviewNext.Text       = next is not null ? $"Next at {next.StartLocal:HH:mm}: {next.Title}" : "";
    }

    private void EnsurePreviewPlayer()
    {
        if (_preview != null) return;
        // Its own player so it never disturbs the main one. State events all arrive on a libvlc thread.
        _preview = new MediaPlayer(VlcEngine.Lib)
        {
            Mute = true,                       // don't fight the main player for the audio session
            EnableHardwareDecoding = S.Settings.HardwareDecoding,
            EnableMouseInput = false, EnableKeyInput = false,   // never steal input from the grid
        };
        // The token is the one of the last Play, read on the libvlc thread when Playing fires. A late
        // event from a channel that was since replaced or stopped then cannot hide the cover over the newer one.
        _preview.Playing         += (_, _) => { var t = _playToken; Dispatcher.BeginInvoke(() => { if (t == _previewToken) { PreviewCover.Visibility = Visibility.Collapsed; PreviewSpinner.Visibility = Visibility.Collapsed; } }); };
        _preview.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => PreviewSpinner.Visibility = Visibility.Collapsed);
        PreviewVideo.MediaPlayer = _preview;
    }

    private async void StartPreview(Channel ch)
    {
        if (!PreviewEnabled || Http.NetworkBlocked || !IsLoaded) return;
        // Bumping the token invalidates any earlier StartPreview still waiting on the HWND or on
        // URL resolution.
        var token = ++_previewToken;
        EnsurePreviewPlayer();
        PreviewSpinner.Visibility = Visibility.Visible;

        try
        {
            // The player needs its HWND before Play() for the video to embed.
            for (var i = 0; i < 40 && _preview!.Hwnd == IntPtr.Zero; i++) await Task.Delay(25);

            var url = await S.ResolveUrlAsync(ch);
            // Selection, unload or Dispose may all have happened during the awaits above, so
            // everything is re-checked before touching the player.
            if (token != _previewToken || !IsLoaded || _preview == null) return;

            var old = _previewMedia;
            _previewMedia = VlcEngine.NewMedia(url, S.Settings, liveTuning: true);
            var mp = _preview; var media = _previewMedia;
            _playToken = token;
            // Play runs off the UI thread so a slow libvlc start can't block input. Mute is set
            // again after Play.
            await Task.Run(() => { mp.Play(media); mp.Mute = true; });
            // The previous Media is released only after the player has been handed the new one.
            old?.Dispose();
        }
        // A failed lookup or start ends as a player error does.
        catch { if (token == _previewToken) PreviewSpinner.Visibility = Visibility.Collapsed; }
    }

    private void StopPreview()
    {
        _previewDebounce.Stop();
        // Invalidates an in-flight StartPreview and any pending Playing callback, so the cover
        // shown below stays up.
        _previewToken++;
        PreviewCover.Visibility = Visibility.Visible;
        PreviewSpinner.Visibility = Visibility.Collapsed;
        var mp = _preview;
        if (mp != null) _previewStop = _previewStop.ContinueWith(_ => { try { mp.Stop(); } catch { } }, TaskScheduler.Default);
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        if (_selected != null) Activate(_selected);
    }
}
