using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Picks the channel to fall back to when one goes dead: the first live candidate with the same known guide
/// id, otherwise the first with the same normalised name. Pure.
/// </summary>
public static class BackupFinder
{
    public static Channel? Find(Channel ch, IEnumerable<Channel> candidates)
    {
        // A synthesised "~name:" id does not count, so channels that merely share a name-based id
        // fall through to name matching.
        var epg = Known(ch);
        var name = EpgNames.Normalise(ch.Name);

        Channel? nameMatch = null;
        foreach (var c in candidates)
        {
            if (!c.IsLive) continue;
            // A guide-id match returns immediately, even when an earlier candidate already matched
            // by name.
            if (epg != null && string.Equals(Known(c), epg, StringComparison.OrdinalIgnoreCase)) return c;
            // Names that normalise to fewer than 2 characters are never matched, and only the
            // first name match is kept.
            if (nameMatch == null && name.Length >= 2 && EpgNames.Normalise(c.Name) == name) nameMatch = c;
        }
        return nameMatch;
    }

    /// <summary>An id we actually know, rather than the <c>~name:</c> one we synthesise when there isn't one.</summary>
    internal static string? Known(Channel c)
    {
        var id = c.EpgId;
        // The prefix check is ordinal and case-sensitive.
        return string.IsNullOrEmpty(id) || id.StartsWith(PlaylistContent.NameKeyPrefix, StringComparison.Ordinal)
            ? null
            : id;
    }
}
