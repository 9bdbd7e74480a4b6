/*
 * Holds the dialogs for managing one channel. Each public method builds a Dialog, shows it modally
 * and, only when the primary button returns 1, passes the user's choice to App.State. PickGuide
 * also filters the playlist's guide channels live while the user types, starting from a cleaned-up
 * version of the channel name. Hide uses a confirm prompt instead of a custom dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Nova.Data;

namespace Nova.Ui;

/// <summary>
/// The per-channel management dialogs — rename, guide choice and hide — reached from a channel's context menu.
/// </summary>
public static class ChannelTools
{
    /// <summary>
    /// Passes the box text to RenameChannel as typed, with nothing trimmed and an empty string left
    /// as is. The prompt tells the user that an empty box brings back the provider's name.
    /// </summary>
    public static void Rename(Nova.Models.Channel ch)
    {
        var app  = App.State;
        var orig = app.OriginalName(ch);
        var box  = new TextBox { Text = ch.Name, Tag = orig, Margin = new Thickness(0, 12, 0, 0), FontSize = 15 };
        var body = new StackPanel();
        body.Children.Add(Dialog.Body($"The provider calls it \"{orig}\". Leave the box empty to use that name again."));
        body.Children.Add(box);
        var d = new Dialog("Rename channel", body, 460).AddButton("Cancel", "Nova.Outline", cancel: true)
                                                       .AddButton("Rename", "Nova.Primary", primary: true);
        // Runs on Loaded so focus lands in the shown window, and selecting all means typing
        // replaces the whole name.
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        if (d.ShowModal() == 1) app.RenameChannel(ch, box.Text);
    }

    /// <summary>Pick which guide channel a channel actually is, from its playlist's guide, overriding the name guess.</summary>
    public static void PickGuide(Nova.Models.Channel ch)
    {
        var app = App.State;
        var all = app.GuideChannels();
        // With no guide channels the picker never opens; an alert explains why and nothing
        // changes.
        if (all.Count == 0)
        {
            Dialog.Alert("No guide to choose from yet", "This playlist's guide hasn't loaded, or it has no guide source. Add an EPG / XMLTV URL by editing the playlist, then try again.");
            return;
        }
        // A null here means no override, so the Automatic row is ticked. An empty string means "no
        // guide" was chosen. Any other value is the guide id whose row gets the tick.
        string? current = app.OverrideFor(ch)?.EpgId;

        var box = new TextBox { Tag = "Search the guide's channels", Text = SearchHint(ch.Name), Margin = new Thickness(0, 12, 0, 10) };
        var list = new ListBox { Height = 360, DisplayMemberPath = "Label" };
        // ListBoxItem's default padding hugs the text — give each row real breathing room.
        list.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)),
                new Setter(Control.ForegroundProperty, Application.Current.Resources["Nova.Text"]),
                new Setter(Control.FontSizeProperty, 14.0),
            },
        };

        // These two rows always lead the list, which is why Refresh's index 2 is the first search
        // match.
        var fixedPicks = new[]
        {
            new GuidePick((current == null ? "✓ " : "") + "Automatic: match by channel name and tvg-id", null, null),
            new GuidePick((current == ""   ? "✓ " : "") + "No guide for this channel", "", null),
        };

        void Refresh()
        {
            // With no tokens every guide channel passes. Matching checks the display name and the
            // id together. Shorter names sort first, then alphabetically, capped at 400: searching
            // "bbc one" lists "BBC One" above "BBC One HD".
            var tokens = SearchText.Tokens(box.Text);
            var matches = all.Where(kv => tokens.Length == 0 || SearchText.Matches(kv.Value + " " + kv.Key, tokens))
                             .OrderBy(kv => kv.Value.Length).ThenBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase)
                             .Take(400)
                             .Select(kv => new GuidePick((string.Equals(kv.Key, current, StringComparison.OrdinalIgnoreCase) ? "✓ " : "") + $"{kv.Value}   ·   {kv.Key}", kv.Key, kv.Value));
            list.ItemsSource = fixedPicks.Concat(matches).ToList();
            // When there's something to search for, the best match sits first and you just press Enter.
            list.SelectedIndex = list.Items.Count > 2 && tokens.Length > 0 ? 2 : 0;
        }
        box.TextChanged += (_, _) => Refresh();
        Refresh();

        var body = new StackPanel();
        body.Children.Add(Dialog.Body($"Which guide channel is \"{ch.Name}\"? {all.Count:N0} channels in this playlist's guide."));
        body.Children.Add(box);
        body.Children.Add(list);
        var d = new Dialog("Choose the guide for this channel", body, 600)
                    .AddButton("Cancel", "Nova.Outline", cancel: true)
                    .AddButton("Use this", "Nova.Primary", primary: true, canClose: () => list.SelectedItem != null);
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) d.CloseWith(1); };
        box.PreviewKeyDown += (_, e) =>
        {
            // Up and Down in the search box move the list selection, clamped between the first and
            // last row. Handled stops the caret from moving in the box.
            if (e.Key == System.Windows.Input.Key.Down && list.Items.Count > 0) { list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
            if (e.Key == System.Windows.Input.Key.Up   && list.Items.Count > 0) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
        };
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };

        // Cancel, or no GuidePick selected, leaves the guide unchanged. Otherwise the pick's Id
        // (null, empty or a guide key) and Name are applied.
        if (d.ShowModal() != 1 || list.SelectedItem is not GuidePick pick) return;
        app.SetChannelGuide(ch, pick.Id, pick.Name);
    }

    /// <summary>The channel name with its noise prefix and resolution tags pulled off, so the guide search starts near the answer.</summary>
    static string SearchHint(string name)
    {
        // Strips one leading tag in brackets or parentheses, or a 2–4 letter prefix ending in ':'
        // or '|'. For example, "[UK] BBC One HD" becomes "BBC One HD", and the next step removes
        // "HD".
        var s = System.Text.RegularExpressions.Regex.Replace(name, @"^\s*(\[[^\]]*\]|\([^)]*\)|[A-Za-z]{2,4}\s*[:|])\s*", "");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b(UHD|FHD|HD|SD|4K|HEVC|1080[pi]?|720p)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Trims only the ends, so a gap left inside the name by a removed tag stays.
        return s.Trim(' ', '-', '|');
    }

    public static void Hide(Nova.Models.Channel ch)
    {
        // Declining the prompt returns without changing the channel.
        if (!Dialog.Confirm("Hide channel", $"Hide \"{ch.Name}\"? It disappears from lists, search and the guide. Bring it back from Settings › Library and cache.", "Hide", destructive: false)) return;
        App.State.SetChannelHidden(ch, true);
    }

    /// <summary>
    /// Label is what the list shows. Id is null for automatic, empty for no guide, or otherwise the
    /// guide key.
    /// </summary>
    private sealed record GuidePick(string Label, string? Id, string? Name);
}
