using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Nova.Ui;

/// <summary>
/// LibVLC's video in a native child window, with XAML content above it. WPF can't draw over a
/// native window in the same window, so the content sits in an owned transparent window that
/// follows this control's place, size and visibility. The video window shows only while its
/// player plays, so what lies under it (a cover, a logo) shows otherwise.
/// </summary>
[ContentProperty(nameof(OverlayContent))]
public class VideoHost : Decorator, IDisposable
{
    public static readonly DependencyProperty OverlayContentProperty = DependencyProperty.Register(
        nameof(OverlayContent), typeof(UIElement), typeof(VideoHost),
        new PropertyMetadata(null, (d, _) => ((VideoHost)d).OnOverlayChanged()));

    private readonly NativeVideo _native = new() { Visibility = Visibility.Hidden };
    private MediaPlayer? _mp;
    private Window? _overlay, _owner;
    private bool _disposed;

    public VideoHost()
    {
        Child = _native;
        _native.Created += Attach;
        Loaded += (_, _) => { EnsureOverlay(); Follow(); };
        Unloaded += (_, _) => _overlay?.Hide();
        IsVisibleChanged += (_, _) => Follow();
        LayoutUpdated += (_, _) => Follow();
    }

    /// <summary>What shows above the video.</summary>
    public UIElement? OverlayContent
    {
        get => (UIElement?)GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    /// <summary>The player that draws here. It gets this control's window handle once that
    /// exists: wait for its <c>Hwnd</c> before Play.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mp;
        set
        {
            if (ReferenceEquals(_mp, value)) return;
            if (_mp != null) { _mp.Playing -= OnPlaying; _mp.Stopped -= OnStopped; _mp.EndReached -= OnStopped; _mp.EncounteredError -= OnStopped; }
            _mp = value;
            if (_mp != null) { _mp.Playing += OnPlaying; _mp.Stopped += OnStopped; _mp.EndReached += OnStopped; _mp.EncounteredError += OnStopped; }
            Attach();
        }
    }

    private void Attach()
    {
        if (_mp != null && _native.Handle != IntPtr.Zero) _mp.Hwnd = _native.Handle;
    }

    // The player's events come on a LibVLC thread.
    private void OnPlaying(object? sender, EventArgs e) => ShowVideo(sender, true);
    private void OnStopped(object? sender, EventArgs e) => ShowVideo(sender, false);
    private void ShowVideo(object? player, bool on) => Dispatcher.BeginInvoke(() =>
    {
        if (!_disposed && ReferenceEquals(player, _mp)) _native.Visibility = on ? Visibility.Visible : Visibility.Hidden;
    });

    private void OnOverlayChanged()
    {
        if (OverlayContent is FrameworkElement fe) UiScale.Bind(fe);   // drawn at the interface size, as the rest
        if (_overlay != null) _overlay.Content = OverlayContent;
        else EnsureOverlay();
        Follow();
    }

    private void EnsureOverlay()
    {
        if (_overlay != null || _disposed || OverlayContent == null || !IsLoaded) return;
        _owner = Window.GetWindow(this);
        if (_owner == null) return;
        _overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Not quite clear: fully clear pixels of a layered window let the mouse through.
            Background = (Brush)FindResource("Nova.HitTransparent"),
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Owner = _owner,
            FontFamily = _owner.FontFamily,
            Foreground = _owner.Foreground,
            Content = OverlayContent,
        };
        // Keys pressed on the overlay are the main window's, as if pressed there; closing it
        // (Alt+F4 after a click on the video) closes the main window instead, and only Dispose
        // closes the overlay itself.
        _overlay.PreviewKeyDown += (_, e) => MainWindow.Instance.OnPreviewKey(_owner, e);
        _overlay.Closing += (_, e) =>
        {
            if (_disposed) return;
            e.Cancel = true;
            Dispatcher.BeginInvoke(() => { if (!_disposed) _owner?.Close(); });
        };
        _owner.LocationChanged += OnOwnerChanged;
        _owner.StateChanged += OnOwnerChanged;
        _owner.Closed += OnOwnerClosed;
    }

    private void OnOwnerChanged(object? sender, EventArgs e) => Follow();
    private void OnOwnerClosed(object? sender, EventArgs e) => Dispose();

    /// <summary>Puts the overlay exactly over this control, or hides it with the control.</summary>
    private void Follow()
    {
        if (_overlay == null || _disposed) return;
        var source = PresentationSource.FromVisual(this);
        if (!IsVisible || source?.CompositionTarget == null || _owner?.WindowState == WindowState.Minimized || ActualWidth < 1)
        {
            if (_overlay.IsVisible) _overlay.Hide();
            return;
        }
        var fromDevice = source.CompositionTarget.TransformFromDevice;
        var a = fromDevice.Transform(PointToScreen(new Point(0, 0)));
        var b = fromDevice.Transform(PointToScreen(new Point(ActualWidth, ActualHeight)));
        var r = new Rect(a, b);
        if (_overlay.Left != r.Left) _overlay.Left = r.Left;
        if (_overlay.Top != r.Top) _overlay.Top = r.Top;
        if (_overlay.Width != r.Width) _overlay.Width = r.Width;
        if (_overlay.Height != r.Height) _overlay.Height = r.Height;
        if (!_overlay.IsVisible) _overlay.Show();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        MediaPlayer = null;
        if (_owner != null)
        {
            _owner.LocationChanged -= OnOwnerChanged;
            _owner.StateChanged -= OnOwnerChanged;
            _owner.Closed -= OnOwnerClosed;
        }
        if (_overlay != null) { _overlay.Content = null; _overlay.Close(); _overlay = null; }
        _native.Dispose();
    }

    /// <summary>The native child window LibVLC draws into: a black rectangle until it does.</summary>
    private sealed class NativeVideo : HwndHost
    {
        public event Action? Created;

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            var hwnd = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren | WsClipSiblings | SsBlackRect,
                0, 0, 0, 0, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Handle is set once this returns.
            Dispatcher.BeginInvoke(() => Created?.Invoke());
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000, WsClipSiblings = 0x04000000, SsBlackRect = 0x4;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
