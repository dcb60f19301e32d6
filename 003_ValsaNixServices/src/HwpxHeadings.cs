using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// HWPX stores heading numbers and bullets once, in the header part; every paragraph only
/// says which style and which heading slot it uses. Reads those tables (`<hh:numbering>`
/// and `<hh:bullet>`) and fills in the head text of the heading paragraphs. It also fills in
/// the width that text takes in the head's font (`HancomTextWidth`).
/// </summary>
public static class HwpxHeadings
{
    /// <summary>Replaces missing numbering ids with the ^N... fallback.</summary>
    public static bool MissingNumberingDefault { get; set; } = true;

    /// <summary>Keeps ^N capital-N trailing-dot outputs.</summary>
    public static bool CapitalNTrailingDot { get; set; } = true;

    /// <summary>Keeps ^n single-level lowercase dot output.</summary>
    public static bool LevelOneSmallNDot { get; set; } = true;

    /// <summary>Skips a head character shape whose height is zero.</summary>
    public static bool ZeroHeadShapeSkipped { get; set; } = true;

    /// <summary>Measures heading cells through the paragraph-end shape when present.</summary>
    public static bool HeadShapeParagraphEnd { get; set; } = true;

    /// <summary>Includes the embedded paragraph stories in the heading walk.</summary>
    public static bool EmbeddedHeads { get; set; } = true;

    /// <summary>Fills Roman fields with full cells in the reconstruction.</summary>
    public static bool RomanHeadFullCells { get; set; } = true;

    /// <summary>Marks outline paragraphs with their outline level.</summary>
    public static bool MarkOutlineLevel { get; set; } = true;

    /// <summary>Keeps an empty head's gap for auto-indented outline and number heads.</summary>
    public static bool EmptyHeadKeepsGap { get; set; } = true;

    /// <summary>Falls back to the paragraph's first run shape for the head.</summary>
    public static bool HeadShapeFirstRun { get; set; } = true;

    /// <summary>Orders the heading walk by the paragraphs' document positions.</summary>
    public static bool HeadsInDocumentOrder { get; set; } = true;

    /// <summary>Runs fixed outline levels 1-10 across sections in document order.</summary>
    public static bool OutlineCountsAcrossSections { get; set; } = true;

    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>Every numbering, by id: its levels by number, with level 0 holding the numbering's own start.</summary>
    public static Dictionary<int, Dictionary<int, HwpxHeadLevel>> Numberings(XDocument header)
    {
        var numberings = new Dictionary<int, Dictionary<int, HwpxHeadLevel>>();
        foreach (var numbering in header.Descendants(Hh + "numbering"))
        {
            var levels = new Dictionary<int, HwpxHeadLevel>();
            foreach (var head in numbering.Elements(Hh + "paraHead"))
                levels[Int(head, "level", 1)] = Level(head, head.Value, Int(head, "start", Int(numbering, "start", 1)));
            // Level 0 is never a paraHead slot, because heading levels map to 1-10. It carries the
            // numbering's own start, which the section-change reset below reads to tell whether a
            // start of zero continues the run.
            levels[0] = new("", "DIGIT", Int(numbering, "start", 1), "PERCENT", 0, false, -1, 0, false);
            numberings[Int(numbering, "id", 0)] = levels;
        }
        return numberings;
    }

    /// <summary>Every bullet, by id.</summary>
    public static Dictionary<int, HwpxHeadLevel> Bullets(XDocument header)
    {
        var bullets = new Dictionary<int, HwpxHeadLevel>();
        foreach (var bullet in header.Descendants(Hh + "bullet"))
        {
            // An image bullet keeps an empty head text.
            if (bullet.Element(Hh + "img") != null)
                bullets[Int(bullet, "id", 0)] = new("", "DIGIT", 1, "PERCENT", 50, true, -1, 0, false);
            else
            {
                var head = bullet.Element(Hh + "paraHead");
                var text = (string)bullet.Attribute("char") ?? "";
                // A bullet without paraHead uses its char with default layout: a 50% offset and
                // auto-indent on.
                bullets[Int(bullet, "id", 0)] = head == null ? new(text, "DIGIT", 1, "PERCENT", 50, true, -1, 0, false) : Level(head, text, 1);
            }
        }
        return bullets;
    }

    private static HwpxHeadLevel Level(XElement head, string text, int start) => new(
        text, (string)head.Attribute("numFormat") ?? "DIGIT", start,
        (string)head.Attribute("textOffsetType") ?? "PERCENT", Int(head, "textOffset", 50),
        (string)head.Attribute("autoIndent") != "0", Int(head, "charPrIDRef", -1), Int(head, "widthAdjust", 0), (string)head.Attribute("useInstWidth") == "1");

    /// <param name="sectionOutline">section → the numbering its OUTLINE heads count under.</param>
    public static void Apply(HwpxLayoutModel model, IReadOnlyDictionary<int, (string Type, int IdRef, int Level)> headings, Dictionary<int, Dictionary<int, HwpxHeadLevel>> numberings, Dictionary<int, HwpxHeadLevel> bullets, IReadOnlyDictionary<int, int> sectionOutline)
    {
        var counters = new Dictionary<int, int[]>();
        // Only the shared OUTLINE run uses this. It remembers the last value drawn per slot, so a
        // zeroed parent level still shows its number instead of the start.
        var shown = new int[11];
        var outlineSection = -1;
        // The walk order: body paragraphs by their body index, then the embedded stories,
        // optionally reordered by document position. The counters keep their state
        // across the whole walk.
        var walk = new List<(List<HwpxLayoutParagraph> Store, int Index)>();
        // Paragraphs with a body index come first, ordered by it. Those without one follow in list
        // order.
        foreach (var i in Enumerable.Range(0, model.Paragraphs.Count).OrderBy(i => model.Paragraphs[i].BodyIndex is null ? 1 : 0).ThenBy(i => model.Paragraphs[i].BodyIndex ?? i))
            walk.Add((model.Paragraphs, i));
        if (EmbeddedHeads) foreach (var story in model.EmbeddedParagraphs) for (var i = 0; i < story.Count; i++) walk.Add((story, i));
        if (HeadsInDocumentOrder)
            walk = walk.Select((x, i) => (x, i)).OrderBy(x => x.x.Store[x.x.Index].DocumentOrder < 0 ? int.MaxValue : x.x.Store[x.x.Index].DocumentOrder).ThenBy(x => x.i).Select(x => x.x).ToList();
        foreach (var (store, index) in walk)
        {
            var p = store[index];
            // The renumbered paragraph is written back first, so the outline mark below builds on
            // it rather than on the old value.
            if (Paragraph(p) is { } renumbered) store[index] = renumbered;
            // Heading levels 0-9 become outline levels 1-10.
            if (MarkOutlineLevel && headings.TryGetValue(store[index].ParaShapeId, out var drawn) && drawn.Type == "OUTLINE") store[index] = store[index] with { OutlineLevel = Math.Clamp(drawn.Level + 1, 1, 10) };
        }

        /// <returns>The paragraph with its head text and the width that text needs in its font. Null when the heading draws nothing.</returns>
        HwpxLayoutParagraph? Paragraph(HwpxLayoutParagraph p)
        {
            // Paragraphs whose style has no heading, or a NONE or empty type, keep their current
            // head fields.
            if (!headings.TryGetValue(p.ParaShapeId, out var heading) || heading.Type is "NONE" or "")
                return null;
            string text;
            HwpxHeadLevel level;
            if (heading.Type == "BULLET")
            {
                // A bullet id that is absent from the header draws the default filled circle.
                if (!bullets.TryGetValue(heading.IdRef, out level)) level = DefaultBullet;
                text = level.Text;
            }
            else
            {
                // An OUTLINE head counts under its section's outline numbering.
                var numberingId = heading.Type == "OUTLINE" ? sectionOutline.GetValueOrDefault(p.Section, heading.IdRef) : heading.IdRef;
                if (!numberings.TryGetValue(numberingId, out var levels))
                {
                    if (!MissingNumberingDefault) return null;
                    // A missing numbering defaults to the ^1.^2.^3... shape for each level.
                    levels = numberings[numberingId] = Enumerable.Range(1, 10).ToDictionary(n => n, n => new HwpxHeadLevel(string.Concat(Enumerable.Range(1, n).Select(k => $"^{k}.")), "DIGIT", 1, "PERCENT", 50, true, -1, 0, false));
                }
                if (!levels.TryGetValue(heading.Level + 1, out level)) return null;
                // OUTLINE heads share one counter set across the document when
                // OutlineCountsAcrossSections; every other numbering counts on its own.
                bool shared = OutlineCountsAcrossSections && heading.Type == "OUTLINE";
                // The shared OUTLINE counters live under int.MinValue so that they stay apart from
                // the per-numbering counter sets.
                var counterKey = shared ? int.MinValue : numberingId;
                if (!counters.TryGetValue(counterKey, out var count)) counters[counterKey] = count = new int[11];
                // Only the shared run tracks sections. The first section always clears, and a
                // later one clears unless its numbering's level 0 starts at zero.
                if (shared && p.Section != outlineSection)
                {
                    // A new section restarts the run, unless its numbering starts at zero.
                    if (outlineSection < 0 || !levels.TryGetValue(0, out var reset) || reset.Start != 0)
                    {
                        Array.Clear(count);
                        Array.Clear(shown);
                    }
                    outlineSection = p.Section;
                }
                var at = Math.Clamp(heading.Level + 1, 1, 10);   // 0-9 to counter slots 1-10
                // The first hit on a slot takes the level's start, and later hits add one. With
                // start 1 the heads read 1, 2, 3. With start 0 the first head stores 1 in the
                // counter, the value Format would show for 0, so a zero counter still means unhit.
                count[at] = count[at] == 0 ? Math.Max(level.Start, 1) : count[at] + 1;
                // Deeper levels go back to zero, so the next sub-head under a new parent starts
                // again from its start.
                for (var n = at + 1; n <= 10; n++) count[n] = 0;
                text = Regex.Replace(level.Text, @"\^(\d+|[nN])", m =>
                {
                    string Shown(int n)
                    {
                        var start = levels.TryGetValue(n, out var l) ? l.Start : 1;
                        // Slots outside 1-10 (for example ^0 or ^12) always show "1".
                        if (n is < 1 or > 10) return HwpxHeadings.Format(1, "DIGIT");
                        // A shared zero counter shows the last value drawn for that slot.
                        var value = !shared ? Math.Max(count[n], start) : count[n] > 0 ? count[n] : shown[n] > 0 ? shown[n] : start;
                        if (shared) shown[n] = value;
                        return HwpxHeadings.Format(value, levels.TryGetValue(n, out var numbered) ? numbered.NumFormat : "DIGIT");
                    }
                    var n = m.Groups[1].Value;
                    if (n is not ("n" or "N")) return Shown(int.Parse(m.Groups[1].Value));
                    // ^n and ^N expand to every level up to this head's, joined by dots. Counts 2,
                    // 1, 4 at level 3 give "2.1.4", and ^N adds a trailing dot to make "2.1.4.".
                    // ^n gets the dot only at level 1, giving "3.".
                    return string.Join(".", Enumerable.Range(1, at).Select(Shown)) + ((m.Groups[1].Value == "N" && CapitalNTrailingDot) || (m.Groups[1].Value == "n" && at == 1 && LevelOneSmallNDot) ? "." : "");
                });
            }
            // An empty head normally draws nothing. Returning the paragraph with a zero-length
            // text keeps the offset gap in HeadWidth.
            if (text.Length == 0)
            {
                // An empty head keeps its gap only for auto-indented OUTLINE/NUMBER heads.
                if (!EmptyHeadKeepsGap || heading.Type is not ("OUTLINE" or "NUMBER") || !level.AutoIndent) return null;
            }
            // The head's font: its own CharPrIDRef, then the paragraph-end shape, the
            // paragraph's first shape, the first run's shape, and any shape at all.
            var shape = model.CharShapes.TryGetValue(level.CharPr, out var s) && (!ZeroHeadShapeSkipped || s.Height > 0) ? s
                : (HeadShapeParagraphEnd && p.EndShapeId >= 0) && model.CharShapes.TryGetValue(p.EndShapeId, out var end) && end.Height > 0 ? end
                : (p.CharShapeIds.Count > 0) && model.CharShapes.TryGetValue(p.CharShapeIds[0], out var first) ? first
                : (HeadShapeFirstRun && p.FirstRunShapeId >= 0) && model.CharShapes.TryGetValue(p.FirstRunShapeId, out var firstRun) ? firstRun
                : model.CharShapes.Values.FirstOrDefault();
            // This happens only when the model has no char shapes at all. The head is then
            // dropped.
            if (shape == null) return null;
            int width;
            if (level.InstanceWidth) width = HancomTextWidth.Width(text, _ => shape, true);
            else  // half a cell for latin characters, a full cell for the rest
                width = (RomanHeadFullCells && level.NumFormat is "ROMAN_SMALL" or "ROMAN_CAPITAL" ? Regex.Replace(text, "[ivxlcdmIVXLCDM]+", "　") : text).Sum(c => HancomTextWidth.LangOf(c) == "latin" ? shape.Height / 2 : shape.Height);
            // A PERCENT offset is a share of the font height, so height 1000 with offset 50 adds
            // 500. Any other type is taken as an absolute width.
            int offset = level.OffsetType == "PERCENT" ? shape.Height * level.Offset / 100 : level.Offset;
            return p with { HeadWidth = width + offset + level.WidthAdjust, HeadHangs = level.AutoIndent, HeadText = text };
        }
    }

    /// <summary>The bullet used when a bullet id is missing.</summary>
    private static readonly HwpxHeadLevel DefaultBullet = new("●", "DIGIT", 1, "PERCENT", 50, true, -1, 0, false);

    /// <param name="n">1-based; smaller values count as 1.</param>
    /// <param name="format">The head's number format name; unknown formats fall back to digits.</param>
    internal static string Format(int n, string format)
    {
        // Zero and negative counts show as 1.
        n = Math.Max(1, n);
        return (format, n) switch
        {
            ("CIRCLED_DIGIT", _) when n <= 20 => ((char)(9311 + n)).ToString(),   // ①..⑳
            ("LATIN_CAPITAL", _) => ((char)('A' + (n - 1) % 26)).ToString(),
            ("ROMAN_CAPITAL", _) => Roman(n),
            ("CIRCLED_HANGUL_JAMO", _) => ((char)(12896 + (n - 1) % 14)).ToString(),
            ("CIRCLED_LATIN_SMALL", _) => ((char)(9424 + (n - 1) % 26)).ToString(),
            ("HANGUL_JAMO", _) => "ㄱㄴㄷㄹㅁㅂㅅㅇㅈㅊㅋㅌㅍㅎ"[(n - 1) % 14].ToString(),
            ("LATIN_SMALL", _) => ((char)('a' + (n - 1) % 26)).ToString(),
            ("ROMAN_SMALL", _) => Roman(n).ToLowerInvariant(),
            ("CIRCLED_HANGUL_SYLLABLE", _) => ((char)(12910 + (n - 1) % 14)).ToString(),
            ("HANGUL_SYLLABLE", _) => "가나다라마바사아자차카타파하"[(n - 1) % 14].ToString(),
            ("CIRCLED_LATIN_CAPITAL", _) => ((char)(9398 + (n - 1) % 26)).ToString(),
            ("IDEOGRAPH" or "HANJA_DIGIT", _) when n <= 10 => "一二三四五六七八九十"[n - 1].ToString(),
            _ => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private static string Roman(int n)
    {
        (int Value, string Symbol)[] parts = [(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];
        var sb = new System.Text.StringBuilder();
        foreach (var (Value, Symbol) in parts)
            for (; n >= Value; n -= Value) sb.Append(Symbol);
        return sb.ToString();
    }

    /// <summary>
    /// A missing or non-numeric attribute gives the fallback, while a number above int.MaxValue
    /// gives -1. A too-large charPrIDRef therefore finds no char shape, and the head font falls
    /// through to the paragraph's shapes.
    /// </summary>
    private static int Int(XElement e, string name, int fallback) => long.TryParse((string)e.Attribute(name), out var n) ? n <= int.MaxValue ? (int)n : -1 : fallback;
}
