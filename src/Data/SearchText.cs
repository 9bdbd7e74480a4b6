namespace Nova.Data;

/// <summary>
/// Folds text for search. Lowercases, strips diacritics and fullwidth forms, and collapses whitespace
/// <em>and punctuation</em> into single spaces - so "Notre-Dame" and "Notre Dame" reduce to the same
/// thing and the same query matches both.
/// </summary>
public static class SearchText
{
    public static string Fold(string? s)
    {
        // The result is padded with a space at each end, so " " + token + " " tests a whole word
        // and " " + token tests a word start.
        var f = EpgNames.Fold(s);
        var b = new System.Text.StringBuilder(f.Length + 2);
        b.Append(' ');
        bool gap = true;
        foreach (var ch in f)
        {
            if (char.IsLetterOrDigit(ch)) { b.Append(ch); gap = false; continue; }
            // An ampersand becomes the word "and", so "Tom & Jerry" and "Tom and Jerry" fold to
            // the same text.
            if (ch == '&') { if (!gap) b.Append(' '); b.Append("and "); gap = true; continue; }
            // Any other non-alphanumeric run becomes a single space; consecutive punctuation and
            // whitespace never produce double spaces.
            if (!gap) { b.Append(' '); gap = true; }
        }
        if (!gap) b.Append(' ');
        return b.ToString();
    }

    /// <summary>
    /// Tokens come from the same folding as the searched text, so both sides are normalised alike.
    /// A query of only punctuation gives an empty array.
    /// </summary>
    public static string[] Tokens(string query) =>
        Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>True when every token appears somewhere in the folded text. No tokens matches everything.</summary>
    public static bool ContainsAll(string folded, string[] tokens)
    {
        foreach (var t in tokens)
            if (!folded.Contains(t, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Like <see cref="ContainsAll"/>, but every token must start a word. "band" finds
    /// "One Direction's Band Together" and not "Disbanded".</summary>
    public static bool AllWordStarts(string folded, string[] tokens)
    {
        foreach (var t in tokens)
            if (!folded.Contains(" " + t, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Matches raw (unfolded) text. An empty query matches everything.</summary>
    public static bool Matches(string? text, string[] tokens)
    {
        // An empty token list returns early here, which also skips folding the text.
        if (tokens.Length == 0) return true;
        return ContainsAll(Fold(text), tokens);
    }
}
