using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>
/// The landing screen that every section opens on top of: the playlist's load state, what the
/// user was watching and their favourites.
/// </summary>
public partial class HomeView : UserControl, INavView
{
    /// <summary>"Open the last channel on start" plays once per run.</summary>
    private static bool _startHandled;

    private AppState S => App.State;

    public HomeView()
    {
        InitializeComponent();
        VisualHelpers.HorizontalWheel(RecentsScroll);
        VisualHelpers.HorizontalWheel(FavoritesScroll);
    }

    public string RailKey => "home";

    public void OnShown()
    {
        // Shown again without being hidden (a section opened from Home passes through it).
        OnHidden();
        S.PropertyChanged += OnStateChanged;
        S.ContentChanged += Rebuild;
        S.LibraryChanged += Rebuild;
        UpdateState();
        Rebuild();
        if (!_startHandled)
        {
            _startHandled = true;
            if (S.Settings.OpenLastChannelOnStart) PlayLastChannel();
        }
    }

    public void OnHidden()
    {
        S.PropertyChanged -= OnStateChanged;
        S.ContentChanged -= Rebuild;
        S.LibraryChanged -= Rebuild;
        S.ContentChanged -= PlayLastChannel;
    }

    public bool HandleKey(KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { MainWindow.Instance.GoSection("search"); return true; }
        if (Keyboard.Modifiers != ModifierKeys.None || VisualHelpers.IsTyping) return false;
        if (e.Key == Key.F5) { S.Refresh(); return true; }
        if (e.Key == Key.G) { MainWindow.Instance.GoSection("guide"); return true; }
        return false;
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e) => UpdateState();

    private void UpdateState()
    {
        TitleText.Text = S.ActivePlaylist?.Name ?? "Home";
        LoadingPanel.Visibility = S.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = S.LoadError != null ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = S.LoadError ?? "";
        var status = S.InternetBlocked ? "The kill switch is blocking the internet until your proxy or WireGuard tunnel is on."
            : S.IsRefreshing ? "Refreshing the playlist…"
            : S.ContentNote;
        StatusText.Text = status ?? "";
        StatusText.Visibility = status != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Rebuild()
    {
        // Each kind's catalogue is indexed by id once per rebuild, not searched once per card.
        var index = new Dictionary<ContentKind, Dictionary<string, Channel>>();
        Channel? Known(string kind, string id)
        {
            var k = KindOf(kind);
            if (!index.TryGetValue(k, out var byId))
            {
                index[k] = byId = [];
                foreach (var c in S.ChannelsFor(k)) byId.TryAdd(c.Id, c);
            }
            return byId.GetValueOrDefault(id);
        }

        // Hidden and PIN-locked categories stay out of Home, as they do of Search and the guide.
        var recents = S.Recents()
            .Where(r => !S.IsExcluded(r.Group))
            .Take(20)
            .Select(r => new RecentCardItem(r, Known(r.Kind, r.ChannelId)?.LogoUrl))
            .ToList();
        var favorites = S.ActivePlaylist is { } p
            ? S.Store.Favorites(p.Id).Select(f => Known(f.Kind, f.ChannelId) ?? f.ToChannel())
                .Where(c => !S.IsExcluded(c.Group ?? "")).ToList()
            : [];
        Recents.ItemsSource = recents;
        Favorites.ItemsSource = favorites;
        RecentsRow.Visibility = recents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FavoritesRow.Visibility = favorites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = recents.Count + favorites.Count == 0 && S.Content != null ? Visibility.Visible : Visibility.Collapsed;
        Order();
    }

    /// <summary>Settings.HomeOrder lists the row keys ("recents", "favorites") first to last;
    /// rows it leaves out follow in their usual order.</summary>
    private void Order()
    {
        var keys = (S.Settings.HomeOrder ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k.ToLowerInvariant()).ToList();
        var rows = new List<FrameworkElement> { RecentsRow, FavoritesRow };
        var ordered = rows.OrderBy(r => keys.IndexOf((string)r.Tag) is var i and >= 0 ? i : keys.Count + rows.IndexOf(r)).ToList();
        if (ordered.SequenceEqual(Rows.Children.Cast<FrameworkElement>())) return;
        Rows.Children.Clear();
        foreach (var r in ordered) Rows.Children.Add(r);
    }

    /// <summary>The channel as the catalogue has it now (renamed, new logo), if it still does.</summary>
    private Channel? Find(string kind, string id) => S.ChannelsFor(KindOf(kind)).FirstOrDefault(c => c.Id == id);

    private static ContentKind KindOf(string kind) => Enum.TryParse<ContentKind>(kind, out var k) ? k : ContentKind.LIVE;

    private void OnArt(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is Image img) Img.SetUrl(img, img.DataContext switch { RecentCardItem r => r.Art, Channel c => c.LogoUrl, _ => null });
    }

    private void OnRecent(object sender, RoutedEventArgs e)
    {
        // Continue watching plays at once, the catalogue's channel where it still has it; the
        // player resumes where it was left.
        if ((sender as FrameworkElement)?.Tag is RecentCardItem item)
            MainWindow.Instance.Play(Find(item.Entity.Kind, item.Entity.ChannelId) ?? item.ToChannel());
    }

    private void OnFavorite(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Channel ch) MainWindow.Instance.OpenContent(ch);
    }

    private void OnRetry(object sender, RoutedEventArgs e) => S.Refresh();

    private void OnPlaylists(object sender, RoutedEventArgs e) => MainWindow.Instance.GoSection("playlists");

    /// <summary>Plays the live channel watched last, once the catalogue is in.</summary>
    private void PlayLastChannel()
    {
        if (S.Content == null) { S.ContentChanged -= PlayLastChannel; S.ContentChanged += PlayLastChannel; return; }
        S.ContentChanged -= PlayLastChannel;
        if (MainWindow.Instance.Current != this) return;
        var last = S.Recents().FirstOrDefault(r => r.Kind == nameof(ContentKind.LIVE) && !S.IsExcluded(r.Group));
        if (last == null) return;
        MainWindow.Instance.Play(Find(last.Kind, last.ChannelId) ?? last.ToChannel());
    }
}
