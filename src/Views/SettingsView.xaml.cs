/*
 * Runs the settings screen: a navigation list of pages, each page a StackPanel of groups whose
 * rows are Borders, plus a search box that filters rows across all pages at once. Load copies
 * Settings into the controls with _loading raised, so change handlers fired by those assignments
 * return early. Afterwards each handler writes its Settings values, saves, and refreshes the
 * sidebar status lines through UpdateStatus. OnShown attaches updater and tunnel handlers and
 * starts a one-second clock, and OnHidden detaches and stops them. The current page is kept in a
 * static field, so it carries over to new instances and OpenUpdates can choose it ahead of time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views
{
    public partial class SettingsView : UserControl, INavView
    {
        /// <summary>
        /// Preset accents as 0xAARRGGBB; matches against Settings.AccentColor compare only the low
        /// 24 bits, so the alpha byte never decides a match.
        /// </summary>
        private static readonly (string Name, long Argb)[] Accents =
        {
            ("Signal green", 0xFF00E5A0),
            ("Electric blue", 0xFF2D8CFF),
            ("Violet", 0xFFB388FF),
            ("Hot pink", 0xFFFF6FB5),
            ("Amber", 0xFFFFB02E),
            ("Coral red", 0xFFFF4D5E),
            ("Cyan", 0xFF2DD4CF),
            ("Lime", 0xFFA3E635),
            ("Ice", 0xFFE8EDF4),
        };

        /// <summary>
        /// Static so a new SettingsView reopens the last page, and so OpenUpdates can pick the page
        /// before the view is shown.
        /// </summary>
        private static string _page = "SecAppearance";
        /// <summary>
        /// True while controls are being filled from Settings; handlers check it so programmatic
        /// changes aren't written back or saved.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Backing list for the category lock list; ApplyLockFilter binds it or a filtered copy of
        /// it.
        /// </summary>
        private List<LockItem> _locks = new();

        /// <summary>
        /// Rows hidden by code because they don't apply right now. Clearing a search
        /// must not show them again.
        /// </summary>
        private readonly HashSet<Border> _codeHidden = new();

        /// <summary>
        /// A DispatcherTimer, so ticks run on the UI thread and may touch controls directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _wgClock =
            new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Null when no playlist content is loaded; OnShown then shows the back button instead of
        /// relying on the rail.
        /// </summary>
        public string? RailKey => App.State.Content == null ? null : "settings";
        private AppState S => App.State;
        private Settings Cfg => S.Settings;

        /// <summary>
        /// Shows or hides a row that a search must leave hidden: the update notes when
        /// there are none, the account details when they don't apply.
        /// </summary>
        private void SetRowShown(Border row, bool shown)
        {
            // Hiding always collapses the row. Showing only makes it visible when no search is
            // active; during a search the row is left as it is, and the next search pass decides
            // it.
            if (shown) _codeHidden.Remove(row); else _codeHidden.Add(row);
            if (SearchBox.Text.Trim().Length == 0 || !shown)
                row.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // The set of visible rows may have changed, so the separators are recomputed.
            Restripe();
        }

        public SettingsView()
        {
            InitializeComponent();
            // ToString(3) keeps three parts of the assembly version, e.g. 2.4.1.
            var version = typeof(App).Assembly.GetName().Version?.ToString(3);
            VersionText.Text = $"Version {version} for Windows";
            StAbout.Text = $"Version {version}";
            DataText.Text = AppPaths.Roaming;
            DownloadsText.Text = Downloads.Folder;
            // Keeps the first space-separated word of the engine's version text; any failure while
            // reading it falls back to the bare name.
            try { EngineText.Text = "LibVLC " + (VlcEngine.Lib.Version ?? "").Split(' ')[0]; }
            catch { EngineText.Text = "LibVLC"; }
        }

        // --------------------------------------------------- lifecycle --------------

        public void OnShown()
        {
            // The back button only shows when RailKey is null, i.e. when no playlist content is
            // loaded.
            BackBtn.Visibility = RailKey != null ? Visibility.Collapsed : Visibility.Visible;
            // Detaching before attaching keeps repeated OnShown calls from stacking duplicate
            // handlers.
            Upd.Changed -= RenderUpdates; Upd.Changed += RenderUpdates;
            S.Tunnel.Changed -= RenderWireGuard; S.Tunnel.Changed += RenderWireGuard;
            _wgClock.Tick -= OnWgClock; _wgClock.Tick += OnWgClock; _wgClock.Start();
            // Debug only: select a page from the environment for headless UI checks.
            if (App.Debug) { var p = Environment.GetEnvironmentVariable("NOVA_SETTINGS_PAGE"); if (p is { Length: > 0 }) _page = p; }
            // Load runs before the page is shown so the controls already hold current values when
            // it appears.
            Load();
            SelectNav(_page); ShowPage(_page);
            // Setting the text raises OnSearch, which filters exactly as if the query had been
            // typed.
            if (App.Debug) { var q = Environment.GetEnvironmentVariable("NOVA_SETTINGS_SEARCH"); if (q is { Length: > 0 }) SearchBox.Text = q; }
        }

        public bool HandleKey(System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+F only with Control alone held; it focuses the search box and selects its text.
            if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            { SearchBox.Focus(); SearchBox.SelectAll(); return true; }
            // Esc only clears a non-empty search; otherwise returning false lets the caller handle
            // Esc, such as going back.
            if (e.Key == System.Windows.Input.Key.Escape && SearchBox.Text.Length > 0)
            { SearchBox.Clear(); return true; }
            return false;
        }

        // --------------------------------------------------- load + bindings --------

        private void Load()
        {
            // Raised first so every IsChecked and chip assignment below is ignored by the change
            // handlers.
            _loading = true;
            BuildSwatches();
            // Shows the accent without its alpha byte as six hex digits, e.g. 0xFF00E5A0 becomes
            // #00E5A0.
            HexBox.Text = $"#{Cfg.AccentColor & 0xFFFFFF:X6}";
            StatsSw.IsChecked = Cfg.ShowStatsDefault;
            FullscreenSw.IsChecked = Cfg.StartFullscreen;
            PreviewSw.IsChecked = Cfg.ChannelPreviewEnabled;
            HwSw.IsChecked = Cfg.HardwareDecoding;
            DeintSw.IsChecked = Cfg.Deinterlace;
            CacheSw.IsChecked = Cfg.ImageCachingEnabled;
            KillSw.IsChecked = Cfg.BlockWithoutProxy;
            Check(BufferChips, Cfg.BufferPreset);
            Check(QualityChips, Cfg.MaxQuality);

            // Numeric settings are matched through their string form, so 6 hours selects the chip
            // whose Tag is "6".
            Check(RefreshChips, Cfg.AutoRefreshHours.ToString());
            Check(ProxyChips, Cfg.ProxyType);
            ProxyHost.Text = Cfg.ProxyHost ?? "";
            ProxyPort.Text = Cfg.ProxyPort.ToString();
            ProxyUser.Text = Cfg.ProxyUser ?? "";
            // Proxy fields are editable only when the stored proxy type is something other than
            // NONE.
            EnableProxyFields(Cfg.ProxyType != "NONE");
            ShowProxyState();

            // RenderWireGuard also sets the proxy chips and fields, overriding the line above
            // while WireGuard is on.
            RenderWireGuard();

            TmdbBox.Text = Cfg.TmdbApiKey ?? "";
            AudioLangBox.Text = Cfg.PreferredAudioLanguage ?? "";
            SubLangBox.Text = Cfg.PreferredSubtitleLanguage ?? "";
            AutoStartSw.IsChecked = Cfg.OpenLastChannelOnStart;
            LoudnessSw.IsChecked = Cfg.EvenLoudness;
            EarlyNextSw.IsChecked = Cfg.SkipToNextEarly;
            BackupSw.IsChecked = Cfg.UseBackupStreams;
            AutoSwitchSw.IsChecked = Cfg.ReminderAutoSwitch;
            ReminderSoundSw.IsChecked = Cfg.ReminderSound;
            NotifyWindowsSw.IsChecked = Cfg.NotifyWindows;
            NotifyRecordingsSw.IsChecked = Cfg.NotifyRecordings;
            Check(LeadChips, Cfg.ReminderLeadMinutes.ToString());
            BuildAlerts();
            // UiScale.Fixed yields null for automatic scaling, which selects the AUTO chip; a
            // fixed value is formatted with the invariant culture so its decimal separator matches
            // the tag in any locale.
            Check(ScaleChips, UiScale.Fixed(Cfg.UiScale) is { } scale ? scale.ToString(CultureInfo.InvariantCulture) : "AUTO");
            UpdateScaleText();
            RecFolderText.Text = S.Recorder.Folder;
            Check(PaddingChips, Cfg.RecordingPaddingMinutes.ToString());

            Check(UpdateChips, Cfg.UpdateCheck);
            RenderUpdates();

            BuildHidden();
            UpdatePin();
            BuildLocks();
            // Both run in the background and fill their controls when done; Load doesn't wait for
            // them.
            _ = UpdateCacheSizeAsync();
            _ = LoadAccountAsync();

            _loading = false;
            // Runs after the guard is lowered so the sidebar reflects every value just loaded.
            UpdateStatus();
        }

        private static void Check(StackPanel chips, string tag)
        {
            // When a chip's tag matches, only that chip ends up checked; when no chip matches the
            // stored value, none is checked.
            foreach (var r in chips.Children.OfType<RadioButton>())
                r.IsChecked = (string?)r.Tag == tag;
        }

        /// <summary>
        /// Returns the checked chip's visible Content text, not its Tag, which suits the wording of
        /// the status lines.
        /// </summary>
        private static string? Selected(StackPanel chips) =>
            chips.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Content as string;

        /// <summary>
        /// Each page is a direct StackPanel child of Pages, identified by its Name.
        /// </summary>
        private IEnumerable<StackPanel> PageList => Pages.Children.OfType<StackPanel>();

        private void SelectNav(string page)
        {
            // Nav chips carry the name of their page in CommandParameter.
            foreach (var r in Nav.Children.OfType<RadioButton>())
                if ((string?)r.CommandParameter == page) r.IsChecked = true;
        }

        private void ShowPage(string page)
        {
            _page = page;
            foreach (var p in PageList)
                p.Visibility = p.Name == page ? Visibility.Visible : Visibility.Collapsed;
            Restripe();
            // Each page switch starts at the top.
            Scroller.ScrollToTop();
        }

        private void OnNav(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton r || r.CommandParameter is not string page) return;
            // _page is set before the search is cleared because clearing raises OnSearch, whose
            // empty-query branch reopens _page; setting it first makes that branch open the chosen
            // page.
            _page = page;
            if (SearchBox.Text.Length > 0) SearchBox.Clear();
            ShowPage(page);
        }

        private void UpdateStatus()
        {
            // FirstOrDefault over value tuples yields (null, 0) when no preset matches, so a null
            // Name falls through to the custom label, e.g. "Custom #123456".
            var acc = Accents.FirstOrDefault(a => (a.Argb & 0xFFFFFF) == (Cfg.AccentColor & 0xFFFFFF));
            StAppearance.Text = acc.Name ?? $"Custom #{Cfg.AccentColor & 0xFFFFFF:X6}";
            // Lower-cased and then given a capital first letter, e.g. "Balanced buffer, auto
            // quality"; with no chip checked the label falls back to Balanced.
            var buf = (Selected(BufferChips) ?? "Balanced").ToLowerInvariant();
            var cap = Cfg.MaxQuality == "AUTO" ? "auto quality" : $"up to {Selected(QualityChips)}";
            StPlayback.Text = $"{char.ToUpper(buf[0])}{buf[1..]} buffer, {cap}";

            var scheduled = S.Store.ScheduledRecordings.Count;
            var recording = S.Recorder.Active.Count();
            // An active recording wins over the scheduled count in the sidebar.
            StRecordings.Text = recording > 0 ? $"Recording {recording} now"
                : scheduled > 0 ? $"{scheduled} scheduled" : "Nothing scheduled";

            var hidden = Cfg.HiddenGroups.Count;
            StLibrary.Text = $"Refresh every {Cfg.AutoRefreshHours} h" + (hidden > 0 ? $", {hidden} hidden" : "");
            // Counts only the active playlist's keyword alerts, the same rules BuildAlerts lists;
            // 0 when no playlist is open.
            var alerts = S.ActivePlaylist is { } ap ? S.Store.SeriesRules(ap.Id).Count(r => r.Match == SeriesRule.ByKeyword) : 0;
            // A lead of 0 reads "At the start"; 5 minutes with two alerts reads "5 min before, 2
            // alerts".
            StNotifications.Text = (Cfg.ReminderLeadMinutes == 0 ? "At the start" : $"{Cfg.ReminderLeadMinutes} min before")
                + (alerts > 0 ? $", {alerts} alert{(alerts == 1 ? "" : "s")}" : "");
            StParental.Text = Cfg.ParentalPin == null ? "No PIN" : $"PIN on, {Cfg.LockedGroups.Count} locked";

            // The sidebar says what's actually going on now, not just what's on offer.
            StNetwork.Text = Cfg.WireGuardEnabled
                ? S.Tunnel.State switch
                {
                    TunnelState.Connected => "WireGuard connected",
                    TunnelState.Connecting => "WireGuard connecting…",
                    _ => "WireGuard not connected"
                }
                : Http.ActiveProxy is { } pr
                    ? $"{(pr.Type.ToString().StartsWith("SOCKS", StringComparison.OrdinalIgnoreCase) ? "SOCKS5" : "HTTP")} proxy on"
                    : Cfg.BlockWithoutProxy ? "Blocked by kill switch" : "Direct connection";
            // A null key counts as not set up; OnSaveTmdb stores blank input as null.
            StTmdb.Text = Cfg.TmdbApiKey != null ? "TMDB key added" : "Not set up";
            StAccount.Text = S.ActivePlaylist?.Name ?? "No playlist open";
            StBackup.Text = "Export or import a file";
        }

        // --------------------------------------------------- search -----------------

        private static IEnumerable<StackPanel> Groups(StackPanel page) =>
            page.Children.OfType<StackPanel>().Where(g => g.Tag as string == "group");

        /// <summary>The widgets inside a settings group (each row is a Border around its content).</summary>
        private static IEnumerable<Border> Rows(StackPanel group) =>
            (group.Children.OfType<Border>().FirstOrDefault()?.Child as Panel)?.Children.OfType<Border>()
            ?? Array.Empty<Border>();

        /// <summary>Every piece of text on a widget: labels, help, button text and chip labels.</summary>
        private static string TextOf(object node)
        {
            // Collects text by walking the logical tree from the node, so visuals created by
            // templates are not searched.
            var parts = new List<string>();
            void Walk(object o)
            {
                // A TextBlock gives its text, a control whose Content is a plain string gives that
                // label, and a TextBox gives its Tag as a placeholder; the text typed into a
                // TextBox is never included.
                if (o is TextBlock tb) parts.Add(tb.Text);
                else if (o is ContentControl { Content: string label }) parts.Add(label);   // button and chip text
                else if (o is TextBox { Tag: string hint }) parts.Add(hint);                // placeholders

                // Any other element's string Tag counts as help text; the "group" marker is
                // skipped, and TextBox tags were already added as placeholders.
                if (o is FrameworkElement fe && fe.Tag is string tag && o is not TextBox && tag != "group")
                    parts.Add(tag);                                                          // a widget's help text
                if (o is DependencyObject dob)
                    foreach (var child in LogicalTreeHelper.GetChildren(dob))
                        Walk(child);
            }
            Walk(node);
            // Joined with spaces so a query word can't match across the end of one piece and the
            // start of the next.
            return string.Join(' ', parts);
        }

        private void OnSearch(object sender, TextChangedEventArgs e)
        {
            // Filtering uses the trimmed query, but the clear button follows the raw text, so a
            // box holding only spaces shows the button while nothing is filtered.
            var query = SearchBox.Text.Trim();
            ClearSearchBtn.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // An empty query restores the normal single-page view.
            if (query.Length == 0)
            {
                SearchHeading.Visibility = NoResults.Visibility = Visibility.Collapsed;
                foreach (var page in PageList)
                {
                    // Full-size titles bring the page blurbs back, see SetTitleSize.
                    SetTitleSize(page, 32);
                    foreach (var group in Groups(page))
                    {
                        group.Visibility = Visibility.Visible;
                        foreach (var row in Rows(group))
                            row.Visibility = _codeHidden.Contains(row) ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
                foreach (var r in Nav.Children.OfType<RadioButton>()) r.Opacity = 1;
                // The nav selection was cleared while searching, so the remembered page is
                // reselected and shown.
                SelectNav(_page);
                ShowPage(_page);
                return;
            }

            // Every word must appear somewhere in the text, in any order and ignoring case: "proxy
            // port" matches a row that mentions "Port" and "proxy" separately.
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool Matches(string text) => words.All(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase));

            // No nav item is current while results from several pages show together.
            foreach (var r in Nav.Children.OfType<RadioButton>()) r.IsChecked = false;
            bool any = false;

            foreach (var page in PageList)
            {
                // A match on the page header keeps every row of the page, a match on a group
                // header keeps that group's rows, and otherwise each row is tested on its own
                // text; rows in _codeHidden stay collapsed in all three cases.
                var pageMatch = Matches(TextOf(page.Children[0]));   // the page's own title and blurb
                bool pageHit = false;

                foreach (var group in Groups(page))
                {
                    var groupMatch = pageMatch || Matches(TextOf(group.Children[0]));
                    bool groupHit = false;

                    foreach (var row in Rows(group))
                    {
                        var hit = (groupMatch || Matches(TextOf(row))) && !_codeHidden.Contains(row);
                        row.Visibility = hit ? Visibility.Visible : Visibility.Collapsed;
                        groupHit |= hit;
                    }
                    // A group shows only when at least one of its rows does.
                    group.Visibility = groupHit ? Visibility.Visible : Visibility.Collapsed;
                    pageHit |= groupHit;
                }

                // Every page with a hit is shown at once, one below the other, with smaller
                // titles.
                page.Visibility = pageHit ? Visibility.Visible : Visibility.Collapsed;
                SetTitleSize(page, 24);
                any |= pageHit;

                var nav = Nav.Children.OfType<RadioButton>().FirstOrDefault(rb => (string?)rb.CommandParameter == page.Name);
                // Nav entries for pages without hits stay clickable but are dimmed to 40% opacity.
                if (nav != null) nav.Opacity = pageHit ? 1 : 0.4;
            }

            SearchHeading.Text = $"Results for “{query}”";
            SearchHeading.Visibility = Visibility.Visible;
            // The no-results message shows only when no page had a hit.
            NoResults.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            Restripe();
            Scroller.ScrollToTop();
        }

        private static void SetTitleSize(StackPanel page, double size)
        {
            // Children[0] is the page title and Children[1] its blurb; the blurb is hidden at any
            // size below 32, which is the size used during a search.
            if (page.Children[0] is TextBlock tb) tb.FontSize = size;
            if (page.Children[1] is TextBlock sub) sub.Visibility = size < 32 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Focus returns to the box so typing can continue.
        /// </summary>
        private void OnClearSearch(object sender, RoutedEventArgs e) { SearchBox.Clear(); SearchBox.Focus(); }

        private void Restripe()
        {
            foreach (var page in PageList)
                foreach (var group in Groups(page))
                {
                    // Each visible row except the first visible one in its group gets a 1-pixel
                    // top border, so separators sit between rows after filtering and never above
                    // the first.
                    var first = true;
                    foreach (var row in Rows(group))
                        if (row.Visibility == Visibility.Visible)
                        {
                            row.BorderThickness = first ? new Thickness(0) : new Thickness(0, 1, 0, 0);
                            first = false;
                        }
                }
        }

        // --------------------------------------------------- appearance -------------

        private void BuildSwatches()
        {
            Swatches.Children.Clear();
            foreach (var (name, argb) in Accents)
            {
                // Shifting and casting to byte keeps 8 bits per channel; alpha is forced to 0xFF.
                var c = Color.FromArgb(0xFF, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                // Compares RGB only, matching the masking used in Load and UpdateStatus.
                var selected = (Cfg.AccentColor & 0xFFFFFF) == (argb & 0xFFFFFF);
                var circle = new Button
                {
                    Style = (Style)FindResource("Nova.Bare"), ToolTip = name,
                    Margin = new Thickness(0, 0, 10, 10),
                    Content = new Border
                    {
                        Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
                        BorderThickness = new Thickness(2), BorderBrush = selected ? new SolidColorBrush(c) : Brushes.Transparent,
                        Padding = new Thickness(3),
                        Child = new Border
                        {
                            CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(c),
                            Child = new TextBlock { Text = selected ? G.Check : "", Style = (Style)FindResource("Nova.Icon"),
                                Foreground = Brushes.Black, FontSize = 15 }
                        }
                    }
                };
                // Load rebuilds the swatches and the hex box, so the ring and check mark move to
                // the picked colour.
                void Pick()
                {
                    S.SetAccent(argb);
                    Load();
                }

                // The button shows only a colour, so the name is given to accessibility tools as
                // well as the tooltip.
                AutomationName(circle, name);
                circle.Click += (_, _) => Pick();
                Swatches.Children.Add(circle);
            }
        }

        private static void AutomationName(DependencyObject d, string name)
        {
            System.Windows.Automation.AutomationProperties.SetName(d, name);
        }

        private void OnApplyHex(object s, RoutedEventArgs e)
        {
            var hex = HexBox.Text.Trim().TrimStart('#');
            // Exactly six hex digits are accepted once spaces and a leading # are removed; the
            // colour is made opaque, e.g. #00E5A0 becomes 0xFF00E5A0. Anything else, including
            // three-digit shorthand, only shows the hint.
            if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, null, out var rgb))
            { S.SetAccent(0xFF000000 | rgb); Load(); }
            else S.ShowToast("Enter a colour like #00E5A0");
        }

        private void OnToggle(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // One handler serves every switch, and it reads and writes all of them each time, so
            // any single toggle also saves the current state of the others.
            Cfg.ShowStatsDefault = StatsSw.IsChecked == true;
            Cfg.StartFullscreen = FullscreenSw.IsChecked == true;
            Cfg.ChannelPreviewEnabled = PreviewSw.IsChecked == true;
            // Compared before the assignment below, because after it the old value is gone.
            var hwChanged = Cfg.HardwareDecoding != (HwSw.IsChecked == true);
            Cfg.HardwareDecoding = HwSw.IsChecked == true;
            Cfg.Deinterlace = DeintSw.IsChecked == true;
            Cfg.ImageCachingEnabled = CacheSw.IsChecked == true;
            Cfg.OpenLastChannelOnStart = AutoStartSw.IsChecked == true;
            Cfg.EvenLoudness = LoudnessSw.IsChecked == true;
            Cfg.SkipToNextEarly = EarlyNextSw.IsChecked == true;
            Cfg.UseBackupStreams = BackupSw.IsChecked == true;
            Cfg.ReminderAutoSwitch = AutoSwitchSw.IsChecked == true;
            Cfg.ReminderSound = ReminderSoundSw.IsChecked == true;
            Cfg.NotifyWindows = NotifyWindowsSw.IsChecked == true;
            Cfg.NotifyRecordings = NotifyRecordingsSw.IsChecked == true;
            // Applied immediately as well as saved.
            Img.DiskCacheEnabled = Cfg.ImageCachingEnabled;
            Cfg.Save();
            // The kill switch is applied only when it is the control that changed.
            if (sender == KillSw)
            {
                S.SetKillSwitch(KillSw.IsChecked == true);
                if (Http.NetworkBlocked) S.ShowToast("Kill switch on. Nova's internet is blocked until a proxy is active");
            }
            if (hwChanged) S.ShowToast("Hardware decoding change applies the next time you open Nova");
            UpdateStatus();
        }

        private void OnUiScale(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            Cfg.UiScale = tag;
            Cfg.Save();
            // The new scale takes effect at once across the window.
            MainWindow.Instance.ApplyUiScale();
            UpdateScaleText();
        }

        private void UpdateScaleText()
        {
            // UiScale.Value is a factor shown as a percentage, e.g. 1.25 becomes 125%.
            var now = $"{UiScale.Value * 100:0}%";
            ScaleSub.Text = UiScale.Fixed(Cfg.UiScale) is null
                ? $"Auto fits Nova to your screen and window, now {now}. Pick a size to fix it, for example bigger for a TV across the room"
                : $"Fixed at {now}. Auto fits Nova to your screen and window size instead";
        }

        private void OnBuffer(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            Cfg.BufferPreset = tag;
            Cfg.Save();
            UpdateStatus();
        }

        private void OnQuality(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            Cfg.MaxQuality = tag;
            Cfg.Save();
            UpdateStatus();
        }


        private void OnRefreshHours(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            // The chip tag is read as whole hours and shows up in the sidebar as "Refresh every N
            // h".
            Cfg.AutoRefreshHours = int.Parse(tag);
            Cfg.Save();
            UpdateStatus();
        }

        private void OnSaveLanguages(object? s, RoutedEventArgs? e)
        {
            // Blank boxes store null rather than an empty string.
            Cfg.PreferredAudioLanguage = J.NullIfBlank(AudioLangBox.Text.Trim());
            Cfg.PreferredSubtitleLanguage = J.NullIfBlank(SubLangBox.Text.Trim());
            Cfg.Save();
            S.ShowToast("Language preferences saved");
        }

        private void OnPadding(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            // The chip tag is read as whole minutes of padding.
            Cfg.RecordingPaddingMinutes = int.Parse(tag);
            Cfg.Save();
        }

        private void OnRecFolder(object? s, RoutedEventArgs? e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose where to save recordings",
                InitialDirectory = S.Recorder.Folder
            };
            if (dialog.ShowDialog() != true) return;
            // Only the chosen path is stored; the label reads back S.Recorder.Folder so it shows
            // the folder the recorder will actually use.
            Cfg.RecordingsFolder = dialog.FolderName;
            Cfg.Save();
            RecFolderText.Text = S.Recorder.Folder;
        }

        private void OnOpenRecFolder(object? s, RoutedEventArgs? e)
        {
            // Shell execution opens the folder in the system file browser.
            Process.Start(new ProcessStartInfo(S.Recorder.Folder) { UseShellExecute = true });
        }

        private void OnLead(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            // A tag that isn't a whole number leaves the setting unchanged.
            if (!int.TryParse(tag, out var minutes)) return;
            Cfg.ReminderLeadMinutes = minutes;
            Cfg.Save();
            UpdateStatus();
        }

        /// <summary>
        /// Sends a sample alert the way real reminders are sent, so you can check it
        /// appears without waiting for a programme.
        /// </summary>
        private void OnTestNotification(object? s, RoutedEventArgs? e)
        {
            // Sent even when Windows notifications are off in settings; the toast below tells the
            // user which case applies.
            Notifier.Show("Starting now: Nova test", "This is how reminders look when Nova is minimised or behind other windows",
                "test", true, false, new[] { ("Open Nova", "open", "") });
            S.ShowToast(Cfg.NotifyWindows ? "Test notification sent" : "Windows notifications are switched off above, but here's a test anyway");
        }

        // --------------------------------------------------- alerts ----------------

        private void BuildAlerts()
        {
            AlertList.Children.Clear();
            // Only keyword rules of the active playlist; an empty list when no playlist is open.
            var rules = S.ActivePlaylist is { } p
                ? S.Store.SeriesRules(p.Id).Where(r => r.Match == SeriesRule.ByKeyword).ToList()
                : new List<SeriesRule>();
            // The placeholder text depends on whether a playlist is open.
            if (rules.Count == 0)
            {
                AlertList.Children.Add(new TextBlock
                {
                    Text = S.ActivePlaylist == null ? "Open a playlist to set alerts for it." : "No alerts yet.",
                    Style = (Style)FindResource("Nova.Dim"), FontSize = 13.5,
                    Foreground = (Brush)FindResource("Nova.TextFaint")
                });
                return;
            }
            // Sorted by title, ignoring case.
            foreach (var r in rules.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(new TextBlock
                {
                    Text = G.Alarm, Style = (Style)FindResource("Nova.Icon"), FontSize = 13,
                    Foreground = (Brush)FindResource("Nova.Amber"), Margin = new Thickness(0, 0, 8, 0)
                });
                face.Children.Add(new TextBlock { Text = r.Title, VerticalAlignment = VerticalAlignment.Center });
                face.Children.Add(new TextBlock
                {
                    Text = "  ✕", Foreground = (Brush)FindResource("Nova.TextDim"), VerticalAlignment = VerticalAlignment.Center
                });
                var b = new Button
                {
                    Style = (Style)FindResource("Nova.Outline"), Content = face,
                    Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 12, 6),
                    ToolTip = "Remove this alert (and its upcoming reminders)",
                    FontWeight = FontWeights.Normal, FontSize = 13
                };
                var rule = r;
                // Removing an alert also rebuilds this list and the sidebar count.
                b.Click += (_, _) => { S.RemoveRule(rule); BuildAlerts(); UpdateStatus(); };
                AlertList.Children.Add(b);
            }
        }

        private void OnAddAlert(object? s, RoutedEventArgs? e)
        {
            var text = AlertBox.Text.Trim();
            // Text that yields no search tokens is rejected before the playlist check.
            if (SearchText.Tokens(text).Length == 0)
            { S.ShowToast("Type a team, show or film to be alerted about"); return; }
            if (S.ActivePlaylist == null)
            { S.ShowToast("Open a playlist first: alerts use its guide"); return; }
            // The result is how many matching programmes the guide already lists, which picks the
            // toast wording.
            var already = S.AddKeywordAlert(text);
            AlertBox.Clear();
            S.ShowToast(already > 0
                ? $"⏰ Alert for “{text}” set: {already} coming up"
                : $"⏰ Alert for “{text}” set. Nova will remind you as soon as the guide lists it");
            BuildAlerts();
            UpdateStatus();
        }

        // --------------------------------------------------- channels ---------------

        /// <summary>What Nova has been told to change about the provider's channels here.</summary>
        private void BuildChannelChanges()
        {
            ChangesList.Children.Clear();
            // Overrides belong to the active playlist; none when no playlist is open.
            var overrides = S.ActivePlaylist != null ? S.Store.Overrides(S.ActivePlaylist.Id) : new List<ChannelOverride>();
            if (overrides.Count == 0)
            {
                ChangesList.Children.Add(new TextBlock
                {
                    Text = S.ActivePlaylist == null ? "Open a playlist to see its channel changes." : "No changes.",
                    Style = (Style)FindResource("Nova.Dim"), FontSize = 13.5,
                    Foreground = (Brush)FindResource("Nova.TextFaint")
                });
                return;
            }
            foreach (var ov in overrides.OrderBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase))
            {
                var what = new List<string>();
                if (ov.Hidden) what.Add("hidden");
                if (ov.Name is not null) what.Add($"renamed “{ov.Name}”");
                // An empty EpgId means the guide was removed on purpose; null means it was not
                // changed. A hidden channel renamed "World" with no guide reads "News: hidden,
                // renamed “World”, no guide".
                if (ov.EpgId is not null) what.Add(ov.EpgId.Length == 0 ? "no guide" : $"guide {ov.EpgId}");

                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(new TextBlock
                {
                    Text = ov.Hidden ? "\uED1A" : G.Edit, Style = (Style)FindResource("Nova.Icon"),
                    FontSize = 13, Margin = new Thickness(0, 0, 8, 0)
                });
                face.Children.Add(new TextBlock { Text = $"{ov.OriginalName}: {string.Join(", ", what)}", VerticalAlignment = VerticalAlignment.Center });
                var b = new Button
                {
                    Style = (Style)FindResource("Nova.Outline"), Content = face,
                    Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 14, 6),
                    ToolTip = "Undo: back to the provider's channel",
                    FontWeight = FontWeights.Normal, FontSize = 13
                };
                var o = ov;
                // Resetting removes the override, then the list is rebuilt without it.
                b.Click += (_, _) => { S.ResetChannel(o); S.ShowToast($"{o.OriginalName} is back to how the provider sends it"); BuildChannelChanges(); };
                ChangesList.Children.Add(b);
            }
        }

        private void BuildHidden()
        {
            // Channel changes are rebuilt here too, so each refresh of the hidden categories also
            // refreshes that list.
            BuildChannelChanges();
            HiddenList.Children.Clear();
            if (Cfg.HiddenGroups.Count == 0)
            {
                HiddenList.Children.Add(new TextBlock
                {
                    Text = "Nothing hidden.", Style = (Style)FindResource("Nova.Dim"), FontSize = 13.5,
                    Foreground = (Brush)FindResource("Nova.TextFaint")
                });
                return;
            }
            // Sorted ignoring case so the order is stable no matter how the names were saved.
            foreach (var g in Cfg.HiddenGroups.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(new TextBlock { Text = "\uED1A", Style = (Style)FindResource("Nova.Icon"),
                    FontSize = 13, Margin = new Thickness(0, 0, 8, 0) });
                face.Children.Add(new TextBlock { Text = g, VerticalAlignment = VerticalAlignment.Center });
                var b = new Button
                {
                    Style = (Style)FindResource("Nova.Outline"), Content = face,
                    Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 14, 6),
                    ToolTip = "Show this category again",
                    FontWeight = FontWeights.Normal, FontSize = 13
                };
                var group = g;
                // Unhiding rebuilds both lists and the sidebar count.
                b.Click += (_, _) => { S.SetHidden(group, false); BuildHidden(); UpdateStatus(); };
                HiddenList.Children.Add(b);
            }
        }

        // --------------------------------------------------- cache ------------------

        private async Task UpdateCacheSizeAsync()
        {
            // Sizes are measured on a worker thread; each await resumes on the UI thread, so the
            // text can be set. 5,242,880 bytes shows as 5.0 MB.
            var bytes = await Task.Run(Img.DiskCacheBytes);
            CacheSize.Text = $"{bytes / 1024.0 / 1024.0:0.0} MB used. Trimmed to {Cfg.ImageCacheLimitMb} MB automatically";
            var lib = await Task.Run(DiskCache.SizeBytes);
            LibraryCacheSize.Text = $"{lib / 1024.0 / 1024.0:0.0} MB. Lets Nova open instantly and keep working when your provider is down. Playlists are encrypted for your Windows account";
        }

        private async void OnPurgeLibraryCache(object? s, RoutedEventArgs? e)
        {
            // The clear runs off the UI thread; the size text is recomputed afterwards.
            await Task.Run(DiskCache.Clear);
            S.ShowToast("Saved copies cleared. Playlists download fresh next time they open");
            _ = UpdateCacheSizeAsync();
        }

        private async void OnPurge(object? s, RoutedEventArgs? e)
        {
            // Same pattern as the library cache: clear off the UI thread, then toast and
            // re-measure.
            await Task.Run(Img.PurgeAll);
            S.ShowToast("Image cache cleared");
            _ = UpdateCacheSizeAsync();
        }

        private void OnOpenDownloads(object s, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(Downloads.Folder) { UseShellExecute = true });

        // --------------------------------------------------- parental ---------------

        private void UpdatePin()
        {
            bool set = Cfg.ParentalPin != null;
            int count = Cfg.LockedGroups.Count;
            // One locked category reads "category", any other count "categories".
            PinStatus.Text = set ? $"On. {count} categor{(count == 1 ? "y" : "ies")} locked" : "Off. Set a PIN to lock categories";
            PinGlyph.Text = set ? G.Lock : "\uE785";
            PinGlyph.Foreground = set ? (Brush)FindResource("Nova.Accent") : (Brush)FindResource("Nova.TextDim");
            SetPinBtn.Content = set ? "Change PIN" : "Set PIN";
            ClearPinBtn.Visibility = set ? Visibility.Visible : Visibility.Collapsed;
            // Categories can be locked only when a PIN is set and playlist content is loaded;
            // LockHint explains whichever is missing and collapses when its text is empty.
            LockPanel.Visibility = set && S.Content != null ? Visibility.Visible : Visibility.Collapsed;
            LockHint.Text = !set ? "Set a PIN first, then choose the categories to lock here."
                : S.Content == null ? "Open a playlist to choose which of its categories to lock." : "";
            LockHint.Visibility = LockHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BuildLocks()
        {
            var c = S.Content;
            // Without content the list is emptied and unbound.
            if (c == null) { _locks = new(); LockList.ItemsSource = null; return; }
            // Group names from live, movie and series items, exact duplicates removed and sorted
            // ignoring case; each item starts ticked if it is already in LockedGroups.
            _locks = c.Live.Concat(c.Movies).Concat(c.Series).Select(x => x.Group)
                .Distinct().OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new LockItem { Name = g, Locked = Cfg.LockedGroups.Contains(g) }).ToList();
            ApplyLockFilter();
        }

        private void ApplyLockFilter()
        {
            var q = LockFilter.Text.Trim();
            // An empty filter binds _locks itself; otherwise a new list holding the same LockItem
            // objects is bound, so ticks made while filtered still update _locks.
            LockList.ItemsSource = q.Length == 0 ? _locks : _locks.Where(l => l.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        private void OnLockFilter(object sender, TextChangedEventArgs e) => ApplyLockFilter();

        private void OnLockToggle(object sender, RoutedEventArgs e)
        {
            // The checkbox's Tag carries the LockItem it belongs to.
            if (sender is not CheckBox cb || cb.Tag is not LockItem item) return;
            item.Locked = cb.IsChecked == true;
            // LockedGroups is the saved set; the LockItem only mirrors it for the list.
            if (item.Locked) Cfg.LockedGroups.Add(item.Name); else Cfg.LockedGroups.Remove(item.Name);
            Cfg.Save();
            UpdatePin();
            UpdateStatus();
        }

        private void OnSetPin(object? s, RoutedEventArgs? e)
        {
            // With a PIN already set, the current one has to be entered first; a null result ends
            // here without changes.
            if (Cfg.ParentalPin != null && Dialog.AskPin("Current PIN", "Enter your current PIN.", S.CheckPin) == null) return;
            var pin = Dialog.AskPin("Set a parental PIN", "Choose a 4-digit PIN.");
            if (pin == null) return;
            var confirm = Dialog.AskPin("Confirm PIN", "Enter the same PIN again.");
            // The new PIN is stored only when both entries are equal.
            if (confirm != pin) { Dialog.Alert("PIN not set", "The PINs didn't match."); return; }
            Cfg.ParentalPin = pin;
            Cfg.Save();
            UpdatePin();
            BuildLocks();
            UpdateStatus();
            S.ShowToast("Parental PIN set");
        }

        private void OnClearPin(object? s, RoutedEventArgs? e)
        {
            if (Dialog.AskPin("Remove PIN", "Enter your current PIN to remove it.", S.CheckPin) == null) return;
            Cfg.ParentalPin = null;
            // Removing the PIN also unlocks every category.
            Cfg.LockedGroups.Clear();
            Cfg.Save();
            UpdatePin();
            BuildLocks();
            UpdateStatus();
        }

        // --------------------------------------------------- network (proxy) --------

        private void OnWgToggle(object s, RoutedEventArgs e)
        {
            if (_loading) return;
            S.SetWireGuard(WgSw.IsChecked == true);
            // The earlier check result no longer applies, so the explanation text returns.
            WgCheckResult.Text = "Shows the internet address websites and your provider see for Nova (asks api.ipify.org through the tunnel)";
            RenderWireGuard();
        }

        // ------------------------------------------------------ WireGuard -----------

        /// <summary>
        /// Ticks once a second so the handshake age and traffic counters stay current
        /// while the network page shows a connected tunnel.
        /// </summary>
        private void OnWgClock(object? s, EventArgs e)
        {
            // Ticks on other pages or in other tunnel states do nothing; the timer itself runs
            // from OnShown until OnHidden.
            if (_page == "SecNetwork" && S.Tunnel.State == TunnelState.Connected) RenderWireGuard();
        }

        private void RenderWireGuard()
        {
            var cfg = S.WireGuardConfig;
            var t = S.Tunnel;
            // _loading is raised around the switch assignments so OnWgToggle and OnWgLan ignore
            // them, then restored to its earlier value because this method also runs inside Load.
            var savedLoading = _loading;
            _loading = true;
            WgSw.IsChecked = Cfg.WireGuardEnabled;
            // The switch can't be turned on until a config has been imported.
            WgSw.IsEnabled = cfg != null;
            WgLanSw.IsChecked = Cfg.WireGuardBypassLan;
            _loading = savedLoading;

            (string light, string status) = t.State switch
            {
                _ when cfg == null => ("Nova.TextFaint", "Import your WireGuard config to send only Nova's traffic through your WireGuard server. The rest of your PC isn't affected"),
                TunnelState.Off => ("Nova.TextFaint", $"Off. Switch on to send only Nova's traffic through {cfg.Endpoint}"),
                TunnelState.Connecting => ("Nova.Amber", $"{t.Status} Nova stays offline until it connects"),
                TunnelState.Connected => ("Nova.Accent", $"{t.Status} · last handshake {Ago(t.LastHandshake)} · ↓ {Size(t.RxBytes)}  ↑ {Size(t.TxBytes)}"),
                TunnelState.NoAnswer => ("Nova.Amber", t.Status),
                _ => ("Nova.Red", t.Status)
            };
            // Colour and text come from the state switch above, whose first arm wins whenever
            // there is no config, whatever the tunnel state.
            WgDot.Fill = (Brush)FindResource(light);
            WgStatus.Text = status;

            WgRemoveBtn.Visibility = cfg != null ? Visibility.Visible : Visibility.Collapsed;
            WgConfigTitle.Text = cfg == null ? "No config yet" : (Cfg.WireGuardName ?? "WireGuard config");
            WgConfigSub.Text = cfg == null
                ? "The .conf file from your WireGuard server or VPN provider (it has [Interface] and [Peer] sections). It's stored encrypted for your Windows account"
                : $"Server {cfg.Endpoint} · Nova's tunnel address {string.Join(", ", cfg.Addresses.Select(a => a.Split('/')[0]))}"
                  + (cfg.Dns.Count > 0 ? $" · DNS {string.Join(", ", cfg.Dns)}" : " · no DNS server in the config, so names are looked up by your normal DNS")
                  + (cfg.RoutesEverything ? "" : " · only some addresses go through the tunnel (AllowedIPs)");

            WgCheckBtn.IsEnabled = Cfg.WireGuardEnabled;
            // While WireGuard is on, the proxy chips and fields are disabled, since traffic goes
            // through the tunnel instead.
            ProxyChips.IsEnabled = !Cfg.WireGuardEnabled;
            EnableProxyFields(!Cfg.WireGuardEnabled && SelectedProxyType() != "NONE");
            ShowProxyState();
            UpdateStatus();
        }

        private static string Ago(DateTime? utc)
        {
            // Null reads "never"; times in the future count as 0 s. 45 s gives "45 s ago"; 125 s
            // gives "2 min ago" in whole minutes.
            if (utc is not { } when) return "never";
            var s = Math.Max(0, (int)(DateTime.UtcNow - when).TotalSeconds);
            return s < 60 ? $"{s} s ago" : $"{s / 60} min ago";
        }

        /// <summary>
        /// Binary units: bytes below 1024, then whole KB, one-decimal MB and two-decimal GB;
        /// 3,000,000 bytes reads "2.9 MB".
        /// </summary>
        private static string Size(long b) =>
            b < 1024 ? $"{b} B" : b < 1 << 20 ? $"{b / 1024.0:0} KB" : b < 1 << 30 ? $"{b / 1048576.0:0.0} MB" : $"{b / 1073741824.0:0.00} GB";

        private void OnWgLan(object s, RoutedEventArgs e)
        {
            if (_loading) return;
            S.SetWireGuardBypassLan(WgLanSw.IsChecked == true);
            RenderWireGuard();
        }

        private void OnWgImport(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import WireGuard config",
                Filter = "WireGuard config (*.conf)|*.conf|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            string text;
            try
            {
                // A real config is a few hundred bytes; this is someone's wrong file.
                if (new FileInfo(dlg.FileName).Length > 64 * 1024)
                { Dialog.Alert("That's not a WireGuard config", "The file is far too big to be a WireGuard config."); return; }
                // Reading happens only after the size check, and both are inside the try, so any
                // I/O failure ends in the alert instead of an exception.
                text = File.ReadAllText(dlg.FileName);
            }
            catch (Exception ex) { Dialog.Alert("Couldn't read the file", ex.Message); return; }
            // The file name without its extension becomes the config's display name.
            ImportWg(text, Path.GetFileNameWithoutExtension(dlg.FileName));
        }

        /// <summary>Paste a config from the clipboard, for when it wasn't saved as a file.</summary>
        private void OnWgPaste(object? s, RoutedEventArgs? e)
        {
            // The Tag holds a sample config, following the Tag-as-placeholder convention that
            // TextOf also reads.
            var box = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, Height = 260,
                FontFamily = (FontFamily)FindResource("Nova.Mono"), FontSize = 12,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(10, 8, 10, 8),
                Tag = "[Interface]\nPrivateKey = …\nAddress = 10.0.0.2/32\n\n[Peer]\nPublicKey = …\nEndpoint = vpn.example.com:51820\nAllowedIPs = 0.0.0.0/0"
            };
            // Prefilled only when the clipboard text contains [Interface] in any case, so
            // unrelated clipboard text isn't pasted in.
            if (Clipboard.ContainsText() && Clipboard.GetText().Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
                box.Text = Clipboard.GetText();
            var body = new StackPanel();
            body.Children.Add(Dialog.Body("Paste the whole config, including the [Interface] and [Peer] sections."));
            body.Children.Add(new Border { Height = 12 });
            body.Children.Add(box);
            var dlg = new Dialog("Paste a WireGuard config", body, 560);
            dlg.AddButton("Cancel", "Nova.Outline", false, true);
            dlg.AddButton("Save", "Nova.Primary");
            // Only a dialog result of 1 goes on to import; any other result, such as Cancel,
            // returns.
            if (dlg.ShowModal() != 1) return;
            ImportWg(box.Text, "Pasted config");
        }

        private void ImportWg(string text, string name)
        {
            try
            {
                // An unusable config is reported by a FormatException and shown as an alert;
                // RenderWireGuard runs either way.
                var imported = S.ImportWireGuard(text, name);
                S.ShowToast(Cfg.WireGuardEnabled ? $"WireGuard config saved. Reconnecting to {imported.Endpoint}" : $"WireGuard config saved. Switch it on to connect to {imported.Endpoint}");
            }
            catch (FormatException fe) { Dialog.Alert("That WireGuard config can't be used", fe.Message); }
            RenderWireGuard();
        }

        private void OnWgRemove(object s, RoutedEventArgs e)
        {
            if (!Dialog.Confirm("Remove WireGuard config", "Remove the saved WireGuard config? Nova will connect directly (or through your proxy) again.", "Remove", true)) return;
            S.RemoveWireGuard();
            RenderWireGuard();
        }

        private async void OnWgCheck(object s, RoutedEventArgs e)
        {
            // Disabled while the check runs so it can't be started twice.
            WgCheckBtn.IsEnabled = false;
            WgCheckResult.Text = "Checking through the tunnel…";
            try
            {
                // The button is re-enabled afterwards only if WireGuard is still switched on.
                var ip = await S.Tunnel.ExitAddressAsync();
                WgCheckResult.Text = ip != null ? $"✓ Working. Nova appears on the internet as {ip} (your WireGuard server's address, not your own)"
                    : "✗ The check didn't return an address";
            }
            catch (Exception ex) { WgCheckResult.Text = $"✗ Nothing got through the tunnel: {AppState.Friendly(ex)}"; }
            finally { WgCheckBtn.IsEnabled = Cfg.WireGuardEnabled; }
        }

        private void OnProxyType(object sender, RoutedEventArgs e)
        {
            // ProxyFields can still be null when chips raise Checked while InitializeComponent is
            // building the tree.
            if (sender is RadioButton r && r.Tag is string tag && ProxyFields != null)
                EnableProxyFields(tag != "NONE");
        }

        private void EnableProxyFields(bool on)
        {
            ProxyFields.IsEnabled = on;
            ProxyFields.Opacity = on ? 1 : 0.4;
        }

        private string SelectedProxyType() =>
            ProxyChips.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "NONE";

        private bool ReadProxy()
        {
            var type = SelectedProxyType();
            if (type != "NONE")
            {
                // Host and port are required only for a real proxy type; a failed check sets
                // ProxyStatus and leaves Cfg unchanged.
                if (string.IsNullOrWhiteSpace(ProxyHost.Text))
                { ProxyStatus.Text = "Enter the proxy server"; return false; }
                // The port must parse and lie in 1–65535, so 0 or 70000 is refused.
                if (!int.TryParse(ProxyPort.Text.Trim(), out var port) || port is < 1 or > 65535)
                { ProxyStatus.Text = "Enter a port between 1 and 65535"; return false; }
                Cfg.ProxyPort = port;
            }
            Cfg.ProxyType = type;
            Cfg.ProxyHost = J.NullIfBlank(ProxyHost.Text.Trim());
            Cfg.ProxyUser = J.NullIfBlank(ProxyUser.Text.Trim());
            // An empty password box keeps the stored password, so other proxy edits don't require
            // retyping it.
            if (ProxyPass.Password.Length > 0) Cfg.ProxyPass = ProxyPass.Password;
            return true;
        }

        private void OnSaveProxy(object? s, RoutedEventArgs? e)
        {
            // ReadProxy only changes Cfg in memory; saving and applying follow only when it
            // succeeds.
            if (!ReadProxy()) return;
            Cfg.Save();
            S.ApplyProxySettings();
            ShowProxyState();
            UpdateStatus();
            S.ShowToast(Http.ActiveProxy != null ? "Proxy saved and active" : "Proxy turned off");
        }

        private async void OnTestProxy(object? s, RoutedEventArgs? e)
        {
            // Testing also copies the fields into Cfg in memory through ReadProxy, without saving
            // them.
            if (!ReadProxy()) return;
            var cfg = Cfg.ProxyConfig();
            // ProxyConfig gives null when the stored values don't describe a usable proxy.
            if (cfg == null) { ProxyStatus.Text = "Choose HTTP or SOCKS5 and enter a server and port"; return; }
            ProxyStatus.Text = "Testing…";
            try
            {
                ProxyStatus.Text = await Http.ProbeAsync(cfg) ? "✓ The proxy works" : "✗ The proxy didn't respond. Check the server and port";
            }
            catch (Exception ex) { ProxyStatus.Text = "✗ " + AppState.Friendly(ex); }
        }

        private void ShowProxyState()
        {
            // WireGuard comes first; otherwise the proxy that Http is actually using is shown, not
            // the stored settings.
            ProxyStatus.Text = Cfg.WireGuardEnabled ? "Not used while WireGuard is on: Nova's traffic goes through the tunnel"
                : Http.ActiveProxy is { } p ? $"Active: {p.Type} {p.Host}:{p.Port}"
                : "Not in use. Nova connects directly";
        }

        private async void OnSpeedTest(object? s, RoutedEventArgs? e)
        {
            SpeedBtn.IsEnabled = false;
            SpeedResult.Text = "Testing. This takes about 10 seconds…";
            try
            {
                var r = await Http.SpeedTestAsync();
                // Thresholds are 25, 10 and 4 Mbps; 12.3 Mbps reads "Good for HD".
                var verdict = r.DownloadMbps >= 25 ? "Great for 4K" : r.DownloadMbps >= 10 ? "Good for HD" : r.DownloadMbps >= 4 ? "OK for SD" : "Live TV may buffer";
                SpeedResult.Text = $"{r.DownloadMbps:0.0} Mbps down, {r.LatencyMs} ms latency. {verdict}";
            }
            catch (Exception ex) { SpeedResult.Text = "Speed test failed: " + AppState.Friendly(ex); }
            finally { SpeedBtn.IsEnabled = true; }
        }

        // --------------------------------------------------- TMDB -------------------

        private void OnSaveTmdb(object? s, RoutedEventArgs? e)
        {
            // A blank key is stored as null, which turns enrichment off.
            Cfg.TmdbApiKey = J.NullIfBlank(TmdbBox.Text.Trim());
            Cfg.Save();
            UpdateStatus();
            S.ShowToast(Cfg.TmdbApiKey != null ? "TMDB key saved" : "TMDB enrichment off");
        }

        private void OnTmdbSite(object s, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo("https://www.themoviedb.org/settings/api") { UseShellExecute = true });

        // --------------------------------------------------- account + backup -------

        private static string TypeName(SourceType t) => t switch
        {
            SourceType.XTREAM => "Xtream Codes",
            SourceType.M3U_URL => "M3U playlist (web address)",
            SourceType.M3U_FILE => "M3U playlist (file)",
            SourceType.STALKER => "Stalker / MAG portal",
            SourceType.JELLYFIN => "Jellyfin server",
            SourceType.PLEX => "Plex server",
            _ => t.ToString()
        };

        private void AddFact(string label, string value, Brush? brush = null)
        {
            // Each fact adds an auto-height grid row, with the label in column 0 and the value in
            // column 1, coloured by the given brush or the default text brush.
            var row = AccountFacts.RowDefinitions.Count;
            AccountFacts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, Style = (Style)FindResource("FactLabel"), Margin = new Thickness(0, 5, 0, 5) };
            var v = new TextBlock { Text = value, FontSize = 13.5, Margin = new Thickness(0, 5, 0, 5),
                TextWrapping = TextWrapping.Wrap, Foreground = brush ?? (Brush)FindResource("Nova.Text") };
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            AccountFacts.Children.Add(l); AccountFacts.Children.Add(v);
        }

        /// <summary>
        /// Goes through SetRowShown so a search can't reveal account facts that don't apply.
        /// </summary>
        private void SetAccountFacts(bool visible) => SetRowShown(AccountFactsRow, visible);

        private async Task LoadAccountAsync()
        {
            // Every load starts from an empty grid and a hidden expiry panel.
            AccountFacts.Children.Clear();
            AccountFacts.RowDefinitions.Clear();
            ExpiryPanel.Visibility = Visibility.Collapsed;
            ExpiryBar.Visibility = Visibility.Visible;
            var playlist = S.ActivePlaylist;
            if (playlist == null)
            {
                AccountName.Text = "No playlist open";
                AccountType.Text = "Open a playlist to see its details here";
                SetAccountFacts(false);
                return;
            }
            AccountName.Text = playlist.Name;
            AccountType.Text = TypeName(playlist.Type);
            // Only Xtream playlists get account facts; other types show just name and type.
            if (playlist.Type != SourceType.XTREAM) { SetAccountFacts(false); return; }

            // Placeholder row shown while the provider is asked.
            AddFact("Subscription", "Loading…");
            SetAccountFacts(true);
            var info = await S.AccountInfoAsync();
            // Cleared again so the placeholder is replaced by the real facts.
            AccountFacts.Children.Clear();
            AccountFacts.RowDefinitions.Clear();
            if (info == null)
            { AddFact("Subscription", "Couldn't load details from the provider", (Brush)FindResource("Nova.Amber")); return; }

            if (info.Status != null)
            {
                // Any status other than Active, ignoring case, is coloured amber.
                var active = info.Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
                AddFact("Status", info.Status + (info.IsTrial ? " (trial)" : ""),
                    active ? (Brush)FindResource("Nova.Accent") : (Brush)FindResource("Nova.Amber"));
            }
            if (info.ExpiresAt is { } expires)
            {
                // Days left round up and never go below zero, so 2.1 days shows 3. Three or fewer
                // are red, up to 14 amber, more use the accent colour.
                var days = Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.Now).TotalDays));
                var brush = days <= 3 ? (Brush)FindResource("Nova.Red")
                    : days <= 14 ? (Brush)FindResource("Nova.Amber") : (Brush)FindResource("Nova.Accent");
                DaysLeft.Text = days.ToString(CultureInfo.CurrentCulture);
                DaysLeft.Foreground = brush;
                DaysLeftLabel.Text = days == 1 ? "day left" : "days left";
                ExpiryText.Text = $"Renews or ends on {expires.LocalDateTime:dddd d MMMM yyyy}";
                ExpiryBar.Background = brush;
                if (info.CreatedAt is { } created && expires > created)
                {
                    // The bar is scaled to the share of the subscription still left: created 30
                    // days ago and ending in 10 days gives 10/40 = 0.25. Without a start date
                    // before the expiry the bar is hidden.
                    var left = Math.Clamp((expires - DateTimeOffset.Now) / (expires - created), 0d, 1d);
                    ExpiryBar.Width = double.NaN;
                    ExpiryBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                    ExpiryBar.RenderTransform = new ScaleTransform(left, 1);
                }
                else ExpiryBar.Visibility = Visibility.Collapsed;
                ExpiryPanel.Visibility = Visibility.Visible;
            }
            else AddFact("Expires", "Never");
            // Active connections count as 0 when the provider doesn't report them.
            if (info.MaxConnections.HasValue)
                AddFact("Connections", $"{info.ActiveConnections ?? 0} in use of {info.MaxConnections} allowed");
            if (info.CreatedAt is { } since)
                AddFact("Member since", $"{since.LocalDateTime:d MMMM yyyy}");
        }

        private void OnPlaylists(object s, RoutedEventArgs e) => MainWindow.Instance.GoSection("playlists");

        private void OnExport(object s, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Nova backup",
                Filter = "Nova backup (*.json)|*.json",
                FileName = $"nova-backup-{DateTime.Now:yyyy-MM-dd}.json"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Backup.Export builds the text from the store and settings; any write failure
                // ends in the alert.
                File.WriteAllText(dialog.FileName, Backup.Export(S.Store, Cfg));
                Dialog.Alert("Backup saved", $"Saved to {dialog.FileName}.\n\nThis file contains your playlist logins, so keep it private.");
            }
            catch (Exception ex) { Dialog.Alert("Couldn't save the backup", ex.Message); }
        }

        private void OnImport(object s, RoutedEventArgs e)
        {
            // Controls are reloaded only when the import succeeded.
            if (PlaylistsView.ImportBackup()) Load();
        }

        // -------------------- updates --------------------

        private Updater Upd => S.Updater;

        /// <summary>
        /// If settings are already showing, the search is cleared and the updates page shown in
        /// place; otherwise navigation opens settings and OnShown picks up the static _page.
        /// </summary>
        public static void OpenUpdates()
        {
            _page = "SecUpdates";
            if (MainWindow.Instance.Current is SettingsView sv)
            { sv.SearchBox.Clear(); sv.SelectNav(_page); sv.ShowPage(_page); }
            else MainWindow.Instance.GoSection("settings");
        }

        public void OnHidden()
        {
            Upd.Changed -= RenderUpdates;
            S.Tunnel.Changed -= RenderWireGuard;
            // Stopping the clock ends the per-second WireGuard redraws while the view is hidden.
            _wgClock.Stop();
        }

        private void OnUpdateEvery(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton r || r.Tag is not string tag) return;
            // Saving the new interval and redrawing the update card.
            Cfg.UpdateCheck = tag;
            Cfg.Save();
            RenderUpdates();
        }

        private void OnUpdateButton(object s, RoutedEventArgs e)
        {
            // The main button's action follows the phase: cancel a download, install an available
            // or downloaded release, do nothing while checking, and start a check in any other
            // phase.
            switch (Upd.Phase)
            {
                case UpdatePhase.Downloading: Upd.CancelDownload(); break;
                case UpdatePhase.Available or UpdatePhase.Ready: _ = Upd.UpdateNowAsync(); break;
                case UpdatePhase.Checking: break;
                default: Upd.CheckAsync(true); break;
            }
        }

        private void OnUpdateSecondary(object s, RoutedEventArgs e)
        {
            // With a release offered or downloaded, the button toggles skipping it; otherwise it
            // starts a check.
            if (Upd.Release != null && Upd.Phase is UpdatePhase.Available or UpdatePhase.Ready)
            {
                if (Upd.IsSkipped) Upd.Unskip(); else Upd.Skip();
            }
            else Upd.CheckAsync(true);
        }

        private void RenderUpdates()
        {
            var rel = Upd.Release;
            var skipped = Upd.IsSkipped;
            var accent = (Brush)FindResource("Nova.Accent");
            var p = Upd.Phase;
            // Pending means a release exists and is offered, downloading or already downloaded.
            var pending = rel != null && p is UpdatePhase.Available or UpdatePhase.Downloading or UpdatePhase.Ready;

            (string glyph, Brush back, Brush fore) = p switch
            {
                UpdatePhase.Failed => (G.CloudOff, (Brush)FindResource("Nova.Surface3"), (Brush)FindResource("Nova.Amber")),
                _ when pending => (G.Download, (Brush)FindResource("Nova.AccentSoft"), accent),
                UpdatePhase.UpToDate => (G.Check, (Brush)FindResource("Nova.AccentSoft"), accent),
                _ => ("\uE895", (Brush)FindResource("Nova.Surface3"), (Brush)FindResource("Nova.TextDim"))
            };
            // The Failed arm comes before the pending arm, so a failure shows the warning glyph
            // even when a release is known.
            UpdateGlyph.Text = glyph; UpdateGlyph.Foreground = fore; UpdateBadge.Background = back;

            UpdateTitle.Text = p switch
            {
                UpdatePhase.Checking => "Checking for updates…",
                UpdatePhase.Downloading => $"Downloading {rel?.Label.ToLowerInvariant()}",
                UpdatePhase.Ready => $"{rel?.Label} is ready to install",
                UpdatePhase.Available when skipped => $"{rel?.Label} skipped",
                UpdatePhase.Available => $"{rel?.Label} is available",
                UpdatePhase.Failed => "Couldn't check for updates",
                UpdatePhase.UpToDate => "Nova IPTV is up to date",
                _ => "Check for a new version"
            };
            // Progress is a 0–1 fraction and Size is in bytes: 0.42 of a 73,400,320-byte release
            // reads "42% of 70 MB".
            UpdateDetail.Text = p switch
            {
                UpdatePhase.Downloading => $"{Upd.Progress * 100:0}% of {rel!.Size / 1048576.0:0} MB. Checked against the published fingerprint when it's done",
                UpdatePhase.Ready => Updater.IsInstalledCopy ? "Nova closes while it installs (Windows asks for permission) and opens again afterwards"
                    : "This is a portable copy, so the full installer opens and installs Nova in Program Files",
                UpdatePhase.Available when skipped => "Nova won't offer this update by itself. You can still install it here",
                UpdatePhase.Idle => "Nova checks GarveRia.com for new versions",
                _ => Upd.Status
            };

            UpdateBtn.Content = p switch
            {
                UpdatePhase.Downloading => "Cancel",
                UpdatePhase.Ready => "Install now",
                UpdatePhase.Available => "Download and install",
                UpdatePhase.Checking => "Checking…",
                _ => "Check for updates"
            };
            UpdateBtn.Style = (Style)FindResource(p == UpdatePhase.Downloading ? "Nova.Outline" : "Nova.Primary");
            // Disabled only while a check is running.
            UpdateBtn.IsEnabled = p != UpdatePhase.Checking;

            UpdateSecondaryBtn.Content = skipped ? "Offer it again" : "Skip this update";
            // The skip button only makes sense when a release is offered or ready.
            UpdateSecondaryBtn.Visibility = p is UpdatePhase.Available or UpdatePhase.Ready ? Visibility.Visible : Visibility.Collapsed;

            UpdateProgressPanel.Visibility = p == UpdatePhase.Downloading ? Visibility.Visible : Visibility.Collapsed;
            // Clamped so the scale transform stays within 0–1 whatever Progress reports.
            UpdateProgressScale.ScaleX = Math.Clamp(Upd.Progress, 0, 1);

            UpdateNotes.Text = rel?.Notes ?? "";
            // The notes row is code-hidden unless an update is pending and has notes, so a search
            // can't reveal it empty.
            SetRowShown(UpdateNotesRow, pending && !string.IsNullOrWhiteSpace(rel?.Notes));

            // BuildStamp is in Unix seconds and UpdateLastCheck in Unix milliseconds; zero or less
            // means unknown or never checked.
            UpdateCurrent.Text = Updater.BuildStamp > 0
                ? $"This is version {Updater.Current}, built {DateTimeOffset.FromUnixTimeSeconds(Updater.BuildStamp).LocalDateTime:d MMM yyyy, HH:mm}"
                : $"This is version {Updater.Current}";
            UpdateLastChecked.Text = Cfg.UpdateLastCheck <= 0 ? "Not checked yet"
                : $"Last checked {DateTimeOffset.FromUnixTimeMilliseconds(Cfg.UpdateLastCheck).LocalDateTime:ddd d MMM, HH:mm}";
            UpdateInstallKind.Text = Updater.IsInstalledCopy ? "Installed copy" : "Portable copy";

            // A skipped update reads "Up to date" in the sidebar.
            StUpdates.Text = pending && !skipped ? "Update available"
                : p == UpdatePhase.Failed ? "Couldn't check" : "Up to date";
            StUpdates.Foreground = pending && !skipped ? accent : (Brush)FindResource("Nova.TextFaint");
        }

        private void OnOpenData(object s, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(AppPaths.Roaming) { UseShellExecute = true });

        private void OnShortcuts(object s, RoutedEventArgs e) =>
            Dialog.Alert("Keyboard shortcuts",
                "Anywhere\n" +
                "  Ctrl+K: jump to any channel, film or screen\n" +
                "  Esc / Backspace / Mouse back: go back\n" +
                "  F11: full screen window\n" +
                "  Ctrl+F: search\n" +
                "  F5: refresh playlist (Home)\n" +
                "  G: TV guide (Home)\n\n" +
                "Player\n" +
                "  Space / K: play or pause\n" +
                "  F / double-click: full screen\n" +
                "  ↑ ↓ / PgUp PgDn: change channel (live), volume (films)\n" +
                "  0–9: jump to channel number (films: jump to 0–90%)\n" +
                "  ← →: seek 10 s (Shift 60 s, Ctrl 5 min).  Shift + wheel: seek\n" +
                "  Mouse wheel / + −: volume.  M: mute.  .: next frame (paused film)\n" +
                "  L: channel list.  R: last channel.  N: next episode\n" +
                "  C: audio and subtitles.  A: aspect ratio.  [ ]: speed\n" +
                "  E: picture and sound.  Shift+R: record\n" +
                "  I: stream stats.  P: mini player.  Ctrl+D: favourite\n\n" +
                "Lists\n" +
                "  Click a live channel to preview, click again (or Enter) to watch\n" +
                "  Right-click anything for more options");

        // --------------------------------------------------- reset ------------------

        private void OnReset(object? s, RoutedEventArgs? e)
        {
            if (!Dialog.Confirm("Reset settings",
                    "Reset all settings to their defaults? Your playlists, favourites, history and PIN are kept.",
                    "Reset", true)) return;
            // After the reset, each part that holds its own copy of a setting is updated: tunnel
            // stopped, accent, UI scale, proxy, kill switch and image cache. Load then redraws the
            // controls.
            Cfg.ResetToDefaults();
            Cfg.Save();
            if (S.Tunnel.State != TunnelState.Off) S.Tunnel.Stop();
            AppState.ApplyAccent(Cfg.AccentColor);
            MainWindow.Instance.ApplyUiScale();
            S.ApplyProxySettings();
            S.SetKillSwitch(Cfg.BlockWithoutProxy);
            Img.DiskCacheEnabled = Cfg.ImageCachingEnabled;
            Load();
            S.ShowToast("Settings reset");
        }

        private void OnBack(object sender, RoutedEventArgs e) => MainWindow.Instance.GoBack();

    }
}
