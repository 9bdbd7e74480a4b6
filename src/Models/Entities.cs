/*
 * Plain storage shapes for playlists, favourites, recently watched items, series rules,
 * per-channel overrides, programme reminders and queued recordings, with enum values kept as
 * member-name strings and times as Unix milliseconds. The extension methods turn a recent item, a
 * favourite or a reminder back into a Channel. Each conversion parses the stored Kind string and
 * falls back to LIVE.
 */
namespace Nova.Models;

public sealed class PlaylistEntity
{
   public long Id { get; set; }
   public string Name { get; set; } = "";
   /// <summary>
   /// Inside this class the property named SourceType hides the enum of the same name, so the enum
   /// is reached by its full name. The value is stored as the enum member's name.
   /// </summary>
   public string SourceType { get; set; } = nameof(Nova.Models.SourceType.M3U_URL);
   public string Url { get; set; } = "";
   public string? Username { get; set; }
   public string? Password { get; set; }
   public string? MacAddress { get; set; }
   public string? EpgUrl { get; set; }
   public string? UserAgent { get; set; }
   public string? HttpReferrer { get; set; }
   public string? JellyfinLocalUrl { get; set; }
   public string? JellyfinRemoteUrl { get; set; }
   public string? JellyfinDeviceId { get; set; }
   public int EpgOffsetMinutes { get; set; }
   public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

   /// <summary>
   /// Parses the stored string. An empty or misspelt value falls back to M3U_URL instead of
   /// throwing, so callers always get a defined member.
   /// </summary>
   public SourceType Type => Enum.TryParse<SourceType>(SourceType, out SourceType result)
                             ? result
                             : Nova.Models.SourceType.M3U_URL;

   /// <summary>
   /// Shallow copy: every property is a string or a number, so assigning a property on the copy
   /// leaves the original unchanged.
   /// </summary>
   public PlaylistEntity Clone() => (PlaylistEntity)MemberwiseClone();
}

public sealed class FavoriteEntity
{
   public long PlaylistId { get; set; }
   public string ChannelId { get; set; } = "";
   public string Name { get; set; } = "";
   public string StreamUrl { get; set; } = "";
   public string? LogoUrl { get; set; }
   public string Group { get; set; } = "";
   /// <summary>
   /// Kind holds an enum member name; the ToChannel conversions parse it back, defaulting to LIVE.
   /// </summary>
   public string Kind { get; set; } = nameof(ContentKind.LIVE);
   public bool NeedsStalkerResolve { get; set; }
}

public sealed class RecentEntity
{
   public long PlaylistId { get; set; }
   public string ChannelId { get; set; } = "";
   public string Name { get; set; } = "";
   public string StreamUrl { get; set; } = "";
   public string? LogoUrl { get; set; }
   public string Group { get; set; } = "";
   public string Kind { get; set; } = nameof(ContentKind.LIVE);
   public long WatchedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   public bool NeedsStalkerResolve { get; set; }
   public long PositionMs { get; set; }
   public long DurationMs { get; set; }
   /// <summary>
   /// Fraction watched, from 0 to 1: 30000 of 120000 ms gives 0.25. A position past the end is
   /// clamped to 1, and a duration of zero gives 0.
   /// </summary>
   public double Progress => DurationMs > 0 ? Math.Clamp((double)PositionMs / DurationMs, 0, 1) : 0;
}

public sealed class SeriesRule
{
   /// <summary>
   /// These four strings are the values used for Action (Record, Remind) and Match (ByTitle,
   /// ByKeyword).
   /// </summary>
   public const string Record = "RECORD";
   public const string Remind = "REMIND";
   public const string ByTitle = "TITLE";
   public const string ByKeyword = "KEYWORD";

   /// <summary>
   /// Format "N" gives 32 hex digits with no hyphens.
   /// </summary>
   public string Id { get; set; } = Guid.NewGuid().ToString("N");
   public string Action { get; set; } = Record;
   public string Match { get; set; } = ByTitle;
   public string Title { get; set; } = "";
   public long PlaylistId { get; set; }
   public string? ChannelId { get; set; }
   public string ChannelName { get; set; } = "";
   public bool SkipRepeats { get; set; } = true;
   public List<string> Skipped { get; set; } = [];
   public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

public sealed class ChannelOverride
{
   public long PlaylistId { get; set; }
   public string ChannelId { get; set; } = "";
   public string OriginalName { get; set; } = "";
   public string? Name { get; set; }
   public string? EpgId { get; set; }
   public bool Hidden { get; set; }

   /// <summary>
   /// True when the override changes nothing: no new name, no EpgId and not hidden.
   /// </summary>
   public bool IsEmpty => Name is null && EpgId is null && !Hidden;
}

public static class EntityExtensions
{
   /// <summary>
   /// A non-null art replaces the stored logo; an unparseable Kind becomes LIVE.
   /// </summary>
   public static Channel ToChannel(this RecentEntity r, string? art = null) => new()
   {
      Id = r.ChannelId, Name = r.Name, StreamUrl = r.StreamUrl,
      LogoUrl = art ?? r.LogoUrl, Group = r.Group,
      Kind = Enum.TryParse<ContentKind>(r.Kind, out var k) ? k : ContentKind.LIVE,
      NeedsStalkerResolve = r.NeedsStalkerResolve,
   };

   public static Channel ToChannel(this FavoriteEntity f) => new()
   {
      Id = f.ChannelId, Name = f.Name, StreamUrl = f.StreamUrl, LogoUrl = f.LogoUrl,
      Group = f.Group, Kind = Enum.TryParse<ContentKind>(f.Kind, out var k) ? k : ContentKind.LIVE,
      NeedsStalkerResolve = f.NeedsStalkerResolve,
   };

   /// <summary>
   /// Unlike the other two conversions, this one also carries the EpgId across.
   /// </summary>
   public static Channel ToChannel(this ReminderEntity r) => new()
   {
      Id = r.ChannelId, Name = r.ChannelName, StreamUrl = r.StreamUrl,
      LogoUrl = r.LogoUrl, Group = r.Group, EpgId = r.EpgId,
      Kind = Enum.TryParse<ContentKind>(r.Kind, out var k) ? k : ContentKind.LIVE,
      NeedsStalkerResolve = r.NeedsStalkerResolve,
   };
}

/// <summary>A programme reminder. Identity is (ChannelId, StartMs) everywhere in the store.</summary>
public sealed class ReminderEntity
{
   public long PlaylistId { get; set; }
   public string ChannelId { get; set; } = "";
   public string ChannelName { get; set; } = "";
   public string StreamUrl { get; set; } = "";
   public string? LogoUrl { get; set; }
   public string? Group { get; set; }
   public string Kind { get; set; } = nameof(ContentKind.LIVE);
   public bool NeedsStalkerResolve { get; set; }
   public string? EpgId { get; set; }
   public string ProgrammeTitle { get; set; } = "";
   /// <summary>
   /// StartMs, StopMs and TriggerAt are Unix milliseconds.
   /// </summary>
   public long StartMs { get; set; }
   public long StopMs { get; set; }
   public long TriggerAt { get; set; }
   /// <summary>The lead-time alert has been shown.</summary>
   public bool Notified { get; set; }
   /// <summary>The series rule that planned it; null for a reminder set by hand.</summary>
   public string? RuleId { get; set; }
}

/// <summary>A programme queued for recording; the recorder starts it and removes it.</summary>
public sealed class ScheduledRecording
{
   /// <summary>New for each recording, like <see cref="SeriesRule.Id"/>: its creators leave it out.</summary>
   public string Id { get; set; } = Guid.NewGuid().ToString("N");
   public long PlaylistId { get; set; }
   public string ChannelId { get; set; } = "";
   public string? ChannelName { get; set; }
   public string? StreamUrl { get; set; }
   public bool NeedsStalkerResolve { get; set; }
   public string? Title { get; set; }
   public string? Description { get; set; }
   public long StartMs { get; set; }
   public long StopMs { get; set; }
   public string? RuleId { get; set; }
}
