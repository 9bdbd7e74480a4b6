using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Turns series rules into concrete recordings. Pure, so it is testable: given the rules, the channels and
/// the guide it returns the programmes that should be recorded <em>and aren't already</em>.
/// </summary>
public static class SeriesScheduler
{
    // How far ahead of now the guide is searched.
    public static readonly TimeSpan Horizon = TimeSpan.FromDays(7);

    /// <summary>The normalised form a rule's title takes and how titles compare. Guide titles carry
    /// "New:"/"(Live)" markers and re-runs say the same thing every night in a different case, so both
    /// sides go through the same stripping before they are compared.</summary>
    public static string Key(string? title)
    {
        // Example: "New: The Chase (Repeat)" and "the chase" both give "the chase".
        var t = StripMarkers(title);
        return string.Join(' ', SearchText.Tokens(t));
    }

    private static string StripMarkers(string? title)
    {
        // The title is dereferenced without a null check, so callers must pass a non-null title.
        var t = title!.Trim();
        // Each prefix is tested once in this order, so several stacked markers are stripped only
        // if they appear in this order.
        foreach (var p in new[] { "new:", "new -", "live:", "premiere:" })
            if (t.StartsWith(p, StringComparison.OrdinalIgnoreCase)) t = t[p.Length..].Trim();
        foreach (var s in new[] { "(new)", "(live)", "(repeat)", "(r)" })
            if (t.EndsWith(s, StringComparison.OrdinalIgnoreCase)) t = t[..^s.Length].Trim();
        return t;
    }

    public static bool Matches(SeriesRule rule, string title)
    {
        if (rule.Match == SeriesRule.ByKeyword)
        {
            // Every word must be present, in any order: "news bbc" finds "BBC News".
            // Whole-word comparison stops "sport" turning up in "Disports".
            var words = SearchText.Tokens(rule.Title);
            // A keyword rule whose text folds to nothing matches no programme rather than every
            // programme.
            if (words.Length == 0) return false;
            var folded = SearchText.Fold(title);
            foreach (var w in words)
                if (!folded.Contains(" " + w + " ", StringComparison.Ordinal)) return false;
            return true;
        }

        var key = Key(rule.Title);
        // An empty key never matches, so a rule titled only with markers or punctuation records
        // nothing.
        return key.Length > 0 && Key(title) == key;
    }

    /// <summary>What a series rule should arm. With SkipRepeats on, a story whose synopsis is already in
    /// <paramref name="scheduled"/> (a rule's own recordings count too) isn't taken twice.</summary>
    public static List<ScheduledRecording> Plan(
        IReadOnlyList<SeriesRule> rules,
        IReadOnlyList<Channel> live,
        IReadOnlyDictionary<string, List<Programme>> guide,
        IReadOnlyList<ScheduledRecording> scheduled,
        long nowMs)
    {
        var plans = new List<ScheduledRecording>();
        if (rules.Count == 0) return plans;

        // This keys on channel and start time, so a programme already scheduled by hand or by an
        // earlier run is never planned twice.
        var have = scheduled.Select(s => (s.ChannelId, s.StartMs)).ToHashSet();
        var horizon = nowMs + (long)Horizon.TotalMilliseconds;

        // Stories already covered, by title and synopsis.
        var seen = scheduled.Concat(plans)
            .Where(s => !string.IsNullOrWhiteSpace(s.Description))
            .Select(s => (Key: Key(s.Title), Desc: s.Description!.Trim()))
            .ToHashSet();

        foreach (var rule in rules.Where(r => r.Action == SeriesRule.Record))
        {
            var ruleKey = Key(rule.Title);
            // A RECORD rule whose title normalises to nothing is skipped.
            if (ruleKey.Length == 0) continue;

            var skipped = rule.Skipped.ToHashSet();
            foreach (var ch in live)
            {
                if (rule.ChannelId != null && ch.Id != rule.ChannelId) continue;
                if (ch.EpgId == null || !guide.TryGetValue(ch.EpgId, out var programmes)) continue;

                foreach (var p in programmes)
                {
                    // A programme already in progress is still taken, because only those that have
                    // already ended are excluded. REMIND uses the start time instead.
                    if (p.StopMs <= nowMs || p.StartMs > horizon) continue;
                    if (!Matches(rule, p.Title)) continue;
                    // The same programme already being recorded - set by hand, or by this rule last time.
                    if (have.Contains((ch.Id, p.StartMs))) continue;
                    // Skipped entries use the "channelId|startMs" format; a differently shaped
                    // string never matches.
                    if (skipped.Contains($"{ch.Id}|{p.StartMs}")) continue;

                    var desc = p.Description?.Trim();
                    // A repeat is identified by the programme's title key plus the trimmed synopsis,
                    // as the scheduled entries are. A programme with no synopsis is never treated as a repeat.
                    if (rule.SkipRepeats && !string.IsNullOrEmpty(desc) && !seen.Add((Key(p.Title), desc!)))
                        continue;
                    // The slot is marked as taken only after every filter has passed, so a later
                    // rule or channel pass cannot plan the same slot.
                    have.Add((ch.Id, p.StartMs));

                    plans.Add(new ScheduledRecording
                    {
                        PlaylistId = rule.PlaylistId,
                        ChannelId = ch.Id,
                        ChannelName = ch.Name,
                        StreamUrl = ch.StreamUrl,
                        NeedsStalkerResolve = ch.NeedsStalkerResolve,
                        Title = p.Title,
                        StartMs = p.StartMs,
                        StopMs = p.StopMs,
                        RuleId = rule.Id,
                        Description = desc
                    });
                }
            }
        }
        return plans;
    }

    /// <summary>What a REMIND rule should raise a reminder for. Same shape as <see cref="Plan"/>: it is pure,
    /// and leaves actually arming the timer to the caller.</summary>
    public static List<ReminderEntity> PlanReminders(
        IReadOnlyList<SeriesRule> rules,
        IReadOnlyList<Channel> live,
        IReadOnlyDictionary<string, List<Programme>> guide,
        IReadOnlyList<ReminderEntity> existing,
        long nowMs)
    {
        var plans = new List<ReminderEntity>();
        var have = existing.Select(r => (r.ChannelId, r.StartMs)).ToHashSet();
        var horizon = nowMs + (long)Horizon.TotalMilliseconds;

        foreach (var rule in rules.Where(r => r.Action == SeriesRule.Remind))
        {
            var skipped = rule.Skipped.ToHashSet();
            foreach (var ch in live)
            {
                if (rule.ChannelId != null && ch.Id != rule.ChannelId) continue;
                if (ch.EpgId == null || !guide.TryGetValue(ch.EpgId, out var programmes)) continue;

                foreach (var p in programmes)
                {
                    // Only programmes that have not started yet get a reminder; one starting
                    // exactly now is excluded.
                    if (p.StartMs <= nowMs || p.StartMs > horizon) continue;
                    if (!Matches(rule, p.Title)) continue;
                    // The slot is claimed before the skip check runs, so a skipped slot also
                    // blocks any later rule from claiming it in this pass.
                    if (!have.Add((ch.Id, p.StartMs))) continue;
                    if (skipped.Contains($"{ch.Id}|{p.StartMs}")) continue;

                    plans.Add(new ReminderEntity
                    {
                        ChannelId = ch.Id,
                        StartMs = p.StartMs,
                        StopMs = p.StopMs,
                        PlaylistId = rule.PlaylistId,
                        ChannelName = ch.Name,
                        StreamUrl = ch.StreamUrl,
                        LogoUrl = ch.LogoUrl,
                        Group = ch.Group,
                        Kind = ch.Kind.ToString(),
                        NeedsStalkerResolve = ch.NeedsStalkerResolve,
                        EpgId = ch.EpgId,
                        ProgrammeTitle = p.Title,
                        TriggerAt = p.StartMs,
                        RuleId = rule.Id
                    });
                }
            }
        }
        return plans;
    }

    /// <summary>The recording a series rule will make next, for the Schedule screen to say so.</summary>
    public static ScheduledRecording? Next(
        SeriesRule rule, IReadOnlyList<ScheduledRecording> scheduled, long nowMs) =>
        scheduled.Where(s => s.RuleId == rule.Id && s.StopMs > nowMs)
                 .OrderBy(s => s.StartMs).FirstOrDefault();
}
