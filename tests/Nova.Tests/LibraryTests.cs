using Nova.Data;
using Nova.Models;

namespace Nova.Tests;

/// <summary>The user's library in Store, its backup, and the series rules planned from the guide.</summary>
public class LibraryTests
{
    private static Channel Ch(string id, string name = "Chan", string? epg = null) =>
        new() { Id = id, Name = name, StreamUrl = "http://s/" + id, EpgId = epg ?? id, Group = "News" };

    [Fact]
    public void StoreKeepsTheLibrary()
    {
        var store = Store.Load();
        var p = store.AddPlaylist(new PlaylistEntity { Name = "P", Url = "http://p" });

        // Favourites toggle.
        Assert.True(store.ToggleFavorite(p.Id, Ch("a")));
        Assert.Equal(["a"], store.FavoriteIds(p.Id));
        Assert.False(store.ToggleFavorite(p.Id, Ch("a")));
        Assert.Empty(store.Favorites(p.Id));

        // Recents keep the resume point; the 151st drops the oldest.
        store.UpsertRecent(new RecentEntity { PlaylistId = p.Id, ChannelId = "film", PositionMs = 60_000, DurationMs = 120_000, WatchedAt = 1 });
        Assert.Equal(0.5, store.Recent(p.Id, "film")!.Progress);
        for (int i = 0; i < 150; i++) store.UpsertRecent(new RecentEntity { PlaylistId = p.Id, ChannelId = "c" + i, WatchedAt = 10 + i });
        Assert.Equal(150, store.Recents(p.Id).Count);
        Assert.Null(store.Recent(p.Id, "film"));

        // Reminders: one per channel and start; fired ones go, with the long-past.
        var future = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        var r = new ReminderEntity { PlaylistId = p.Id, ChannelId = "a", StartMs = future };
        Assert.True(store.AddReminder(r));
        Assert.False(store.AddReminder(new ReminderEntity { PlaylistId = p.Id, ChannelId = "a", StartMs = future }));
        store.MarkReminderNotified(r);
        Assert.True(store.Reminders(p.Id).Single().Notified);
        store.AddReminder(new ReminderEntity { PlaylistId = p.Id, ChannelId = "b", StartMs = 1 });
        store.MarkReminderFired(r);
        Assert.Empty(store.AllReminders);

        // Scheduled recordings each get an id of their own, which removal keys on.
        var first = new ScheduledRecording { PlaylistId = p.Id, ChannelId = "a", StartMs = 2 };
        var second = new ScheduledRecording { PlaylistId = p.Id, ChannelId = "a", StartMs = 1 };
        store.AddRecording(first);
        store.AddRecording(second);
        Assert.NotEqual(first.Id, second.Id);
        store.RemoveRecording(first.Id);
        Assert.Equal([second.Id], store.ScheduledRecordings.Select(x => x.Id));

        // A rule takes what it planned with it.
        var rule = new SeriesRule { PlaylistId = p.Id, Title = "Show" };
        store.AddSeriesRule(rule);
        store.AddRecording(new ScheduledRecording { PlaylistId = p.Id, RuleId = rule.Id });
        store.AddReminder(new ReminderEntity { PlaylistId = p.Id, ChannelId = "z", StartMs = future, RuleId = rule.Id });
        store.SkipRuleAiring(rule.Id, "a", future);
        Assert.Equal([$"a|{future}"], store.SeriesRules(p.Id).Single().Skipped);
        store.RemoveSeriesRule(rule.Id);
        Assert.Equal([second.Id], store.ScheduledRecordings.Select(x => x.Id));
        Assert.Empty(store.AllReminders);

        // A channel override lives while it changes something.
        store.UpdateOverride(p.Id, "a", "Chan", o => o.Name = "Mine");
        Assert.Equal("Mine", store.Overrides(p.Id).Single().Name);
        store.UpdateOverride(p.Id, "a", "Chan", o => o.Name = null);
        Assert.Empty(store.Overrides(p.Id));

        // Deleting the playlist takes everything of it.
        store.ToggleFavorite(p.Id, Ch("a"));
        store.DeletePlaylist(p.Id);
        Assert.Empty(store.AllFavorites);
        Assert.Empty(store.AllRecents);
        Assert.Empty(store.ScheduledRecordings);
    }

    [Fact]
    public void OverridesRenameHideAndRegideChannels()
    {
        var content = new PlaylistContent { Live = [Ch("a", "Alpha"), Ch("b", "Beta"), Ch("c", "Gamma")] };
        var applied = ChannelCustomiser.Apply(content,
        [
            new ChannelOverride { ChannelId = "a", Name = "Mine" },
            new ChannelOverride { ChannelId = "b", Hidden = true },
            new ChannelOverride { ChannelId = "c", EpgId = "other.guide" },
        ]);
        Assert.Equal(["Mine", "Gamma"], applied.Live.Select(c => c.Name));
        Assert.Equal("other.guide", applied.Live[1].EpgId);
    }

    [Fact]
    public void BackupExportsAndImports()
    {
        var home = Store.Load();
        var src = home.AddPlaylist(new PlaylistEntity { Name = "Mine", SourceType = "XTREAM", Url = "http://x", Username = "u", Password = "p" });
        home.ToggleFavorite(src.Id, Ch("a"));
        home.UpsertRecent(new RecentEntity { PlaylistId = src.Id, ChannelId = "film", PositionMs = 42 });
        var settings = new Settings { ProxyType = "SOCKS", ProxyHost = "proxy", TmdbApiKey = "key", LastPlaylistId = src.Id, ParentalPin = "1234" };
        var json = Backup.Export(home, settings);

        // Another device that already has the same account under another id.
        var other = Store.Load();
        other.AddPlaylist(new PlaylistEntity { Name = "Pad" });
        var same = other.AddPlaylist(new PlaylistEntity { Name = "Old name", SourceType = "XTREAM", Url = "http://x", Username = "u", Password = "p" });
        var there = new Settings();
        var r = Backup.Import(other, there, json);

        Assert.Equal((1, 1, 1), (r.Playlists, r.Favorites, r.History));
        Assert.Equal(["Pad", "Mine"], other.Playlists.OrderBy(x => x.Id).Select(x => x.Name));
        Assert.Equal(same.Id, other.Favorites(same.Id).Single().PlaylistId);
        Assert.Equal(42, other.Recent(same.Id, "film")!.PositionMs);
        Assert.Equal(("SOCKS", "proxy", "key", same.Id, "1234"),
            (there.ProxyType, there.ProxyHost, there.TmdbApiKey, there.LastPlaylistId, there.ParentalPin));
        Assert.Equal(ProxyType.SOCKS, there.ProxyConfig()!.Type);

        Assert.Throws<ArgumentException>(() => Backup.Import(other, there, """{"app":"Other"}"""));
        Assert.Throws<ArgumentException>(() => Backup.Import(other, there, "not json"));
    }

    [Fact]
    public void ResetKeepsWhatIsNotAPreference()
    {
        var s = new Settings { DisclaimerAccepted = true, LastPlaylistId = 7, ParentalPin = "1234", WireGuardConf = "conf", UpdateLastCheck = 99,
                               AccentColor = 1, BufferPreset = "HIGH", UiScale = "1.3", LockedGroups = ["Adults"] };
        s.ResetToDefaults();
        Assert.Equal((true, 7L, "1234", "conf", 99L), (s.DisclaimerAccepted, s.LastPlaylistId, s.ParentalPin, s.WireGuardConf, s.UpdateLastCheck));
        Assert.Equal((0xFF00E5A0L, "BALANCED", "AUTO"), (s.AccentColor, s.BufferPreset, s.UiScale));
        Assert.Empty(s.LockedGroups);
    }

    [Fact]
    public void SeriesRulesArePlanned()
    {
        var now = 1_000_000_000_000L;
        Programme P(long startMin, string title, string desc = "") =>
            new("g", title, desc, now + startMin * 60_000, now + (startMin + 30) * 60_000, "");
        var live = new List<Channel> { Ch("a", epg: "g"), Ch("b", epg: "g") };
        var guide = new Dictionary<string, List<Programme>>
        {
            ["g"] =
            [
                P(-60, "The Chase"),                     // over
                P(-10, "New: The Chase (Repeat)", "Ep 1"), // on now: still recorded
                P(60, "the chase", "Ep 1"),              // same story again
                P(120, "The Chase", "Ep 2"),
                P(180, "Chase Me"),
                P(200, "The Chase", "Ep 3"),
            ],
        };
        var record = new SeriesRule { PlaylistId = 7, Title = "The Chase", ChannelId = "a" };
        record.Skipped.Add($"a|{now + 200 * 60_000}");
        var already = new ScheduledRecording { ChannelId = "a", StartMs = now + 120 * 60_000 };

        var plan = SeriesScheduler.Plan([record], live, guide, [already], now);
        Assert.Equal([-10L], plan.Select(x => (x.StartMs - now) / 60_000));
        Assert.Equal((7L, "a", record.Id), (plan[0].PlaylistId, plan[0].ChannelId, plan[0].RuleId));
        // A keyword rule knows a story by its programme's title: one an earlier run took on "a" isn't taken again.
        var keyword = new SeriesRule { Match = SeriesRule.ByKeyword, Title = "chase", ChannelId = "b" };
        var earlier = new ScheduledRecording { ChannelId = "a", StartMs = now + 120 * 60_000, Title = "The Chase", Description = "Ep 2" };
        Assert.Equal([-10L, 180L, 200L], SeriesScheduler.Plan([keyword], live, guide, [earlier], now).Select(x => (x.StartMs - now) / 60_000));

        // Reminders only for what hasn't started, on any channel, by keyword.
        var alert = new SeriesRule { Action = SeriesRule.Remind, Match = SeriesRule.ByKeyword, Title = "chase the" };
        var reminders = SeriesScheduler.PlanReminders([alert], live, guide, [], now);
        Assert.Equal(6, reminders.Count);
        Assert.All(reminders, x => Assert.True(x.StartMs > now && x.TriggerAt == x.StartMs));
        Assert.DoesNotContain(reminders, x => x.ProgrammeTitle == "Chase Me");

        Assert.False(SeriesScheduler.Matches(new SeriesRule { Match = SeriesRule.ByKeyword, Title = "sport" }, "Disports"));
        Assert.False(SeriesScheduler.Matches(new SeriesRule { Title = "(new)" }, "(new)"));
        Assert.Same(plan[0], SeriesScheduler.Next(record, [.. plan, already], now));
    }
}
