using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nova.Data;
using Nova.Models;

namespace Nova.Ui;

/// <summary>
/// "My schedule" in the guide: the active playlist's reminders, scheduled recordings, series
/// rules and keyword alerts, each with a way to cancel it; and the guide's "Alert me whenever…".
/// </summary>
public static class ScheduleDialog
{
    public static void Show()
    {
        var app = App.State;
        if (app.ActivePlaylist is null) { Dialog.Alert("My schedule", "Open a playlist first: the schedule follows its guide."); return; }
        var body = new StackPanel();
        var d = new Dialog("My schedule", body, 640).AddButton("Close", "Nova.Primary", primary: true, cancel: true);
        void Rebuild() => Fill(body);
        app.ScheduleChanged += Rebuild;
        d.Closed += (_, _) => app.ScheduleChanged -= Rebuild;
        Fill(body);
        d.ShowModal();
    }

    private static void Fill(StackPanel body)
    {
        var app = App.State;
        body.Children.Clear();
        if (app.ActivePlaylist is not { } p) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var reminders = app.Store.Reminders(p.Id).OrderBy(r => r.StartMs).ToList();
        var scheduled = app.Store.ScheduledRecordings.Where(r => r.PlaylistId == p.Id).ToList();
        var rules = app.Store.SeriesRules(p.Id).OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

        if (reminders.Count + scheduled.Count + rules.Count == 0)
        {
            body.Children.Add(Dialog.Body("Nothing scheduled. In the guide, choose a programme and pick Remind me or Record."));
            return;
        }

        if (reminders.Count > 0) Section(body, "REMINDERS");
        foreach (var r in reminders)
            Row(body, r.ProgrammeTitle, $"{r.ChannelName} · {When(r.StartMs)}" + (r.RuleId != null ? " · every episode" : ""),
                "Cancel", () => app.RemoveReminder(r));

        if (scheduled.Count > 0) Section(body, "RECORDINGS");
        foreach (var r in scheduled)
            Row(body, r.Title ?? "Recording", $"{r.ChannelName} · {When(r.StartMs)}" + (r.RuleId != null ? " · every episode" : ""),
                "Cancel", () => app.Recorder.Cancel(r));

        var series = rules.Where(r => r.Match != SeriesRule.ByKeyword).ToList();
        var alerts = rules.Where(r => r.Match == SeriesRule.ByKeyword).ToList();
        if (series.Count > 0) Section(body, "EVERY EPISODE");
        foreach (var rule in series)
            Row(body, rule.Title, $"{(rule.Action == SeriesRule.Record ? "Recording" : "Reminding you of")} every episode on {rule.ChannelName}. {Next(rule, reminders, scheduled, now)}",
                "Remove", () => app.RemoveRule(rule));
        if (alerts.Count > 0) Section(body, "ALERTS");
        foreach (var rule in alerts)
            Row(body, "“" + rule.Title + "”", $"Whenever it's on, on any channel. {Next(rule, reminders, scheduled, now)}",
                "Remove", () => app.RemoveRule(rule));
    }

    /// <summary>The rule's next airing: its next recording, or for reminders its next reminder.</summary>
    private static string Next(SeriesRule rule, List<ReminderEntity> reminders, List<ScheduledRecording> scheduled, long now)
    {
        var start = rule.Action == SeriesRule.Record
            ? SeriesScheduler.Next(rule, scheduled, now)?.StartMs
            : reminders.FirstOrDefault(r => r.RuleId == rule.Id && r.StartMs > now)?.StartMs;
        return start is { } s ? "Next: " + When(s) : "Nothing in the guide yet";
    }

    private static string When(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("ddd d MMM, HH:mm");

    private static void Section(StackPanel body, string text) => body.Children.Add(new TextBlock
    {
        Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, body.Children.Count > 0 ? 18 : 0, 0, 8),
        Foreground = (Brush)Application.Current.FindResource("Nova.TextFaint"),
    });

    private static void Row(StackPanel body, string title, string detail, string action, Action act)
    {
        var button = new Button { Content = action, Style = (Style)Application.Current.FindResource("Nova.Outline"), Padding = new Thickness(12, 5, 12, 5), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => act();
        DockPanel.SetDock(button, Dock.Right);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)Application.Current.FindResource("Nova.Text") });
        text.Children.Add(new TextBlock { Text = detail, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)Application.Current.FindResource("Nova.TextDim") });
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(button);
        row.Children.Add(text);
        body.Children.Add(new Border
        {
            Background = (Brush)Application.Current.FindResource("Nova.Surface2"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 10, 10), Margin = new Thickness(0, 0, 0, 8), Child = row,
        });
    }

    /// <summary>Asks for the words of a keyword alert, starting from a programme's title, and adds
    /// it as Settings › Notifications does.</summary>
    public static void AskKeywordAlert(string title)
    {
        var app = App.State;
        var box = new TextBox { Text = title, Tag = "A team, show or film", Margin = new Thickness(0, 12, 0, 0), FontSize = 15 };
        var body = new StackPanel();
        body.Children.Add(Dialog.Body("Nova reminds you whenever a programme with all these words in its title is in the guide, on any channel."));
        body.Children.Add(box);
        var d = new Dialog("Alert me whenever it's on", body, 480)
            .AddButton("Cancel", "Nova.Outline", cancel: true)
            .AddButton("Add alert", "Nova.Primary", primary: true, canClose: () => SearchText.Tokens(box.Text).Length > 0);
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        if (d.ShowModal() != 1) return;
        var text = box.Text.Trim();
        if (app.ActivePlaylist == null) { app.ShowToast("Open a playlist first: alerts use its guide"); return; }
        var already = app.AddKeywordAlert(text);
        app.ShowToast(already > 0
            ? $"⏰ Alert for “{text}” set: {already} coming up"
            : $"⏰ Alert for “{text}” set. Nova will remind you as soon as the guide lists it");
    }
}
