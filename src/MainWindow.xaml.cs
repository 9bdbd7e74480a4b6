/*
 * Hosts the app's screens as a navigation stack: the top element is shown in Host, and its
 * INavView hooks are called as it is covered, shown, asked about keys or asked for its rail key.
 * Screens leaving the stack are disposed when they are IDisposable. GoSection, OpenContent and
 * WatchReminder turn rail clicks, chosen channels and reminders into pushes and pops on that
 * stack. The window also switches between normal, full-screen and mini-player modes, keeping the
 * previous state in shared fields so each mode can be left cleanly. App state events drive the
 * toast, the reminder banner with its ten-second auto-switch countdown, action-centre clicks and
 * the update banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Nova.Models;
using Nova.Services;
using Nova.Ui;
using Nova.Views;

namespace Nova;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shortcut to the shared application state; every handler below reads settings, store,
    /// catalogue and services through it.
    /// </summary>
    AppState S => App.State;
    /// <summary>
    /// The cast throws if the application's main window is not this class.
    /// </summary>
    public static MainWindow Instance => (MainWindow)Application.Current.MainWindow;

    /// <summary>
    /// Top element is the visible screen and the bottom one is the root that GoBack never pops.
    /// Covered screens stay alive so Back can show them again.
    /// </summary>
    readonly Stack<FrameworkElement> _stack = new();

    /// <summary>
    /// Reminder that the banner's Watch button and the countdown act on; ShowReminder sets it and
    /// clears it when the channel is already playing.
    /// </summary>
    ReminderEntity? _pendingReminder;
    /// <summary>
    /// Ticks once a second during the auto-switch countdown. Its Tick handler is attached only
    /// once, guarded by _switchHooked.
    /// </summary>
    System.Windows.Threading.DispatcherTimer _switchTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Written by both full screen and mini player. This works because entering either mode first
    /// leaves the other, which restores this state before it is overwritten.
    /// </summary>
    WindowState _prevState;
    /// <summary>
    /// Only the mini player uses this: the normal-window position and size to return to.
    /// </summary>
    Rect _prevBounds;
    bool _prevTopmost;
    /// <summary>
    /// Seconds left before SwitchTick opens the pending reminder.
    /// </summary>
    int _switchIn;
    bool _switchHooked;

    public MainWindow()
    {
        InitializeComponent();
        // Saved size is clamped to the minimums. Because the window then starts maximised, these
        // values become its restore size.
        Width = Math.Max(MinWidth, S.Settings.WindowWidth);
        Height = Math.Max(MinHeight, S.Settings.WindowHeight);
        WindowState = WindowState.Maximized;
        // The dark title bar is applied once the native window handle exists.
        SourceInitialized += (_, _) => Native.DarkTitleBar(this);

        Closing += (_, e) =>
        {
            // With recordings running the user must confirm, and cancelling keeps the window open
            // without saving. For example, two active recordings give "2 recordings are still
            // running… stop and save them."
            int recording = S.Recorder.Active.Count;
            if (recording > 0 && !Dialog.Confirm("Recording in progress", (recording == 1 ? "A recording is" : $"{recording} recordings are") + " still running. Closing Nova will stop and save " + (recording == 1 ? "it" : "them") + ".", "Close and save"))
            { e.Cancel = true; return; }
            SaveWindow();
        };
        PreviewKeyDown += OnPreviewKey;
        PreviewMouseDown += (_, e) =>
        {
            // The mouse's back button works like Back.
            if (e.ChangedButton == MouseButton.XButton1) { GoBack(); e.Handled = true; }
        };

        S.Toast += ShowToast;
        S.ReminderDue += ShowReminder;
        Notifier.Init();
        Notifier.Activated += OnNotification;
        S.Updater.Alert += ShowUpdateBanner;
        S.Updater.Changed += RefreshUpdateAlert;
        // Scale is re-applied on first show, on moving to another monitor, on DPI change and on
        // display-settings change.
        UiScale.Bind(Root);
        SourceInitialized += (_, _) => ApplyUiScale();
        LocationChanged += (_, _) =>
        {
            // LocationChanged fires continuously while dragging, so the monitor handle is compared
            // and the scale only changes when the window crosses to another monitor.
            if (UiScale.MonitorOf(this) != _scaleMonitor) ApplyUiScale();
        };
        DpiChanged += (_, _) => ApplyUiScale();
        // This is a static event, so it is removed on Closed; otherwise it would keep a reference
        // to the closed window.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

        Loaded += (_, _) => Start();
    }

    /// <summary>
    /// The system raises this event off the UI thread, so the rescale is queued on the dispatcher.
    /// </summary>
    void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ApplyUiScale));

    IntPtr _scaleMonitor;


    public void ApplyUiScale()
    {
        // Remembering the monitor lets the LocationChanged check see when the window moves to
        // another one.
        _scaleMonitor = UiScale.MonitorOf(this);
        // A fixed scale from settings wins; a null result from Fixed means the scale is picked
        // from the current screen.
        UiScale.Set(UiScale.Fixed(S.Settings.UiScale) ?? UiScale.AutoForScreen(this));
    }

    void Start()
    {
        // Until the disclaimer is accepted, the welcome screen is the only screen. Otherwise the
        // playlist list becomes the root. If the last playlist still exists, it is selected
        // without saving and Home is pushed above the list, so Back returns to the list.
        if (!S.Settings.DisclaimerAccepted) { ResetTo(new WelcomeView()); return; }
        ResetTo(new PlaylistsView());
        long last = S.Settings.LastPlaylistId;
        if (last > 0)
        {
            var p = S.Store.PlaylistById(last);
            if (p != null)
            {
                S.SelectPlaylist(p, save: false);
                Navigate(new HomeView());
                // Test hook — jumps straight to a section on launch.
                if (App.Debug) { if (Environment.GetEnvironmentVariable("NOVA_START_SECTION") is { Length: >0 } s) DelayUntilLoaded(() =>
                {
                    // Each case returns once it acts. Cases that break, such as "play" with no
                    // live channel, fall through to GoSection(s), where an unknown key only
                    // refreshes the rail. The delayed actions finish on the dispatcher because
                    // ContinueWith runs off the UI thread.
                    var live0 = S.ChannelsFor(ContentKind.LIVE).FirstOrDefault();
                    switch (s)
                    {
                        case "play": if (live0 != null) { Play(live0); return; } break;
                        case "playvod": if (S.ChannelsFor(ContentKind.MOVIE).FirstOrDefault() is { } m) { Play(m); return; } break;
                        case "schedule": GoSection("guide"); Task.Delay(1500).ContinueWith(_ => Dispatcher.BeginInvoke((Action)ScheduleDialog.Show)); return;
                        case "pickguide": if (live0 != null) { GoSection("live"); Task.Delay(1500).ContinueWith(_ => Dispatcher.BeginInvoke(() => ChannelTools.PickGuide(live0))); return; } break;
                        case "adjust": if (live0 != null) { Play(live0); Task.Delay(4000).ContinueWith(_ => Dispatcher.BeginInvoke(() => (Current as PlayerView)?.ShowAdjustPanel())); return; } break;
                        // Starts a recording that ends 25 seconds from now, without awaiting it.
                        case "record": if (live0 != null) { S.Recorder.StartAsync(S.ActivePlaylist!, live0.Name, live0.StreamUrl, live0.NeedsStalkerResolve, "Test", DateTime.Now.AddSeconds(25)); GoSection("recordings"); return; } break;
                        case "quick": QuickSwitcher.Toggle(); return;
                        case "update": SettingsView.OpenUpdates(); S.Updater.CheckAsync(user: true).ContinueWith(_ => Dispatcher.BeginInvoke(async () => await S.Updater.DownloadAsync())); return;
                    }
                    // Any other value is treated as a rail key.
                    GoSection(s);
                });}
            }
        }
    }

    /// Defer until the catalogue has finished loading.
    void DelayUntilLoaded(Action a)
    {
        // When the catalogue is already loaded, the action is just queued. Otherwise a local
        // handler waits for the first ContentChanged that leaves Content non-null, removes itself
        // and runs the action once.
        if (S.Content != null) { Dispatcher.BeginInvoke(a); return; }
        S.ContentChanged += Handler;
        return;
        void Handler()
        {
            if (S.Content == null) return;
            S.ContentChanged -= Handler;
            // Background priority lets the screens finish their own loading work before the action
            // runs.
            Dispatcher.BeginInvoke(a, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    void SaveWindow()
    {
        // Full screen and mini player are left first so the state and size saved below belong to
        // the normal window, not the temporary borderless one.
        if (IsFullscreen) SetFullscreen(false);
        if (IsMini) SetMiniPlayer(false);
        S.Settings.WindowMaximized = WindowState == WindowState.Maximized;
        // A normal window reports its real size. A maximised or minimised one reports the size it
        // would restore to through RestoreBounds.
        if (WindowState == WindowState.Normal) { S.Settings.WindowWidth = Width; S.Settings.WindowHeight = Height; }
        else { S.Settings.WindowWidth = RestoreBounds.Width; S.Settings.WindowHeight = RestoreBounds.Height; }
        S.Settings.Save();
        // Every screen still on the stack is disposed at close; OnHidden is not called for them.
        foreach (var view in _stack)
        {
            if (view is IDisposable disposable) disposable.Dispose();
        }
    }

    // ---- navigation ----

    public FrameworkElement? Current => _stack.Count > 0 ? _stack.Peek() : null;

    /// <summary>
    /// The covered screen is only hidden, not disposed, so GoBack can show it again.
    /// </summary>
    public void Navigate(FrameworkElement view)
    {
        (Current as INavView)?.OnHidden();
        _stack.Push(view);
        Show(view);
    }
    /// <summary>
    /// Swaps the top screen and disposes the old one; on an empty stack this is a plain push.
    /// </summary>
    public void Replace(FrameworkElement view)
    {
        if (_stack.Count > 0) { var old = _stack.Pop(); (old as INavView)?.OnHidden(); (old as IDisposable)?.Dispose(); }
        _stack.Push(view); Show(view);
    }
    /// <summary>
    /// Hides and disposes every screen, then makes the given view the only one.
    /// </summary>
    public void ResetTo(FrameworkElement view)
    {
        while (_stack.Count > 0) { var old = _stack.Pop(); (old as INavView)?.OnHidden(); (old as IDisposable)?.Dispose(); }
        _stack.Push(view); Show(view);
    }
    public void GoBack()
    {
        // The root is never popped, so Back on the root screen does nothing.
        if (_stack.Count <= 1) return;
        var old = _stack.Pop();
        (old as INavView)?.OnHidden();
        (old as IDisposable)?.Dispose();
        Show(_stack.Peek());
    }

    /// <summary>
    /// Pops until a T is on top or only the root is left. For example, Playlists › Home › Browse ›
    /// Player with BackTo&lt;HomeView&gt; pops Player and Browse. Show runs even when nothing was
    /// popped, so the top view gets OnShown again.
    /// </summary>
    public void BackTo<T>() where T : FrameworkElement
    {
        while (_stack.Count > 1 && !(_stack.Peek() is T)) { var old = _stack.Pop(); (old as INavView)?.OnHidden(); (old as IDisposable)?.Dispose(); }
        Show(_stack.Peek());
    }

    void Show(FrameworkElement view)
    {
        // The rail is updated before the content swap, and OnShown runs once the view is in place.
        UpdateRail(view);
        Host.Content = view;
        (view as INavView)?.OnShown();
        // Keep keyboard focus inside the window, but only when nothing else has taken it.
        view.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs at Loaded priority, after the new view has had its chance to focus a child. The
            // window only takes focus when nothing inside it has focus, so the preview key
            // handlers keep receiving keys.
            if (Keyboard.FocusedElement == null || !IsKeyboardFocusWithin) Focus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // A screen without a rail key gets no rail.
    void UpdateRail(FrameworkElement view)
    {
        // The rail is hidden when the view has no rail key or the window is a mini player. Exactly
        // the button whose key matches is checked.
        string? key = (view as INavView)?.RailKey;
        Rail.Visibility = key != null && !IsMini ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (btn, k) in RailItems()) btn.IsChecked = k == key;
    }

    /// <summary>
    /// Maps each rail button to the section key that GoSection accepts. A new array is built on
    /// every call.
    /// </summary>
    private IEnumerable<(System.Windows.Controls.RadioButton rb, string key)> RailItems() => new[]
    {
        (RailHome, "home"), (RailLive, "live"), (RailMovies, "movies"), (RailSeries, "series"),
        (RailGuide, "guide"), (RailMulti, "multiview"), (RailRec, "recordings"), (RailSearch, "search"),
        (RailSettings, "settings"), (RailPlaylists, "playlists"),
    };

    void OnRail(object sender, RoutedEventArgs e)
    {
        // First throws if the sender is not one of the listed rail buttons.
        string key = RailItems().First(x => x.rb == sender).key;
        GoSection(key);
    }

    public void GoSection(string key)
    {
        // Playlists returns to the existing root list instead of pushing a new one.
        if (key == "playlists") { BackTo<PlaylistsView>(); return; }
        // Clicking the section already shown does nothing. Series and movie detail screens are not
        // treated as the section itself, so their highlighted button reopens the section.
        if (Current is INavView nav && nav.RailKey == key &&
            !(Current is SeriesView) && !(Current is VodInfoView)) return;
        // Unwinds to Home, or to the root if Home is not on the stack, then pushes a fresh
        // section, so sections never pile up. For example, on Guide, clicking Live pops Guide and
        // pushes the live browser.
        BackTo<HomeView>();
        switch (key)
        {
            case "live": Navigate(new BrowseView(ContentKind.LIVE)); break;
            case "movies": Navigate(new BrowseView(ContentKind.MOVIE)); break;
            case "series": Navigate(new BrowseView(ContentKind.SERIES)); break;
            case "guide": Navigate(new GuideView()); break;
            case "multiview": Navigate(new MultiViewView()); break;
            case "recordings": Navigate(new RecordingsView()); break;
            case "search": Navigate(new SearchView()); break;
            case "settings": Navigate(new SettingsView()); break;
            // Covers "home" and unknown keys: after unwinding, only the rail highlight is
            // refreshed.
            default: UpdateRail(Current!); break;
        }
    }

    public void OpenContent(Channel ch)
    {
        // When a player is showing and a non-live item that may have a detail page is opened, the
        // player is popped first so the new page does not stack above it.
        if (Current is PlayerView && ch.Kind != ContentKind.LIVE && S.SupportsDetail && ch.StreamId != null)
            GoBack();
        // Detail pages need SupportsDetail and a StreamId. Movies whose Id contains "_cu_" skip
        // the info page, and every other item, including all live channels, plays directly.
        if (ch.Kind == ContentKind.SERIES && S.SupportsDetail && ch.StreamId != null)
            Navigate(new SeriesView(ch));
        else if (ch.Kind == ContentKind.MOVIE && S.SupportsDetail && ch.StreamId != null && !ch.Id.Contains("_cu_"))
            Navigate(new VodInfoView(ch));
        else Play(ch);
    }

    public void Play(Channel ch)
    {
        // An existing player is reused rather than a second one being pushed.
        if (Current is PlayerView p) p.PlayChannel(ch); else Navigate(new PlayerView(ch));
    }

    // ---- global keys ----

    internal void OnPreviewKey(object sender, KeyEventArgs e)
    {
        // Always — wins even from a text field.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control && S.Content != null)
        { QuickSwitcher.Toggle(); e.Handled = true; return; }

        // 1. The current screen gets first refusal.
        if (Current is INavView nv && nv.HandleKey(e)) { e.Handled = true; return; }

        // 2. Full screen works on every screen (except where the screen claimed F11 above).
        if (e.Key == Key.F11) { SetFullscreen(!IsFullscreen); e.Handled = true; return; }

        // 3. Escape, Backspace (never while typing) and Alt+Left go back.
        bool typing = VisualHelpers.IsTyping;
        if (e.Key == Key.Escape || (e.Key == Key.Back && !typing) ||
            (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt))
        {
            // In full screen on any screen but the player, a back key only leaves full screen. The
            // player handles such keys itself in HandleKey.
            if (IsFullscreen && !(Current is PlayerView)) { SetFullscreen(false); e.Handled = true; return; }
            // On the root screen the key is left unhandled.
            if (_stack.Count > 1) { GoBack(); e.Handled = true; }
        }
    }

    /// <summary>
    /// Only SetFullscreen and SetMiniPlayer change these two flags.
    /// </summary>
    public bool IsFullscreen { get; private set; }
    public bool IsMini { get; private set; }

    /// Raised when entering or leaving full screen, so views can change their layout.
    public event Action? DisplayModeChanged;

    public void SetFullscreen(bool on)
    {
        // Calling with the current mode does nothing, so DisplayModeChanged fires only on real
        // changes.
        if (on == IsFullscreen) return;
        if (IsMini) SetMiniPlayer(false);
        if (on)
        {
            // Drop the chrome, then maximise.
            _prevState = WindowState;
            // The window passes through Normal so the maximise happens again with no border,
            // covering the whole screen.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // Steps run in reverse: un-maximise, restore the border and resizing, return to the
            // saved state, then make the title bar dark again.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _prevState;
            Native.DarkTitleBar(this);
        }
        // The flag is set before the event is raised so listeners read the new mode.
        IsFullscreen = on;
        DisplayModeChanged?.Invoke();
    }

    /// A small, always-on-top player in the corner of the work area.
    public void SetMiniPlayer(bool on)
    {
        if (on == IsMini) return;
        if (on)
        {
            // Full screen is left first so _prevState records the real window state, not the
            // borderless one.
            if (IsFullscreen) SetFullscreen(false);
            _prevState = WindowState;
            // A normal window's bounds are read directly; otherwise RestoreBounds gives what it
            // would restore to.
            _prevBounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            _prevTopmost = Topmost;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            MinWidth = 320 * UiScale.Value;
            MinHeight = 180 * UiScale.Value;
            var wa = SystemParameters.WorkArea;
            // The player is 512 × scale wide, capped at half the work area, in 16:9, and sits 24
            // px from the bottom-right corner. At scale 1 on a 1920×1040 work area starting at 0,0
            // this gives 512×288 at Left 1384, Top 728.
            Width = Math.Min(512 * UiScale.Value, wa.Width / 2);
            Height = Width * 9 / 16;
            Left = wa.Right - Width - 24;
            Top = wa.Bottom - Height - 24;
            Topmost = true;
        }
        else
        {
            // Minimums go back to 900×560 before the old bounds are set. The state is restored
            // last so a maximised window keeps those bounds as its restore size.
            Topmost = _prevTopmost;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 900; MinHeight = 560;
            Left = _prevBounds.Left; Top = _prevBounds.Top;
            Width = _prevBounds.Width; Height = _prevBounds.Height;
            WindowState = _prevState;
            Native.DarkTitleBar(this);
        }
        IsMini = on;
        DisplayModeChanged?.Invoke();
    }

    // ---- toast / reminders ----
    // The player's own overlay carries the toast when there is one.

    void ShowToast(string msg)
    {
        // While a player is showing, its overlay shows the toast instead.
        if (Current is PlayerView p) { p.ShowToast(msg); return; }
        ToastText.Text = msg;
        var anim = new Storyboard();
        var fade = new DoubleAnimationUsingKeyFrames();
        // Fade in to full over 180 ms, hold until 2.8 s, fade out by 3.2 s. Each call starts a new
        // storyboard on the same property, which replaces a running one.
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2800))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(3200))));
        Storyboard.SetTarget(fade, ToastHost);
        Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
        anim.Children.Add(fade);
        anim.Begin();
    }

    void ShowReminder(ReminderEntity r, bool startingNow)
    {
        // Any countdown from an earlier reminder is stopped before this one is handled.
        _switchTimer.Stop();
        // Already on the channel, it's live, they asked for a watch — there's nothing to ask about.
        if (Current is PlayerView pl && pl.Playing.Id == r.ChannelId && pl.Playing.IsLive)
        {
            // The reminder is treated as done: banners hidden and its notification removed.
            _pendingReminder = null;
            ReminderBanner.Visibility = Visibility.Collapsed;
            pl.HideReminder();
            Notifier.Remove(AppState.ReminderKey(r));
            if (startingNow) S.ShowToast($"{r.ProgrammeTitle} is starting now");
            return;
        }
        _pendingReminder = r;
        var when = DateTimeOffset.FromUnixTimeMilliseconds(r.StartMs).LocalDateTime;
        // Minutes are rounded up and never shown as less than 1. For example, a start 4 min 10 s
        // away reads "Starts in 5 min".
        string header = startingNow ? "Starting now" : $"Starts in {Math.Max(1, (int)Math.Ceiling((when - DateTime.Now).TotalMinutes))} min · {when:HH:mm}";
        // Switch on its own only when the reminder fires now with the app in view.
        bool willSwitch = startingNow && S.Settings.ReminderAutoSwitch && !Native.IsMinimised(this) &&
            S.Store.PlaylistById(r.PlaylistId) != null;
        // The countdown also needs the reminder's playlist to still exist, since watching may
        // switch to it.
        if (willSwitch)
        {
            _switchIn = 10;
            // The counter restarts at 10 for each reminder.
            if (!_switchHooked) { _switchTimer.Tick += (_, _) => SwitchTick(); _switchHooked = true; }
            _switchTimer.Start();
        }
        // The reminder shows in the player's overlay when a player is open, otherwise in the
        // window banner; an auto-switch label starts as "Watch (10)".
        if (Current is PlayerView player) player.ShowReminder(r, header, willSwitch ? WatchLabel() : "Watch");
        else
        {
            ReminderHeader.Text = header;
            ReminderTitle.Text = r.ProgrammeTitle;
            ReminderChannel.Text = "on " + r.ChannelName;
            ReminderWatchBtn.Content = willSwitch ? WatchLabel() : "Watch";
            ReminderBanner.Visibility = Visibility.Visible;
        }
        // The sound plays only when enabled and the window is in the foreground.
        if (S.Settings.ReminderSound && Native.IsForeground(this)) System.Media.SystemSounds.Asterisk.Play();
    }

    string WatchLabel() => $"Watch ({_switchIn})";

    void SwitchTick()
    {
        // Ticks count 9 down to 1 on the button labels. The tenth tick reaches 0, hides the
        // banners and opens the reminder, about ten seconds after it appeared.
        if (--_switchIn > 0)
        {
            ReminderWatchBtn.Content = WatchLabel();
            (Current as PlayerView)?.SetReminderButton(WatchLabel());
            return;
        }
        _switchTimer.Stop();
        ReminderBanner.Visibility = Visibility.Collapsed;
        (Current as PlayerView)?.HideReminder();
        if (_pendingReminder is { } r) WatchReminder(r);
    }

    /// <summary>
    /// Stops the countdown, hides the window banner and removes the reminder's notification; the
    /// pending reminder itself is kept.
    /// </summary>
    public void DismissReminder()
    {
        _switchTimer.Stop();
        ReminderBanner.Visibility = Visibility.Collapsed;
        if (_pendingReminder is { } r) Notifier.Remove(AppState.ReminderKey(r));
    }

    void OnReminderDismiss(object sender, RoutedEventArgs e) => DismissReminder();
    void OnReminderWatch(object sender, RoutedEventArgs e)
    {
        _switchTimer.Stop();
        ReminderBanner.Visibility = Visibility.Collapsed;
        // Watching from the banner stops the countdown first so SwitchTick cannot open the
        // reminder a second time.
        if (_pendingReminder is { } r) WatchReminder(r);
    }

    // ---- action-centre clicks ----

    void OnNotification(string action, string arg)
    {
        // Actions come from notification clicks; unknown actions are ignored.
        switch (action)
        {
            case "watch":
                // The notification's own reminder, not the pending one in memory.
                if (S.AlertedReminder(arg) is { } r)
                {
                    // The countdown and banner are cleared so a pending auto-switch does not fire
                    // after this reminder is opened.
                    _switchTimer.Stop();
                    ReminderBanner.Visibility = Visibility.Collapsed;
                    WatchReminder(r);
                }
                break;
            case "recordings":
                GoSection("recordings");
                break;
            case "update":
                UpdateBanner.Visibility = Visibility.Collapsed;
                S.Updater.StartUpdate();
                break;
            case "updates":
                UpdateBanner.Visibility = Visibility.Collapsed;
                SettingsView.OpenUpdates();
                break;
        }
    }

    void ShowUpdateBanner(UpdateRelease rel)
    {
        // The "Version " prefix is stripped from the label. The text is the release headline if
        // present, otherwise the installed version when this release is newer, otherwise its local
        // publish time.
        UpdateBannerTitle.Text = "Nova IPTV " + rel.Label.Replace("Version ", "");
        UpdateBannerText.Text = Updater.Headline(rel) ?? (rel.Version > Updater.Current
            ? $"You have version {Updater.Current}"
            : $"Fixes put on GarveRia.com {rel.Published.LocalDateTime:d MMM, HH:mm}");
        UpdateBanner.Visibility = Visibility.Visible;
        RefreshUpdateAlert();
    }

    // The dot, the tooltip and the banner all follow the updater's state.
    void RefreshUpdateAlert()
    {
        var u = S.Updater;
        // The dot and tooltip follow Waiting. The banner is only ever hidden here, once the phase
        // leaves Available or the release is skipped; only ShowUpdateBanner shows it.
        UpdateDot.Visibility = u.Waiting ? Visibility.Visible : Visibility.Collapsed;
        RailSettings.ToolTip = u.Waiting ? "Settings · update available (" + u.Release?.Label + ")" : null;
        if (u.Phase != UpdatePhase.Available || u.IsSkipped) UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each banner button hides the banner before passing the choice to the updater or the settings
    /// page.
    /// </summary>
    void OnUpdateLater(object sender, RoutedEventArgs e) { UpdateBanner.Visibility = Visibility.Collapsed; S.Updater.Later(); }
    void OnUpdateWhatsNew(object sender, RoutedEventArgs e) { UpdateBanner.Visibility = Visibility.Collapsed; SettingsView.OpenUpdates(); }
    void OnUpdateNow(object sender, RoutedEventArgs e) { UpdateBanner.Visibility = Visibility.Collapsed; S.Updater.StartUpdate(); }


    public void WatchReminder(ReminderEntity r)
    {
        // Watch means watch — if it's already what's on, the banner has done its job.
        if (Current is PlayerView play && play.Playing.Id == r.ChannelId && play.Playing.IsLive) return;
        // When the reminder belongs to another playlist that still exists, that playlist is
        // selected and the stack rebuilt as list › Home. If the playlist is gone, the current one
        // stays.
        if (S.ActivePlaylist?.Id != r.PlaylistId)
        {
            var p = S.Store.PlaylistById(r.PlaylistId);
            if (p != null) { S.SelectPlaylist(p, save: false); ResetTo(new PlaylistsView()); Navigate(new HomeView()); }
        }
        // The channel is looked up by Id among the loaded live channels. If it is not there, the
        // reminder builds its own channel to play.
        var live = S.ChannelsFor(ContentKind.LIVE).FirstOrDefault(c => c.Id == r.ChannelId);
        // When the channel isn't in the loaded catalogue, play the reminder's own channel.
        var ch = live ?? r.ToChannel();
        // An open player switches channel; otherwise a player is pushed.
        if (Current is PlayerView pl) pl.PlayChannel(ch); else Play(ch);
    }
}
