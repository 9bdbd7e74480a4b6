/*
 * Shows the first-run disclaimer; accepting saves the setting and replaces navigation with the
 * playlists view.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nova.Views;

/// <summary>First-run disclaimer. Shown until accepted.</summary>
public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        Loaded += (_, _) => AcceptBtn.Focus();
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        App.State.Settings.DisclaimerAccepted = true;
        // Saved before navigating, so acceptance persists.
        App.State.Settings.Save();
        MainWindow.Instance.ResetTo(new PlaylistsView());
    }
}
