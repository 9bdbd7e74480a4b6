using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>
/// The EPG grid — channels down the side, time along the top, a window you scroll through
/// from a day back to a day and a half ahead, with a right-hand preview panel for the
/// focused programme and a red now-line.
///
/// Rows project their programmes only for a buffered window around the visible span, and
/// re-project when the view drifts near the edge of that window.
/// </summary>
public partial class GuideView : UserControl, INavView
{
    const double PxPerMin = 6.5;
    const double ChannelCol = 230;

    long _originMs, _endMs;
    GuideCell? _focused;
    bool _scrolledToNow;

    /// <summary>How far the window looks each way when it moves: wide enough that a normal
    /// step does not re-project anything, narrow enough that the project is a fraction of
    /// the whole grid.</summary>
    const double WindowMarginPx = 240 * PxPerMin;

    /// <summary>Re-project when the view has drifted this near the edge of the window.</summary>
    const double RefreshMarginPx = 60 * PxPerMin;

    /// <summary>One page of travel for the back/forward buttons and Shift+PageUp/PageDown.</summary>
    const double StepPx = 180 * PxPerMin;

    /// <summary>How far left of the now-line the view lands when it scrolls to now.</summary>
    const double NowLeadPx = 45 * PxPerMin;

    AppState S => App.State;

    public string RailKey => "guide";
    public TranslateTransform Shift { get; } = new();

    List<GuideRow> _rows = [];
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(30) }, _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly GuideWindow _window = new();
    string _filter = "";

    // Markers: which programmes carry a reminder and which a scheduled recording.
    HashSet<(string, long)> _reminderSet = [], _recordSet = [];

    static readonly TimeSpan PastWindow = TimeSpan.FromHours(24);
    static readonly TimeSpan FutureWindow = TimeSpan.FromHours(36);

    static readonly Dictionary<string, Color> Genres = new()
    {
        ["SPORT"] = Color.FromRgb(51, 214, 159),
        ["NEWS"] = Color.FromRgb(59, 158, 255),
        ["FILM"] = Color.FromRgb(179, 136, 255),
        ["KIDS"] = Color.FromRgb(255, 162, 75),
        ["MUSIC"] = Color.FromRgb(255, 111, 181),
        ["DOCS"] = Color.FromRgb(45, 212, 207),
        ["SHOW"] = Color.FromRgb(255, 201, 75),
        ["DRAMA"] = Color.FromRgb(255, 122, 107),
        [""] = Color.FromRgb(124, 139, 176),
    };

    static readonly Dictionary<string, SolidColorBrush> GenreBrushes = Genres.ToDictionary(k => k.Key, v =>
    {
        var brush = new SolidColorBrush(v.Value);
        // Frozen brushes are shared by every cell built on any row, and a frozen brush can't be
        // changed afterwards. Freezing also lets it be used on any thread.
        brush.Freeze();
        return brush;
    });

    public GuideView()
    {
        InitializeComponent();
        DataContext = this;
        _tick.Tick += (_, _) =>
        {
            UpdateNowLine();
            DateText.Text = DateTime.Now.ToString("dddd d MMMM, HH:mm");
        };
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            Build();
        };
        BodyHost.SizeChanged += (_, _) => UpdateScrollRange();
        UpdatePanelVisibility();
    }

    public void OnShown()
    {
        S.GuideChanged += OnGuideChanged;
        S.ScheduleChanged += RefreshMarkers;
        S.ContentChanged += OnGuideChanged;
        _tick.Start();
        DateText.Text = DateTime.Now.ToString("dddd d MMMM, HH:mm");
        Build();
    }

    public void OnHidden()
    {
        S.GuideChanged -= OnGuideChanged;
        S.ScheduleChanged -= RefreshMarkers;
        S.ContentChanged -= OnGuideChanged;
        _tick.Stop();
    }

    void OnGuideChanged() => Build();

    public bool HandleKey(KeyEventArgs e)
    {
        if (VisualHelpers.IsTyping) return false;
        switch (e.Key)
        {
            case Key.PageDown when Keyboard.Modifiers == ModifierKeys.Shift:
                Scroll(StepPx);
                return true;
            case Key.PageUp when Keyboard.Modifiers == ModifierKeys.Shift:
                Scroll(-StepPx);
                return true;
            case Key.N:
                OnNow(this, new RoutedEventArgs());
                return true;
        }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            return true;
        }
        return false;
    }

    // The genre of a programme: from its category when it has one that says, otherwise
    // guessed from words in its title.
    internal static string GenreLabel(Programme p)
    {
        if (!string.IsNullOrWhiteSpace(p.Category))
        {
            var category = p.Category.ToLowerInvariant();
            bool CategoryHas(params string[] k) => k.Any(category.Contains);

            if (CategoryHas("sport")) return "SPORT";
            if (CategoryHas("news", "current affairs")) return "NEWS";
            if (CategoryHas("movie", "film", "cinema")) return "FILM";
            if (CategoryHas("children", "kids", "youth", "cartoon", "pre-school", "animated")) return "KIDS";
            if (CategoryHas("music", "ballet", "dance", "opera", "concert")) return "MUSIC";
            if (CategoryHas("documentary", "nature", "science", "education", "factual")) return "DOCS";
            if (CategoryHas("game show", "show", "quiz", "entertainment", "variety", "talk", "leisure")) return "SHOW";
            if (CategoryHas("drama", "soap", "series", "crime", "thriller", "sitcom", "comedy")) return "DRAMA";
        }

        var title = p.Title.ToLowerInvariant();
        bool TitleHas(params string[] k) => k.Any(title.Contains);

        if (TitleHas("football", "soccer", "tennis", "golf", "cricket", "rugby", "boxing", "ufc", "wwe", "formula", "grand prix", " f1", "racing",
            "nfl", "nba", "mlb", "nhl", "athletic", "olympic", "premier league", "champions league", "tour de", "darts", "snooker", "cycling", "motogp", "sport")) return "SPORT";
        if (TitleHas("news", "bulletin", "newsroom", "briefing", "headlines", "weather")) return "NEWS";
        if (TitleHas("movie", "film", "cinema")) return "FILM";
        if (TitleHas("kids", "cartoon", "junior", "peppa", "disney", "paw patrol", "dora", "sesame", "spongebob", "nickelodeon", "cbeebies")) return "KIDS";
        if (TitleHas("music", "chart", "top 40", "hits", "mtv", "concert", "live at", "vevo")) return "MUSIC";
        if (TitleHas("documentary", "nature", "planet", "wildlife", "universe", "science", "secrets of", "history", "world war", "how the")) return "DOCS";
        if (TitleHas("quiz", "game show", "gameshow", "chase", "tipping point", "who wants", "pointless", "mastermind")) return "SHOW";
        if (TitleHas("drama", "murder", "crime", "csi", "law & order", "hollyoaks", "eastenders", "coronation", "emmerdale", "soap")) return "DRAMA";
        return "";
    }

    void Build()
    {
        using var _t = App.Time("Guide.Build");
        var now = DateTimeOffset.UtcNow;
        // The origin snaps down to a local half hour so the axis ticks land on :00 and :30.
        var local = (now - PastWindow).ToLocalTime();
        // For example, a local time of 14:47 a day back becomes 14:30, and 14:12 becomes 14:00.
        // The window end is not snapped, so the last tick may fall before _endMs.
        var origin = new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, local.Minute >= 30 ? 30 : 0, 0, local.Offset);
        var originShiftPx = (origin.ToUnixTimeMilliseconds() - _originMs) / 60000.0 * PxPerMin;
        _originMs = origin.ToUnixTimeMilliseconds();
        _endMs = (now + FutureWindow).ToUnixTimeMilliseconds();

        var guide = S.Guide;
        var channels = S.ChannelsFor(ContentKind.LIVE);
        var favs = S.FavoriteIds();
        var search = SearchBox.Text.Trim();
        var needle = SearchText.Tokens(search);
        var nowMs = now.ToUnixTimeMilliseconds();
        LoadMarkers();

        // Only channels with programme data, and the chosen filter.
        var visible = channels.Where(c => c.EpgId != null && guide.ContainsKey(c.EpgId) && !S.IsExcluded(c.Group)).ToList();
        var rows = new List<GuideRow>();
        foreach (var ch in visible)
        {
            if (_filter == "FAV" && !favs.Contains(ch.Id)) continue;
            if (_filter.Length > 0 && _filter != "FAV")
            {
                var cur = EpgNow(guide[ch.EpgId!], nowMs);
                // The genre filter looks only at what is on now. A channel with nothing on now is
                // dropped, even if later programmes match.
                if (cur == null || GenreLabel(cur) != _filter) continue;   // genre filter: now-only
            }
            if (needle.Length > 0)
            {
                var cur = EpgNow(guide[ch.EpgId!], nowMs);
                // A number search compares the whole trimmed text, so "10" matches channel 10 and
                // not channel 101.
                if (!(SearchText.Matches(ch.Name, needle) || ch.Number.ToString() == search
                    || (cur != null && (SearchText.Matches(cur.Title, needle) || SearchText.Matches(GenreLabel(cur), needle))))) continue;
            }
            // Cells are built lazily by the row, only for the span inside the current window.
            rows.Add(new GuideRow(ch.Number, ch, _window, row =>
                BuildCells(row, guide[ch.EpgId!], nowMs, _reminderSet)));   // read when the row builds, as _recordSet is
        }
        _rows = rows;

        // On the first build there is no usable scroll value yet, so the view is placed NowLeadPx
        // (292.5 px) left of now. After that the same time stays in view, the scroll moved back by
        // however far the origin moved on, so a rebuild does not jump. For example, with the origin
        // about 24h back, now sits near 1440 min × 6.5 = 9360 px, so the view lands near 9067.5 px.
        double viewLeft = _scrolledToNow ? Math.Max(0, HScroll.Value - originShiftPx) : Math.Max(0, ((nowMs - _originMs) / 60000.0 * PxPerMin) - NowLeadPx);
        MoveWindow(viewLeft, force: true);
        if (_scrolledToNow) HScroll.Value = viewLeft;

        Rows.ItemsSource = rows;
        ChannelCount.Text = rows.Count == 1 ? "1 channel" : $"{rows.Count} channels";

        // Time axis: one tick per half hour across the window.
        Axis.Children.Clear();
        for (var ms = _originMs; ms <= _endMs; ms += 30 * 60_000L)
        {
            var x = (ms - _originMs) / 60000.0 * PxPerMin;
            var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            var label = new TextBlock { Text = t.Minute == 0 && t.Hour == 0 ? t.ToString("ddd HH:mm") : t.ToString("HH:mm"), FontFamily = (FontFamily)FindResource("Nova.Mono"), FontSize = 11, Foreground = (Brush)FindResource("Nova.TextDim") };
            Canvas.SetLeft(label, x + 6); Canvas.SetTop(label, 9);
            Axis.Children.Add(label);
            var line = new Border { Width = 1, Height = 34, Background = (Brush)FindResource("Nova.Border") };
            Canvas.SetLeft(line, x);
            Axis.Children.Add(line);
        }

        bool empty = rows.Count == 0;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        NowLine.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        HScroll.Visibility = empty ? Visibility.Hidden : Visibility.Visible;
        // While the guide is still downloading, show a spinner rather than the no-data message.
        EmptySpinner.Visibility = empty && S.IsGuideLoading ? Visibility.Visible : Visibility.Collapsed;
        EmptyIcon.Visibility = empty && !S.IsGuideLoading ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = S.IsGuideLoading ? "Loading the TV guide…"
            : search.Length > 0 ? "No channels match your search"
            : _filter == "FAV" ? "None of your favourite channels have guide data. Star channels in Live TV to see them here."
            : _filter.Length > 0 ? "Nothing in that genre is on right now."
            : guide.Count == 0 ? "No guide data for this playlist. Add an EPG / XMLTV URL by editing the playlist (Xtream sources load it automatically)."
            : "None of this playlist's channels have guide data.";

        UpdateScrollRange();
        // This runs once per view instance, after the first build that has rows. Later builds keep
        // the user's scroll position.
        if (!_scrolledToNow && rows.Count > 0) { _scrolledToNow = true; ScrollToNow(); }
        UpdateNowLine();

        // Land on the last focused programme, or else the one on now in the first row.
        GuideCell? target = null;
        if (_focused != null)
            target = rows.FirstOrDefault(r => r.Channel.Id == _focused.Channel.Id)?.Cells.FirstOrDefault(c => c.Prog.StartMs == _focused.Prog.StartMs);
        if (target == null && rows.Count > 0) target = rows[0].Cells.FirstOrDefault(c => c.IsLive) ?? rows[0].Cells.FirstOrDefault();
        if (target != null) Focus(target);
        else { if (_focused != null) _focused.IsFocused = false; _focused = null; }
        UpdatePanelVisibility();
    }

    static Programme? EpgNow(List<Programme> list, long now) => list.FirstOrDefault(p => p.IsLiveNow(now));

    // Each programme becomes a cell positioned absolutely on the timeline. Past ones are
    // kept (scroll back / catchup). Programmes that start before the window origin are
    // clipped to it.
    List<GuideCell> BuildCells(GuideRow row, List<Programme> progs, long nowMs, HashSet<(string, long)> reminders)
    {
        var cells = new List<GuideCell>();
        foreach (var p in progs)
        {
            // The window is half-open: a programme that stops exactly at the origin, or starts
            // exactly at the end, gets no cell.
            if (p.StopMs <= _originMs || p.StartMs >= _endMs) continue;
            var s = Math.Max(p.StartMs, _originMs);
            var e = Math.Min(p.StopMs, _endMs);
            var x = (s - _originMs) / 60000.0 * PxPerMin;
            // The 4 px floor keeps zero-length or very short programmes clickable. For example, a
            // 30 s programme would be 3.25 px wide without it.
            var w = Math.Max(4, (e - s) / 60000.0 * PxPerMin);
            var isLive = p.IsLiveNow(nowMs);
            cells.Add(new GuideCell
            {
                Prog = p,
                Channel = row.Channel,
                Number = row.Number,
                X = x,
                W = w,
                GenreBrush = GenreBrushes[GenreLabel(p)],
                IsLive = isLive,
                IsPast = p.StopMs <= nowMs,
                CanCatchup = S.CanCatchup(row.Channel, p),
                ElapsedW = isLive ? w * p.Progress(nowMs) : 0,
                HasReminder = reminders.Contains((row.Channel.Id, p.StartMs)),
                IsScheduled = _recordSet.Contains((row.Channel.Id, p.StartMs)),
            });
        }
        return cells;
    }

    double TotalWidth => (_endMs - _originMs) / 60000.0 * PxPerMin;

    /// <summary>
    /// Before layout, ActualWidth is 0, so the primary screen width stands in. The 100 px floor
    /// keeps the scroll range and the window from collapsing.
    /// </summary>
    double Viewport => Math.Max(100, (BodyHost.ActualWidth > 0 ? BodyHost.ActualWidth : SystemParameters.PrimaryScreenWidth) - ChannelCol);

    void UpdateScrollRange()
    {
        // The Maximum is reduced by Viewport so the last value still shows a full viewport of
        // timeline.
        HScroll.Minimum = 0; HScroll.Maximum = Math.Max(0, TotalWidth - Viewport);
        HScroll.ViewportSize = Viewport; HScroll.LargeChange = Viewport * 0.8;
        if (_rows.Count > 0) MoveWindow(HScroll.Value);
    }

    void OnHScroll(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Moving Shift slides every row's cell canvas and the axis together, because they all bind
        // one shared transform.
        Shift.X = -e.NewValue; UpdateNowLine(); MoveWindow(e.NewValue);
    }

    // Re-project the rows for a new window, or not at all if the view is still comfortably
    // inside the old one. A forced move only sets the window: the rows being installed
    // project their cells against it themselves.
    void MoveWindow(double viewLeft, bool force = false)
    {
        var end = viewLeft + Viewport;
        // The window is kept only while the view stays at least RefreshMarginPx (390 px) inside
        // both of its edges. WindowMarginPx is 1560 px, so a move has about 1170 px of slack each
        // way before the rows re-project.
        if (!force && viewLeft - RefreshMarginPx >= _window.Left && end + RefreshMarginPx <= _window.Right) return;
        _window.Set(viewLeft - WindowMarginPx, end + WindowMarginPx);
        // On a forced move the rows are new and have not projected yet. Telling them the window
        // moved would only project them twice.
        if (force) return;
        using (App.Time("Guide.MoveWindow")) foreach (var row in _rows) row.WindowMoved();
    }

    void Scroll(double dx) => HScroll.Value = Math.Clamp(HScroll.Value + dx, HScroll.Minimum, HScroll.Maximum);

    void ScrollToNow()
    {
        var nowX = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _originMs) / 60000.0 * PxPerMin;
        // The value is clamped to the range because nowX - NowLeadPx can fall outside it after a
        // resize.
        HScroll.Value = Math.Clamp(nowX - NowLeadPx, 0, HScroll.Maximum);
    }

    void UpdateNowLine()
    {
        var nowX = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _originMs) / 60000.0 * PxPerMin;
        // The now-line sits in viewport coordinates, so it must be moved again whenever the scroll
        // changes. The 30 s tick keeps it moving while the view is idle.
        Canvas.SetLeft(NowLine, nowX - HScroll.Value);
    }

    // Shift+wheel scrolls time; a plain wheel is left to the channel list.
    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Delta is 120 per notch, so one notch moves the view 180 px, which is about 28
            // minutes.
            Scroll(-e.Delta * 1.5);
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------- actions

    void OnNow(object sender, RoutedEventArgs e) => ScrollToNow();

    void OnBackward(object sender, RoutedEventArgs e) => Scroll(-StepPx);

    void OnForward(object sender, RoutedEventArgs e) => Scroll(StepPx);

    void OnSearch(object sender, TextChangedEventArgs e)
    {
        // Restarting the timer on every keystroke means Build runs only once typing has paused for
        // 250 ms.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    void Focus(GuideCell cell)
    {
        if (_focused != null) _focused.IsFocused = false;
        _focused = cell;
        cell.IsFocused = true;
        ShowPanel(cell);
    }

    void OnCellFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GuideCell cell) return;
        Focus(cell);
        // Keep the focused programme in view: its start when it is off to the left, or up to
        // 60% of the viewport of it when it runs off to the right.
        if (cell.X < HScroll.Value)
        {
            // The 20 px gap leaves a little of the preceding programme visible.
            HScroll.Value = Math.Max(0, cell.X - 20);
            return;
        }
        // A long programme only needs up to 60% of the viewport in view. Without this cap, a cell
        // wider than the view would scroll its start off the left.
        if (cell.X + Math.Min(cell.W, Viewport * 0.6) > HScroll.Value + Viewport)
            HScroll.Value = Math.Min(HScroll.Maximum, cell.X + Math.Min(cell.W, Viewport * 0.6) - Viewport + 20);
    }

    void OnCellClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GuideCell cell) return;
        // Enter on the already focused cell acts on it; anything else just focuses it.
        if (cell == _focused && e != null && Keyboard.IsKeyDown(Key.Enter))
        {
            Act(cell);
            return;
        }
        Focus(cell);
    }

    void OnCellDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is GuideCell cell) Act(cell);
    }

    void ShowPanel(GuideCell c)
    {
        var p = c.Prog;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var genre = GenreLabel(p);
        GenreTag.Visibility = genre.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        GenreTag.Background = GenreBrushes[genre];
        // For example, "SPORT" becomes "Sport". The empty genre keeps the grey brush, but its tag
        // is hidden.
        GenreText.Text = genre.Length > 0 ? genre[0] + genre.Substring(1).ToLowerInvariant() : "";

        var (state, stateBrush) = p.IsLiveNow(now) ? ("LIVE", "Nova.Red")
            : c.CanCatchup ? ("Catch-up", "Nova.Blue")
            : p.StartMs <= now ? ("Ended", "Nova.Surface3")
            : ("Later", "Nova.Surface3");
        StateText.Text = state;
        StateTag.Background = (Brush)FindResource(stateBrush);

        var minutes = (int)((p.StopMs - p.StartMs) / 60000);
        PTime.Text = $"{p.StartLocal:ddd HH:mm} to {p.StopLocal:HH:mm}, {minutes} min"
            + (p.IsLiveNow(now) ? $" ({(int)((p.StopMs - now) / 60000)} min left)" : "");
        PTitle.Text = p.Title;
        PChannel.Text = $"{c.Number}   {c.Channel.Name}";
        PDesc.Text = p.Description ?? "";
        PDesc.Visibility = string.IsNullOrWhiteSpace(p.Description) ? Visibility.Collapsed : Visibility.Visible;

        ActionBtn.Visibility = Visibility.Visible;
        if (p.IsLiveNow(now)) ActionBtn.Content = "Watch live";
        else if (c.CanCatchup) ActionBtn.Content = "Watch catch-up";
        else if (p.StartMs > now) ActionBtn.Content = S.HasReminder(c.Channel, p) ? "Cancel reminder" : "Remind me";
        else ActionBtn.Visibility = Visibility.Collapsed;
        UpdateRecordButton(c);
    }

    // The primary action for a programme: watch it live, watch it on catch-up, or toggle a
    // reminder for it if it has not started yet.
    void Act(GuideCell c)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var p = c.Prog;
        if (p.IsLiveNow(now))
        {
            MainWindow.Instance.Play(c.Channel);
            return;
        }
        if (c.CanCatchup)
        {
            // If no catch-up stream can be made, the method falls through to the reminder step.
            // That step does nothing for a past programme.
            var catchup = S.CatchupChannel(c.Channel, p);
            if (catchup != null)
            {
                MainWindow.Instance.Play(catchup);
                return;
            }
        }
        if (p.StartMs > now)
        {
            S.ToggleReminder(c.Channel, p);
            c.HasReminder = S.HasReminder(c.Channel, p);
            ShowPanel(c);
        }
    }

    void OnAction(object sender, RoutedEventArgs e)
    {
        if (_focused != null) Act(_focused);
    }

    void OnFilter(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        _filter = tag;
        // Checked fires for the default "All" button while the XAML loads, before the named parts
        // exist. Skipping Build until the view is loaded avoids that.
        if (IsLoaded) Build();
    }

    void UpdateRecordButton(GuideCell c)
    {
        var p = c.Prog;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var recorder = S.Recorder;
        var rule = S.SeriesRuleFor(c.Channel, p);

        SeriesBtn.Visibility = p.StopMs > now ? Visibility.Visible : Visibility.Collapsed;
        SeriesBtn.Content = rule != null ? "✓ Every episode" : "● Record every episode";
        SeriesBtn.Foreground = (Brush)FindResource(rule != null ? "Nova.Red" : "Nova.Text");

        if (p.StopMs <= now)
        {
            RecordBtn.Visibility = Visibility.Collapsed;
            return;
        }
        RecordBtn.Visibility = Visibility.Visible;
        if (p.IsLiveNow(now))
            RecordBtn.Content = recorder.IsRecording(c.Channel.Name) ? "● Recording" : "● Record to the end";
        else
            RecordBtn.Content = recorder.IsScheduled(c.Channel, p) ? "Cancel recording" : "● Record";
        // The red colour means either a scheduled recording or a live one in progress on this
        // channel.
        RecordBtn.Foreground = (Brush)FindResource(recorder.IsScheduled(c.Channel, p) || (p.IsLiveNow(now) && recorder.IsRecording(c.Channel.Name)) ? "Nova.Red" : "Nova.Text");
    }

    // Live: start or stop recording to the end (plus the padding setting). Future: schedule or
    // unschedule the recording.
    async void OnRecord(object sender, RoutedEventArgs e)
    {
        var c = _focused;
        if (c == null || S.ActivePlaylist is not { } playlist) return;
        var p = c.Prog;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (p.IsLiveNow(now))
        {
            // Live recordings are matched by channel name, not by id, so two channels with the
            // same name share one recording state.
            var active = S.Recorder.Active.FirstOrDefault(r => r.ChannelName == c.Channel.Name);
            if (active != null)
                S.Recorder.Stop(active, false);
            else
                await S.Recorder.StartAsync(playlist, c.Channel.Name, c.Channel.StreamUrl, c.Channel.NeedsStalkerResolve, p.Title,
                    DateTimeOffset.FromUnixTimeMilliseconds(p.StopMs).LocalDateTime.AddMinutes(S.Settings.RecordingPaddingMinutes), null);
        }
        else if (S.Recorder.IsScheduled(c.Channel, p))
        {
            // There is no rebuild here: the schedule markers change through ScheduleChanged, which
            // runs RefreshMarkers.
            S.Recorder.Unschedule(c.Channel, p);
        }
        else
        {
            S.Recorder.Schedule(c.Channel, p);
        }
        UpdateRecordButton(c);
    }

    void LoadMarkers()
    {
        var playlist = S.ActivePlaylist;
        if (playlist == null)
        {
            _reminderSet = [];
            _recordSet = [];
            return;
        }
        _reminderSet = S.Store.Reminders(playlist.Id).Select(r => (r.ChannelId, r.StartMs)).ToHashSet();
        // Both sets are keyed by (channel id, start time). A programme whose start time moves in a
        // newer guide loses its marker.
        _recordSet = S.Store.ScheduledRecordings.Where(r => r.PlaylistId == playlist.Id).Select(r => (r.ChannelId, r.StartMs)).ToHashSet();
        var count = _reminderSet.Count + _recordSet.Count;
        ScheduleText.Text = count > 0 ? $"My schedule  {count}" : "My schedule";
    }

    // Re-mark the cells already built after the schedule changes, without rebuilding the grid.
    void RefreshMarkers()
    {
        LoadMarkers();
        foreach (var row in _rows)
        {
            // Rows that have not projected yet have no cells to update. They read the new sets
            // when they build.
            var cells = row.BuiltCells;
            if (cells == null) continue;
            foreach (var cell in cells)
            {
                cell.HasReminder = _reminderSet.Contains((row.Channel.Id, cell.Prog.StartMs));
                cell.IsScheduled = _recordSet.Contains((row.Channel.Id, cell.Prog.StartMs));
            }
        }
        if (_focused != null) ShowPanel(_focused);
    }

    void OnSchedule(object sender, RoutedEventArgs e) => ScheduleDialog.Show();

    void OnCellRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GuideCell c) return;
        Focus(c);
        var p = c.Prog;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var menu = new ContextMenu();

        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        void AddSeparator() => menu.Items.Add(new Separator { Margin = new Thickness(6, 4, 6, 4), Background = (Brush)FindResource("Nova.Border") });

        if (p.IsLiveNow(now)) Add("Watch now", () => MainWindow.Instance.Play(c.Channel));
        else if (c.CanCatchup) Add("Watch catch-up", () => Act(c));
        if (p.StartMs > now)
            Add(S.HasReminder(c.Channel, p) ? "Cancel reminder" : "Remind me", () => S.ToggleReminder(c.Channel, p));
        if (p.StopMs > now)
        {
            Add(S.RuleFor(c.Channel, p, SeriesRule.Remind) != null ? "Stop reminding me of every episode" : "Remind me of every episode",
                () => S.ToggleRemindRule(c.Channel, p));
            AddSeparator();
            Add(S.Recorder.IsScheduled(c.Channel, p) ? "Cancel recording" : p.IsLiveNow(now) ? "Record to the end" : "Record",
                () => OnRecord(this, new RoutedEventArgs()));
            Add(S.SeriesRuleFor(c.Channel, p) != null ? "Stop recording every episode" : "Record every episode", () =>
            {
                S.ToggleSeriesRule(c.Channel, p);
                UpdateRecordButton(c);
            });
        }
        AddSeparator();
        Add("Alert me whenever “" + Shorten(p.Title) + "” is on…", () => ScheduleDialog.AskKeywordAlert(p.Title));
        Add("Choose the guide for " + c.Channel.Name + "…", () => ChannelTools.PickGuide(c.Channel));

        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// For example, a 40-character title keeps its first 28 characters, with trailing spaces
    /// removed, followed by an ellipsis.
    /// </summary>
    static string Shorten(string s) => s.Length <= 28 ? s : s.Substring(0, 28).TrimEnd() + "…";

    void OnSeries(object sender, RoutedEventArgs e)
    {
        var c = _focused;
        if (c == null) return;
        S.ToggleSeriesRule(c.Channel, c.Prog);
        UpdateRecordButton(c);
    }

    void OnWatchLive(object sender, RoutedEventArgs e)
    {
        if (_focused != null) MainWindow.Instance.Play(_focused.Channel);
    }

    void OnChannelClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is GuideRow row) MainWindow.Instance.Play(row.Channel);
    }

    void OnTogglePanel(object sender, RoutedEventArgs e)
    {
        S.Settings.GuidePreviewExpanded = !S.Settings.GuidePreviewExpanded;
        S.Settings.Save();
        UpdatePanelVisibility();
    }

    void UpdatePanelVisibility()
    {
        // The panel needs both the saved setting and a focused cell. With no focus, the toggle is
        // disabled as well.
        Panel.Visibility = S.Settings.GuidePreviewExpanded && _focused != null ? Visibility.Visible : Visibility.Collapsed;
        PanelToggle.Content = S.Settings.GuidePreviewExpanded ? G.Up : G.Down;
        PanelToggle.IsEnabled = _focused != null;
    }

    void OnBack(object sender, RoutedEventArgs e) => MainWindow.Instance.GoBack();
}
