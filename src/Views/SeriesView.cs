/*
 * Shows one series. The constructor paints the channel's name and logo at once. LoadAsync then
 * fetches the provider's series details and TMDB metadata side by side, and fills the header, info
 * chips, cast, trailer button and a row of season chips. Picking a season rebuilds the episode
 * items through ShowSeason. Refresh then lays watch progress, the continue button, download
 * percentages and the favourite label over those items. OnShown and OnHidden attach and detach
 * Refresh and RefreshDownloads on the shared app state, so library and download changes only reach
 * the view while it is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Nova.Services;
using Nova.Models;

namespace Nova.Views;

public partial class SeriesView : UserControl, INavView
{
    private readonly Channel _series;
    /// <summary>
    /// Stays null until LoadAsync finishes; Refresh, Play, OnContinue and OnDownload return early
    /// while it is null.
    /// </summary>
    private SeriesInfo? _info;
    /// <summary>
    /// Key of the season whose episodes are listed; season 0 is labelled Specials.
    /// </summary>
    private int _season;
    private string? _trailer;
    public string? RailKey => "series";
    private AppState S => App.State;

    public SeriesView(Channel series)
    {
        InitializeComponent();
        _series = series;
        TitleText.Text = series.Name;
        Img.SetUrl(Poster, series.LogoUrl);
        // Fire-and-forget; the spinner stays up until both lookups in LoadAsync have finished.
        _ = LoadAsync();
    }

    public void OnShown()
    {
        S.LibraryChanged += Refresh;
        S.Downloads.Changed += RefreshDownloads;
        UpdateFav();
        Refresh();
    }

    public void OnHidden()
    {
        S.LibraryChanged -= Refresh;
        S.Downloads.Changed -= RefreshDownloads;
    }

    private async Task LoadAsync()
    {
        // Both lookups start before either is awaited so they run together; the .Result reads
        // below don't block because WhenAll has already completed both tasks.
        var infoTask = S.SeriesInfoAsync(_series);
        var tmdbTask = S.TmdbInfoAsync(_series.Name, isSeries: true);
        await Task.WhenAll(infoTask, tmdbTask);
        Spinner.Visibility = Visibility.Collapsed;
        _info = infoTask.Result;
        var tmdb = tmdbTask.Result;

        // Each field prefers TMDB, then the provider's series info, then the channel itself.
        TitleText.Text = tmdb?.Title ?? _info?.Name ?? _series.Name;
        var poster = tmdb?.PosterUrl ?? _info?.Cover;
        // The poster is only replaced when a different URL was found, so the logo set in the
        // constructor isn't loaded twice.
        if (poster != null && poster != _series.LogoUrl) Img.SetUrl(Poster, poster);
        Img.SetUrl(Backdrop, tmdb?.BackdropUrl ?? _info?.Backdrop);
        Plot.Text = tmdb?.Overview ?? _info?.Plot ?? "";

        var meta = new List<string>();
        var year = tmdb?.Year ?? _info?.ReleaseDate;
        // Only the first four characters are kept, so a release date like 2019-05-01 becomes 2019;
        // strings shorter than four are skipped.
        if (year is { Length: >= 4 }) meta.Add(year[..4]);
        // A provider rating of "0" is treated as no rating.
        if (tmdb?.Rating is { } r) meta.Add($"★ {r:0.0}");
        else if (!string.IsNullOrEmpty(_info?.Rating) && _info.Rating != "0") meta.Add("★ " + _info.Rating);
        // One season reads "1 season", three read "3 seasons".
        if (_info?.Seasons.Count > 0) meta.Add($"{_info.Seasons.Count} season{(_info.Seasons.Count == 1 ? "" : "s")}");
        // At most three TMDB genres, joined with commas; without TMDB genres the provider's genre
        // string is used as is.
        var genre = tmdb?.Genres.Count > 0 ? string.Join(", ", tmdb.Genres.Take(3)) : _info?.Genre;
        if (!string.IsNullOrEmpty(genre)) meta.Add(genre);
        Meta.Children.Clear();
        foreach (var m in meta)
            Meta.Children.Add(new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Nova.Surface2"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 6),
                Child = new TextBlock { Text = m, FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Nova.TextDim") }
            });

        if (tmdb?.Cast.Count > 0)
        {
            Cast.Text = string.Join(", ", tmdb.Cast);
            CastPanel.Visibility = Visibility.Visible;
        }
        _trailer = tmdb?.TrailerUrl;
        TrailerBtn.Visibility = _trailer != null ? Visibility.Visible : Visibility.Collapsed;

        // Without info or seasons the episode area stays empty and the no-episodes message shows.
        if (_info == null || _info.Seasons.Count == 0)
        {
            NoEpisodes.Visibility = Visibility.Visible;
            return;
        }
        var resume = S.GetResumeTarget(_info);
        // Opens on the season of the episode to resume, or on the first key of Seasons when
        // nothing is in progress.
        _season = resume?.Episode.Season ?? _info.Seasons.Keys.First();

        Seasons.Children.Clear();
        foreach (var season in _info.Seasons.Keys)
        {
            // IsChecked is set before the Checked handler is attached, so building the chips
            // doesn't call ShowSeason; it is called once after the loop.
            var chip = new RadioButton
            {
                Style = (Style)FindResource("Nova.Chip"),
                GroupName = "season",
                Content = season == 0 ? "Specials" : $"Season {season}",
                Tag = season,
                IsChecked = season == _season,
            };
            chip.Checked += (_, _) => { _season = (int)chip.Tag; ShowSeason(); };
            Seasons.Children.Add(chip);
        }
        ShowSeason();
        Refresh();
    }

    private List<EpisodeItem> _items = [];

    private void ShowSeason()
    {
        if (_info == null || !_info.Seasons.TryGetValue(_season, out var eps)) return;
        // New EpisodeItem wrappers on every season switch; Refresh fills their progress and
        // download text right after.
        _items = eps.Select(e => new EpisodeItem(e)).ToList();
        Episodes.ItemsSource = _items;
        Refresh();
    }

    private void Refresh()
    {
        if (_info == null) { UpdateFav(); return; }
        var progress = S.EpisodeProgress(_items.Select(i => i.Episode));
        foreach (var item in _items)
        {
            // Progress is keyed by the episode's channel id. An entry with a nonzero position
            // shows its fraction and is not watched; an entry with position 0 counts as watched
            // with no bar.
            if (progress.TryGetValue(AppState.EpisodeChannelId(item.Episode), out var p))
            {
                item.Progress = p.PositionMs > 0 ? p.Progress : 0;
                item.Watched = p.PositionMs == 0;
            }
            else { item.Progress = 0; item.Watched = false; }
        }
        var resume = S.GetResumeTarget(_info);
        ContinueBtn.Visibility = resume != null ? Visibility.Visible : Visibility.Collapsed;
        // Labels read "Resume …" or "Play next: …"; with no resume target the first episode of the
        // first non-empty season is offered, e.g. "Start S1 E1".
        if (resume != null) ContinueBtn.Content = (resume.Resume ? "Resume " : "Play next: ") + resume.Label;
        else
        {
            var first = _info.Seasons.Values.FirstOrDefault(l => l.Count > 0)?.FirstOrDefault();
            if (first != null)
            {
                ContinueBtn.Visibility = Visibility.Visible;
                ContinueBtn.Content = $"Start S{first.Season} E{first.Number}";
            }
        }
        RefreshDownloads();
        UpdateFav();
    }

    private void RefreshDownloads()
    {
        if (_info == null) return;
        foreach (var item in _items)
            item.DownloadText = S.Downloads.Progress(AppState.EpisodeChannelId(item.Episode)) is { } p ? $"{p}%" : "";
    }

    private void UpdateFav() =>
        FavBtn.Content = S.IsFavorite(_series) ? "★  In favourites" : "☆  Add to favourites";

    private void Play(Episode ep)
    {
        if (_info == null) return;
        MainWindow.Instance.Play(S.PlayEpisode(_series, _info, ep));
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        // Uses the same fallback as the button's label in Refresh, so the click plays what the
        // button says.
        var ep = S.GetResumeTarget(_info)?.Episode
                 ?? _info.Seasons.Values.FirstOrDefault(l => l.Count > 0)?.FirstOrDefault();
        if (ep != null) Play(ep);
    }

    private void OnPlayEpisode(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is EpisodeItem item) Play(item.Episode);
    }

    // Double-click anywhere on an episode row plays it.
    private void OnEpisodeDouble(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is EpisodeItem item) Play(item.Episode);
    }

    private void OnEpisodesKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Episodes.SelectedItem is EpisodeItem item)
        {
            Play(item.Episode);
            e.Handled = true;
        }
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        if (_info == null || ((FrameworkElement)sender).Tag is not EpisodeItem item) return;
        var channel = S.EpisodeChannel(_series, _info, item.Episode);
        // The same button starts a download or cancels one that is still active.
        if (S.Downloads.IsActive(channel.Id)) S.Downloads.Cancel(channel.Id);
        else S.Downloads.Start(channel);
    }

    private void OnFav(object sender, RoutedEventArgs e) => S.ToggleFavorite(_series);

    private void OnTrailer(object sender, RoutedEventArgs e)
    {
        // Shell execution hands the URL to the system's default handler.
        if (_trailer != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_trailer) { UseShellExecute = true });
    }

    private void OnBack(object sender, RoutedEventArgs e) => MainWindow.Instance.GoBack();
}
