using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Applies per-channel overrides (hide, rename, guide id) ahead of the source's content.
/// </summary>
public static class ChannelCustomiser
{
    public static PlaylistContent Apply(PlaylistContent c, IReadOnlyList<ChannelOverride> overrides)
    {
        // With no overrides, the same instance is returned uncopied.
        if (overrides.Count == 0) return c;
        // When a channel has several overrides, only the first one in list order is applied.
        var map = overrides.GroupBy(o => o.ChannelId).ToDictionary(g => g.Key, g => g.First());
        return new PlaylistContent
        {
            Live = Apply(c.Live, true, map),
            Movies = Apply(c.Movies, false, map),
            Series = Apply(c.Series, false, map),
            DetectedEpgUrl = c.DetectedEpgUrl
        };
    }

    private static List<Channel> Apply(List<Channel> list, bool live, Dictionary<string, ChannelOverride> map)
    {
        var result = new List<Channel>(list.Count);
        foreach (var ch in list)
        {
            if (!map.TryGetValue(ch.Id, out var o)) { result.Add(ch); continue; }
            // A hidden channel is dropped entirely, and its other overrides are ignored.
            if (o.Hidden) continue;
            // EpgId is only applied to live channels, so a tvg-id left behind in a movie's override row
            // can't make it fetch a guide.
            result.Add(ch with
            {
                Name = string.IsNullOrWhiteSpace(o.Name) ? ch.Name : o.Name.Trim(),
                EpgId = live && o.EpgId is { } epg
                    ? epg.Length == 0 ? null : epg
                    : ch.EpgId
            });
        }
        return result;
    }
}
