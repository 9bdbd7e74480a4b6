/*
 * Runs one channel or title in a LibVLC MediaPlayer that draws into the Video control, with a WPF
 * overlay of controls, panels and cards on top. Play resolves the stream URL and StartMedia hands
 * a fresh Media to the player on a worker thread. LibVLC events come back to the UI thread through
 * Ui, and every async step compares _playToken so that results from an earlier Play are dropped.
 * Failures go through AttemptReconnect, which waits a little longer on each attempt, probes once
 * and may move to a backup playlist, before ending in ShowError. Eight DispatcherTimers drive
 * auto-hide, position polling, once-a-second work (watchdog, sleep timer, up-next countdown,
 * periodic progress saves), banners and OSDs, and Dispose stops them all and releases the player
 * off the UI thread.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Nova.Views
{
    /// <summary>The player. LibVLC renders straight into a window handle; every control
    /// around it is ours and fades away when the pointer goes still, the way a TV remote's
    /// chrome would.</summary>
    public partial class PlayerView : UserControl, INavView
    {
        /// <summary>
        /// The order here is the meaning of _aspectMode: index 0–4 is the case that ApplyAspect
        /// switches on. The A key cycles through it modulo Length, and LoadChannelPrefs ignores any
        /// stored value outside this range.
        /// </summary>
        private static readonly string[] AspectNames = { "Fit", "Stretch to fill", "Zoom / crop", "16:9", "4:3" };

        /// <summary>
        /// Audio delay in microseconds, the unit SetAudioDelay takes. The stepper moves it 50,000
        /// (50 ms) per click, and it is stored per channel through RememberChannelPrefs.
        /// </summary>
        private long _audioDelayUs;
        /// <summary>
        /// Subtitle delay in microseconds, stepped 100 ms at a time. Unlike the audio delay it is
        /// not written to channel prefs, and Play does not reset it.
        /// </summary>
        private long _spuDelayUs;
        /// <summary>
        /// Filled lazily by EqNames. An empty array means the presets couldn't be read, and the
        /// equaliser stepper then does nothing.
        /// </summary>
        private string[] _eqNames;                  // cache of Equalizer preset names
        /// <summary>
        /// ApplyLanguagePreferences increments this before its delay, so only the most recent
        /// pending pass acts.
        /// </summary>
        private int _langToken;                     // preferred-track pass
        /// <summary>
        /// Multipliers where 1 means unchanged. ApplyAdjustments turns VLC's adjust filter on only
        /// when one of them is more than 0.01 away from 1.
        /// </summary>
        private float _brightness = 1f, _contrast = 1f, _saturation = 1f;
        /// <summary>
        /// -1 means no equaliser. Otherwise it is both an index into EqNames and the preset number
        /// given to the Equalizer constructor.
        /// </summary>
        private int _eqPreset = -1;

        /// <summary>
        /// Created on the first visit to the cast menu and kept until DisposeExtras.
        /// </summary>
        private RendererDiscoverer _discoverer;
        /// <summary>
        /// Null while output is local. CastTo sets it and restarts the current URL.
        /// </summary>
        private RendererItem _castingTo;
        /// <summary>
        /// Only changed on the UI thread, because discoverer callbacks are marshalled through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private readonly List<RendererItem> _renderers = new();

        /// <summary>
        /// -1 means no sample has been taken yet. After that it holds the last decoded video+audio
        /// count seen by Watchdog.
        /// </summary>
        private long _wdDecoded = -1;               // frozen-stream watchdog
        /// <summary>
        /// Consecutive one-second checks with no change in the decoded count.
        /// </summary>
        private int _wdStill;
        /// <summary>
        /// Set by ResetWatchdog. Watchdog ignores the first 15 seconds after this moment.
        /// </summary>
        private DateTime _mediaStartedAt;

        /// <summary>
        /// Set only after TryBackupAsync succeeds. While set, StartMedia sends that playlist's user
        /// agent and referrer, and reconnects resolve the URL through the backup.
        /// </summary>
        private (PlaylistEntity Playlist, Channel Channel)? _backup; // playing this channel from another playlist
        /// <summary>
        /// Limits the backup search to one attempt per Play. It is set before the search is awaited
        /// so that parallel callers don't repeat it.
        /// </summary>
        private bool _backupTried;

        /// <summary>
        /// UTC moment a live pause began, or null when not paused.
        /// </summary>
        private DateTime? _livePausedAt;
        /// <summary>
        /// Pause time already ended, added up. UpdateLiveEdge adds any running pause to it.
        /// </summary>
        private TimeSpan _behindLive;
        /// <summary>
        /// Only kept while the current item is catch-up, because Play clears it for anything else.
        /// It feeds the Back to live button.
        /// </summary>
        private Channel _liveOrigin;                // the live channel a "watch from start" came from

        /// <summary>
        /// Makes the resume timer's Tick handler get attached only once, however many times the
        /// card is shown.
        /// </summary>
        private bool _resumeHooked;
        private bool _showRemaining;
        private bool _earlyUpNextOffered;

        /// <summary>
        /// Shorthand for App.State, through which every data, settings and toast call in this class
        /// goes.
        /// </summary>
        private AppState S => App.State;
        public Channel Playing => _channel;

        private readonly MediaPlayer _mp;
        private Media _media;
        private Channel _channel;
        private Channel _lastChannel;
        /// <summary>
        /// Every async continuation captures this value and returns if it changed, so a late result
        /// never overrides a newer Play.
        /// </summary>
        private int _playToken;                     // incremented on every (re)play
        private bool _started, _disposed;
        private bool _buffering;
        private bool _seeking;                      // user is dragging the slider — don't fight it
        private bool _updatingSeek;                 // programmatic slider update
        private bool _statsOn;
        /// <summary>
        /// Counts reconnects since the last Playing event, Play or successful backup switch. At
        /// MaxReconnects it hands over to FailOrBackup.
        /// </summary>
        private int _reconnectAttempt;
        private const int MaxReconnects = 5;
        private CancellationTokenSource _reconnectCts;
        /// <summary>
        /// Milliseconds. Poll only stores positive readings, so a 0 or -1 while VLC is between
        /// states doesn't wipe the resume point.
        /// </summary>
        private long _lastPosMs, _lengthMs;
        /// <summary>
        /// The URL given to the player most recently. CastTo replays it, and the first reconnect
        /// attempt probes it.
        /// </summary>
        private string _currentUrl;
        private bool _muted;
        private int _aspectMode;                    // 0 fit · 1 fill · 2 crop · 3 16:9 · 4 4:3
        /// <summary>
        /// Local wall-clock deadline. OnSecond counts down to it and leaves the player when it
        /// passes.
        /// </summary>
        private DateTime? _sleepUntil;
        /// <summary>
        /// The item the up-next card will play. While it is non-null, OnSecond decrements
        /// _upNextCount each second.
        /// </summary>
        private Channel _nextUp;
        private int _upNextCount;
        /// <summary>
        /// Last pointer position used by OnMouseMove to ignore movements under 3 px.
        /// </summary>
        private Point _lastMouse;
        /// <summary>
        /// Number of OnSecond calls so far. Modulo checks on it run work every 10 or 30 seconds.
        /// </summary>
        private int _tickCount;
        private ReminderEntity _reminder;
        /// <summary>
        /// Window title captured before Play replaces it, and put back in Dispose.
        /// </summary>
        private readonly string _prevTitle;

        /// <summary>
        /// These timers tick on the UI dispatcher, so their handlers can touch controls directly.
        /// Each one-shot timer is pushed back by calling Stop then Start, and stops itself in its
        /// own handler.
        /// </summary>
        private readonly DispatcherTimer _resumeTimer = new() { Interval = TimeSpan.FromSeconds(9) };
        private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };
        private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly DispatcherTimer _bannerTimer = new() { Interval = TimeSpan.FromSeconds(4) };
        private readonly DispatcherTimer _digitTimer = new() { Interval = TimeSpan.FromMilliseconds(1600) };
        private readonly DispatcherTimer _osdTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
        /// <summary>
        /// Buffering shorter than 450 ms never shows the spinner. SetBuffering starts this timer,
        /// and the Tick shows the spinner only if buffering is still true and no error card is up.
        /// </summary>
        private readonly DispatcherTimer _spinnerDelay = new() { Interval = TimeSpan.FromMilliseconds(450) };
        private readonly DispatcherTimer _secondTimer = new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Zap order for Up/Down and the drawer. BuildSiblings returns an empty list for anything
        /// that isn't live.
        /// </summary>
        private List<Channel> _siblings = new();   // channels to zap through: live TV only
        /// <summary>
        /// Current speed. Applied through SetRate and reapplied on each Playing event for non-live
        /// media.
        /// </summary>
        private float _rate = 1f;
        /// <summary>
        /// Channel-number digits typed so far, at most four, until CommitDigits clears them.
        /// </summary>
        private string _typed = "";

        public PlayerView(Channel start)
        {
            // XAML controls must exist before the fields below set them up. This also means the
            // volume slider can raise ValueChanged before _mp is assigned, which OnVolumeSlider
            // guards against.
            InitializeComponent();
            _channel = start;
            // Captured here, before Play renames the window, so Dispose can restore it.
            _prevTitle = MainWindow.Instance.Title;
            _statsOn = S.Settings.ShowStatsDefault;

            // VLC's own mouse and key handling is off, so clicks and keys reach the WPF overlay
            // and HandleKey instead of the native video window.
            _mp = new MediaPlayer(VlcEngine.Lib)
            {
                EnableHardwareDecoding = S.Settings.HardwareDecoding,
                EnableMouseInput = false,
                EnableKeyInput = false
            };
            // Gives the player the host it renders into. StartWhenReady later waits for _mp.Hwnd
            // to become non-zero before the first Play.
            Video.MediaPlayer = _mp;
            // Handlers are in place before any media exists, so the first Playing or error event
            // is never missed.
            HookPlayerEvents();

            // Built from whatever live group is being browsed when the player opens. PlayChannel
            // rebuilds it if a later channel falls outside it.
            _siblings = BuildSiblings(start);
            // 0–200 is the same range ChangeVolume clamps to. Setting the slider goes through
            // OnVolumeSlider to the player's volume.
            VolumeSlider.Value = Math.Clamp(S.Settings.Volume, 0, 200);

            // Each tick re-checks the conditions, so HideControlsIfIdle may just restart the timer
            // instead of hiding anything.
            _hideTimer.Tick += (_, _) => HideControlsIfIdle();
            _poll.Tick += (_, _) => Poll();
            _bannerTimer.Tick += (_, _) => { _bannerTimer.Stop(); InfoBanner.Visibility = Visibility.Collapsed; };
            _digitTimer.Tick += (_, _) => { _digitTimer.Stop(); CommitDigits(); };
            _osdTimer.Tick += (_, _) => { _osdTimer.Stop(); VolumeOsd.Visibility = Visibility.Collapsed; };
            // Handler of the delayed spinner: it checks the state again when it fires, because
            // buffering may have ended during the 450 ms.
            _spinnerDelay.Tick += (_, _) =>
            {
                _spinnerDelay.Stop();
                if (_buffering && ErrorCard.Visibility != Visibility.Visible)
                    SpinnerPanel.Visibility = Visibility.Visible;
            };
            _secondTimer.Tick += (_, _) => OnSecond();

            // Stretch and crop build their ratio from the overlay's pixel size, so they must be
            // recomputed whenever it resizes. Fit and fixed ratios don't depend on size.
            Overlay.SizeChanged += (_, _) => { if (_aspectMode is 1 or 2) ApplyAspect(_aspectMode); };
            // Loaded can fire again if the control is re-parented, and OnLoaded guards against
            // running its setup twice.
            Loaded += OnLoaded;
            // Unsubscribed in Dispose, so the window does not keep a disposed player alive.
            MainWindow.Instance.DisplayModeChanged += OnDisplayMode;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // _started makes everything below run once, even if Loaded fires again.
            if (_started) return;
            _started = true;
            // Paired with KeepAwake(false) in Dispose.
            Native.KeepAwake(true);
            _poll.Start();
            _secondTimer.Start();
            if (S.Settings.StartFullscreen)
                MainWindow.Instance.SetFullscreen(true);
            // Applies the current window mode (mini, full screen or normal) to the chrome before
            // anything plays.
            OnDisplayMode();
            ShowControls();
            // Not awaited: StartWhenReady waits for the video window and then calls Play.
            StartWhenReady();
        }

        private async Task StartWhenReady()
        {
            // Checks up to 40 times at 25 ms, about one second in total, for the native window
            // handle. After that it plays anyway unless the view was disposed meanwhile.
            for (int i = 0; i < 40 && _mp.Hwnd == IntPtr.Zero && !_disposed; i++) await Task.Delay(25);
            App.Trace($"player hwnd={_mp.Hwnd} overlayWindow={Window.GetWindow(Overlay)?.GetType().Name} overlayVisible={Overlay.IsVisible}");
            if (!_disposed) Play(_channel, initial: true);
        }

        /// <summary>
        /// Navigation hooks required by INavView, unused by the player.
        /// </summary>
        public void OnShown() { }
        public void OnHidden() { }

        public void Dispose()
        {
            // Safe to call more than once: the flag makes the remaining teardown run a single
            // time.
            if (_disposed) return;
            _disposed = true;
            // Runs first, while _channel and _lastPosMs still describe what was on screen.
            SaveProgress();
            // Stopping every timer means no Tick, such as the watchdog or the up-next countdown,
            // runs against torn-down state.
            foreach (var t in new[] { _hideTimer, _poll, _bannerTimer, _digitTimer, _osdTimer, _spinnerDelay, _secondTimer, _resumeTimer }) t.Stop();
            // Breaks out of a pending reconnect delay. Its continuation sees
            // OperationCanceledException and returns.
            _reconnectCts?.Cancel();
            MainWindow.Instance.DisplayModeChanged -= OnDisplayMode;
            if (MainWindow.Instance.IsMini) MainWindow.Instance.SetMiniPlayer(false);
            if (MainWindow.Instance.IsFullscreen) MainWindow.Instance.SetFullscreen(false);
            MainWindow.Instance.Title = _prevTitle;
            Native.KeepAwake(false);

            // Volume is saved only here, when the player closes, not on every change.
            S.Settings.Volume = (int)VolumeSlider.Value;
            S.Settings.Save();

            // VLC owns a native video window; dispose must not block the UI thread, and the
            // window handle must be detached before LibVLC tears it down.
            var mp = _mp; var media = _media;
            // Detaches the player from the video host before disposing the host.
            Video.MediaPlayer = null;
            Video.Dispose();
            // Stops cast discovery on the UI thread, before the player itself goes away.
            DisposeExtras();
            // Uses the locals mp and media, so the worker touches neither fields nor UI. Errors
            // during stop or dispose are swallowed.
            _ = Task.Run(() =>
            {
                try { mp.Stop(); } catch { }
                try { mp.Dispose(); media?.Dispose(); } catch { }
            });
        }

        // ---- Picture & sound adjustments ----------------------------------

        private string[] EqNames()
        {
            // Reads preset names from a throwaway Equalizer once and caches them. A null name
            // becomes a one-based "Preset n". Any failure caches an empty array, so the call isn't
            // tried again.
            if (_eqNames != null) return _eqNames;
            try
            {
                using var eq = new Equalizer();
                _eqNames = Enumerable.Range(0, (int)eq.PresetCount)
                    .Select(i => eq.PresetName((uint)i) ?? $"Preset {i + 1}").ToArray();
            }
            catch { _eqNames = Array.Empty<string>(); }
            return _eqNames;
        }

        /// <summary>
        /// Pushes every field-held adjustment to VLC in one go. It runs after each stepper click
        /// and on each Playing event, because a new Media starts without them.
        /// </summary>
        private void ApplyAdjustments()
        {
            try
            {
                // The 0.01 tolerance absorbs float drift from 0.1 steps: stepping 1.0 up and back
                // down may not land exactly on 1.
                bool adjust = Math.Abs(_brightness - 1f) > 0.01 || Math.Abs(_contrast - 1f) > 0.01 || Math.Abs(_saturation - 1f) > 0.01;
                _mp.SetAdjustInt(VideoAdjustOption.Enable, adjust ? 1 : 0);
                if (adjust)
                {
                    _mp.SetAdjustFloat(VideoAdjustOption.Brightness, _brightness);
                    _mp.SetAdjustFloat(VideoAdjustOption.Contrast, _contrast);
                    _mp.SetAdjustFloat(VideoAdjustOption.Saturation, _saturation);
                }
                _mp.SetAudioDelay(_audioDelayUs);
                _mp.SetSpuDelay(_spuDelayUs);
                // Only sets a preset. Switching the equaliser off is done by UnsetEqualizer in the
                // stepper and in Reset.
                if (_eqPreset >= 0)
                {
                    using var eq = new Equalizer((uint)_eqPreset);
                    _mp.SetEqualizer(eq);
                }
            }
            catch { }
        }

        internal void ShowAdjustPanel()
        {
            // Builds the panel from scratch on each call, which is how Reset refreshes all the
            // displayed values.
            MenuTitle.Text = "Picture and sound";
            MenuItems.Children.Clear();
            // One click adds d × 50,000 µs. The label divides by 1000 to get ms, with an explicit
            // sign: after three + clicks, 150,000 µs shows as "+150 ms". Only this stepper saves
            // channel prefs.
            AddStepper("Audio delay", () => _audioDelayUs == 0 ? "In sync" : $"{_audioDelayUs / 1000:+0;-0} ms",
                d => { _audioDelayUs += d * 50_000; RememberChannelPrefs(); });
            AddStepper("Subtitle delay", () => _spuDelayUs == 0 ? "In sync" : $"{_spuDelayUs / 1000:+0;-0} ms",
                d => _spuDelayUs += d * 100_000);
            // Steps of 10% through ChangeVolume, which also unmutes and shows the volume OSD.
            AddStepper("Volume", () => $"{VolumeSlider.Value:0}%", d => ChangeVolume(d * 10));
            var names = EqNames();
            // The captured names array decides both the label and the wrap-around.
            AddStepper("Equaliser", () => _eqPreset < 0 || _eqPreset >= names.Length ? "Off" : names[_eqPreset], d =>
            {
                if (names.Length == 0) return;
                _eqPreset += d;
                // Wraps both ways through Off: with 3 names, stepping up goes Off → 0 → 1 → 2 →
                // Off, and stepping down from Off lands on index 2.
                if (_eqPreset < -1) _eqPreset = names.Length - 1;
                if (_eqPreset >= names.Length) _eqPreset = -1;
                if (_eqPreset < 0) _mp.UnsetEqualizer();
            });
            // 0.1 steps clamped to 0–200% for brightness and contrast. Colour below allows up to
            // 300%.
            AddStepper("Brightness", () => $"{_brightness * 100f:0}%", d => _brightness = Math.Clamp(_brightness + d * 0.1f, 0f, 2f));
            AddStepper("Contrast", () => $"{_contrast * 100f:0}%", d => _contrast = Math.Clamp(_contrast + d * 0.1f, 0f, 2f));
            AddStepper("Colour", () => $"{_saturation * 100f:0}%", d => _saturation = Math.Clamp(_saturation + d * 0.1f, 0f, 3f));

            var reset = new Button
            {
                Style = (Style)FindResource("Nova.Outline"), Content = "Reset all",
                Margin = new Thickness(6, 10, 6, 4),
                Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0), Foreground = Brushes.White
            };
            // Resets the fields, then clears delay and equaliser directly on the player, because
            // ApplyAdjustments sets an equaliser but never removes one.
            reset.Click += (_, _) =>
            {
                _brightness = _contrast = _saturation = 1f;
                _audioDelayUs = _spuDelayUs = 0;
                _eqPreset = -1;
                try
                {
                    _mp.SetAudioDelay(0);
                    _mp.SetSpuDelay(0);
                    _mp.UnsetEqualizer();
                }
                catch { }
                // With audio delay back at 0 and aspect still 0, this removes the channel's prefs
                // entry entirely.
                RememberChannelPrefs();
                ApplyAdjustments();
                // Rebuilds the panel so every stepper label shows its reset value.
                ShowAdjustPanel();
            };
            MenuItems.Children.Add(reset);
            // The drawer and the menu panel share space, so only one is shown at a time.
            Drawer.Visibility = Visibility.Collapsed;
            MenuPanel.Visibility = Visibility.Visible;
            ShowControls();
        }

        /// <summary>One row of the picture &amp; sound panel: a label and a −/value/+ stepper.</summary>
        private void AddStepper(string label, Func<string> value, Action<int> step)
        {
            // A row has a label on the left and a −/value/+ group docked right. Each button calls
            // step, re-reads value for its label and then calls ApplyAdjustments, so the player is
            // updated on every click.
            var row = new DockPanel { Margin = new Thickness(6, 4, 4, 4) };
            var val = new TextBlock
            {
                Text = value(), FontFamily = (FontFamily)FindResource("Nova.Display"), FontSize = 14,
                Foreground = Brushes.White, MinWidth = 92, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Button StepButton(string glyph, int d)
            {
                var b = new Button
                {
                    Style = (Style)FindResource("Nova.PlayerButton"), Content = glyph,
                    Width = 32, Height = 32, FontSize = 12, Margin = new Thickness(0)
                };
                // Captures val, so each button refreshes only its own row's label.
                b.Click += (_, _) => { step(d); val.Text = value(); ApplyAdjustments(); };
                return b;
            }
            var stepper = new StackPanel { Orientation = Orientation.Horizontal };
            stepper.Children.Add(StepButton("\uE738", -1));
            stepper.Children.Add(val);
            stepper.Children.Add(StepButton(G.Add, 1));
            // Docked before the label is added, so the label takes the remaining width.
            DockPanel.SetDock(stepper, Dock.Right);
            row.Children.Add(stepper);
            row.Children.Add(new TextBlock
            {
                Text = label, FontSize = 13.5, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            MenuItems.Children.Add(row);
        }

        // ---- Preferred audio / subtitle language --------------------------

        private static HashSet<string> Tokens(string pref)
            => (pref ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant()).ToHashSet();

        /// <summary>
        /// Whole-word match between a track name and the tokens from Tokens, which splits settings
        /// on commas, semicolons and spaces and lower-cases them. A track "English [AC3]" yields
        /// "English" and "AC3", so the preference "eng, english" matches it, but "en" does not,
        /// because it is not a whole word.
        /// </summary>
        private static bool Matches(string trackName, HashSet<string> want)
            => trackName != null && trackName
                .Split(new[] { ' ', '-', '[', ']', '(', ')', ',', '/', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(w => want.Contains(w.ToLowerInvariant()));

        private async void ApplyLanguagePreferences()
        {
            // Runs on every Playing event and waits 1.2 s so the track lists can fill in. A newer
            // call or Dispose during the wait makes this pass return.
            int token = ++_langToken;
            await Task.Delay(1200);
            if (token != _langToken || _disposed) return;
            try
            {
                var audio = Tokens(S.Settings.PreferredAudioLanguage);
                if (audio.Count > 0)
                {
                    // TrackDescription is a struct, so FirstOrDefault can return a default with a
                    // null Name. The check below treats that as no match. Id -1 is excluded here
                    // and in the tracks menu, where -1 stands for turning subtitles off.
                    var t = (_mp.AudioTrackDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>())
                        .FirstOrDefault(x => x.Id != -1 && Matches(x.Name, audio));
                    // Switches only when the match differs from the current track, so manual
                    // choices made after this pass aren't reapplied over.
                    if (t.Name != null && t.Id != -1 && t.Id != _mp.AudioTrack) _mp.SetAudioTrack(t.Id);
                }
                var subs = Tokens(S.Settings.PreferredSubtitleLanguage);
                if (subs.Count > 0)
                {
                    var t = (_mp.SpuDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>())
                        .FirstOrDefault(x => x.Id != -1 && Matches(x.Name, subs));
                    if (t.Name != null && t.Id != -1 && t.Id != _mp.Spu) _mp.SetSpu(t.Id);
                }
            }
            catch { }
        }

        // ---- Recording, multi-view, casting -------------------------------

        private ActiveRecording CurrentRecording => S.Recorder.Active.FirstOrDefault(r => r.ChannelName == _channel.Name);

        /// <summary>
        /// Stops the recording if this channel's name is already being recorded, otherwise starts
        /// one for live channels only. It silently returns if there's no active playlist.
        /// </summary>
        private async void ToggleRecord()
        {
            if (CurrentRecording is { } rec)
            {
                S.Recorder.Stop(rec, false);
                UpdateRecChip();
                return;
            }
            if (!_channel.IsLive)
            {
                S.ShowToast("Recording is for live channels. Use Download for movies and episodes.");
                return;
            }
            var playlist = S.ActivePlaylist;
            if (playlist == null) return;
            var nn = S.NowNext(_channel);
            // Ends at the current programme's stop time plus the padding from settings. With no
            // guide data the end time is null.
            DateTime? until = nn.Now != null
                ? DateTimeOffset.FromUnixTimeMilliseconds(nn.Now.StopMs).LocalDateTime.AddMinutes(S.Settings.RecordingPaddingMinutes)
                : null;
            // Awaited before UpdateRecChip, so the chip reflects the started recording.
            await S.Recorder.StartAsync(playlist, _channel.Name, _channel.StreamUrl, _channel.NeedsStalkerResolve,
                nn.Now?.Title ?? "Live", until, null);
            UpdateRecChip();
        }

        private void UpdateRecChip()
        {
            var rec = CurrentRecording;
            RecChip.Visibility = rec != null ? Visibility.Visible : Visibility.Collapsed;
            RecBtn.Foreground = rec != null ? (Brush)FindResource("Nova.Red") : Brushes.White;
            RecBtn.ToolTip = rec != null ? "Stop recording" : "Record this channel";
        }

        private void OnRecord(object sender, RoutedEventArgs e) => ToggleRecord();

        private void AddToMultiView()
        {
            S.AddToMultiView(_channel);
            MainWindow.Instance.GoSection("multiview");
        }

        private void StartCastDiscovery()
        {
            // Discovery starts only once. The cast menu calls this each time it opens.
            if (_discoverer != null) return;
            try
            {
                // Uses the first renderer discoverer LibVLC lists. Its Name is null or empty when
                // there is none, and then nothing starts.
                string name = VlcEngine.Lib.RendererList.FirstOrDefault().Name;
                if (string.IsNullOrEmpty(name)) return;
                _discoverer = new RendererDiscoverer(VlcEngine.Lib, name);
                // LibVLC raises these on its own thread. Both updates are marshalled to the
                // dispatcher, so _renderers is only touched on the UI thread. Only renderers that
                // can show video are kept.
                _discoverer.ItemAdded += (_, e) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.RendererItem.CanRenderVideo) _renderers.Add(e.RendererItem);
                }));
                // Removal matches by name, since the item object reported for deletion may not be
                // the one stored.
                _discoverer.ItemDeleted += (_, e) => Dispatcher.BeginInvoke(new Action(() =>
                    _renderers.RemoveAll(r => r.Name == e.RendererItem.Name)));
                _discoverer.Start();
            }
            catch { _discoverer = null; }
        }

        private void ShowCastMenu()
        {
            StartCastDiscovery();
            var items = new List<(string, bool, Action)>();
            // The stop entry is listed first, and only while casting.
            if (_castingTo != null)
                items.Add(("Stop casting to " + _castingTo.Name, false, () => CastTo(null)));
            // Iterates a copy, and each action captures its own item, so later discovery callbacks
            // can't shift what a button casts to.
            foreach (var r in _renderers.ToList())
            {
                var item = r;
                items.Add((r.Name, r == _castingTo, () => CastTo(item)));
            }
            // A non-null no-op action makes this message a clickable row instead of a section
            // header.
            if (_renderers.Count == 0)
                items.Add(("Looking for TVs on your network… open this again in a few seconds. Your PC and TV must be on the same network.", false, () => { }));
            ShowMenu("Cast to a TV", items);
        }

        private void CastTo(RendererItem r)
        {
            // A null r ends casting. Setting the renderer is followed by restarting the current
            // URL, so playback begins again with the new output: at 0 for live, at _lastPosMs for
            // other media.
            _castingTo = r;
            try { _mp.SetRenderer(r); } catch { }
            CastChip.Text = r != null ? "Casting to " + r.Name : "";
            CastChip.Visibility = r != null ? Visibility.Visible : Visibility.Collapsed;
            if (_currentUrl is { } url) StartMedia(url, _channel.IsLive ? 0 : _lastPosMs);
            S.ShowToast(r != null ? "Casting to " + r.Name : "Stopped casting");
        }

        private void DisposeExtras()
        {
            try
            {
                _discoverer?.Stop();
                _discoverer?.Dispose();
            }
            catch { }
            _discoverer = null;
        }

        // ---- Frozen-stream watchdog ---------------------------------------

        private void ResetWatchdog()
        {
            // Restores the watchdog to "no sample yet" and restarts its 15-second grace period
            // from now.
            _wdDecoded = -1;
            _wdStill = 0;
            _mediaStartedAt = DateTime.UtcNow;
        }

        /// <summary>A stream that says it's playing but decodes nothing for a while has frozen —
        /// reconnect instead of leaving a still picture on screen.</summary>
        private void Watchdog()
        {
            // Called once a second from OnSecond. Any of these conditions resets the counters
            // instead of counting: disposed, no media, casting, error card up, player not Playing,
            // or less than 15 s since StartMedia.
            var media = _media;
            if (_disposed || media == null || _castingTo != null || ErrorCard.Visibility == Visibility.Visible
                || _mp.State != VLCState.Playing || DateTime.UtcNow - _mediaStartedAt < TimeSpan.FromSeconds(15))
            {
                _wdStill = 0;
                _wdDecoded = -1;
                return;
            }
            long decoded;
            try
            {
                var st = media.Statistics;
                // Decoded video and audio are summed, so a stream that keeps decoding either one
                // is not treated as frozen.
                decoded = st.DecodedVideo + st.DecodedAudio;
            }
            catch { return; }
            // Any change in the total resets the still count.
            if (decoded != _wdDecoded)
            {
                _wdDecoded = decoded;
                _wdStill = 0;
                return;
            }
            // Live streams reconnect after 12 unchanged checks, other media after 20. The first
            // still second only records the sample, so about 12 s of no decoding triggers a
            // reconnect on live TV.
            if (++_wdStill < (_channel.IsLive ? 12 : 20)) return;
            App.Trace("watchdog: nothing decoded, reconnecting");
            // Resets before reconnecting, so the new connection gets its own 15-second grace.
            ResetWatchdog();
            ShowToast("The stream froze. Reconnecting…");
            AttemptReconnect();
        }

        // ---- Backup playlists ---------------------------------------------

        private async void FailOrBackup(string message)
        {
            // Tries a backup playlist first and shows the error only when none took over. The
            // token check keeps a Play that started during the search from getting this error
            // card.
            if (_disposed) return;
            int token = _playToken;
            if (await TryBackupAsync()) return;
            if (token == _playToken && !_disposed) ShowError(message);
        }

        /// <summary>Looks for the same live channel on another playlist and plays it from there.
        /// Tried once per channel.</summary>
        private async Task<bool> TryBackupAsync()
        {
            // Only live channels qualify, once per Play, and not catch-up items (ids containing
            // "_cu_", which UpdateChrome labels as Catch-up).
            if (!_channel.IsLive || _backupTried || _channel.Id.Contains("_cu_")) return false;
            _backupTried = true;
            int token = _playToken;
            SetBuffering(true);
            // Shown straight away rather than after the usual 450 ms, because the search can take
            // a while.
            SpinnerPanel.Visibility = Visibility.Visible;
            SpinnerText.Text = "This channel isn't working. Looking for it on your other playlists…";
            try
            {
                var found = await S.FindBackupAsync(_channel);
                // Both awaits are followed by a token check, so a zap during the search discards
                // the result.
                if (found is not { } bk || token != _playToken || _disposed) return false;
                string url = await S.ResolveBackupUrlAsync(bk.Playlist, bk.Channel, default);
                if (token != _playToken || _disposed) return false;
                // From here on StartMedia and AttemptReconnect use the backup playlist.
                _backup = bk;
                // The backup starts with a full set of reconnect attempts.
                _reconnectAttempt = 0;
                App.Trace($"backup: {_channel.Name} from playlist {bk.Playlist.Id}");
                ShowToast($"{_channel.Name} isn't working on {S.ActivePlaylist?.Name}. Playing it from {bk.Playlist.Name}");
                UpdateChrome();
                StartMedia(url, 0);
                return true;
            }
            catch { return false; }
        }

        // ---- Live pause / live edge / start over --------------------------

        private void OnLivePaused()
        {
            // Only the first Paused event is recorded, so pausing twice doesn't reset the start of
            // the pause.
            if (_channel.IsLive && !_livePausedAt.HasValue) _livePausedAt = DateTime.UtcNow;
            UpdateLiveEdge();
        }

        private void OnLiveResumed()
        {
            // Adds the finished pause to the total. Paused then resumed after 90 s leaves
            // _behindLive at 90 s.
            if (_livePausedAt is { } at)
            {
                _behindLive += DateTime.UtcNow - at;
                _livePausedAt = null;
            }
            UpdateLiveEdge();
        }

        private void ResetLiveEdge()
        {
            // Called by Play and by StartMedia on live channels, since a freshly opened live
            // stream starts at the live edge.
            _livePausedAt = null;
            _behindLive = TimeSpan.Zero;
            UpdateLiveEdge();
        }

        private void UpdateLiveEdge()
        {
            if (!_channel.IsLive) { GoLiveBtn.Visibility = Visibility.Collapsed; return; }
            // Counts the running pause as well, so the label grows each second while paused.
            // OnSecond calls this only while paused.
            var behind = _behindLive + (_livePausedAt is { } at ? DateTime.UtcNow - at : TimeSpan.Zero);
            // Under 2 s behind still counts as live: the badge stays red and Go live stays hidden.
            bool late = behind >= TimeSpan.FromSeconds(2);
            LiveBadge.Background = (Brush)FindResource(late ? "Nova.Surface3" : "Nova.Red");
            // When more than 2 s behind, the badge reads "Paused ·" with the delay while paused,
            // and "−" with the delay once playback has resumed.
            LiveBadgeText.Text = !late ? "Live"
                : _livePausedAt.HasValue ? "Paused · " + Fmt.Duration((long)behind.TotalMilliseconds)
                : "−" + Fmt.Duration((long)behind.TotalMilliseconds);
            GoLiveBtn.Visibility = late ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnGoLive(object sender, RoutedEventArgs e)
        {
            // Replaying the same channel with initial: true reopens the stream at the live edge.
            // It skips the progress save and the last-channel update that a change of channel
            // would do.
            ResetLiveEdge();
            Play(_channel, initial: true);
        }

        /// <summary>The catch-up version of the programme on now, once it has been running a minute.</summary>
        private Channel StartOverTarget()
        {
            // Returns null unless the channel is live and has a programme on now, and that
            // programme started at least 60 s ago. CatchupChannel itself can also return null.
            if (!_channel.IsLive || S.NowNext(_channel).Now is not { } now) return null;
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - now.StartMs < 60_000) return null;
            return S.CatchupChannel(_channel, now);
        }

        private void UpdateStartOver()
            => StartOverBtn.Visibility = StartOverTarget() != null ? Visibility.Visible : Visibility.Collapsed;

        private void OnWatchFromStart(object sender, RoutedEventArgs e)
        {
            var target = StartOverTarget();
            if (target == null)
            {
                ShowToast("This channel doesn't offer catch-up for this programme");
                return;
            }
            // Play clears _liveOrigin for non-catch-up items and leaves it unchanged for catch-up
            // ones. Assigning it after Play makes it this live channel.
            var origin = _channel;
            Play(target);
            _liveOrigin = origin;
            // Play already ran UpdateChrome before _liveOrigin was set, so the Back to live button
            // needs this second pass.
            UpdateChrome();
        }

        private void OnBackToLive(object sender, RoutedEventArgs e)
        { if (_liveOrigin is { } lo) Play(lo); }

        // ---- Resume card --------------------------------------------------

        private void ShowResumeCard(long fromMs)
        {
            // The Tick handler is attached once. Repeated calls only restart the timer.
            if (!_resumeHooked)
            {
                _resumeTimer.Tick += (_, _) => { _resumeTimer.Stop(); ResumeCard.Visibility = Visibility.Collapsed; };
                _resumeHooked = true;
            }
            // Positions under 5 s count as starting fresh, and the mini player has no room for the
            // card.
            if (fromMs < 5000 || MainWindow.Instance.IsMini) { ResumeCard.Visibility = Visibility.Collapsed; return; }
            ResumeText.Text = "Resuming from " + Fmt.Duration(fromMs);
            ResumeCard.Visibility = Visibility.Visible;
            // Restarting hides the card 9 s from now. The Playing handler restarts it again, so
            // the 9 s count from actual playback.
            _resumeTimer.Stop(); _resumeTimer.Start();
        }

        private void OnStartOver(object sender, RoutedEventArgs e)
        {
            ResumeCard.Visibility = Visibility.Collapsed;
            // Also clears _lastPosMs so the next periodic save doesn't write the old resume point
            // back.
            _mp.Time = 0;
            _lastPosMs = 0;
            ShowToast("Playing from the beginning");
        }

        // ---- Seek bar extras ----------------------------------------------

        private double SeekFraction(MouseEventArgs e)
        {
            // Treats the slider's thumb area as 8 px on each side of the track. With a width of
            // 416, the track is 400 px, and a pointer at X = 208 gives (208 − 8) / 400 = 0.5.
            double track = Seek.ActualWidth - 16;
            if (track <= 0) return 0;
            return Math.Clamp((e.GetPosition(Seek).X - 8) / track, 0, 1);
        }

        private void OnSeekHover(object sender, MouseEventArgs e)
        {
            // Hover has nothing to show until the length is known.
            long len = Math.Max(_lengthMs, 0);
            if (len <= 0) { SeekTip.Visibility = Visibility.Collapsed; return; }
            long at = (long)(SeekFraction(e) * len);
            // While dragging, the tip shows the slider's value. Otherwise it shows the hovered
            // time plus the signed jump from the current position, such as 30:00 hovered at 25:00
            // giving "+5:00".
            SeekTipText.Text = _seeking
                ? Fmt.Duration((long)Seek.Value)
                : $"{Fmt.Duration(at)}  ({(at - _lastPosMs >= 0 ? "+" : "−")}{Fmt.Duration(Math.Abs(at - _lastPosMs))})";
            SeekTip.Visibility = Visibility.Visible;
            // Measure fills DesiredSize before layout runs, so the tip can be centred on the
            // pointer and kept within the slider's width.
            SeekTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double left = e.GetPosition(Seek).X - SeekTip.DesiredSize.Width / 2;
            Canvas.SetLeft(SeekTip, Math.Clamp(left, 0, Math.Max(0, Seek.ActualWidth - SeekTip.DesiredSize.Width)));
        }

        private void OnSeekLeave(object sender, MouseEventArgs e) => SeekTip.Visibility = Visibility.Collapsed;

        private void OnToggleRemaining(object sender, MouseButtonEventArgs e)
        {
            _showRemaining = !_showRemaining;
            UpdateTimes(_lastPosMs);
            // Marked handled so parent mouse handlers don't also act on the click.
            e.Handled = true;
        }

        private void UpdateTimes(long pos)
        {
            // Without a length both texts are cleared, which is the live case.
            if (_lengthMs <= 0) { DurText.Text = ""; EndsText.Text = ""; return; }
            long left = Math.Max(0, _lengthMs - pos);
            DurText.Text = _showRemaining ? "−" + Fmt.Duration(left) : Fmt.Duration(_lengthMs);
            // The end time takes speed into account, with a floor of 0.25: 30 minutes left at 1.5×
            // gives 20 minutes, so "ends" shows now + 20 min.
            var remaining = TimeSpan.FromMilliseconds(left / Math.Max(0.25, _rate));
            EndsText.Text = $"ends {DateTime.Now + remaining:HH:mm}";
        }

        private void UpdateEdgeProgress(long pos)
        {
            // The thin edge bar replaces the seek bar only while the controls are hidden, outside
            // mini mode, for non-live media with a known length.
            bool show = !_channel.IsLive && _lengthMs > 0 && Controls.Visibility != Visibility.Visible && !MainWindow.Instance.IsMini;
            EdgeProgress.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) EdgeProgress.Value = Math.Clamp((double)pos / _lengthMs, 0, 1);
        }

        /// <summary>Offers the next episode during the last half-minute, where credits usually run.</summary>
        private void CheckCredits(long pos)
        {
            // Offers the next episode early only once per Play, only when the setting is on, for
            // series episodes, with nothing queued and the player running.
            if (_earlyUpNextOffered || !S.Settings.SkipToNextEarly || !IsSeries || _nextUp != null || !_mp.IsPlaying) return;
            // Titles under 5 minutes are skipped.
            if (_lengthMs < 300_000) return;
            long left = _lengthMs - pos;
            // Acts only between 30 s and 4 s before the end.
            if (left > 30_000 || left < 4000) return;
            if (S.NextEpisode(_channel.Id) is not { } next) return;
            _earlyUpNextOffered = true;
            StartUpNext(next);
            // Replaces StartUpNext's default 10 s with the seconds left minus 2, clamped to 5–15:
            // 28 s left gives 15, and 9 s left gives 7.
            _upNextCount = (int)Math.Clamp(left / 1000 - 2, 5, 15);
            UpNextCountdown.Text = $"Starting in {_upNextCount}s";
        }

        // ---- Per-channel preferences --------------------------------------

        private string PrefsKey(Channel ch)
        {
            // Key is "playlist:channel", with playlist 0 when none is active. Any "_cu_" suffix is
            // cut off so catch-up shares the live channel's prefs: id "123_cu_456" on playlist 7
            // gives "7:123". A marker at position 0 is not cut.
            string id = ch.Id;
            int cu = id.IndexOf("_cu_", StringComparison.Ordinal);
            if (cu > 0) id = id.Substring(0, cu);
            return $"{S.ActivePlaylist?.Id ?? 0L}:{id}";
        }

        private void LoadChannelPrefs(Channel ch)
        {
            // Without a stored entry the audio delay goes back to 0, but _aspectMode keeps its
            // value from the previous item. A stored aspect is used only if it is a valid index.
            if (S.Settings.ChannelPrefs.TryGetValue(PrefsKey(ch), out var prefs))
            {
                _audioDelayUs = prefs.AudioDelayUs;
                if (prefs.Aspect >= 0 && prefs.Aspect < AspectNames.Length) _aspectMode = prefs.Aspect;
            }
            else _audioDelayUs = 0;
        }

        private void RememberChannelPrefs()
        {
            var all = S.Settings.ChannelPrefs;
            string key = PrefsKey(_channel);
            // An entry at defaults (no delay, Fit) is removed rather than stored.
            if (_audioDelayUs == 0 && _aspectMode == 0) all.Remove(key);
            else all[key] = new ChannelPrefs
            {
                AudioDelayUs = _audioDelayUs, Aspect = _aspectMode,
                UsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Above 500 entries, the oldest by UsedAt are dropped until 500 remain. Settings are
            // saved on every call.
            if (all.Count > 500)
                foreach (var k in all.OrderBy(kv => kv.Value.UsedAt).Take(all.Count - 500).Select(kv => kv.Key).ToList())
                    all.Remove(k);
            S.Settings.Save();
        }

        private void SetAspect(int mode, bool announce)
        {
            _aspectMode = mode;
            ApplyAspect(mode);
            RememberChannelPrefs();
            if (announce) ShowToast("Picture: " + AspectNames[mode]);
        }

        // ---- VLC event wiring ---------------------------------------------

        /// <summary>Marshals back to the UI thread unless already disposed.</summary>
        private void Ui(Action a)
        {
            // Posts to the dispatcher and checks _disposed again when it runs, because Dispose can
            // run between the event and the queued action.
            if (_disposed) return;
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) a(); }));
        }

        private void HookPlayerEvents()
        {
            // Extra handlers for the trace log only, attached in debug builds.
            if (App.Debug)
            {
                // Logs only — never drives UI, which is driven by the events below.
                _mp.Playing += (_, _) => App.Trace("event Playing");
                _mp.EncounteredError += (_, _) => App.Trace("event EncounteredError");
                _mp.EndReached += (_, _) => App.Trace("event EndReached");
                _mp.Vout += (_, e) => App.Trace($"event Vout count={e.Count}");
            }
            // Playing fires on the first audible/decoded frame — this is the reliable "we're
            // rendering" signal, and is when the error card and spinner must clear.
            _mp.Playing += (_, _) => Ui(() =>
            {
                // Reapplies per-media state here because each new Media starts with player
                // defaults: volume, mute, speed (not on live), aspect and picture and sound
                // adjustments.
                SetBuffering(false);
                ErrorCard.Visibility = Visibility.Collapsed;
                _reconnectAttempt = 0;
                UpdatePlayButton(true);
                _mp.Volume = (int)VolumeSlider.Value;
                _mp.Mute = _muted;
                if (Math.Abs(_rate - 1f) > 0.01f && !_channel.IsLive) _mp.SetRate(_rate);
                if (_aspectMode != 0) ApplyAspect(_aspectMode);
                ApplyAdjustments();
                ApplyLanguagePreferences();
                UpdateRecChip();
                // A Playing event after a live pause closes the pause and adds it to the time
                // behind live.
                OnLiveResumed();
                UpdateStartOver();
                if (ResumeCard.Visibility == Visibility.Visible) { _resumeTimer.Stop(); _resumeTimer.Start(); }
            });
            _mp.Paused += (_, _) => Ui(() => { UpdatePlayButton(false); OnLivePaused(); ShowControls(); });
            // Cache is copied out on the LibVLC thread so the queued lambda doesn't hold the event
            // args. Anything under 100% counts as buffering.
            _mp.Buffering += (_, e) =>
            {
                var cache = e.Cache;
                Ui(() => SetBuffering(cache < 100f));
            };
            _mp.LengthChanged += (_, e) =>
            {
                var len = e.Length;
                Ui(() => _lengthMs = len);
            };
            // Both error and end run on the UI thread. The reconnect logic decides whether to
            // retry, switch to a backup or show the error card.
            _mp.EncounteredError += (_, _) => Ui(AttemptReconnect);
            _mp.EndReached += (_, _) => Ui(OnEnded);
        }

        private void OnEnded()
        {
            // A live stream reaching its end is treated as a dropped connection.
            if (_channel.IsLive) { AttemptReconnect(); return; }     // live streams shouldn't end
            // Ends more than 30 s before the known length, after some progress, also count as a
            // drop. With a 60-minute length and the last position at 20:00, this reconnects and
            // resumes from 20:00.
            if (_lengthMs > 0 && _lastPosMs < _lengthMs - 30_000 && _lastPosMs > 0)
            { AttemptReconnect(); return; }                          // ended early → connection drop
            // Saves the full length as the position when it is known, so the title is stored as
            // watched to the end.
            S.SaveProgress(_channel, _lengthMs > 0 ? _lengthMs : _lastPosMs, _lengthMs);
            UpdatePlayButton(false);
            // A queued up-next item plays at once. Otherwise a next episode starts its countdown,
            // and with neither the player navigates back.
            if (_nextUp is { } nu) { _nextUp = null; UpNext.Visibility = Visibility.Collapsed; Play(nu); return; }
            if (S.NextEpisode(_channel.Id) is { } ep) StartUpNext(ep);
            else MainWindow.Instance.GoBack();
        }

        private void SetBuffering(bool b)
        {
            _buffering = b;
            // Starts the spinner timer only if it isn't running and the spinner isn't showing yet,
            // so repeated Buffering events don't keep delaying it.
            if (b && !_spinnerDelay.IsEnabled && SpinnerPanel.Visibility != Visibility.Visible)
                _spinnerDelay.Start();
            else if (!b)
            {
                // Clearing is immediate and also empties the reconnect or backup text.
                _spinnerDelay.Stop();
                SpinnerPanel.Visibility = Visibility.Collapsed;
                SpinnerText.Text = "";
            }
        }

        // ---- Channel zapping ----------------------------------------------

        private List<Channel> BuildSiblings(Channel ch)
        {
            // VOD: a channel list only makes sense for live TV. Up/Down on a film would just
            // switch films, which is useless.
            if (!ch.IsLive) return new();

            // "All" and "★ Favourites" are group names handled specially here. Any other value
            // filters by group.
            var all = S.ChannelsFor(ContentKind.LIVE);
            string group = S.BrowseGroup(ContentKind.LIVE);
            List<Channel> list = group switch
            {
                "All" => all,
                "★ Favourites" => all.Where(c => S.FavoriteIds().Contains(c.Id)).ToList(),
                _ => all.Where(c => c.Group == group).ToList()
            };
            // If the current channel is not in the filtered group, zapping uses every live
            // channel.
            if (list.All(c => c.Id != ch.Id)) list = all;
            // Zap only through what's watchable: parental-locked and hidden groups drop out.
            var locked = S.Settings.ParentalPin != null ? S.Settings.LockedGroups : new HashSet<string>();
            // Locked groups are dropped only while a parental PIN is set, and hidden groups are
            // always dropped. The current channel's own group is always kept, so the current
            // channel stays in the list.
            return list.Where(c => (!locked.Contains(c.Group) && !S.IsHidden(c.Group)) || c.Group == ch.Group).ToList();
        }

        /// <summary>Called by the drawer / zap / retry.</summary>
        public void PlayChannel(Channel ch)
        {
            // The list was built from whatever category was open when we entered. Opening a
            // film and pressing Play shouldn't leave you zapping through other films — if the
            // list doesn't contain the channel we're going to, rebuild it around that channel.
            if (ch.IsLive && _siblings.All(c => c.Id != ch.Id)) _siblings = BuildSiblings(ch);
            // Zapping, the drawer, digits and Retry all go through Play.
            Play(ch);
        }

        private async void Play(Channel ch, bool initial = false)
        {
            // On a real change of channel, the outgoing item's progress is saved, and an outgoing
            // live channel becomes the R key's "last channel". Retry and Go live pass initial:
            // true to skip this.
            if (!initial && ch.Id != _channel.Id)
            {
                SaveProgress();
                if (_channel.IsLive) _lastChannel = _channel;
            }
            _channel = ch;
            // Any continuation still holding an older token returns when it resumes.
            int token = ++_playToken;
            // Cancels a reconnect that is waiting between attempts, so it can't start the old URL
            // after this Play.
            _reconnectCts?.Cancel();
            _reconnectAttempt = 0;
            _lastPosMs = 0;
            _lengthMs = 0;
            _nextUp = null; UpNext.Visibility = Visibility.Collapsed;
            _earlyUpNextOffered = false;
            _backup = null; _backupTried = false;

            // Playing anything that isn't a replay of the live programme clears live-edge state.
            if (ch.IsLive || !ch.Id.Contains("_cu_")) _liveOrigin = null;
            // Loaded before anything else so the Playing handler applies the channel's saved audio
            // delay and aspect.
            LoadChannelPrefs(ch);
            ResetLiveEdge();
            ResumeCard.Visibility = Visibility.Collapsed;
            ErrorCard.Visibility = Visibility.Collapsed;
            // Starts the 450 ms spinner delay. The first Playing event clears it.
            SetBuffering(true);

            S.MarkWatched(ch);
            UpdateChrome();
            ShowBanner();
            MainWindow.Instance.Title = $"{ch.Name} — Nova IPTV";

            // A URL is never resolved while network access is blocked.
            if (Http.NetworkBlocked)
            { ShowError("Internet is blocked by the kill switch. Set a proxy or turn the kill switch off in Settings."); return; }

            try
            {
                // Read before the await, while ch is certainly current.
                long resume = S.ResumePosition(ch);
                string url = await S.ResolveUrlPreferCacheAsync(ch);
                // A newer Play or Dispose during URL resolution makes this result stale.
                if (token != _playToken || _disposed) return;
                StartMedia(url, resume);

                // Live channels have no resume point.
                if (!ch.IsLive) ShowResumeCard(resume);

                // Resolve and warm the next channel so zapping is instant.
                if (ch.IsLive)
                {
                    int i = _siblings.FindIndex(c => c.Id == ch.Id);
                    // Warms the neighbours on either side. Unlike Zap this doesn't wrap, so the
                    // first channel has no previous one and the last no next.
                    if (i >= 0)
                        S.PrefetchUrls(new[] { i > 0 ? _siblings[i - 1] : null,
                                               i + 1 < _siblings.Count ? _siblings[i + 1] : null }.OfType<Channel>());
                }
            }
            catch (Exception ex)
            {
                // Only reported if this Play is still the latest. A backup may still take over.
                if (token == _playToken) FailOrBackup("Couldn't open this stream: " + AppState.Friendly(ex));
            }
        }

        private void StartMedia(string url, long startMs)
        {
            App.Trace($"StartMedia {Http.Redact(url)} start={startMs} hwnd={_mp.Hwnd}");
            _currentUrl = url;
            // The watchdog's grace period counts from the moment media is handed over.
            ResetWatchdog();
            if (_channel.IsLive) ResetLiveEdge();
            // The backup playlist's user agent and referrer are passed only when playing from a
            // backup, and null otherwise.
            var media = VlcEngine.NewMedia(url, S.Settings, _channel.IsLive,
                _backup?.Playlist.UserAgent, _backup?.Playlist.HttpReferrer);
            // Start positions under 1 s play from the beginning. The time is in seconds with a '.'
            // decimal in every culture: 95,400 ms becomes ":start-time=95.4".
            if (startMs > 1000)
                media.AddOption($":start-time={(startMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)}");

            // _media is switched before playback starts, so Watchdog and UpdateStats read the new
            // media's statistics straight away.
            var old = _media;
            _media = media;
            // Play on a background thread: Media.Play can take a moment and we must not block UI.
            var mp = _mp;
            // The worker has its own copies of the player, the new media and the old one, so it
            // never reads fields that a later call may change.
            _ = Task.Run(() =>
            {
                try { mp.Play(media); } catch { }
                // Dispose the previous media a moment later — disposing it synchronously can
                // race the handoff and produce a one-frame freeze.
                if (old != null) { Thread.Sleep(1500); try { old.Dispose(); } catch { } }
            });
        }

        // ---- Auto-reconnect -----------------------------------------------

        private async void AttemptReconnect()
        {
            // Each call makes one attempt, with a delay of 1.5 s times the attempt number: 1.5, 3,
            // 4.5, 6 and 7.5 s, about 22.5 s over five attempts. Playing resets the counter.
            if (_disposed) return;
            if (_reconnectAttempt >= MaxReconnects)
            {
                // If the primary is dead and there's another playlist with this channel,
                // use it before giving up.
                FailOrBackup($"Stream lost after {MaxReconnects} reconnect attempts — it may be offline.");
                return;
            }

            // Taken before the first await. Each later check compares the token so that a zap
            // cancels this attempt.
            int attempt = ++_reconnectAttempt;
            int token = _playToken;

            // On the first failure, probe the URL once: a definite answer that the channel is
            // gone is reported straight away instead of being retried.
            var probe = attempt == 1 && _currentUrl is { } cu && _backup == null
                ? await ProbeAsync(cu) : (null, false);
            if (token != _playToken || _disposed) return;
            if (probe.DeadMessage is { } deadMsg)
            {
                FailOrBackup(deadMsg);
                return;
            }

            // If the probe timed out, or by the third attempt, try another playlist that has
            // this channel rather than spending every attempt on the same server.
            if ((probe.TimedOut || attempt == 3) && _channel.IsLive && !_backupTried && await TryBackupAsync())
                return;
            if (token != _playToken || _disposed) return;

            SetBuffering(true);
            SpinnerPanel.Visibility = Visibility.Visible;
            // Shown at once with the attempt count, instead of waiting for the 450 ms spinner
            // delay.
            SpinnerText.Text = $"Reconnecting, attempt {attempt} of {MaxReconnects}";

            // Only the newest reconnect's delay stays live, and Play and Dispose can cancel it.
            _reconnectCts?.Cancel();
            var cts = _reconnectCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(1500 * attempt, cts.Token);
                if (token != _playToken || _disposed) return;
                // A new URL is resolved on each attempt rather than reusing _currentUrl. Backups
                // resolve through their own playlist.
                string url = _backup is { } bk
                    ? await S.ResolveBackupUrlAsync(bk.Playlist, bk.Channel, cts.Token)
                    : await S.ResolveUrlAsync(_channel, cts.Token);
                if (token != _playToken || _disposed) return;
                StartMedia(url, _channel.IsLive ? 0 : _lastPosMs);
            }
            catch (OperationCanceledException) { }
            catch { if (token == _playToken) AttemptReconnect(); }
        }

        private void ShowError(string msg)
        {
            SetBuffering(false);
            UpdatePlayButton(false);
            ErrorText.Text = msg;
            // Next channel is offered on the card only for live TV with more than one sibling.
            ErrorNext.Visibility = _channel.IsLive && _siblings.Count > 1
                ? Visibility.Visible : Visibility.Collapsed;
            ErrorCard.Visibility = Visibility.Visible;
            ShowControls();
        }

        // ---- Resume + progress --------------------------------------------

        private void SaveProgress()
        {
            // Live TV has no position to save, and a position of 0 is not stored.
            if (_channel.IsLive) return;
            long pos = _lastPosMs;
            if (pos > 0) S.SaveProgress(_channel, pos, _lengthMs);
        }

        /// <summary>
        /// Only series items whose id starts with "xt_ep_" count as episodes, for Next episode, N
        /// and the early up-next offer.
        /// </summary>
        private bool IsSeries => _channel.Kind == ContentKind.SERIES && _channel.Id.StartsWith("xt_ep_");

        // ---- UI state -----------------------------------------------------

        private void UpdateChrome()
        {
            // Reads everything from _channel, so it runs after each change of channel, backup
            // switch, favourite toggle or start-over.
            static Visibility V(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
            bool live = _channel.IsLive;

            TopTitle.Text = live ? $"{_channel.Number}   {_channel.Name}" : _channel.Name;
            // Catch-up items show "Catch-up" instead of their group, and a backup adds the source
            // playlist's name.
            TopSub.Text = (_channel.Id.Contains("_cu_") ? "Catch-up" : _channel.Group)
                + (_backup is { } bk ? $"  ·  playing from {bk.Playlist.Name} (backup)" : "");
            Img.SetUrl(TopLogo, _channel.LogoUrl);
            FavBtn.Content = S.IsFavorite(_channel) ? G.Star : G.StarOutline;
            FavBtn.Foreground = S.IsFavorite(_channel) ? (Brush)FindResource("Nova.Amber") : Brushes.White;
            // Catch-up items have no favourite button.
            FavBtn.Visibility = _channel.Id.Contains("_cu_") ? Visibility.Collapsed : Visibility.Visible;

            LiveInfo.Visibility = V(live);
            SeekRow.Visibility = V(!live);
            PrevBtn.Visibility = NextBtn.Visibility = V(live && _siblings.Count > 1);
            RewBtn.Visibility = FwdBtn.Visibility = SpeedBtn.Visibility = V(!live);
            NextEpBtn.Visibility = V(IsSeries && S.NextEpisode(_channel.Id) != null);
            LastChBtn.Visibility = V(live && _lastChannel != null);
            BackToLiveBtn.Visibility = V(!live && _liveOrigin != null);
            UpdateLiveEdge();
            DrawerBtn.Visibility = V(live && _siblings.Count > 1);

            // Position in the zap list, shown as "n / total" on live channels only.
            int pos = _siblings.FindIndex(c => c.Id == _channel.Id);
            ChannelPos.Text = live && pos >= 0 ? $"{pos + 1} / {_siblings.Count}" : "";
            SpeedBtn.Content = $"{_rate:0.##}×";
            UpdateNowNext();
            // An open drawer is refilled so its highlight moves to the new channel.
            if (Drawer.Visibility == Visibility.Visible) FillDrawer();
        }

        private void UpdateNowNext()
        {
            // Refreshed on every chrome update and every 30 s from OnSecond.
            if (!_channel.IsLive) return;
            var nn = S.NowNext(_channel);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            NowTitle.Text = nn.Now?.Title ?? "No programme information";
            // Minutes left use integer division and never go below 0: 150,000 ms left shows "2 min
            // left".
            NowTime.Text = nn.Now != null
                ? $"{nn.Now.TimeRange}  ·  {Math.Max(0, (nn.Now.StopMs - now) / 60000)} min left"
                : "";
            NowProgress.Value = nn.Now?.Progress(now) ?? 0;
            NowProgress.Visibility = nn.Now != null ? Visibility.Visible : Visibility.Collapsed;
            NextText.Text = nn.Next != null ? $"Next at {nn.Next.StartLocal:HH:mm}: {nn.Next.Title}" : "";
            UpdateStartOver();
        }

        /// <summary>Channel number + now/next, briefly, the way Zapping / Kodi do. Not while the
        /// mini player is open — that's tiny and this would cover it.</summary>
        private void ShowBanner()
        {
            // Shown on each Play of a live channel, and only outside mini mode.
            if (!_channel.IsLive || MainWindow.Instance.IsMini) return;
            var nn = S.NowNext(_channel);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            BannerNumber.Text = _channel.Number.ToString();
            Img.SetUrl(BannerLogo, _channel.LogoUrl);
            BannerName.Text = _channel.Name;
            BannerNow.Text = nn.Now != null ? $"{nn.Now.Title}, until {nn.Now.StopLocal:HH:mm}" : _channel.Group;
            BannerProgress.Value = nn.Now?.Progress(now) ?? 0;
            BannerProgress.Visibility = nn.Now != null ? Visibility.Visible : Visibility.Collapsed;
            BannerNext.Text = nn.Next != null ? $"Next at {nn.Next.StartLocal:HH:mm}: {nn.Next.Title}" : "";
            // Stays hidden while the controls are up, since the top chrome already shows the same
            // information. The 4 s timer then collapses it.
            InfoBanner.Visibility = Controls.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            _bannerTimer.Stop(); _bannerTimer.Start();
        }

        private void UpdatePlayButton(bool playing)
        {
            PlayBtn.Content = playing ? G.Pause : G.Play;
            MiniPlay.Content = playing ? G.Pause : G.Play;
        }

        // ---- Control auto-hide --------------------------------------------

        /// <summary>Mini player keeps its own compact chrome; the big controls stay away so the
        /// tiny window isn't buried under a popup.</summary>
        private void ShowControls()
        {
            // In mini mode only the compact chrome shows, and it follows the same 3.5 s hide
            // timer.
            if (MainWindow.Instance.IsMini)
            {
                MiniChrome.Visibility = Visibility.Visible;
                Overlay.Cursor = null;
                _hideTimer.Stop(); _hideTimer.Start();
                return;
            }
            // Stop then Start pushes the hide deadline back by a full 3.5 s on every call.
            Controls.Visibility = Visibility.Visible;
            InfoBanner.Visibility = Visibility.Collapsed;   // the top chrome already shows it
            Overlay.Cursor = null;
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private void HideControlsIfIdle()
        {
            // Any reason to keep the controls restarts the timer instead of hiding: seeking, an
            // open menu, drawer, error or up-next card.
            _hideTimer.Stop();
            if (_seeking || MenuPanel.Visibility == Visibility.Visible ||
                Drawer.Visibility == Visibility.Visible || ErrorCard.Visibility == Visibility.Visible ||
                UpNext.Visibility == Visibility.Visible) { _hideTimer.Start(); return; }
            // Never hide while a film is paused or not yet playing — the chrome vanishing makes
            // it look like playback is broken.
            if (!_mp.IsPlaying && !_buffering && !_channel.IsLive) { _hideTimer.Start(); return; }
            // Holding the mouse down on the controls, such as while pressing a button, keeps them
            // up.
            if (Controls.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed)
            { _hideTimer.Start(); return; }
            Controls.Visibility = Visibility.Collapsed;
            MiniChrome.Visibility = Visibility.Collapsed;
            // The pointer is hidden together with the controls and comes back through
            // ShowControls.
            Overlay.Cursor = Cursors.None;
        }

        private void OnDisplayMode()
        {
            // Called at load and by the window's DisplayModeChanged event.
            var w = MainWindow.Instance;
            FsBtn.Content = w.IsFullscreen ? G.ExitFullScreen : G.FullScreen;
            if (w.IsMini)
            {
                // Mini mode hides every large panel. The stats panel returns when leaving mini
                // mode if stats are on.
                Controls.Visibility = InfoBanner.Visibility = StatsPanel.Visibility = MenuPanel.Visibility = Drawer.Visibility = Visibility.Collapsed;
                MiniChrome.Visibility = Visibility.Visible;
            }
            else
            {
                MiniChrome.Visibility = Visibility.Collapsed;
                StatsPanel.Visibility = _statsOn ? Visibility.Visible : Visibility.Collapsed;
                ShowControls();
            }
        }

        // ---- Poll, second ticks, watchdog ---------------------------------

        private void Poll()
        {
            // Runs every 500 ms and tracks position only for non-live media.
            if (_disposed) return;
            // Live TV has no seek bar. Its edge bar is hidden below if still showing.
            if (!_channel.IsLive)
            {
                long pos = _mp.Time, len = _mp.Length;
                if (len > 0) _lengthMs = len;
                if (pos > 0) _lastPosMs = pos;
                if (!_seeking && _lengthMs > 0)
                {
                    // _updatingSeek stops OnSeekChanged from treating this update as a user seek
                    // and seeking the player to where it already is.
                    _updatingSeek = true;
                    Seek.Maximum = _lengthMs;
                    // The slider's maximum is set first, so the clamped value fits its range.
                    Seek.Value = Math.Clamp(pos, 0, _lengthMs);
                    _updatingSeek = false;
                    PosText.Text = Fmt.Duration(pos);
                    UpdateTimes(pos);
                }
                UpdateEdgeProgress(pos);
                // Runs with the raw reading, even while the slider is being dragged.
                CheckCredits(pos);
            }
            else if (EdgeProgress.Visibility == Visibility.Visible) EdgeProgress.Visibility = Visibility.Collapsed;
        }

        private void OnSecond()
        {
            _tickCount++;
            // Watchdog runs every second and the live badge updates only while paused. Stats
            // refresh each second when on, outside mini mode.
            Watchdog();
            if (_livePausedAt.HasValue) UpdateLiveEdge();

            if (_statsOn && !MainWindow.Instance.IsMini) UpdateStats();
            // Progress is saved every 10th tick while playing, so a crash loses at most about 10
            // s.
            if (_tickCount % 10 == 0 && _mp.IsPlaying) SaveProgress();   // every 10s, not every poll
            if (_tickCount % 30 == 0) UpdateNowNext();

            // Sleep timer.
            if (_sleepUntil is { } su)
            {
                // The chip shows minutes and seconds left: 5 min 7 s shows "⏾ 5:07". At zero the
                // timer is cleared and the player navigates back.
                var left = su - DateTime.Now;
                if (left <= TimeSpan.Zero) { _sleepUntil = null; S.ShowToast("Sleep timer ended"); MainWindow.Instance.GoBack(); return; }
                SleepChip.Text = $"⏾ {(int)left.TotalMinutes}:{left.Seconds:00}";
                SleepChip.Visibility = Visibility.Visible;
            }
            else SleepChip.Visibility = Visibility.Collapsed;

            if (_nextUp != null)
            {
                // The card starts at 10 s, so the first tick shows 9. At 0 the item is taken off
                // the card and played.
                _upNextCount--;
                UpNextCountdown.Text = $"Starting in {_upNextCount}s";
                if (_upNextCount <= 0)
                {
                    var n = _nextUp; _nextUp = null; UpNext.Visibility = Visibility.Collapsed;
                    Play(n);
                }
            }
        }

        private void UpdateStats()
        {
            // Visible on every call, so showing the stats also reveals the panel.
            StatsPanel.Visibility = Visibility.Visible;
            try
            {
                var lines = new List<string>();
                var media = _media;
                uint vw = 0, vh = 0;
                // The size from the video output may still read 0×0 early on, and then the track's
                // own dimensions are used.
                _mp.Size(0u, ref vw, ref vh);
                var tracks = media?.Tracks ?? Array.Empty<MediaTrack>();
                var v = tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
                var a = tracks.FirstOrDefault(t => t.TrackType == TrackType.Audio);
                if (v.TrackType == TrackType.Video)
                {
                    if (vw == 0) { vw = v.Data.Video.Width; vh = v.Data.Video.Height; }
                    // Frame rate is numerator over denominator: 30000/1001 shows as 29.97fps. A
                    // zero denominator shows no rate.
                    double fps = v.Data.Video.FrameRateDen > 0 ? (double)v.Data.Video.FrameRateNum / v.Data.Video.FrameRateDen : 0;
                    lines.Add($"{vw}x{vh}" + (fps > 0 ? $" @ {fps:0.##}fps" : ""));
                    lines.Add($"video: {VlcEngine.FourCC(v.Codec)}");
                }
                else lines.Add(vw > 0 ? $"{vw}x{vh}" : "video: —");
                if (a.TrackType == TrackType.Audio)
                    lines.Add($"audio: {VlcEngine.FourCC(a.Codec)}" +
                              (a.Data.Audio.Channels > 0 ? $" · {a.Data.Audio.Channels}ch" : "") +
                              (a.Data.Audio.Rate > 0 ? $" · {a.Data.Audio.Rate / 1000.0:0.#}kHz" : ""));
                else lines.Add("audio: —");

                if (media != null)
                {
                    var st = media.Statistics;
                    // The input bitrate is scaled by 8000 for a kbps figure. When it is under 1,
                    // the demux bitrate is used, and "measuring…" is shown until either reading is
                    // at least 1.
                    float kbps = st.InputBitrate * 8000f;
                    if (kbps < 1) kbps = st.DemuxBitrate * 8000f;
                    lines.Add(kbps >= 1 ? $"bitrate: {kbps:0} kbps" : "bitrate: measuring…");
                    lines.Add($"decoded: {st.DecodedVideo} · dropped: {st.LostPictures}");
                }
                lines.Add($"buffer: {VlcEngine.CachingMs(S.Settings.BufferPreset)} ms · hw: {(S.Settings.HardwareDecoding ? "on" : "off")}");
                StatsText.Text = string.Join("\n", lines);
            }
            catch { StatsText.Text = "stats unavailable"; }
        }

        // ---- Mouse --------------------------------------------------------

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Movements under 3 px are ignored, so jitter doesn't keep the controls up.
            var p = e.GetPosition(Overlay);
            if ((p - _lastMouse).Length < 3) return;   // ignore jitter
            _lastMouse = p;
            ShowControls();
        }

        private bool IsBackgroundHit(object source)
        {
            // Clicks on buttons, sliders, text boxes or lists belong to those controls.
            var de = source as DependencyObject;
            if (VisualHelpers.FindAncestor<ButtonBase>(de) != null || VisualHelpers.FindAncestor<Slider>(de) != null
                || VisualHelpers.FindAncestor<TextBox>(de) != null || VisualHelpers.FindAncestor<ListBox>(de) != null)
                return false;
            // Don't treat clicks inside an open panel as "background" either.
            for (var d = de; d != null; d = VisualTreeHelper.GetParent(d))
                if (d == MenuPanel || d == Drawer || d == ErrorCard || d == UpNext
                    || d == ReminderCard || d == ResumeCard) return false;
            return true;
        }

        private void OnOverlayDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on bare video reach the actions below.
            if (!IsBackgroundHit(e.OriginalSource)) return;
            // A double-click leaves mini mode, or else toggles full screen.
            if (e.ClickCount == 2)
            {
                if (MainWindow.Instance.IsMini) MainWindow.Instance.SetMiniPlayer(false);
                else MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen);
                e.Handled = true; return;
            }
            // In mini mode, a single click drags the window instead.
            if (MainWindow.Instance.IsMini) { Native.DragWindow(MainWindow.Instance); return; }
            // When a panel is open, the first click only closes it.
            if (MenuPanel.Visibility == Visibility.Visible || Drawer.Visibility == Visibility.Visible)
            { MenuPanel.Visibility = Drawer.Visibility = Visibility.Collapsed; return; }
            // Otherwise a click toggles the controls. Hiding them also stops the timer and hides
            // the pointer.
            if (Controls.Visibility == Visibility.Visible)
            { _hideTimer.Stop(); Controls.Visibility = Visibility.Collapsed; Overlay.Cursor = Cursors.None; }
            else ShowControls();
            // Gives keyboard focus back to the overlay so the next keys come to the player.
            Overlay.Focus();
        }

        private void OnOverlayRightClick(object sender, MouseButtonEventArgs e)
        {
            if (!IsBackgroundHit(e.OriginalSource)) return;
            // A right-click on bare video opens the More menu.
            OnMore(this, new RoutedEventArgs());
            e.Handled = true;
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // The drawer and menu scroll over the video — don't steal their wheel.
            if (Drawer.IsMouseOver || MenuPanel.IsMouseOver) return;
            // Shift+wheel seeks 10 s on non-live media, and any other wheel turn changes the
            // volume by 5.
            if (HandleSeekWheel(e)) { e.Handled = true; return; }
            ChangeVolume(e.Delta > 0 ? 5 : -5);
            e.Handled = true;
        }

        // ---- Keyboard -----------------------------------------------------

        public bool HandleKey(KeyEventArgs e)
        {
            // Returns true when the key was used and false to let the window handle it. Alt
            // combinations come in as Key.System, so the real key is read from SystemKey.
            if (_disposed) return false;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var mods = Keyboard.Modifiers;

            // Typing a search — let the field have it.
            if (VisualHelpers.IsTyping)
            {
                if (key == Key.Escape) { CloseDrawer(); return true; }
                if (key == Key.Down && DrawerSearch.IsKeyboardFocused) { FocusDrawerList(); return true; }
                if (key == Key.Enter && DrawerSearch.IsKeyboardFocused && DrawerList.Items.Count > 0
                    && DrawerList.Items[0] is ChannelItem ci) { CloseDrawer(); PlayChannel(ci.Channel); return true; }
                return false;
            }

            // Inside an open panel, Tab, Enter and the up/down/paging keys navigate the panel
            // instead of zapping.
            bool inPanel = (Drawer.Visibility == Visibility.Visible && Drawer.IsKeyboardFocusWithin)
                        || (MenuPanel.Visibility == Visibility.Visible && MenuPanel.IsKeyboardFocusWithin);
            // Inside an open drawer or menu with focus, navigation keys stay with the panel
            // instead of zapping or seeking.
            if (inPanel && key is Key.Tab or Key.Enter or Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
                return false;
            // A focused button handles Enter itself — letting it fall through would also run
            // the player's own Enter action.
            if (key == Key.Enter && Keyboard.FocusedElement is ButtonBase && Controls.Visibility == Visibility.Visible)
                return false;

            // App-wide shortcuts first — they work even over full-screen video. Ctrl+K is the
            // universal "jump to anything" key; Shift+R records; E opens picture & sound.
            if (key == Key.K && mods == ModifierKeys.Control) { QuickSwitcher.Toggle(); return true; }
            if (key == Key.R && mods == ModifierKeys.Shift) { ToggleRecord(); return true; }
            if (key == Key.E && mods == ModifierKeys.None) { ShowAdjustPanel(); return true; }

            // Shows the controls first, except for keys that act silently, then gives non-live
            // media its own keys.
            ShowControlsForKey(key);
            if (HandleVodKey(key, mods)) return true;

            switch (key)
            {
                case Key.Escape or Key.Back:
                    // Escape and Back close the menu, then the drawer. Only Escape leaves mini or
                    // full screen, and whatever is left exits the player.
                    if (MenuPanel.Visibility == Visibility.Visible) { MenuPanel.Visibility = Visibility.Collapsed; return true; }
                    if (Drawer.Visibility == Visibility.Visible) { CloseDrawer(); return true; }
                    if (key == Key.Escape && MainWindow.Instance.IsMini) { MainWindow.Instance.SetMiniPlayer(false); return true; }
                    if (key == Key.Escape && MainWindow.Instance.IsFullscreen) { MainWindow.Instance.SetFullscreen(false); return true; }
                    Exit(); return true;

                case Key.Space or Key.K or Key.MediaPlayPause or Key.Play or Key.Pause:
                    TogglePlay(); return true;
                case Key.MediaStop:
                    Exit(); return true;
                case Key.F or Key.F11:
                    MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen); return true;
                case Key.Enter when mods.HasFlag(ModifierKeys.Alt):
                    MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen); return true;

                // Up and Down zap on live TV and change the volume by 5 on other media.
                case Key.Up or Key.PageUp:
                    if (_channel.IsLive) Zap(-1); else ChangeVolume(5); return true;
                case Key.Down or Key.PageDown:
                    if (_channel.IsLive) Zap(1); else ChangeVolume(-5); return true;
                case Key.MediaPreviousTrack:
                    if (_channel.IsLive) Zap(-1); return true;
                case Key.MediaNextTrack:
                    if (_channel.IsLive) Zap(1); else OnNextEpisode(this, new RoutedEventArgs()); return true;

                case Key.Left:
                    // Ctrl is checked before Shift: plain seeks 10 s, Shift 60 s, Ctrl 5 minutes.
                    if (!_channel.IsLive) SeekBy(mods.HasFlag(ModifierKeys.Control) ? -300_000 : mods.HasFlag(ModifierKeys.Shift) ? -60_000 : -10_000);
                    return true;
                case Key.Right:
                    if (!_channel.IsLive) SeekBy(mods.HasFlag(ModifierKeys.Control) ? 300_000 : mods.HasFlag(ModifierKeys.Shift) ? 60_000 : 10_000);
                    return true;
                case Key.Home:
                    if (!_channel.IsLive) _mp.Time = 0; return true;

                case Key.M or Key.VolumeMute:
                    ToggleMute(); return true;
                case Key.VolumeUp or Key.Add or Key.OemPlus:
                    ChangeVolume(5); return true;
                case Key.VolumeDown or Key.Subtract or Key.OemMinus:
                    ChangeVolume(-5); return true;

                // Tab on live TV shares the L body, which opens or closes the drawer. On other
                // media both keys are used up without action.
                case Key.Tab when _channel.IsLive:
                case Key.L:
                    if (_channel.IsLive) ToggleDrawer(); return true;
                case Key.C:
                    OnTracks(this, new RoutedEventArgs()); return true;
                case Key.A:
                    SetAspect((_aspectMode + 1) % AspectNames.Length, announce: true); return true;
                case Key.I:
                    ToggleStats(); return true;
                case Key.P:
                    TogglePip(); return true;
                case Key.R:
                    if (_lastChannel != null) OnLastChannel(this, new RoutedEventArgs()); return true;
                case Key.N:
                    if (IsSeries) OnNextEpisode(this, new RoutedEventArgs()); return true;
                case Key.D when mods.HasFlag(ModifierKeys.Control):
                    OnFav(this, new RoutedEventArgs()); return true;
                case Key.OemCloseBrackets:
                    // Brackets step speed by 0.25 within 0.5×–2×, the same range as the speed
                    // menu.
                    SetRate(Math.Min(2f, _rate + 0.25f)); return true;
                case Key.OemOpenBrackets:
                    SetRate(Math.Max(0.5f, _rate - 0.25f)); return true;
            }

            // Digits: channel number on live, 10%-jump on VOD.
            if (_channel.IsLive)
            {
                // On live TV, digits without modifiers build a channel number. On other media they
                // were already handled by HandleVodKey.
                int d = key >= Key.D0 && key <= Key.D9 ? key - Key.D0
                      : key >= Key.NumPad0 && key <= Key.NumPad9 ? key - Key.NumPad0 : -1;
                if (d >= 0 && mods == ModifierKeys.None) { TypeDigit(d); return true; }
            }
            return false;
        }

        /// <summary>Films only: digits jump to 0–90%, '.' pauses or steps a frame, End jumps
        /// to just before the end.</summary>
        private bool HandleVodKey(Key key, ModifierKeys mods)
        {
            // Only plain keys on non-live media are handled here.
            if (_channel.IsLive || mods != ModifierKeys.None) return false;
            int d = key >= Key.D0 && key <= Key.D9 ? key - Key.D0
                  : key >= Key.NumPad0 && key <= Key.NumPad9 ? key - Key.NumPad0 : -1;
            if (d >= 0 && _lengthMs > 0)
            {
                // A digit jumps to that tenth of the length: with a 60-minute title, 4 gives
                // 3,600,000 × 4 / 10 = 1,440,000 ms, which is 24:00.
                long to = _lengthMs * d / 10;
                _mp.Time = to;
                _lastPosMs = to;
                ShowToast($"{d * 10}%  ·  {Fmt.Duration(to)}");
                return true;
            }
            if (key == Key.Decimal || key == Key.OemPeriod)
            {
                var mp = _mp;
                // The first press pauses and each later press steps one frame. Both run on a
                // worker so the UI doesn't wait on VLC.
                if (mp.IsPlaying) _ = Task.Run(() => mp.SetPause(true));
                else _ = Task.Run(mp.NextFrame);
                return true;
            }
            if (key == Key.End && _lengthMs > 0)
            {
                // End jumps to 5 s before the end, clamped at 0 for very short media.
                long to = Math.Max(0, _lengthMs - 5000);
                _mp.Time = to;
                _lastPosMs = to;
                return true;
            }
            return false;
        }

        private bool HandleSeekWheel(MouseWheelEventArgs e)
        {
            // Shift is required, so plain wheel turns stay for volume.
            if (_channel.IsLive || Keyboard.Modifiers != ModifierKeys.Shift) return false;
            SeekBy(e.Delta > 0 ? 10_000 : -10_000);
            return true;
        }

        private void ShowControlsForKey(Key key)
        {
            // Don't reveal controls for keys that operate silently.
            bool silent = key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9
                            or Key.PageUp or Key.PageDown or Key.Up or Key.Down;
            if (!silent) ShowControls();
        }

        private void TogglePlay()
        {
            // With an error showing, play acts as Retry.
            if (ErrorCard.Visibility == Visibility.Visible) { OnRetry(this, new RoutedEventArgs()); return; }
            var mp = _mp;
            // Pause and resume go to a worker thread. A player in any other state, such as stopped
            // or ended, starts the channel again through Play.
            if (mp.IsPlaying) _ = Task.Run(() => mp.SetPause(true));            // pause / freeze the picture
            else if (mp.State == VLCState.Paused) _ = Task.Run(() => mp.SetPause(false));
            else Play(_channel);
        }

        private void Zap(int delta)
        {
            // Needs at least two channels to move between.
            if (_siblings.Count < 2) return;
            int i = _siblings.FindIndex(c => c.Id == _channel.Id);
            // Wraps both ways: with 10 channels at index 9, +1 gives (9 + 1 + 10) % 10 = 0. A
            // current channel missing from the list counts as index 0.
            int n = ((i < 0 ? 0 : i) + delta + _siblings.Count) % _siblings.Count;
            Play(_siblings[n]);
        }

        private void SeekBy(long deltaMs)
        {
            // Takes the larger of the cached and the player's length, and measures from the
            // player's own time.
            if (_lengthMs <= 0 && _mp.Length <= 0) return;
            long len = Math.Max(_lengthMs, _mp.Length);
            // Clamped between 0 and 1 s before the end: −10 s at 0:03 lands on 0:00.
            long to = Math.Clamp(_mp.Time + deltaMs, 0, Math.Max(0, len - 1000));
            _mp.Time = to;
            _lastPosMs = to;
            S.ShowToast($"{(deltaMs > 0 ? "+" : "−")}{Math.Abs(deltaMs) / 1000}s  ·  {Fmt.Duration(to)}");
        }

        private void ChangeVolume(int delta)
        {
            VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + delta, 0, 200);
            // Any volume change unmutes.
            if (_muted) ToggleMute();
            ShowVolumeOsd();
        }

        private void ToggleMute()
        {
            // Kept in _muted as well, so the Playing handler can reapply it to new media.
            _muted = !_muted;
            _mp.Mute = _muted;
            MuteBtn.Content = _muted ? G.Mute : G.Volume;
            ShowVolumeOsd();
        }

        private void ShowVolumeOsd()
        {
            VolumeOsdIcon.Text = _muted || VolumeSlider.Value == 0 ? G.Mute : G.Volume;
            VolumeOsdText.Text = _muted ? "Muted" : $"{(int)VolumeSlider.Value}%";
            VolumeOsd.Visibility = Visibility.Visible;
            _osdTimer.Stop(); _osdTimer.Start();
        }

        private void OnVolumeSlider(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged during InitializeComponent, before the constructor
            // creates _mp.
            if (_mp == null) return;
            _mp.Volume = (int)e.NewValue;
        }

        private void TypeDigit(int d)
        {
            // Keeps only the first four digits: typing 1, 2, 3, 4, 5 leaves "1234". Each digit
            // restarts the 1.6 s timer that calls CommitDigits.
            _typed = (_typed + d).Substring(0, Math.Min(4, _typed.Length + 1));
            NumberText.Text = _typed;
            NumberText.Visibility = Visibility.Visible;
            _digitTimer.Stop(); _digitTimer.Start();
        }

        private void CommitDigits()
        {
            NumberText.Visibility = Visibility.Collapsed;
            // The number is a 1-based position in the full live list, not Channel.Number: 12 picks
            // all[11].
            if (int.TryParse(_typed, out int n))
            {
                var all = S.ChannelsFor(ContentKind.LIVE);
                var target = n >= 1 && n <= all.Count ? all[n - 1] : null;
                if (target != null)
                {
                    // Channels in locked groups are refused here. Others go through PlayChannel,
                    // which rebuilds the zap list if needed.
                    if (S.IsGroupLocked(target.Group)) S.ShowToast("That channel is in a locked category");
                    else PlayChannel(target);
                }
                else S.ShowToast($"No channel {n}");
            }
            // Cleared whatever the outcome, so the next digit starts a new number.
            _typed = "";
        }

        private void SetRate(float r)
        {
            _rate = r;
            // The VLC call runs on a worker. _rate is set first, so the label and the Playing
            // handler use the new value.
            _ = Task.Run(() => _mp.SetRate(r));
            SpeedBtn.Content = $"{_rate:0.##}×";
            S.ShowToast($"Speed {_rate:0.##}×");
        }

        private void Exit()
        {
            MainWindow.Instance.GoBack();
        }

        // ---- Overlay buttons & menus --------------------------------------

        private void ToggleStats()
        {
            // Toggles the panel and refreshes it at once instead of waiting for the next second.
            _statsOn = !_statsOn;
            StatsPanel.Visibility = _statsOn ? Visibility.Visible : Visibility.Collapsed;
            if (_statsOn) UpdateStats();
        }

        private void TogglePip() => MainWindow.Instance.SetMiniPlayer(!MainWindow.Instance.IsMini);

        // ---- Up Next + credits (VOD) --------------------------------------

        private void StartUpNext(Channel next)
        {
            // Starts a 10-second countdown that OnSecond runs. CheckCredits may replace the count
            // right after this call.
            _nextUp = next;
            _upNextCount = 10;
            UpNextTitle.Text = next.Name;
            UpNextCountdown.Text = "Starting in 10s";
            UpNext.Visibility = Visibility.Visible;
            ShowControls();   // a panel is open — keep the window chrome around it
        }

        // ---- Menus --------------------------------------------------------

        private void ApplyAspect(int mode)
        {
            // Reduces the overlay's pixel size to its lowest terms for stretch and crop: 1920×1080
            // gives a divisor of 120 and "16:9", and 1366×768 gives "683:384". The Math.Max calls
            // avoid division by zero before layout.
            int Gcd(int x, int y) { while (y != 0) { (x, y) = (y, x % y); } return Math.Max(1, x); }
            int w = Math.Max(1, (int)Overlay.ActualWidth), h = Math.Max(1, (int)Overlay.ActualHeight), g = Gcd(w, h);
            string custom = $"{w / g}:{h / g}";
            switch (mode)
            {
                // Fit clears both ratio and crop, leaving the source's own shape.
                case 0: _mp.CropGeometry = null; _mp.AspectRatio = null; break;   // fit
                case 1: _mp.CropGeometry = null; _mp.AspectRatio = custom; break; // stretch = force the window's own ratio
                case 2: _mp.AspectRatio = null; _mp.CropGeometry = custom; break; // crop — without this, it acts exactly like "fit"
                case 3: _mp.CropGeometry = null; _mp.AspectRatio = "16:9"; break;
                case 4: _mp.CropGeometry = null; _mp.AspectRatio = "4:3"; break;
            }
        }

        /// <summary>A simple radio/check menu list. Pass a null action for a section header.</summary>
        private void ShowMenu(string title, IEnumerable<(string Label, bool Selected, Action Do)> items)
        {
            // A null action makes a section header, and every other item becomes a button.
            // Clicking closes the menu before running the action, so an action that opens another
            // menu replaces this one.
            MenuTitle.Text = title;
            MenuItems.Children.Clear();
            Button firstSelected = null;
            foreach (var (label, selected, act) in items)
            {
                if (act == null)                      // section header
                {
                    MenuItems.Children.Add(new TextBlock
                    {
                        Text = label, Style = (Style)FindResource("Nova.Label"), FontSize = 11,
                        Margin = new Thickness(10, 12, 0, 4)
                    });
                    continue;
                }
                var b = new Button
                {
                    Style = (Style)FindResource("Nova.Bare"), Padding = new Thickness(0),
                    Margin = new Thickness(0, 1, 0, 1),
                    Content = new Border
                    {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9),
                        Background = selected ? (Brush)FindResource("Nova.AccentSoft") : Brushes.Transparent,
                        Child = new DockPanel
                        {
                            Children =
                            {
                                new TextBlock { Text = selected ? G.Check : "", Style = (Style)FindResource("Nova.Icon"),
                                    FontSize = 13, Foreground = (Brush)FindResource("Nova.Accent"), Width = 22,
                                    HorizontalAlignment = HorizontalAlignment.Left },
                                new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 13,
                                    TextTrimming = TextTrimming.CharacterEllipsis }
                            }
                        }
                    }
                };
                // Hover uses a highlight, and leaving restores the selected or plain background
                // captured for this item.
                b.MouseEnter += (_, _) => ((Border)b.Content).Background = (Brush)FindResource("Nova.Surface3");
                b.MouseLeave += (_, _) => ((Border)b.Content).Background = selected ? (Brush)FindResource("Nova.AccentSoft") : Brushes.Transparent;
                b.Click += (_, _) => { MenuPanel.Visibility = Visibility.Collapsed; act(); };
                MenuItems.Children.Add(b);
                // The first selected item gets focus, or the first button if none is selected, so
                // arrow keys and Enter work at once.
                if (selected && firstSelected == null) firstSelected = b;
            }
            Drawer.Visibility = Visibility.Collapsed;
            MenuPanel.Visibility = Visibility.Visible;
            ShowControls();   // a panel is open — keep the window chrome around it
            (firstSelected ?? MenuItems.Children.OfType<Button>().FirstOrDefault())?.Focus();
        }

        private void OnTracks(object sender, RoutedEventArgs e)
        {
            var items = new List<(string, bool, Action)>();
            items.Add(("Audio", false, null));
            var audio = _mp.AudioTrackDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>();
            // Id -1 is left out of the audio list. The subtitle list shows it as its own "Off"
            // entry.
            foreach (var t in audio.Where(t => t.Id != -1))
            {
                int id = t.Id;
                items.Add((string.IsNullOrWhiteSpace(t.Name) ? $"Track {id}" : t.Name, _mp.AudioTrack == id, () => _mp.SetAudioTrack(id)));
            }
            // A no-op row, rather than an empty section, when there are no audio tracks.
            if (audio.Count(t => t.Id != -1) == 0) items.Add(("No audio tracks", false, () => { }));

            items.Add(("Subtitles", false, null));
            items.Add(("Off", _mp.Spu == -1, () => _mp.SetSpu(-1)));
            foreach (var t in (_mp.SpuDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>()).Where(t => t.Id != -1))
            {
                int id = t.Id;
                items.Add((string.IsNullOrWhiteSpace(t.Name) ? $"Subtitle {id}" : t.Name, _mp.Spu == id, () => _mp.SetSpu(id)));
            }
            items.Add(("Load subtitle file…", false, LoadSubtitleFile));

            items.Add(("Teletext", false, null));
            // Errors from toggling are swallowed, so channels without teletext do nothing.
            items.Add((_mp.Teletext > 0 ? "Hide teletext" : "Show teletext (if this channel has it)",
                       _mp.Teletext > 0, () => { try { _mp.ToggleTeletext(); } catch { /* this broadcast has none */ } }));

            ShowMenu("Audio and subtitles", items);
        }

        private void LoadSubtitleFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load subtitles", Filter = "Subtitles (*.srt;*.ass;*.ssa;*.vtt;*.sub)|*.srt;*.ass;*.ssa;*.vtt;*.sub|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // The path is passed as a file URI. The true argument asks for the new subtitle
                // track to be selected.
                _mp.AddSlave(MediaSlaveType.Subtitle, new Uri(dlg.FileName).AbsoluteUri, true);
                S.ShowToast("Subtitles loaded: " + Path.GetFileName(dlg.FileName));
            }
        }

        private void OnAspect(object sender, RoutedEventArgs e)
        {
            // Each item's index is its aspect mode. No toast is shown, since the menu already
            // shows the choice.
            var items = AspectNames.Select((n, i) => (n, i == _aspectMode,
                (Action)(() => SetAspect(i, false)))).ToList();
            ShowMenu("Picture size", items);
        }

        private void OnSpeed(object sender, RoutedEventArgs e)
        {
            // The rate nearest the current one within 0.01 is marked as selected.
            var items = new[] { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f }
                .Select(r => ($"{r:0.##}×", Math.Abs(r - _rate) < 0.01f, (Action)(() => SetRate(r))));
            ShowMenu("Playback speed", items);
        }

        private void OnSleep(object sender, RoutedEventArgs e)
        {
            var items = new List<(string, bool, Action)>
            {
                ("Off", _sleepUntil == null, () => { _sleepUntil = null; S.ShowToast("Sleep timer off"); })
            };
            foreach (int m in new[] { 15, 30, 45, 60, 90, 120 })
                items.Add(($"{m} minutes", false, () => { _sleepUntil = DateTime.Now.AddMinutes(m); S.ShowToast($"Sleep timer: {m} min"); }));
            // The end-of-title choice counts the remaining length in milliseconds and does not
            // divide by _rate as UpdateTimes does.
            if (!_channel.IsLive && _lengthMs > 0)
                items.Add(("End of this title", false, () => { _sleepUntil = DateTime.Now.AddMilliseconds(Math.Max(0, _lengthMs - _lastPosMs)); S.ShowToast("Sleeping at the end of this title"); }));
            ShowMenu("Sleep timer", items);
        }

        private void OnMore(object sender, RoutedEventArgs e)
        {
            var items = new List<(string, bool, Action)>
            {
                ("Picture and sound…", false, ShowAdjustPanel),
                ("Cast to a TV…", _castingTo != null, ShowCastMenu),
            };
            // Recording and multi-view are offered only for live channels.
            if (_channel.IsLive)
            {
                items.Add((CurrentRecording != null ? "Stop recording" : "Record this channel",
                           CurrentRecording != null, ToggleRecord));
                items.Add(("Add to multi-view", false, AddToMultiView));
            }
            items.Add(("Copy stream URL", false, CopyUrl));
            items.Add(("Open in VLC", false, OpenInVlc));
            // Download is offered only for films, not for catch-up items. The label and the action
            // both check the current download state.
            if (_channel.Kind == ContentKind.MOVIE && !_channel.Id.Contains("_cu_"))
                items.Add((S.Downloads.IsActive(_channel.Id) ? "Cancel download" : "Download",
                           false, () => { if (S.Downloads.IsActive(_channel.Id)) S.Downloads.Cancel(_channel.Id); else S.Downloads.Start(_channel); }));
            items.Add(("Take snapshot", false, Snapshot));
            items.Add((_statsOn ? "Hide stream stats" : "Show stream stats", _statsOn, ToggleStats));
            items.Add(("Keyboard shortcuts", false, ShowShortcuts));
            ShowMenu("More", items);
        }

        /// <summary>
        /// Every row gets a no-op action, so ShowMenu renders it as a button, not as a section
        /// header.
        /// </summary>
        private void ShowShortcuts() => ShowMenu("Keyboard shortcuts", new[] {
            ("Space / K   play · pause", false, (Action)(() => { })),
            ("F / F11 / double-click   full screen", false, (Action)(() => { })),
            ("↑ ↓ / PgUp PgDn   change channel", false, (Action)(() => { })),
            ("0–9   channel number (films: jump to 0–90%)", false, (Action)(() => { })),
            ("← →   seek 10s (Shift 60s, Ctrl 5m)", false, (Action)(() => { })),
            ("Wheel / + −   volume (Shift+wheel seeks)", false, (Action)(() => { })),
            (".   next frame (films)", false, (Action)(() => { })),
            ("Space on live TV   pause, then Go live", false, (Action)(() => { })),
            ("M   mute", false, (Action)(() => { })),
            ("L   channel list", false, (Action)(() => { })),
            ("R   last channel", false, (Action)(() => { })),
            ("C   audio & subtitles", false, (Action)(() => { })),
            ("A   aspect ratio", false, (Action)(() => { })),
            ("I   stream stats", false, (Action)(() => { })),
            ("P   mini player", false, (Action)(() => { })),
            ("N   next episode", false, (Action)(() => { })),
            ("[ ]   speed", false, (Action)(() => { })),
            ("Ctrl+D   favourite", false, (Action)(() => { })),
            ("E   picture and sound", false, (Action)(() => { })),
            ("Shift+R   record", false, (Action)(() => { })),
            ("Ctrl+K   jump to anything", false, (Action)(() => { })),
            ("Esc   back", false, (Action)(() => { })),
        });

        private async void CopyUrl()
        {
            // A fresh URL is resolved each time, rather than copying _currentUrl.
            try { Clipboard.SetText(await S.ResolveUrlAsync(_channel)); S.ShowToast("Stream URL copied"); }
            catch (Exception ex) { S.ShowToast("Couldn't resolve stream: " + AppState.Friendly(ex)); }
        }

        private async void OpenInVlc()
        {
            // Looks for VLC in both Program Files folders and uses the first that exists.
            string exe = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Select(d => Path.Combine(d, "VideoLAN", "VLC", "vlc.exe")).FirstOrDefault(File.Exists);
            if (exe == null) { S.ShowToast("VLC isn't installed on this PC"); return; }
            try
            {
                string url = await S.ResolveUrlAsync(_channel);
                var mp = _mp;
                // Pauses playback here before handing the stream to VLC.
                _ = Task.Run(() => mp.SetPause(true));
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                // ArgumentList passes each value as its own argument, so spaces in the URL or the
                // title need no quoting. The user agent and referrer are passed as options.
                psi.ArgumentList.Add(url);
                psi.ArgumentList.Add(":http-user-agent=" + Http.StreamUserAgent);
                if (Http.StreamReferer is { } r) psi.ArgumentList.Add(":http-referrer=" + r);
                psi.ArgumentList.Add("--meta-title=" + _channel.Name);
                Process.Start(psi);
            }
            catch (Exception ex) { S.ShowToast("Couldn't open VLC: " + ex.Message); }
        }

        private void Snapshot()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Nova IPTV");
            Directory.CreateDirectory(dir);
            // Removes characters that aren't allowed in file names from the channel name. The time
            // stamp uses dots because ':' isn't allowed either.
            string name = string.Concat(_channel.Name.Split(Path.GetInvalidFileNameChars()));
            string file = Path.Combine(dir, $"{name} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            bool ok = _mp.TakeSnapshot(0, file, 0, 0);
            S.ShowToast(ok ? "Snapshot saved to Pictures\\Nova IPTV" : "Couldn't take a snapshot");
        }

        // ---- Channel drawer -----------------------------------------------

        private void ToggleDrawer()
        {
            // Opening clears any old search and closes the menu panel, since the two share space.
            if (Drawer.Visibility == Visibility.Visible) { CloseDrawer(); return; }
            MenuPanel.Visibility = Visibility.Collapsed;
            DrawerSearch.Text = "";
            FillDrawer();
            Drawer.Visibility = Visibility.Visible;
            ShowControls();   // a panel is open — keep the window chrome around it
            // Focus is deferred to Loaded priority, so the list has generated its item containers
            // by then.
            Dispatcher.BeginInvoke(new Action(FocusDrawerList), DispatcherPriority.Loaded);
        }

        private void CloseDrawer()
        {
            Drawer.Visibility = Visibility.Collapsed;
            // Focus goes back to the overlay so keys control the player again.
            Overlay.Focus();
        }

        private void FillDrawer()
        {
            // Matches on part of the name, ignoring case, or on the exact channel number. Each row
            // gets the guide's current programme.
            string q = DrawerSearch.Text.Trim();
            var guide = S.Guide;
            var list = _siblings
                .Where(c => q.Length == 0 || c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                            || c.Number.ToString() == q)
                .Select(c => new ChannelItem(c, false, EpgRepository.NowNext(guide, c.EpgId).Now) { IsSelected = c.Id == _channel.Id })
                .ToList();
            DrawerList.ItemsSource = list;
            DrawerTitle.Text = $"Channels  {list.Count}";
            var cur = list.FirstOrDefault(i => i.IsSelected);
            // The current channel is selected and scrolled into view when it passes the filter.
            if (cur != null) { DrawerList.SelectedItem = cur; DrawerList.ScrollIntoView(cur); }
        }

        /// <summary>Moves keyboard focus from the search box into the list, onto the highlighted
        /// channel, so Enter plays it.</summary>
        private void FocusDrawerList()
        {
            // An empty list leaves focus in the search box. Otherwise the first item is selected
            // if nothing is.
            if (DrawerList.Items.Count == 0) return;
            if (DrawerList.SelectedIndex < 0) DrawerList.SelectedIndex = 0;
            DrawerList.ScrollIntoView(DrawerList.SelectedItem);
            // UpdateLayout makes sure the selected item's container exists before it is focused.
            DrawerList.UpdateLayout();
            (DrawerList.ItemContainerGenerator.ContainerFromItem(DrawerList.SelectedItem) as ListBoxItem)?.Focus();
        }

        private void OnDrawerSearch(object sender, TextChangedEventArgs e) => FillDrawer();

        private void OnDrawerClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ChannelItem it) PlayChannel(it.Channel);
        }

        private void OnDrawerKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DrawerList.SelectedItem is ChannelItem it) { PlayChannel(it.Channel); e.Handled = true; }
        }

        // ---- Button handlers ----------------------------------------------

        private void OnExit(object sender, RoutedEventArgs e) => Exit();
        private void OnPlayPause(object sender, RoutedEventArgs e) => TogglePlay();
        private void OnPrev(object sender, RoutedEventArgs e) => Zap(-1);
        private void OnNext(object sender, RoutedEventArgs e) => Zap(1);
        private void OnRewind(object sender, RoutedEventArgs e) => SeekBy(-10_000);
        private void OnForward(object sender, RoutedEventArgs e) => SeekBy(10_000);
        private void OnMute(object sender, RoutedEventArgs e) => ToggleMute();
        private void OnStats(object sender, RoutedEventArgs e) => ToggleStats();
        private void OnPip(object sender, RoutedEventArgs e) => TogglePip();
        private void OnDrawer(object sender, RoutedEventArgs e) => ToggleDrawer();
        private void OnFullscreen(object sender, RoutedEventArgs e) => MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen);

        private void OnRetry(object sender, RoutedEventArgs e)
        {
            ErrorCard.Visibility = Visibility.Collapsed;
            // Retries the same channel with initial: true, so nothing is saved and the last
            // channel stays the same.
            Play(_channel, initial: true);
        }

        private void OnFav(object sender, RoutedEventArgs e)
        {
            S.ToggleFavorite(_channel);
            // The chrome update is queued at Background priority, after the toggle's own work has
            // finished.
            Dispatcher.BeginInvoke(new Action(UpdateChrome), DispatcherPriority.Background);
        }

        private void OnLastChannel(object sender, RoutedEventArgs e)
        { if (_lastChannel is { } lc) Play(lc); }

        private void OnNextEpisode(object sender, RoutedEventArgs e)
        {
            if (S.NextEpisode(_channel.Id) is { } ep)
            {
                // Saves the full length as the position, so the current episode is stored as
                // finished before the next one plays.
                S.SaveProgress(_channel, _lengthMs > 0 ? _lengthMs : _lastPosMs, _lengthMs);
                Play(ep);
            }
        }

        private void OnUpNextCancel(object sender, RoutedEventArgs e)
        { _nextUp = null; UpNext.Visibility = Visibility.Collapsed; }

        private void OnUpNextPlay(object sender, RoutedEventArgs e)
        { if (_nextUp is { } n) { _nextUp = null; UpNext.Visibility = Visibility.Collapsed; Play(n); } }

        /// <summary>
        /// While dragging, slider changes only update the time text. The single seek happens on
        /// release in OnSeekUp.
        /// </summary>
        private void OnSeekDown(object sender, MouseButtonEventArgs e) => _seeking = true;

        private void OnSeekUp(object sender, MouseButtonEventArgs e)
        {
            if (!_seeking) return;
            _seeking = false;
            long to = (long)Seek.Value;
            _mp.Time = to;
            _lastPosMs = to;
        }

        private void OnSeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes made by Poll are ignored.
            if (_updatingSeek) return;
            PosText.Text = Fmt.Duration((long)e.NewValue);
            // Changes that don't come from a drag, such as keyboard steps on the slider, seek at
            // once.
            if (!_seeking && !Seek.IsMouseCaptureWithin)   // keyboard / programmatic seek
            { _mp.Time = (long)e.NewValue; _lastPosMs = (long)e.NewValue; }
        }

        // ---- Toast --------------------------------------------------------

        public void ShowToast(string msg)
        {
            // Fades in over 150 ms, holds until 2.2 s and fades out by 2.6 s. A new BeginAnimation
            // replaces the running one, so each toast restarts the full cycle.
            ToastText.Text = msg;
            var a = new DoubleAnimationUsingKeyFrames();
            a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2600))));
            ToastHost.BeginAnimation(OpacityProperty, a);
        }

        /// <summary>A reminder's time has come while watching something else. The card sits above
        /// the bottom bar and below the toast, so it never fights the now/next banner.</summary>
        public void ShowReminder(ReminderEntity r, string header, string watchLabel)
        {
            // The reminder is stored even in mini mode, where the card stays hidden, so Watch
            // still has it.
            _reminder = r;
            ReminderHeader.Text = header;
            ReminderTitle.Text = r.ProgrammeTitle;
            ReminderChannel.Text = "on " + r.ChannelName;
            ReminderWatchBtn.Content = watchLabel;
            ReminderCard.Visibility = MainWindow.Instance.IsMini ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Updates the label of the reminder card's watch button.</summary>
        public void SetReminderButton(string label) => ReminderWatchBtn.Content = label;

        /// <summary>
        /// Hides the card without clearing _reminder.
        /// </summary>
        public void HideReminder() => ReminderCard.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The dismiss is passed on to the main window.
        /// </summary>
        private void OnReminderDismiss(object sender, RoutedEventArgs e)
        { ReminderCard.Visibility = Visibility.Collapsed; MainWindow.Instance.DismissReminder(); }

        private void OnReminderWatch(object sender, RoutedEventArgs e)
        {
            // The card closes and the reminder is dismissed before the window acts on it.
            ReminderCard.Visibility = Visibility.Collapsed;
            MainWindow.Instance.DismissReminder();
            if (_reminder is {} r) MainWindow.Instance.WatchReminder(r);
        }
    }
}
