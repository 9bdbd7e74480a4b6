/*
 * Shows one movie's details and its play, favourite and download controls. The constructor fills
 * the title and poster from the channel straight away, then starts LoadAsync, which merges two
 * detail sources. For each field it prefers the TMDB result, then the provider info, then the
 * channel itself. OnShown and OnHidden add and remove the state-change handlers that keep the
 * buttons current. The button handlers pass their work to the shared app state or to MainWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>Movie details with poster, cast and play button.</summary>
public partial class VodInfoView : UserControl, INavView
{
    public string RailKey => "movies";
    private readonly Channel _movie;
    private string _trailer;
    private AppState S => App.State;

    public VodInfoView(Channel movie)
    {
        InitializeComponent();
        _movie = movie;
        TitleText.Text = movie.Name;
        Img.SetUrl(Poster, movie.LogoUrl);
        VisualHelpers.HorizontalWheel(RecsScroll);
        // Not awaited, so the view appears at once with the channel's name and logo while the
        // fuller details load.
        LoadAsync();
    }

    public void OnShown()
    {
        // Each handler added here is removed in OnHidden, so a hidden view stops refreshing its
        // buttons.
        S.LibraryChanged += UpdateButtons;
        S.Downloads.Changed += UpdateButtons;
        UpdateButtons();
        PlayBtn.Focus();
    }

    public void OnHidden()
    {
        S.LibraryChanged -= UpdateButtons;
        S.Downloads.Changed -= UpdateButtons;
    }

    private async Task LoadAsync()
    {
        var infoTask = S.VodInfoAsync(_movie);
        var tmdbTask = S.TmdbInfoAsync(_movie.Name);
        // Both lookups run at the same time, and awaiting WhenAll means the .Result reads below
        // never block.
        await Task.WhenAll(infoTask, tmdbTask);
        Spinner.Visibility = Visibility.Collapsed;

        var info = infoTask.Result;
        var tmdb = tmdbTask.Result;

        TitleText.Text = tmdb?.Title ?? info?.Name ?? _movie.Name;
        var poster = tmdb?.PosterUrl ?? info?.Cover ?? _movie.LogoUrl;
        // The poster is reloaded only when the chosen URL differs from the one the constructor
        // set.
        if (poster != _movie.LogoUrl) Img.SetUrl(Poster, poster);
        Img.SetUrl(Backdrop, tmdb?.BackdropUrl ?? info?.Backdrop);

        var meta = new List<string?>();
        // The year is the first four characters of the release date, so "2019-05-03" gives "2019";
        // Math.Min keeps a shorter string such as "99" from throwing.
        var year = tmdb?.Year ?? info?.ReleaseDate?.Substring(0, Math.Min(4, info.ReleaseDate.Length));
        if (!string.IsNullOrEmpty(year)) meta.Add(year);
        if (tmdb?.Rating is { } r) meta.Add($"★ {r:0.0}");
        else if (!string.IsNullOrEmpty(info?.Rating) && info.Rating != "0") meta.Add($"★ {info.Rating}");
        // Provider seconds become whole minutes, so 5400 gives 90; Fmt.Mins takes seconds, hence
        // mins * 60 below. A null or zero length adds no chip.
        var mins = tmdb?.RuntimeMins ?? (info?.DurationSecs is > 0 and var s ? s / 60 : (int?)null);
        if (mins is > 0) meta.Add(Fmt.Mins(mins * 60));
        var genres = tmdb?.Genres.Count > 0 ? string.Join(", ", tmdb.Genres.Take(3)) : info?.Genre;
        if (!string.IsNullOrEmpty(genres)) meta.Add(genres);
        meta.Add(_movie.Group);
        Meta.Children.Clear();
        // Blank entries are skipped, including an empty group name.
        foreach (var m in meta.Where(m => !string.IsNullOrWhiteSpace(m)))
            Meta.Children.Add(new Border
            {
                Background = (Brush)FindResource("Nova.Surface2"), CornerRadius = new(6),
                Padding = new(10, 4, 10, 4), Margin = new(0, 0, 8, 6),
                Child = new TextBlock { Text = m, FontSize = 12, Foreground = (Brush)FindResource("Nova.TextDim") }
            });

        Plot.Text = tmdb?.Overview ?? info?.Plot ?? "No description available.";
        Director.Text = info?.Director ?? "";
        DirectorPanel.Visibility = string.IsNullOrWhiteSpace(info?.Director) ? Visibility.Collapsed : Visibility.Visible;
        var castText = tmdb?.Cast.Count > 0 ? string.Join(", ", tmdb.Cast) : info?.Cast;
        Cast.Text = castText ?? "";
        CastPanel.Visibility = string.IsNullOrWhiteSpace(castText) ? Visibility.Collapsed : Visibility.Visible;

        _trailer = tmdb?.TrailerUrl;
        // The trailer button is visible only when TMDB supplied a trailer URL.
        TrailerBtn.Visibility = _trailer != null ? Visibility.Visible : Visibility.Collapsed;

        // Recommendations open matching titles in this playlist.
        if (tmdb?.Recommendations.Count > 0)
        {
            Recs.ItemsSource = tmdb.Recommendations;
            RecsPanel.Visibility = Visibility.Visible;
        }
    }

    private void UpdateButtons()
    {
        var resume = S.ResumePosition(_movie);
        var recent = S.ActivePlaylist is { } pl ? S.Store.Recent(pl.Id, _movie.Id) : null;
        // A saved position above zero switches the label to resume and shows the restart button.
        PlayText.Text = resume > 0 ? "  Resume from " + Fmt.Duration(resume) : "  Play";
        RestartBtn.Visibility = resume > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The progress bar needs a known duration as well as a resume point.
        ResumeBar.Visibility = resume > 0 && recent?.DurationMs > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResumeBar.Value = recent?.Progress ?? 0;
        FavBtn.Content = S.IsFavorite(_movie) ? "★  In favourites" : "☆  Add to favourites";
        var dl = S.Downloads.Progress(_movie.Id);
        // A null progress means no download is running for this movie.
        DlBtn.Content = dl is not null ? $"Downloading {dl}%, cancel" : "Download";
    }

    private void OnPlay(object sender, RoutedEventArgs e) => MainWindow.Instance.Play(_movie);

    private void OnRestart(object sender, RoutedEventArgs e)
    {
        if (S.ActivePlaylist is { } pl && S.Store.Recent(pl.Id, _movie.Id) is { } r)
        {
            // Zeroes the saved position in the existing recent entry, if any, before playback
            // starts.
            r.PositionMs = 0;
            S.Store.UpsertRecent(r);
        }
        MainWindow.Instance.Play(_movie);
    }

    private void OnTrailer(object sender, RoutedEventArgs e)
    {
        if (_trailer is not null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_trailer) { UseShellExecute = true });
    }

    private void OnFav(object sender, RoutedEventArgs e) => S.ToggleFavorite(_movie);

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        // One button both starts and cancels, depending on whether a download is active.
        if (S.Downloads.IsActive(_movie.Id)) S.Downloads.Cancel(_movie.Id);
        else S.Downloads.Start(_movie);
    }

    private void OnRec(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TmdbRec rec }) return;
        // Takes the first movie whose name contains the recommended title, ignoring case, so
        // "Alien" would also match "Aliens".
        var match = S.ChannelsFor(ContentKind.MOVIE)
            .FirstOrDefault(c => c.Name.Contains(rec.Title, StringComparison.CurrentCultureIgnoreCase));
        if (match is not null) MainWindow.Instance.Navigate(new VodInfoView(match));
        else S.ShowToast($"“{rec.Title}” isn't in this playlist");
    }

    private void OnBack(object sender, RoutedEventArgs e) => MainWindow.Instance.GoBack();
}
