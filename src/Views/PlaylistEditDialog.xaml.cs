/*
 * Collects one playlist connection's fields, shows only those that fit the chosen source type,
 * validates them and passes the result to App.State.AddOrUpdatePlaylistAsync. Show builds the
 * dialog, runs it modally and returns Saved, which stays null unless a save completes. The
 * constructor fills the boxes from an existing entity and hides the type tabs. ApplyType then sets
 * panel visibility, and OnSave reads that same visibility to decide which fields are kept. _busy
 * blocks closing while a save is running. PlaylistCard wraps an entity for a list view, deriving a
 * label, glyph and host text, and has observable Status and StatusBrush.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>Add (type picker) and edit (fixed type) a playlist connection.</summary>
public partial class PlaylistEditDialog : Window
{
    /// <summary>
    /// Null when adding. OnSave starts from _editing?.Clone() rather than changing this instance
    /// directly.
    /// </summary>
    private readonly PlaylistEntity? _editing;
    /// <summary>
    /// When adding, this holds SourceType's default value until a tab is clicked.
    /// </summary>
    private SourceType _type;
    /// <summary>
    /// True only while OnSave awaits the store. Backdrop clicks and Escape check it so the dialog
    /// cannot close mid-save.
    /// </summary>
    private bool _busy;

    public PlaylistEntity? Saved { get; private set; }

    /// <summary>
    /// Returns null whenever the dialog closes without a successful save, whether by Cancel,
    /// backdrop click or Escape.
    /// </summary>
    public static PlaylistEntity? Show(PlaylistEntity? editing)
    {
        var dlg = new PlaylistEditDialog(editing);
        dlg.ShowDialog();
        return dlg.Saved;
    }

    private PlaylistEditDialog(PlaylistEntity? editing)
    {
        InitializeComponent();
        UiScale.Prepare(this);
        _editing = editing;

        // The dialog covers the main window so its transparent backdrop catches clicks. A
        // maximized window's Left/Top/Width/Height don't give its drawn bounds, so the screen area
        // from UiScale.ScreenOf is used instead.
        var main = Application.Current.MainWindow;
        Owner = main;
        if (main.WindowState == WindowState.Maximized)
        {
            var work = UiScale.ScreenOf(main);
            Left = work.Left; Top = work.Top; Width = work.Width; Height = work.Height;
        }
        else
        {
            Left = main.Left; Top = main.Top; Width = main.ActualWidth; Height = main.ActualHeight;
        }

        // keep the card on screen (and its controls reachable) when the content outgrows it
        Card.MaxHeight = Math.Max(420, Height - 40);

        // a full-screen transparent window: a click inside the card must not reach the
        // backdrop (which would close)
        Card.MouseDown += (_, e) => { e.Handled = true; };
        // Any click that reaches the window outside the card closes it unless a save is in
        // progress.
        MouseDown += (_, _) => { if (!_busy) Close(); };
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && !_busy) { Close(); e.Handled = true; } };

        if (editing != null)
        {
            TitleText.Text = "Edit playlist";
            Tabs.Visibility = Visibility.Collapsed;
            _type = editing.Type;
            NameBox.Text = editing.Name;
            // File playlists keep their path in Url, and Jellyfin keeps its addresses in separate
            // fields, so UrlBox starts blank for both.
            UrlBox.Text = editing.Type == SourceType.M3U_FILE || editing.Type == SourceType.JELLYFIN ? "" : editing.Url;
            FileBox.Text = editing.Type == SourceType.M3U_FILE ? editing.Url : "";
            UserBox.Text = editing.Username ?? "";
            PassBox.Password = editing.Password ?? "";
            // A missing MAC is prefilled with the same prefix a new playlist gets.
            MacBox.Text = editing.MacAddress ?? "00:1A:79:";
            EpgBox.Text = editing.EpgUrl ?? "";
            UaBox.Text = editing.UserAgent ?? "";
            RefBox.Text = editing.HttpReferrer ?? "";
            // older records stored the chosen URL in `Url`; split it back out
            JfRemoteBox.Text = editing.JellyfinRemoteUrl
                ?? (editing.Type == SourceType.JELLYFIN && editing.Url != editing.JellyfinLocalUrl ? editing.Url : "");
            JfLocalBox.Text = editing.JellyfinLocalUrl ?? "";
            // Stored minutes are shown as hours in the current culture, the same culture OnSave
            // parses with. For example, 90 shows as "1.5", -30 as "-0.5", and 0 as an empty box.
            EpgShiftBox.Text = editing.EpgOffsetMinutes == 0 ? ""
                : (editing.EpgOffsetMinutes / 60.0).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            // The advanced section opens when any of its values is set, so saved headers or
            // offsets are not hidden.
            if (!string.IsNullOrEmpty(editing.UserAgent) || !string.IsNullOrEmpty(editing.HttpReferrer)
                || editing.EpgOffsetMinutes != 0)
                ToggleAdvanced();
        }
        else
        {
            MacBox.Text = "00:1A:79:";
        }

        // Each tab's Tag must equal a SourceType name. When editing, the matching tab is still
        // checked even though the tab strip is collapsed.
        foreach (RadioButton rb in Tabs.Children)
            if (rb.Tag as string == _type.ToString()) rb.IsChecked = true;
        // Called directly so the panels match _type even if no tab's Tag matched.
        ApplyType();

        Loaded += (_, _) => NameBox.Focus();
    }

    // ---- type tabs ----
    private void OnTab(object sender, RoutedEventArgs e)
    {
        // Tags that don't parse as a SourceType are ignored, which leaves the current type in
        // place.
        if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse<SourceType>(tag, out var t))
        {
            _type = t;
            ApplyType();
        }
    }

    private void ApplyType()
    {
        // Returns early while the named controls are not yet assigned.
        if (UrlPanel == null) return;
        var xt = _type == SourceType.XTREAM;
        var st = _type == SourceType.STALKER;
        // Only these four types use the generic URL box. M3U_FILE uses the file picker and
        // JELLYFIN uses its own panel.
        bool hasUrl = _type is SourceType.M3U_URL or SourceType.XTREAM or SourceType.STALKER or SourceType.PLEX;
        bool isFile = _type == SourceType.M3U_FILE;
        bool isJelly = _type == SourceType.JELLYFIN;
        Visibility V(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        UrlPanel.Visibility = V(hasUrl);
        FilePanel.Visibility = V(isFile);
        JellyPanel.Visibility = V(isJelly);
        // These visibilities also act as a save filter: OnSave writes null for any field whose
        // panel is hidden.
        UserPanel.Visibility = V(xt || isJelly);
        PassPanel.Visibility = V(xt || isJelly || _type == SourceType.PLEX);
        MacPanel.Visibility = V(st);
        EpgPanel.Visibility = V(_type == SourceType.M3U_URL || isFile || xt);
        PassLabel.Text = _type == SourceType.PLEX ? "Plex token (X-Plex-Token)" : "Password";
        (UrlLabel.Text, UrlBox.Tag) = _type switch
        {
            SourceType.XTREAM => ("Server URL", "http://server:port"),
            SourceType.STALKER => ("Portal URL", "http://portal.example.com/c"),
            SourceType.PLEX => ("Server URL", "http://192.168.1.x:32400"),
            _ => ("Playlist URL", "http://provider.com/playlist.m3u"),
        };
        Hint.Text = _type switch
        {
            SourceType.XTREAM => "Live TV, movies, series, EPG and catch-up are loaded automatically.",
            SourceType.STALKER => "Use the portal URL and the MAC address registered with your provider.",
            SourceType.PLEX => "Find your token in Plex → any item → Get Info → View XML (the X-Plex-Token in the address). Shows your Movies and TV libraries.",
            _ => "",
        };
        // The hint is collapsed for types with no hint text, so an empty block does not take up
        // space.
        Hint.Visibility = Hint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- file + jellyfin helpers ----
    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose playlist",
            Filter = "Playlists (*.m3u;*.m3u8)|*.m3u;*.m3u8|All files (*.*)|*.*",
        };
        // ShowDialog returns bool?, and only true means a file was chosen.
        if (dlg.ShowDialog(this) == true)
        {
            FileBox.Text = dlg.FileName;
            // A blank name is filled from the file name, so "sports.m3u8" gives "sports". A name
            // already typed is kept.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
        }
    }

    /// <summary>
    /// The finally block always restores the button and its caption, even when discovery throws.
    /// </summary>
    private async void OnScan(object sender, RoutedEventArgs e)
    {
        ScanBtn.IsEnabled = false;
        ScanText.Text = "  Searching your network…";
        try
        {
            var found = await JellyfinDiscovery.DiscoverAsync();
            Found.ItemsSource = found;
            // An empty result shows the error line. A non-empty result clears any earlier error.
            if (found.Count == 0) ShowError("No Jellyfin servers found on this network. Enter the URL manually.");
            else ErrorText.Visibility = Visibility.Collapsed;
        }
        finally
        {
            ScanBtn.IsEnabled = true;
            ScanText.Text = "  Find servers on my network";
        }
    }

    private void OnUseServer(object sender, RoutedEventArgs e)
    {
        // Each listed server's button carries its DiscoveredServer in Tag. Picking one fills the
        // local URL, plus the name only if it is blank.
        if ((sender as FrameworkElement)?.Tag is JellyfinDiscovery.DiscoveredServer s)
        {
            JfLocalBox.Text = s.Address;
            if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = s.Name;
        }
    }

    // ---- password reveal ----
    private void OnTogglePass(object sender, RoutedEventArgs e)
    {
        // Each switch copies the value into the control being shown, so both always hold the same
        // text.
        if (PassPlain.Visibility == Visibility.Visible)
        {
            PassBox.Password = PassPlain.Text;
            PassPlain.Visibility = Visibility.Collapsed;
            PassBox.Visibility = Visibility.Visible;
        }
        else
        {
            PassPlain.Text = PassBox.Password;
            PassPlain.Visibility = Visibility.Visible;
            PassBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads whichever control is visible, since only that one may have been edited last.
    /// </summary>
    private string Password => PassPlain.Visibility == Visibility.Visible ? PassPlain.Text : PassBox.Password;

    // ---- advanced (EPG + headers) ----
    private void OnAdvanced(object sender, RoutedEventArgs e) => ToggleAdvanced();

    private void ToggleAdvanced()
    {
        // Flips the current state; the constructor relies on this to open the section once.
        bool show = AdvPanel.Visibility != Visibility.Visible;
        AdvPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdvToggle.Content = show ? "▾  Advanced" : "▸  Advanced: custom headers";
    }

    // ---- save ----
    private void ShowError(string msg) { ErrorText.Text = msg; ErrorText.Visibility = Visibility.Visible; }
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Every field below is overwritten or set explicitly, so stale values from the edited
        // entity don't survive a type change.
        var entity = _editing?.Clone() ?? new PlaylistEntity();
        entity.SourceType = _type.ToString();
        // A blank name falls back to a label for the type, for example "Plex".
        entity.Name = NameBox.Text.Trim() is { Length: > 0 } n ? n : _type switch
        {
            SourceType.XTREAM => "Xtream",
            SourceType.STALKER => "Stalker portal",
            SourceType.JELLYFIN => "Jellyfin",
            SourceType.PLEX => "Plex",
            _ => "My playlist",
        };
        entity.UserAgent = UaBox.Text.Trim() is { Length: > 0 } ua ? ua : null;
        entity.HttpReferrer = RefBox.Text.Trim() is { Length: > 0 } rf ? rf : null;
        // The hour text becomes whole minutes, so "2.5" gives 150 and "-0.25" gives -15. "+" signs
        // are stripped first. Values outside ±24 hours, or text that doesn't parse, stop the save
        // with an error.
        if (EpgShiftBox.Text.Trim() is { Length: >0 } hourText)
        {
            if (double.TryParse(hourText.Replace("+", ""), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out var hours)
                && Math.Abs(hours) <= 24)
                entity.EpgOffsetMinutes = (int)Math.Round(hours * 60);
            else { ShowError("Guide time shift must be a number of hours between -24 and 24"); return; }
        }
        else entity.EpgOffsetMinutes = 0;
        // The nested conditional yields null if the EPG panel is hidden or the box is blank.
        entity.EpgUrl = EpgPanel.Visibility == Visibility.Visible ? EpgBox.Text.Trim() is { Length: > 0 } epg ? epg : null : null;
        entity.Username = UserPanel.Visibility == Visibility.Visible ? UserBox.Text.Trim() is { Length: > 0 } u ? u : null : null;
        entity.Password = PassPanel.Visibility == Visibility.Visible ? TrimmedOrNull(Password) : null;
        // A MAC is kept only for Stalker. Its format is checked later in the default branch.
        entity.MacAddress = _type == SourceType.STALKER ? MacBox.Text.Trim() is { Length: > 0 } m ? m : null : null;

        switch (_type)
        {
            case SourceType.M3U_FILE:
                entity.Url = FileBox.Text.Trim();
                if (entity.Url.Length == 0) { ShowError("Choose a playlist file first"); return; }
                break;
            case SourceType.JELLYFIN:
                // Trailing slashes are removed from both addresses. Url takes the remote address
                // first, then the local one, which is also the order PlaylistCard.Host uses.
                entity.JellyfinRemoteUrl = JfRemoteBox.Text.Trim() is { Length: > 0 } r ? r.TrimEnd('/') : null;
                entity.JellyfinLocalUrl = JfLocalBox.Text.Trim() is { Length: > 0 } l ? l.TrimEnd('/') : null;
                entity.Url = entity.JellyfinRemoteUrl ?? entity.JellyfinLocalUrl ?? "";
                if (entity.Url.Length == 0) { ShowError("Enter a remote or local server URL"); return; }
                // Username is already null here if the box was blank, because UserPanel is visible
                // for Jellyfin.
                if (entity.Username == null) { ShowError("Enter your Jellyfin username"); return; }
                break;
            default:
            {
                var url = UrlBox.Text.Trim();
                if (url.Length > 0 && !url.Contains("://")) url = "http://" + url;
                entity.Url = url;
                if (url.Length == 0) { ShowError("Enter the URL"); return; }
                if (_type == SourceType.XTREAM && (entity.Username == null || entity.Password == null))
                    { ShowError("Enter your username and password"); return; }
                if (_type == SourceType.PLEX && entity.Password == null)
                    { ShowError("Enter your Plex token"); return; }
                if (_type == SourceType.STALKER && !StalkerClient.IsValidMac(entity.MacAddress ?? ""))
                    { ShowError("MAC address must look like 00:1A:79:XX:XX:XX"); return; }
                break;
            }
        }

        // Busy is set before the await so Save and Cancel stay disabled. The finally block clears
        // it whether the store call succeeds or throws.
        SetBusy(true);
        try
        {
            // Saved is assigned only after the store call returns, so Show returns null when an
            // exception is shown instead.
            Saved = await App.State.AddOrUpdatePlaylistAsync(entity);
            Close();
        }
        catch (Exception ex) { ShowError(AppState.Friendly(ex)); }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool b)
    {
        _busy = b;
        // The chained assignment gives both busy indicators the same visibility.
        Busy.Visibility = BusyText.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
        SaveBtn.IsEnabled = CancelBtn.IsEnabled = !b;
    }

    /// <summary>
    /// Whitespace-only text counts as absent. Other text is returned trimmed.
    /// </summary>
    internal static string? TrimmedOrNull(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Display wrapper used by the playlist manage screen.</summary>
public sealed class PlaylistCard : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The entity is fixed for the card's lifetime. Name, TypeLabel, Glyph and Host are computed
    /// from it on each read and raise no change notifications.
    /// </summary>
    public PlaylistCard(PlaylistEntity p) => Entity = p;
    public PlaylistEntity Entity { get; }
    public string Name => Entity.Name;
    public string TypeLabel => Entity.Type switch
    {
        SourceType.M3U_URL => "M3U link",
        SourceType.M3U_FILE => "M3U file",
        SourceType.XTREAM => "Xtream Codes",
        SourceType.STALKER => "Stalker portal",
        SourceType.JELLYFIN => "Jellyfin",
        SourceType.PLEX => "Plex",
        _ => "",
    };
    public string Glyph => Entity.Type switch
    {
        SourceType.M3U_URL => G.Link,
        SourceType.M3U_FILE => G.Folder,
        SourceType.XTREAM => G.Tv,
        SourceType.STALKER => G.Server,
        SourceType.JELLYFIN => G.Movie,
        SourceType.PLEX => G.Series,
        _ => G.Tv,
    };
    public string Host
    {
        get
        {
            // File playlists show only the file name, not the full path.
            if (Entity.Type == SourceType.M3U_FILE) return Path.GetFileName(Entity.Url);
            // For Jellyfin the remote address is preferred, then the local one, then Url.
            var raw = Entity.Type == SourceType.JELLYFIN
                ? Entity.JellyfinRemoteUrl ?? Entity.JellyfinLocalUrl ?? Entity.Url
                : Entity.Url;
            return Uri.TryCreate(raw, UriKind.Absolute, out var u) ? u.Authority : raw;
        }
    }

    /// <summary>
    /// Starts as "Checking…" until other code sets a result. SetProperty raises change notification
    /// so bound views update.
    /// </summary>
    private string _status = "Checking…";
    public string Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>
    /// The starting brush is read from the application resources when the card is created.
    /// </summary>
    private System.Windows.Media.Brush _statusBrush = (System.Windows.Media.Brush)Application.Current.Resources["Nova.TextDim"];
    public System.Windows.Media.Brush StatusBrush { get => _statusBrush; set => SetProperty(ref _statusBrush, value); }
}
