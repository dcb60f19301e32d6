using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Outline;

/// <summary>`melnotor:outline` overrides pinned in the paper's 설명(description).</summary>
public static class OutlineRecords
{
    /// <summary>
    /// Groups: 1 hint, 2 fingerprint, 3 op, 4 optional level, 5 subtree flag, 6 source, 7 optional
    /// request key, 8 by, 9 at. Multiline anchors each match to one whole line, so Format must keep
    /// this field order.
    /// </summary>
    private static readonly Regex Line = new(
        @"^melnotor:outline (\S*) fp=(\S*) op=(\S+)(?: lv=([0-9]+))? sub=([01]) src=(\S*)(?: rk=(\S*))? by=(\S*) at=(\S*)\s*$",
        RegexOptions.Multiline);

    public static List<OutlineOverride> Read(string? description)
    {
        if (description == null)
        {
            return new List<OutlineOverride>();
        }
        // Line endings are folded to "\n" first because in Multiline mode "$" matches only before
        // "\n", so a trailing "\r" would otherwise be left before it.
        return Line.Matches(description.Replace("\r\n", "\n").Replace('\r', '\n')).Select(m => new OutlineOverride(
            m.Groups[2].Value, Uri.UnescapeDataString(m.Groups[1].Value), m.Groups[3].Value,
            m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : null,
            m.Groups[5].Value == "1", Uri.UnescapeDataString(m.Groups[6].Value),
            m.Groups[7].Success ? Uri.UnescapeDataString(m.Groups[7].Value) : null, Uri.UnescapeDataString(m.Groups[8].Value), m.Groups[9].Value)).ToList();
    }

    /// <summary>
    /// One override line, in the same positional shape the parser reads. Hint, source, request key
    /// and by are escaped as FormatLevelStyle escapes style and face, and a null one is left empty.
    /// </summary>
    public static string Format(OutlineOverride o) =>
        $"melnotor:outline {Uri.EscapeDataString(o.Hint ?? "")} fp={o.Fingerprint} op={o.Op}{(o.Level != null ? $" lv={o.Level}" : "")} sub={(o.Subtree ? 1 : 0)} src={Uri.EscapeDataString(o.Source ?? "")}" +
        $"{(o.RequestKey != null ? " rk=" + Uri.EscapeDataString(o.RequestKey) : "")} by={Uri.EscapeDataString(o.By ?? "")} at={o.At}";

    /// <summary>Pins a paragraph through the 설명 blackboard convention, below its other lines.</summary>
    public static string Append(string? description, OutlineOverride o)
    {
        // Trailing blank lines and spaces are dropped so repeated appends never leave empty lines
        // between records.
        var existing = (description ?? "").TrimEnd('\r', '\n', ' ');
        return existing.Length == 0 ? Format(o) : existing + "\n" + Format(o);
    }

    private static string Lines(string? text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Optional pairs may appear in any order and repeat, but ToDictionary below throws on a
    /// repeated key such as two style= pairs.
    /// </summary>
    private static readonly Regex StyleLine = new(
        @"^melnotor:outline-style lv=([0-9]+)((?: (?:style|face|size|bold|kind)=\S+)*) by=(\S*) at=(\S+)\s*$",
        RegexOptions.Multiline);

    public static List<OutlineLevelStyleRecord> ReadLevelStyles(string? description)
    {
        var result = new List<OutlineLevelStyleRecord>();
        foreach (Match m in StyleLine.Matches(Lines(description)))
        {
            // Split on the first '=' only, so an escaped value keeps any '=' it holds; values are
            // unescaped because FormatLevelStyle escapes style and face (and by).
            var pairs = m.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            result.Add(new OutlineLevelStyleRecord(
                int.Parse(m.Groups[1].Value),
                pairs.GetValueOrDefault("style"), pairs.GetValueOrDefault("face"),
                pairs.TryGetValue("size", out var sz) && double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null,
                pairs.TryGetValue("bold", out var b) ? b == "1" : null,
                Uri.UnescapeDataString(m.Groups[3].Value), m.Groups[4].Value) { MarkerKind = pairs.GetValueOrDefault("kind") });
        }
        return result;
    }

    /// <summary>The persisted line for one level's paste style (style name, face, size, bold, marker kind).</summary>
    public static string FormatLevelStyle(OutlineLevelStyleRecord r) =>
        $"melnotor:outline-style lv={r.Level}{(r.StyleName != null ? " style=" + Uri.EscapeDataString(r.StyleName) : "")}{(r.Face != null ? " face=" + Uri.EscapeDataString(r.Face) : "")}{(r.SizePt != null ? " size=" + r.SizePt.Value.ToString(CultureInfo.InvariantCulture) : "")}{(r.Bold != null ? $" bold={(r.Bold.Value ? 1 : 0)}" : "")}{(r.MarkerKind != null ? " kind=" + r.MarkerKind : "")} by={Uri.EscapeDataString(r.By ?? "")} at={r.At}";

    /// <summary>Pins/updates one level's paste style, replacing that level's earlier line.</summary>
    public static string AppendLevelStyle(string? description, OutlineLevelStyleRecord r)
    {
        // The level's old line is removed before appending, so each level keeps at most one style
        // line and the newest one goes last.
        var existing = RemoveLevelStyle(description, r.Level).TrimEnd('\r', '\n', ' ');
        return existing.Length == 0 ? FormatLevelStyle(r) : existing + "\n" + FormatLevelStyle(r);
    }

    /// <summary>
    /// Level is compared as text, so "lv=02" is not treated as level 2 and is kept.
    /// </summary>
    public static string RemoveLevelStyle(string? description, int level) =>
        string.Join("\n", Lines(description).Split('\n').Where(l => StyleLine.Match(l) is not { Success: true } m || m.Groups[1].Value != level.ToString()));

    /// <summary>Removes the most recent pinned line with this fingerprint (the active statement of intent).</summary>
    public static string RemoveLast(string? description, string fingerprint)
    {
        var lines = Lines(description).Split('\n').ToList();
        // Only the last matching line is removed, so an earlier override with the same fingerprint
        // becomes active again.
        var index = lines.FindLastIndex(l => Line.Match(l) is { Success: true } m && m.Groups[2].Value == fingerprint);
        if (index >= 0)
        {
            lines.RemoveAt(index);
        }
        return string.Join("\n", lines);
    }

    /// <summary>Removes every override line with this fingerprint.</summary>
    public static string Remove(string? description, string fingerprint) =>
        string.Join("\n", (description ?? "").Replace("\r\n", "\n").Split('\n').Where(l => Line.Match(l) is not { Success: true } m || m.Groups[2].Value != fingerprint));
}
