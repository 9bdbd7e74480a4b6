/*
 * Lists the saved playlists as cards and checks in the background whether each one's source can be
 * reached. Every change here (add, edit, delete, reorder, import) is written through App.State and
 * then followed by Reload, which rebuilds the whole card list from App.State.OrderedPlaylists
 * instead of patching it. Opening a card selects its playlist in App.State and navigates to
 * HomeView. Reload starts each card's status check without awaiting it, so statuses fill in as
 * each check finishes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nova.Models;
using Nova.Ui;

namespace Nova.Views;

public partial class PlaylistsView : UserControl, INavView
{
    /// <summary>
    /// Replaced on every Reload. Move reads the current on-screen order from it, so it must match
    /// what List shows.
    /// </summary>
    private List<PlaylistCard> _cards = new();

    public PlaylistsView() => InitializeComponent();

    public void OnShown() => Reload();

    private void Reload()
    {
        _cards = App.State.OrderedPlaylists().Select(p => new PlaylistCard(p)).ToList();

        List.ItemsSource = _cards;
        Empty.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The task is discarded on purpose so the list shows at once. Each card's Status and
        // StatusBrush are set whenever its own check completes.
        foreach (var card in _cards) _ = CheckAsync(card);
    }

    private static async Task CheckAsync(PlaylistCard c)
    {
        var p = c.Entity;

        // M3U files are checked only for existence on disk, with no network call.
        if (p.Type == SourceType.M3U_FILE)
        {
            var exists = File.Exists(p.Url);
            c.Status = exists ? "Local file" : "File missing";
            c.StatusBrush = (Brush)Application.Current.Resources[exists ? "Nova.Accent" : "Nova.Red"];
            return;
        }

        // A Jellyfin source prefers its local address, then its remote one, then Url.
        var url = p.Type == SourceType.JELLYFIN ? p.JellyfinLocalUrl ?? p.JellyfinRemoteUrl ?? p.Url : p.Url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)) url = u.Scheme + "://" + u.Authority + "/";

        var ok = await Nova.Data.Http.ServerReachableAsync(url, 6000);
        // When a Jellyfin check fails, its remote address is tried once more as stored, without
        // being cut to the root.
        if (!ok && p.Type == SourceType.JELLYFIN && p.JellyfinRemoteUrl is { } remote)
            ok = await Nova.Data.Http.ServerReachableAsync(remote, 6000);

        c.Status = ok ? "Online" : "Unreachable";
        c.StatusBrush = ok
            ? (Brush)Application.Current.FindResource("Nova.Accent")
            : (Brush)Application.Current.Resources["Nova.Red"];
    }

    /// <summary>
    /// The card can come from the element's Tag or, failing that, its DataContext. The result is
    /// null when the sender isn't a FrameworkElement or holds neither.
    /// </summary>
    private static PlaylistCard? CardOf(object sender)
        => (sender as FrameworkElement)?.Tag as PlaylistCard
        ?? (sender as FrameworkElement)?.DataContext as PlaylistCard;

    private void Open(PlaylistCard? c, bool refresh = false)
    {
        if (c is null) return;
        // A refresh invalidates the repository entry for this playlist id before selecting it, and
        // also passes refresh on to SelectPlaylist.
        if (refresh) App.State.Repo.Invalidate(c.Entity.Id);

        App.State.SelectPlaylist(c.Entity, refresh);
        MainWindow.Instance.Navigate(new HomeView());
    }

    private void OnOpen(object sender, RoutedEventArgs e) => Open(CardOf(sender));
    private void OnOpenMenu(object sender, RoutedEventArgs e) => Open(CardOf(sender));
    private void OnRefreshMenu(object sender, RoutedEventArgs e) => Open(CardOf(sender), refresh: true);

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var created = PlaylistEditDialog.Show(null);
        // A null result means the dialog produced no playlist, so nothing changes.
        if (created is null) return;

        Reload();
        App.State.SelectPlaylist(created, forceRefresh: false);
        MainWindow.Instance.Navigate(new HomeView());
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // Marks the routed event handled so it doesn't travel further up the element tree.
        // OnDelete does the same.
        e.Handled = true;
        var c = CardOf(sender);
        if (c is not null && PlaylistEditDialog.Show(c.Entity) is not null) Reload();
    }
    private void OnEditMenu(object sender, RoutedEventArgs e) => OnEdit(sender, e);

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var c = CardOf(sender);
        if (c is null) return;

        if (!Dialog.Confirm("Remove playlist",
            $"Remove \"{c.Name}\"? Its favourites and watch history on this PC will be deleted too.", "Delete"))
            return;
        App.State.DeletePlaylist(c.Entity);
        Reload();
    }
    private void OnDeleteMenu(object sender, RoutedEventArgs e) => OnDelete(sender, e);

    private void Move(object sender, int delta)
    {
        var c = CardOf(sender);
        if (c is null) return;

        var order = _cards.Select(x => x.Entity.Id).ToList();
        var from = order.IndexOf(c.Entity.Id);
        // Clamping keeps the target inside the list. Moving the first card up gives from 0 and to
        // clamp(-1) = 0, so the method returns without saving.
        var to = Math.Clamp(from + delta, 0, order.Count - 1);
        if (from == to) return;

        order.RemoveAt(from);
        order.Insert(to, c.Entity.Id);
        App.State.SavePlaylistOrder(order);
        Reload();
    }
    private void OnMoveUp(object sender, RoutedEventArgs e) => Move(sender, -1);
    private void OnMoveDown(object sender, RoutedEventArgs e) => Move(sender, +1);
    private void OnSettings(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate(new SettingsView());
    private void OnImport(object sender, RoutedEventArgs e) { if (ImportBackup()) Reload(); }

    /// <summary>
    /// Public and static, so it can run without this view. Returns true only when a file was picked
    /// and the import succeeded. Any exception from reading or importing is shown to the user and
    /// gives false.
    /// </summary>
    public static bool ImportBackup()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Nova backup",
            Filter = "Nova backup (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return false;

        try
        {
            var r = Nova.Data.Backup.Import(App.State.Store, App.State.Settings, File.ReadAllText(dialog.FileName));
            AppStateRefresh();
            Dialog.Alert("Backup restored",
                $"Imported {r.Playlists} playlist(s), {r.Favorites} favourite(s) and {r.History} history item(s).");
            return true;
        }
        catch (Exception ex)
        {
            Dialog.Alert("Couldn't restore that backup", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reapplies the accent colour, proxy settings and kill switch from App.State.Settings, which
    /// were passed into the import.
    /// </summary>
    private static void AppStateRefresh()
    {
        var s = App.State;
        Nova.Services.AppState.ApplyAccent(s.Settings.AccentColor);
        s.ApplyProxySettings();
        s.SetKillSwitch(s.Settings.BlockWithoutProxy);
    }
}
