using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Nova.Data;

/// <summary>
/// Name matching for EPG sources.
/// Different sources spell a channel's name differently — the same programme listed
/// as "UK03| BBC NEWS FHD" and "BBC News" — so guides are matched on this key, not on
/// equality. Keys are only ever compared against keys produced by the same rule.
/// </summary>
public static partial class EpgNames
{
    /// <summary>
    /// Leading provider tag (optionally after a list number), peeled off repeatedly.
    /// Deliberately does NOT strip a bare leading letter run: that would turn the real
    /// channel "E4" into "4".
    /// </summary>
    [GeneratedRegex(@"^(?:\s*(?:\[[^\]]{1,16}\]|\([^)]{1,16}\)|\|[^|]{1,16}\||[a-z]{2,4}\d*\s*[:|]|[a-z]{2,3}\s+[-–]\s+))+")]
    private static partial Regex PrefixRegex();

    [GeneratedRegex(@"\[[^\]]*\]|\([^)]*\)")]
    private static partial Regex BracketRegex();

    [GeneratedRegex(@"\b(?:uhd|fhd|hd|sd|4k|8k|hevc|h\.?26[45]|1080[pi]?|720p|576[pi]?|50fps|60fps|hdr|raw|backup|vip|multi|ᴴᴰ|ʰᵈ)\b")]
    private static partial Regex QualityRegex();

    /// <summary>
    /// Folds a channel name to its matching key. Provider tags, bracketed text and
    /// quality tags (HD, 4K, UHD …) are dropped, so a feed variant shares the key of
    /// the channel it mirrors; "&amp;" and "+" are spelled out.
    /// </summary>
    public static string Normalise(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = Fold(name);
        // The prefix is stripped after folding, because the pattern only matches lower-case
        // letters.
        s = PrefixRegex().Replace(s, "");
        // Brackets become spaces, not nothing, so words on either side stay separate for the
        // quality tags' word boundaries.
        s = BracketRegex().Replace(s, " ");
        s = QualityRegex().Replace(s, " ");
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Everything else, spaces and punctuation included, is dropped, so "BBC News" and
            // "bbc-news" share the key "bbcnews".
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (c == '&') sb.Append("and");
            else if (c == '+') sb.Append("plus");
        }
        return sb.ToString();
    }

    /// <summary>
    /// A channel id is often a label plus a territory code ("BE004.be") or
    /// a bare label ("16292"): the stem is the id without a 2–3 letter suffix.
    /// </summary>
    public static string IdStem(string id)
    {
        int dot = id.LastIndexOf('.');
        // "BE004.be" gives "BE004"; "a.b.tv" gives "a.b"; a dot at index 0 or a four-letter suffix
        // keeps the id whole.
        return dot > 0 && id.Length - dot - 1 is >= 2 and <= 3 ? id[..dot] : id;
    }

    /// <summary>
    /// Lower-case, decompose, drop non-spacing marks, recompose — accents (é→e)
    /// removed, other scripts (Arabic, CJK …) preserved as their own keys rather
    /// than collapsing to "".
    /// </summary>
    public static string Fold(string s)
    {
        // Decomposing first splits "é" into "e" plus a combining mark, which the loop below drops.
        var d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Recomposition restores precomposed forms in scripts whose marks are not non-spacing.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
