using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Nova.Models;

namespace Nova.Data;

/// <summary>
/// XMLTV streaming parser.
///
/// The document is pulled node by node with an XmlReader and is never loaded whole.
/// Programmes are kept only when their channel id is in keepIds (the ids from our
/// channel rows), plus any id that a &lt;channel&gt; entry matched by name.
/// Programmes that are not kept are skipped without reading their fields.
/// </summary>
public static class XmltvParser
{
    /// <summary>channels.xml.gz vs channels.xml is decided by GZIP magic bytes, not the URL suffix.</summary>
    private static bool IsGzip(Stream s)
    {
        // A stream that cannot seek cannot be rewound after peeking, so it is never treated as
        // gzip and is parsed as plain XML.
        if (!s.CanSeek) return false;
        long pos = s.Position;
        int a = s.ReadByte(), b = s.ReadByte();
        // Rewinding matters because the two peeked bytes belong to the document or to the gzip
        // header.
        s.Position = pos;
        return a == 0x1F && b == 0x8B;
    }

    private static string ReadText(XmlReader r)
    {
        // A text element holding child elements or bad content yields "" rather than aborting the
        // whole guide.
        try { return r.ReadElementContentAsString(); } catch { return ""; }
    }

    /// <returns>channelId → ascending programme list.</returns>
    public static Dictionary<string, List<Programme>> Parse(Stream raw, ISet<string> keepIds, CancellationToken ct = default)
        => Parse(raw, keepIds, null, ct).ByChannel;

    /// <param name="keepIds">epg_id values of our channels — programmes for other channels are skipped.</param>
    /// <param name="wantedNames">normalised names of our channels (<see cref="EpgNames.Normalise"/>).
    ///   A channel listed under a different id is matched through its display names or id stem;
    ///   the first id found for a name wins and its programmes are kept.</param>
    public static XmltvResult Parse(Stream raw, ISet<string> keepIds, ISet<string>? wantedNames, CancellationToken ct = default)
    {
        // Buffered reads amortise the many small reads of the underlying stream.
        Stream stream = raw.CanSeek ? new BufferedStream(raw, 128 * 1024) : raw;
        // Only seekable input is buffered, so the gzip check always sees the buffered stream when
        // it can peek.
        Stream xml = IsGzip(stream) ? new GZipStream(stream, CompressionMode.Decompress) : stream;
        // Keep programmes from eight days back to four days ahead.
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With a now of 1,000,000,000,000 ms, the window is 999,308,800,000 to 1,000,345,600,000.
        long minMs = nowMs - 8L * 86_400_000;
        long maxMs = nowMs + 4L * 86_400_000;

        var result = new XmltvResult();
        var byCh = result.ByChannel;
        // The caller's set is copied and matched case-insensitively; ids found by name are added
        // to this copy only.
        var keep = keepIds == null ? null
            : new HashSet<string>(keepIds, StringComparer.OrdinalIgnoreCase);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            CheckCharacters = false,
            Async = false,                 // sync pulls
            XmlResolver = null,
            CloseInput = true,             // disposes the gzip stream (and the caller's) with the reader
        };
        // DTDs are ignored and no resolver is set, so external entities are never fetched.
        using var r = XmlReader.Create(xml, settings);
        try
        {
            // MoveToContent lands on the root so the loop starts at an element.
            r.MoveToContent();
            while (!r.EOF)
            {
                ct.ThrowIfCancellationRequested();
                // Anything that is not an element start is stepped over one node at a time.
                if (r.NodeType != XmlNodeType.Element) { r.Read(); continue; }

                if (r.Name == "channel")
                {
                    // A self-closing channel has no display names and no closing tag to walk to,
                    // so it is skipped whole.
                    if (r.IsEmptyElement) { r.Skip(); continue; }
                    string id = r.GetAttribute("id") ?? "";
                    var names = new List<string>(2);
                    int depth = r.Depth;
                    // The loop below stops at the end tag at this channel's own depth, so nested
                    // elements of the same name cannot end it early.
                    r.Read();                                   // step into children
                    while (!r.EOF && !(r.NodeType == XmlNodeType.EndElement && r.Depth == depth))
                    {
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            // ReadText moves past the element itself, so no extra Read is needed
                            // here.
                            if (r.Name == "display-name") names.Add(ReadText(r));
                            else r.Skip();
                        }
                        else r.Read();
                    }
                    // This leaves the reader on the node after the channel, ready for the outer
                    // loop.
                    r.Read();                                   // step past </channel>
                    if (id.Length > 0)
                    {
                        // The first listing of an id keeps its name; a blank display name falls
                        // back to the id itself.
                        result.Channels.TryAdd(id, names.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim() ?? id);
                        if (wantedNames != null && wantedNames.Count > 0)
                        {
                            names.Add(EpgNames.IdStem(id));    // the id is the broadest name the source carries
                            foreach (var dn in names)
                            {
                                string norm = EpgNames.Normalise(dn);
                                // A name already mapped to an earlier channel is never remapped,
                                // even when a later channel matches it too.
                                if (norm.Length > 0 && wantedNames.Contains(norm) && !result.NameMatches.ContainsKey(norm))
                                {
                                    result.NameMatches[norm] = id;
                                    // Adding to keep only works because channels come before
                                    // programmes in the file; programmes seen earlier were already
                                    // skipped.
                                    keep?.Add(id);             // first mapping wins; this id's programmes are kept
                                }
                            }
                        }
                    }
                }
                else if (r.Name == "programme")
                {
                    string channel = r.GetAttribute("channel") ?? "";
                    // A missing or unreadable time parses to 0, so the stop-after-start test drops
                    // that programme.
                    long start = ParseTime(r.GetAttribute("start"));
                    long stop = ParseTime(r.GetAttribute("stop"));
                    // The overlap test keeps a programme that started before the window but is
                    // still running inside it.
                    if (channel.Length > 0 && stop > start && stop >= minMs && start <= maxMs
                        && (keep == null || keep.Contains(channel))
                        && !r.IsEmptyElement)                    // self-closing = no fields
                    {
                        string? title = null, desc = null, cat = null;
                        int depth = r.Depth;
                        r.Read();
                        while (!r.EOF && !(r.NodeType == XmlNodeType.EndElement && r.Depth == depth))
                        {
                            if (r.NodeType == XmlNodeType.Element)
                            {
                                switch (r.Name)
                                {
                                    // Continue skips the Skip below, since ReadText has already
                                    // moved past the element.
                                    case "title":    if (title == null) { title = ReadText(r); continue; } break;
                                    case "desc":     if (desc == null)  { desc = ReadText(r);  continue; } break;
                                    case "category": if (cat == null)   { cat = ReadText(r);   continue; } break;
                                }
                                // Only the first title, desc and category are kept; repeats are
                                // skipped.
                                r.Skip();                       // other fields + duplicates of captured ones
                            }
                            else r.Read();
                        }
                        // A programme kept but with no fields still adds a list entry with the "No
                        // title" fallback.
                        if (!byCh.TryGetValue(channel, out var list)) byCh[channel] = list = new List<Programme>();
                        list.Add(new Programme(
                            ChannelId: channel,
                            Title: string.IsNullOrWhiteSpace(title) ? "No title" : title.Trim(),
                            Description: desc?.Trim(),
                            StartMs: start,
                            StopMs: stop,
                            Category: J.NullIfBlank(cat?.Trim())));
                        // Steps past the closing programme tag at the starting depth.
                        r.Read();
                    }
                    else r.Skip();
                }
                else r.Read();                                  // tv, bare root, anything unknown — enter, don't jump
            }
        }
        catch (XmlException) { /* partial guide from a broken feed is still a guide */ }

        // Sorting by start gives the ascending order that NowNext's binary search relies on.
        foreach (var list in byCh.Values) list.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return result;
    }

    /// <summary>
    /// XMLTV time: "YYYYMMDDHHmmss [+HHMM|-HHMM]" → epoch ms.
    /// Partial times are zero-padded to 14 digits; a bad clock field is rejected
    /// outright, and a missing or malformed zone is read as UTC.
    /// </summary>
    public static long ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        var s = value.Trim();
        // Twelve characters is the least that can hold year through minutes.
        if (s.Length < 12) return 0;

        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 12) return 0;                       // no year-through-minutes
        // The digit count marks where the zone text begins, before padding changes the string's
        // length.
        int withoutZone = digits.Length;                        // the zone text starts after the leading digits
        // "202401011230" pads to "20240101123000", so a missing seconds field reads as zero.
        if (digits.Length < 14) digits = digits.PadRight(14, '0');
        if (!DateTime.TryParseExact(digits[..14], "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return 0;

        TimeSpan offset = TimeSpan.Zero;                        // missing zone ⇒ treat as UTC
        var zone = s[withoutZone..].Trim();
        // A zone shorter than five characters, such as "+01", is ignored and leaves the offset at
        // UTC.
        if (zone.Length >= 5 && (zone[0] == '+' || zone[0] == '-'))
        {
            int sign = zone[0] == '-' ? -1 : 1;
            // Colons are removed so "+05:30" and "+0530" both give 330 minutes.
            var z = zone[1..].Replace(":", "");
            // An offset past the 14 hours a zone can have is malformed, and read as UTC too.
            if (z.Length >= 4 && int.TryParse(z[..2], out int zh) && int.TryParse(z[2..4], out int zm) && zh * 60 + zm <= 14 * 60)
                offset = TimeSpan.FromMinutes(sign * (zh * 60 + zm));
        }
        return new DateTimeOffset(dt, offset).ToUnixTimeMilliseconds();
    }
}
