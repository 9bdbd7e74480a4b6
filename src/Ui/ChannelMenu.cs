using System.Windows.Controls;
using Nova.Models;

namespace Nova.Ui;

/// <summary>The right-click menu of a channel, film or series in Browse and Search.</summary>
public static class ChannelMenu
{
    /// <param name="open">How the list opens the item (Browse's asks for the PIN first); null
    /// opens it as MainWindow does.</param>
    public static ContextMenu Build(Channel channel, Action? open)
    {
        var app = App.State;
        var menu = new ContextMenu();
        void Add(string header, Action act)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        Add(channel.IsLive ? "Watch" : "Open", open ?? (() => MainWindow.Instance.OpenContent(channel)));
        Add(app.IsFavorite(channel) ? "Remove from favourites" : "Add to favourites", () => app.ToggleFavorite(channel));
        if (!channel.IsLive) return menu;

        Add("Add to multi-view", () => { app.AddToMultiView(channel); MainWindow.Instance.GoSection("multiview"); });
        menu.Items.Add(new Separator());
        Add("Rename…", () => ChannelTools.Rename(channel));
        Add("Choose its guide…", () => ChannelTools.PickGuide(channel));
        Add("Hide channel", () => ChannelTools.Hide(channel));
        return menu;
    }
}
