/*
 * Searches the loaded playlist's live channels, movies and series as the user types. Each
 * keystroke restarts a 200 ms timer, and Run fires only when it elapses. Run snapshots the app
 * state, runs Search on a background thread, discards the result if a newer run has started, then
 * fills the per-kind tab counts and shows the list filtered by the chosen tab. Folded channel
 * names are cached in a static index shared by every instance, and the last query is static too,
 * so reopening the view brings back the previous search. Down and Enter in the box move into or
 * open the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>Search over live channels, movies and series with a type filter and
/// per-kind result counts; ↓/↩ from the box move into the results.</summary>
public partial class SearchView : UserControl, INavView
{
    public string RailKey => "search";

    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Each Run increments this and keeps its own copy; a background search that finishes after a
    /// newer run has started no longer matches and is dropped.
    /// </summary>
    private int _version;
    private List<ChannelItem> _results = new();
    /// <summary>
    /// Either "ALL" or a ContentKind name, compared with Kind.ToString() in Show; it is set from
    /// the selected tab's Tag.
    /// </summary>
    private string _kind = "ALL";
    // Folded channel names are cached per playlist content, so a keystroke
    // doesn't refold the whole list.
    private sealed record SearchIndex(PlaylistContent Content, string[] Live, string[] Movies, string[] Series);

    /// <summary>
    /// Written from background Task.Run threads and read from others, hence volatile; the whole
    /// record is replaced at once, so the content and its folded arrays are always read together.
    /// </summary>
    private static volatile SearchIndex? _index;

    public SearchView()
    {
        InitializeComponent();
        _debounce.Tick += (_, _) => { _debounce.Stop(); Run(); };
        Loaded += (_, _) => { Box.Focus(); Box.SelectAll(); };
        // Restores the query kept from the previous SearchView instance.
        Box.Text = _lastQuery;
        UpdateTabs(0, 0, 0);
    }

    private void OnChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private async void Run()
    {
        var q = Box.Text.Trim();
        _lastQuery = q;
        var v = ++_version;
        // Queries shorter than 2 characters clear the results and counts without searching.
        if (q.Length < 2)
        {
            _results = new List<ChannelItem>();
            Show();
            UpdateTabs(0, 0, 0);
            return;
        }
        // With no content loaded the old results stay; the version was already bumped, so any
        // search still running is discarded.
        if (App.State.Content is not { } c) return;
        var s = App.State;
        var favs = s.FavoriteIds();
        var guide = s.Guide;
        // Favourites and guide are read here on the UI thread and handed to the background search.
        var found = await Task.Run(() => Search(c, guide, q, favs, s.IsExcluded));
        if (v != _version) return;
        _results = found;
        UpdateTabs(
            found.Count(r => r.Channel.Kind == ContentKind.LIVE),
            found.Count(r => r.Channel.Kind == ContentKind.MOVIE),
            found.Count(r => r.Channel.Kind == ContentKind.SERIES));
        Show();
    }

    private static string FoldForSearch(string s) => SearchText.Fold(s);

    /// <summary>Folds every channel title once per PlaylistContent.</summary>
    private static (string[] Live, string[] Movies, string[] Series) IndexFor(PlaylistContent c)
    {
        // The cache is reused only when it was built for this content; otherwise all three lists
        // are refolded and the cache is replaced.
        if (_index is { } ix && ix.Content == c)
            return (ix.Live, ix.Movies, ix.Series);
        static string[] Fold(List<Channel> l)
        {
            // folded[i] lines up with list[i]; Collect depends on that index match.
            var folded = new string[l.Count];
            for (var i = 0; i < folded.Length; i++) folded[i] = FoldForSearch(l[i].Name);
            return folded;
        }
        ix = new SearchIndex(c, Fold(c.Live), Fold(c.Movies), Fold(c.Series));
        _index = ix;
        return (ix.Live, ix.Movies, ix.Series);
    }

    /// <summary>Title matches rank phrase-at-start first, then every token at a
    /// word start, else contained; live channels without a title match are found
    /// by the programme on now, then by the first upcoming one within a day.</summary>
    private static List<ChannelItem> Search(PlaylistContent c, Dictionary<string, List<Programme>> guide, string query,
        HashSet<string> favs, Func<string, bool> excluded)
    {
        var tokens = SearchText.Tokens(query);
        if (tokens.Length == 0) return new List<ChannelItem>();
        // The tokens are joined by single spaces behind a leading space; rank 0 requires the
        // folded name to start with exactly this string.
        var phrase = " " + string.Join(' ', tokens);
        var (live, movies, series) = IndexFor(c);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 24 × 3600 × 1000 = 86,400,000 ms, so upcoming programmes are searched one day ahead.
        var horizon = now + 24 * 3600 * 1000;
        var hits = new List<(Channel Ch, int Rank, Programme? P, string? Note)>();
        bool Has(string hay) => SearchText.ContainsAll(hay, tokens);
        void Collect(List<Channel> list, string[] folded)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var ch = list[i];
                if (excluded(ch.Group)) continue;
                var key = folded[i];
                var onNow = ch.IsLive ? EpgRepository.NowNext(guide, ch.EpgId).Now : null;
                if (Has(key))
                {
                    // Rank 0 means the phrase is at the start, 1 means every token begins a word,
                    // and 2 means the tokens only appear somewhere in the name.
                    var rank = key.StartsWith(phrase, StringComparison.Ordinal) ? 0
                        : SearchText.AllWordStarts(key, tokens) ? 1 : 2;
                    hits.Add((ch, rank, onNow, onNow != null ? "On now · " + onNow.Title : null));
                }
                else if (ch.IsLive && ch.EpgId != null && guide.TryGetValue(ch.EpgId, out var programmes))
                {
                    if (onNow != null && Has(FoldForSearch(onNow.Title)))
                    {
                        hits.Add((ch, 3, onNow, "On now · " + onNow.Title));
                        continue;
                    }
                    // The loop expects programmes in start order: it skips those already started,
                    // stops past the horizon and keeps only the first upcoming match.
                    foreach (var p in programmes)
                    {
                        if (p.StartMs <= now) continue;
                        if (p.StartMs > horizon) break;
                        if (!Has(FoldForSearch(p.Title))) continue;
                        // Today gets no prefix, tomorrow gets "Tomorrow " and later days get a
                        // short weekday, giving notes like "Tomorrow 20:00 · News".
                        var day = p.StartLocal.Date == DateTime.Today ? "" :
                            p.StartLocal.Date == DateTime.Today.AddDays(1) ? "Tomorrow " : $"{p.StartLocal:ddd} ";
                        hits.Add((ch, 4, p, $"{day}{p.StartLocal:HH:mm} · {p.Title}"));
                        break;
                    }
                }
            }
        }
        Collect(c.Live, live);
        Collect(c.Movies, movies);
        Collect(c.Series, series);
        // Results are sorted by rank, then favourites first, then rank-4 hits by soonest start,
        // then shorter names, and capped at 1500. Rank-4 items get no programme but keep their
        // note.
        return hits
            .OrderBy(h => h.Rank)
            .ThenBy(h => favs.Contains(h.Ch.Id) ? 0 : 1)
            .ThenBy(h => h.Rank == 4 ? h.P!.StartMs : 0L)
            .ThenBy(h => h.Ch.Name.Length)
            .Take(1500)
            .Select(h => new ChannelItem(h.Ch, favs.Contains(h.Ch.Id), h.Rank == 4 ? null : h.P) { Note = h.Note })
            .ToList();
    }

    private void UpdateTabs(int live, int movies, int series)
    {
        TabAll.Content = $"All  {live + movies + series}";
        TabLive.Content = $"Live  {live}";
        TabMovies.Content = $"Movies  {movies}";
        TabSeries.Content = $"Series  {series}";
    }

    private void Show()
    {
        // On a kind tab, only results of that ContentKind are shown; the tab counts still cover
        // every result.
        var source = _kind == "ALL" ? _results : _results.Where(r => r.Channel.Kind.ToString() == _kind).ToList();
        Results.ItemsSource = source;
        Hint.Visibility = source.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The same hint element explains both the too-short query and the empty result.
        Hint.Text = Box.Text.Trim().Length < 2 ? "Type at least 2 characters" : "No matches";
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string kind })
        {
            _kind = kind;
            // The tab event can arrive before Results exists, so Show is skipped then.
            if (Results != null) Show();
        }
    }

    private void OnBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && Results.Items.Count > 0)
        {
            // The list container may not be generated yet, so focusing it is conditional.
            Results.SelectedIndex = 0;
            (Results.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Results.Items.Count > 0)
        {
            // Enter in the box opens the first result without selecting it.
            if (Results.Items[0] is ChannelItem it) { Open(it); e.Handled = true; }
        }
    }

    private void OnResultsKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Results.SelectedItem is ChannelItem it) { Open(it); e.Handled = true; }
    }

    private void OnResultClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ChannelItem it) Open(it);
    }

    private void OnResultRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChannelItem it) return;
        var m = ChannelMenu.Build(it.Channel, null);
        m.PlacementTarget = (UIElement)sender;
        m.IsOpen = true;
        e.Handled = true;
    }

    private static string _lastQuery = "";

    private static void Open(ChannelItem it)
    {
        MainWindow.Instance.OpenContent(it.Channel);
    }

    private void OnBack(object sender, RoutedEventArgs e) => MainWindow.Instance.GoBack();
}
