using System;
using Nova.Models;
using Nova.Ui;

namespace Nova.Views;

/// <summary>A "Continue watching" card. Art uses the supplied cover and falls back to the entity's
/// logo URL when none is given.</summary>
public sealed class RecentCardItem
{
    /// <summary>
    /// A null cover falls back to the entity's logo URL.
    /// </summary>
    public RecentCardItem(RecentEntity r, string? art) { Entity = r; Art = art ?? r.LogoUrl; }

    public RecentEntity Entity { get; }
    public string Name => Entity.Name;
    public string Art { get; }
    public double Progress => Entity.Progress;
    public bool HasProgress => Entity.PositionMs > 0;
    public string Glyph => Entity.Kind switch { "MOVIE" => G.Movie, "SERIES" => G.Series, _ => G.Tv };
    public string LeftText
    {
        get
        {
            // Without a known duration there is nothing to count down from, so the card only
            // offers to resume.
            if (Entity.DurationMs <= 0) return "Resume";
            // Minutes left are rounded up, so 90,001 ms left gives 2 min; a position past the end
            // gives zero or less, shown as "1 min left" by the Max below.
            int min = (int)Math.Ceiling((Entity.DurationMs - Entity.PositionMs) / 60000.0);
            return min < 60 ? $"{Math.Max(1, min)} min left" : $"{min / 60}h {min % 60}m left";
        }
    }

    public Channel ToChannel() => Entity.ToChannel(Art);
}
