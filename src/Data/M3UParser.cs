/*
 * Parses Extended M3U text line by line into live, movie and series channel lists, plus an EPG
 * address taken from the header. An #EXTINF line fills a set of pending fields, and an #EXTGRP
 * line sets a group for the entries after it. The next non-comment line is the stream URL: it
 * becomes a Channel built from the pending fields, and then those fields are reset. A URL line
 * with no #EXTINF before it is still kept if it contains "://", and gets a numbered default name.
 * Other bare lines are dropped.
 */
using System.Text.RegularExpressions;
using Nova.Models;

namespace Nova.Data;

/// <summary>Hand-rolled Extended-M3U parser.</summary>
public static partial class M3UParser
{
    /// <summary>
    /// Captures name="value" or name='value' pairs. A value cannot contain either quote character.
    /// </summary>
    [GeneratedRegex(@"([\w-]+)=[""']([^""']*)[""']")]
    private static partial Regex AttrRegex();

    /// <summary>
    /// Matches url-tvg or x-tvg-url in any letter case.
    /// </summary>
    [GeneratedRegex(@"(?:url-tvg|x-tvg-url)=[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex UrlTvgRegex();

    public static PlaylistContent Parse(TextReader reader)
    {
        var live = new List<Channel>();
        var movies = new List<Channel>();
        var series = new List<Channel>();
        string? epgUrl = null;

        string pendingName = "";
        string? pendingLogo = null;
        string pendingGroup = "Uncategorized";
        string? pendingEpgId = null;
        bool hasPending = false;
        // per-entry catchup/timeshift, reset like the rest of the pending fields
        string? pendingCatchup = null;
        string? pendingCatchupSource = null;
        int pendingCatchupDays = 0;
        // #EXTGRP applies to the whole list until the next one
        string? listGroup = null;

        // Counts the channels created so far. It drives both the m3u_N ids and the default
        // "Channel N" names.
        int count = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var l = line.Trim();
            // Blank lines leave the pending fields in place, so an #EXTINF and its URL may be
            // separated by empty lines.
            if (l.Length == 0) { /* blank line — intentionally NOT a terminator. */ }
            else if (l.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                // The first header carrying an EPG attribute wins. Later headers can only fill
                // epgUrl while it is still null.
                if (epgUrl == null) epgUrl = UrlTvgRegex().Match(l) is { Success: true } m ? m.Groups[1].Value.Trim().NullIfBlank() : null;
            }
            else if (l.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                // Each #EXTINF overwrites every pending field, so when two appear in a row only
                // the second one applies.
                hasPending = true;
                var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Text before the separator comma is searched for attributes and text after it is
                // the display name. With no separator, the whole line is attributes and the name
                // is empty.
                var split = FindNameComma(l);
                var attrPart = split >= 0 ? l[..split] : l;
                var namePart = split >= 0 ? l[(split + 1)..].Trim() : "";
                foreach (Match m in AttrRegex().Matches(attrPart)) attrs[m.Groups[1].Value] = m.Groups[2].Value;

                pendingEpgId = attrs.GetValueOrDefault("tvg-id").NullIfBlank();
                pendingLogo = attrs.GetValueOrDefault("tvg-logo").NullIfBlank();
                // The group comes from group-title first, then the current #EXTGRP, then
                // "Uncategorized".
                pendingGroup = attrs.GetValueOrDefault("group-title").NullIfBlank() ?? listGroup ?? "Uncategorized";
                pendingCatchup = (attrs.GetValueOrDefault("catchup") ?? attrs.GetValueOrDefault("catchup-type")).NullIfBlank();
                pendingCatchupSource = attrs.GetValueOrDefault("catchup-source").NullIfBlank();
                // catchup-days is the catch-up flavour most players call "timeshift"; tvg-rec is the archive window in days
                pendingCatchupDays = int.TryParse(attrs.GetValueOrDefault("catchup-days") ?? attrs.GetValueOrDefault("timeshift") ?? attrs.GetValueOrDefault("tvg-rec"), out var cd) ? cd : 0;
                // Uses count + 1 because the channel about to be created will take that number.
                pendingName = namePart.NullIfBlank() ?? attrs.GetValueOrDefault("tvg-name").NullIfBlank() ?? $"Channel {count + 1}";
            }
            else if (l.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the 8-character "#EXTGRP:" prefix, and a blank value clears listGroup. If
                // the pending entry still shows "Uncategorized", the new group is applied to it as
                // well.
                listGroup = l[8..].Trim().NullIfBlank();
                if (hasPending && pendingGroup == "Uncategorized" && listGroup != null)
                    pendingGroup = listGroup;
            }
            else if (!l.StartsWith('#'))
            {
                // A line reaches here when it is non-empty and does not start with '#'.
                if (hasPending || l.Contains("://"))
                {
                    count++;
                    var kind = Classify(l, pendingGroup);
                    var ch = new Channel
                    {
                        Id = $"m3u_{count}",
                        Name = string.IsNullOrWhiteSpace(pendingName) ? $"Channel {count}" : pendingName,
                        StreamUrl = l,
                        LogoUrl = pendingLogo,
                        Group = pendingGroup,
                        EpgId = pendingEpgId,
                        Kind = kind,
                        CatchupType = pendingCatchup,
                        CatchupSource = pendingCatchupSource,
                        Archive = pendingCatchup != null || pendingCatchupSource != null || pendingCatchupDays > 0,
                        ArchiveDays = pendingCatchupDays
                    };
                    (kind == ContentKind.LIVE ? live : kind == ContentKind.MOVIE ? movies : series).Add(ch);
                }
                // Reset runs after every non-comment line, whether or not it produced a channel,
                // so stray fields never carry over to a later URL.
                pendingName = "";
                pendingLogo = null;
                pendingGroup = "Uncategorized";
                pendingEpgId = null;
                hasPending = false;
                pendingCatchup = null;
                pendingCatchupSource = null;
                pendingCatchupDays = 0;
            }
        }
        return new PlaylistContent { Live = live, Movies = movies, Series = series, DetectedEpgUrl = epgUrl };
    }

    public static PlaylistContent Parse(string content) => Parse(new StringReader(content));

    /// <summary>Find the EXTINF name/attribute separator comma. A comma is only the separator OUTSIDE quotes —
    /// <c>#EXTINF:-1 tvg-name="Channel 1, FHD"</c> has the first comma inside the attribute and must not split there.</summary>
    private static int FindNameComma(string line)
    {
        // Holds the open quote character, or '\0' when outside quotes.
        char quote = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // A quote opens only right after '=', so an apostrophe elsewhere is plain text. In
            // #EXTINF:-1 tvg-name="Channel 1, FHD",Channel 1 the first comma is inside quotes, and
            // the comma after the closing quote is returned.
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c is '"' or '\'') { if (i > 0 && line[i - 1] == '=') quote = c; }
            else if (c == ',') return i;
        }
        return -1;
    }

    /// <summary>URL and group-title heuristics: movies and series use /movie/ and /series/ URL shapes.</summary>
    private static ContentKind Classify(string url, string group)
    {
        // Movie checks run first, so groups like "Movie Series" or "VOD Series" classify as MOVIE.
        // Only lines that fail every movie test can become SERIES, and anything else is LIVE.
        var u = url.ToLowerInvariant();
        var g = group.ToLowerInvariant();
        if (u.Contains("/movie/") || g.StartsWith("vod") || g.Contains("movie")) return ContentKind.MOVIE;
        if (u.Contains("/series/") || g.Contains("series")) return ContentKind.SERIES;
        return ContentKind.LIVE;
    }
}
