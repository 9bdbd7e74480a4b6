using System;
using System.Collections.Generic;

namespace Nova.Models;

public sealed record Channel
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string StreamUrl { get; init; }
    public string? LogoUrl { get; init; }
    public string? Group { get; init; } = "Uncategorized";
    public string? EpgId { get; init; }
    public ContentKind Kind { get; init; } = ContentKind.LIVE;
    public bool NeedsStalkerResolve { get; init; }
    public bool Archive { get; init; }
    public int ArchiveDays { get; init; }
    public string? StreamId { get; init; }
    public string? CatchupType { get; init; }
    public string? CatchupSource { get; init; }
    /// <summary>Assigned (1…) by <see cref="PlaylistContent.Normalise"/> —
    /// the item's position in its list. 0 until normalised.</summary>
    public int Number { get; set; }
    public bool IsLive => Kind == ContentKind.LIVE;
}
public sealed class PlaylistContent
{
    /// <summary>Auto-detected EPG URL.</summary>
    public string? DetectedEpgUrl { get; init; }
    public List<Channel> Live { get; init; } = new();
    public List<Channel> Movies { get; init; } = new();
    public List<Channel> Series { get; init; } = new();
    /// <summary>
    /// Any kind other than LIVE or MOVIE maps to Series.
    /// </summary>
    public List<Channel> ByKind(ContentKind k) => k == ContentKind.LIVE ? Live : k == ContentKind.MOVIE ? Movies : Series;
    /// <summary>Prefix of the name-based EPG key that normalisation gives every
    /// live channel without an EPG id.</summary>
    public const string NameKeyPrefix = "~name:";
    /// <summary>
    /// Builds a new content object instead of changing this one; the detected EPG URL is carried
    /// over unchanged.
    /// </summary>
    public PlaylistContent Normalise() => new()
    {
        Live = Norm(Live, live: true), Movies = Norm(Movies, live: false), Series = Norm(Series, live: false),
        DetectedEpgUrl = DetectedEpgUrl,
    };
    /// <summary>Makes Channel.Id unique within the list (suffix #N), numbers the
    /// entries by position and — live only — gives every channel without an EPG
    /// id the name key.</summary>
    internal static List<Channel> Norm(List<Channel> list, bool live)
    {
        var seen = new Dictionary<string, int>();
        var result = new List<Channel>(list.Count);
        foreach (var ch in list)
        {
            seen.TryGetValue(ch.Id, out int dup);
            seen[ch.Id] = dup + 1;
            // A repeated Id gets the count of earlier copies as its suffix: "a", "a", "a" becomes
            // "a", "a#1", "a#2". A suffix already taken is passed over, and the one given is taken
            // too, so a literal "a#1" before or after still ends up unique.
            var id = ch.Id;
            while (dup > 0 && seen.ContainsKey(id = ch.Id + "#" + dup)) seen[ch.Id] = ++dup + 1;
            if (dup > 0) seen[id] = 1;
            var c = dup == 0 ? ch : ch with { Id = id };
            // Only live channels get the name key, and only when EpgId is null, empty or
            // whitespace. Channels sharing a name share the key.
            if (live && string.IsNullOrWhiteSpace(c.EpgId))
                c = c with { EpgId = NameKeyPrefix + c.Name };
            // Number is set on the record instance; when the Id is unchanged and no EPG key is
            // added, this is the caller's object, so the input list sees the number too.
            c.Number = result.Count + 1;  // list position
            result.Add(c);
        }
        return result;
    }
}
public sealed record AccountInfo(
    string? Status,
    DateTimeOffset? ExpiresAt,
    bool IsTrial,
    int? ActiveConnections,
    int? MaxConnections,
    DateTimeOffset? CreatedAt);
public sealed record VodInfo(
    string? Name,
    string? Plot,
    string? Genre,
    string? ReleaseDate,
    string? Rating,
    int? DurationSecs,
    string? Director,
    string? Cast,
    string? Backdrop,
    string? Cover);
