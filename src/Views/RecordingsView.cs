/*
 * Builds, entirely in code, a page of live, series, scheduled and finished recordings. Render
 * rebuilds every row from App.State's recorder and store each time it runs. It runs on show, on
 * every recorder Changed event and on a 3-second timer, so elapsed times stay current. OnShown
 * subscribes and starts the timer, and OnHidden undoes both, so the two must be called in pairs.
 * Each row's buttons call back into the recorder, the store or the shell, then rely on the next
 * Render to show the result.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Nova.Data;
using Nova.Models;
using Nova.Services;
using Nova.Ui;

namespace Nova.Views;

/// <summary>
/// Everything being recorded, everything recorded, and everything scheduled. Play, show or
/// delete what you recorded, stop a series or cancel a scheduled recording: programmatic UI.
/// </summary>
public sealed class RecordingsView : UserControl, INavView
{
    /// <summary>
    /// Read afresh on each use, not cached.
    /// </summary>
    private AppState S => App.State;

    public string RailKey => "recordings";

    /// <summary>
    /// The only container Render clears and refills. It sits inside the ScrollViewer built in the
    /// constructor.
    /// </summary>
    private readonly StackPanel _body = new()
    {
        Margin = new Thickness(28, 0, 40, 30)
    };
    /// <summary>
    /// Only ticks between OnShown and OnHidden.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(3) };

    public RecordingsView()
    {
        Background = (Brush)FindResource("Nova.Bg");

        var root = new DockPanel();

        var header = new DockPanel { Margin = new Thickness(28, 20, 24, 10) };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        var record = new Button { Style = (Style)FindResource("Nova.Primary"), Content = "Record a channel now" };
        // Nothing happens when there is no active playlist or the channel picker returns nothing.
        // The title is the current programme's name from the guide, or "Live" when there is none.
        record.Click += async (_, _) =>
        {
            if (S.ActivePlaylist is not { } playlist) return;
            if (Dialog.PickChannel("Record a channel") is not { } channel) return;

            var now = S.NowNext(channel);
            await S.Recorder.StartAsync(playlist, channel.Name, channel.StreamUrl,
                channel.NeedsStalkerResolve, now.Now?.Title ?? "Live", null, null);
        };

        var folder = new Button
        {
            Style = (Style)FindResource("Nova.Outline"),
            Content = "Open folder",
            Margin = new Thickness(0, 0, 10, 0)
        };
        // UseShellExecute lets the shell open the folder path; without it, Process.Start would try
        // to run the folder as a program.
        folder.Click += (_, _) => Process.Start(new ProcessStartInfo(S.Recorder.Folder) { UseShellExecute = true });

        actions.Children.Add(folder);
        actions.Children.Add(record);
        // Docked right and added before the title, so the title, as the DockPanel's last child,
        // fills the remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(new TextBlock
        {
            Text = "Recordings",
            Style = (Style)FindResource("Nova.Title"),
            FontSize = 30
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Added last to root so it fills the space below the top-docked header.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _body
        });

        Content = root;
        // Registered once here; OnShown and OnHidden only start and stop the timer.
        _tick.Tick += (_, _) => Render();
    }

    public void OnShown()
    {
        // Subscribing holds a reference to this view from the recorder, which is why OnHidden
        // removes it.
        S.Recorder.Changed += Render;
        _tick.Start();
        Render();
    }

    public void OnHidden()
    {
        S.Recorder.Changed -= Render;
        _tick.Stop();
    }

    private void Render()
    {
        // Each button's closure is built anew here, so it always acts on the objects from this
        // pass.
        _body.Children.Clear();

        // ToList takes a snapshot so the loop doesn't iterate the recorder's live collection.
        var active = S.Recorder.Active.ToList();
        var scheduled = S.Store.ScheduledRecordings;
        var files = S.Recorder.Files();

        if (active.Count > 0)
        {
            Section("Recording now");
            foreach (var rec in active)
            {
                // The minutes are whole total minutes, so 1 h 5 min 9 s shows as "65:09".
                var elapsed = DateTime.Now - rec.StartedAt;
                Row(dot: true, rec.ChannelName + ": " + rec.Title,
                    $"{rec.Status}. Running for {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}.",
                    ("Stop and save", () => S.Recorder.Stop(rec), true));
            }
        }

        // Every-episode rules come before the single scheduled recordings.
        var rules = S.Store.AllSeriesRules;
        if (rules.Count > 0)
        {
            Section("Series");
            // Unix milliseconds, the same unit as StartMs and StopMs.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var rule in rules.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var next = SeriesScheduler.Next(rule, scheduled, now);
                // Counts scheduled recordings created from this rule. The count is shown only when
                // it is above 1.
                var queued = scheduled.Count(s => s.RuleId == rule.Id);
                // A null ChannelId means the rule matches any channel.
                var onWhat = rule.ChannelId is null ? "any channel" : rule.ChannelName;

                var detail = next is null
                    ? $"Every episode on {onWhat}. Nothing in the guide yet: Nova adds episodes as soon as they're listed"
                    : $"Every episode on {onWhat}. Next: {DateTimeOffset.FromUnixTimeMilliseconds(next.StartMs).LocalDateTime:ddd d MMM HH:mm}" +
                      (queued > 1 ? $" ({queued} scheduled)" : "");

                Row(dot: false, rule.Title, detail,
                    ("Stop", () =>
                    {
                        if (!Dialog.Confirm("Stop series recording",
                            $"Stop recording every episode of \"{rule.Title}\"? Its upcoming recordings are cancelled; recordings already made are kept.", "Stop", false))
                            return;

                        S.Store.RemoveSeriesRule(rule.Id);
                        // Raising Changed triggers Render through the subscription, so the row
                        // disappears.
                        S.Recorder.RaiseChanged();
                    }, false));
            }
        }

        if (scheduled.Count > 0)
        {
            Section("Scheduled");
            foreach (var rec in scheduled)
            {
                var start = DateTimeOffset.FromUnixTimeMilliseconds(rec.StartMs).LocalDateTime;
                var stop = DateTimeOffset.FromUnixTimeMilliseconds(rec.StopMs).LocalDateTime;
                // A non-null RuleId marks a recording queued by a series rule.
                var series = rec.RuleId is not null ? " · from a series recording" : "";
                Row(dot: false, rec.Title ?? "", $"{rec.ChannelName}, {start:ddd d MMM HH:mm} to {stop:HH:mm}{series}",
                    ("Cancel", () => S.Recorder.Cancel(rec), false));
            }
        }

        // This heading is always shown, with placeholder text when there are no files.
        Section("Recorded");
        if (files.Count == 0)
        {
            _body.Children.Add(new TextBlock
            {
                Text = "Nothing recorded yet. Press Record in the player, or pick a programme in the TV guide and choose Record or Record every episode.",
                Style = (Style)FindResource("Nova.Dim"),
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        foreach (var file in files)
        {
            Row(dot: false, Path.GetFileNameWithoutExtension(file.Name),
                $"{file.LastWriteTime:ddd d MMM yyyy, HH:mm}. {Size(file.Length)}.",
                ("Play", () => PlayFile(file), true),
                ("Show in folder", () => Process.Start("explorer.exe", $"/select,\"{file.FullName}\""), false),
                ("Delete", () =>
                {
                    if (!Dialog.Confirm("Delete recording", $"Delete \"{file.Name}\"? This can't be undone.", "Delete"))
                        return;
                    // A failed delete is reported as a toast. Render runs either way, so the list
                    // reflects what is really on disk.
                    try { file.Delete(); }
                    catch (Exception ex) { S.ShowToast("Couldn't delete: " + ex.Message); }
                    Render();
                }, false));
        }
    }

    /// <summary>
    /// Sizes under 1 GiB are shown as whole MB, e.g. 734003200 bytes is "700 MB". Larger sizes are
    /// shown as GB to one decimal, e.g. 1610612736 is "1.5 GB".
    /// </summary>
    private static string Size(long bytes)
        => bytes < 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024):0} MB"
            : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";

    private void Section(string text)
        => _body.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("Nova.SectionLabel"),
            FontSize = 19,
            Margin = new Thickness(0, 22, 0, 10)
        });

    /// <summary>
    /// Each action tuple becomes one button. Primary buttons get Nova.Primary, a label of exactly
    /// "Delete" gets Nova.Danger, and all others get Nova.Outline.
    /// </summary>
    private void Row(bool dot, string title, string sub, params (string Label, Action Do, bool Primary)[] actions)
    {
        var dock = new DockPanel();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var (label, act, primary) in actions)
        {
            var b = new Button
            {
                Style = (Style)FindResource(primary ? "Nova.Primary" : label == "Delete" ? "Nova.Danger" : "Nova.Outline"),
                Content = label,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 7, 14, 7)
            };
            b.Click += (_, _) => act();
            buttons.Children.Add(b);
        }
        // Buttons, then the optional dot, are docked before the text is added, so the text block
        // fills what is left between them.
        DockPanel.SetDock(buttons, Dock.Right);
        dock.Children.Add(buttons);

        if (dot)
        {
            var live = new System.Windows.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = (Brush)FindResource("Nova.Red"),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(live, Dock.Left);
            dock.Children.Add(live);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = (FontFamily)FindResource("Nova.Display"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = sub,
            Style = (Style)FindResource("Nova.Dim"),
            FontSize = 13,
            Margin = new Thickness(0, 2, 0, 0)
        });
        dock.Children.Add(text);

        _body.Children.Add(new Border
        {
            Background = (Brush)FindResource("Nova.Surface"),
            BorderBrush = (Brush)FindResource("Nova.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 12, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = dock
        });
    }

    /// <summary>Play a recording through a channel that points at the file.</summary>
    private static void PlayFile(FileInfo f)
    {
        MainWindow.Instance.Play(new Channel
        {
            Id = "rec_" + f.Name,
            Name = Path.GetFileNameWithoutExtension(f.Name),
            StreamUrl = new Uri(f.FullName).AbsoluteUri,
            Group = "Recordings",
            Kind = ContentKind.MOVIE
        });
    }
}
