/*
 * Reads an HWPML document by first building font and character-shape lookup tables from HEAD, then
 * walking each P of the first BODY SECTION. Its TEXT pieces become StyledRuns, with offsets
 * counted within the paragraph, and neighbouring runs of identical style are merged. Each
 * paragraph is then classified as empty, choice, guide, mixed, placeholder or text. The class
 * rests on how much of the paragraph's visible text is guide-styled (italic, bluish or light
 * gray), on check-box marks, and on label and placeholder patterns. AnswerRanges and AnswerLook
 * reuse these results to find leftover guide text and the dominant body style.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 양식 셀의 글자를 HWPML(XML)에서 읽기 — 어떤 글자가 어떤 색·글꼴인지를 얻는다.
/// </summary>
public static class FormTextStyle
{
    /// <summary>
    /// Boxes holds empty check-box marks and Chosen holds marked ones; Classify counts characters
    /// from both sets.
    /// </summary>
    private const string Boxes = "□☐◻";
    private const string Chosen = "■☑☒▣✔✓";

    // 자리표시 — ㅇㅇ·○○ 같은 줄임표, 공백만 든 괄호.
    private static readonly Regex Placeholder = new(
        @"ㅇ{2,}|○{2,}|◯{2,}|O{3,}|Ｏ{2,}|X{3,}|ㅁ{2,}|△{2,}|\(\s{2,}\)|（\s{2,}）|\[\s{2,}\]",
        RegexOptions.Compiled);
    // "label: value" — 콜론 없는 24자 이내의 라벨, 콜론, 그 뒤에 글자가 온다.
    private static readonly Regex LabelColon = new(
        @"^\s*[^:：\n]{1,24}[:：]\s*\S",
        RegexOptions.Compiled);

    public static List<StyledParagraph> Parse(string xml)
    {
        var doc = XDocument.Parse(xml);
        var head = doc.Root?.Element("HEAD");

        // 글꼴 id → 이름 (한글 글꼴)
        var fonts = new Dictionary<int, string>();
        // Only Hangul FONTFACE entries are read, matching the Hangul attribute of FONTID below; a
        // repeated font Id keeps the last name.
        foreach (var face in head?.Descendants("FONTFACE")
                                .Where(f => (string?)f.Attribute("Lang") == "Hangul") ?? [])
            foreach (var font in face.Elements("FONT"))
                fonts[(int)font.Attribute("Id")!] = (string?)font.Attribute("Name") ?? "";

        // 글자 모양 id → (색, 기울임, 진하기, 크기pt, 글꼴)
        var shapes =
            new Dictionary<int, (string Color, bool Italic, bool Bold, double SizePt, string? Font)>();
        // 글자 모양 id → (윗첨자, 아랫첨자, 취소선, 밑줄)
        var shapeStyles = new Dictionary<int, (bool Superscript, bool Subscript, bool Strikeout, bool Underline)>();
        foreach (var cs in head?.Descendants("CHARSHAPE") ?? [])
        {
            int id = (int)cs.Attribute("Id")!;
            // TextColor keeps red in its low byte; masking drops any high byte before Rgb reorders
            // it, e.g. 0xFF0000 becomes "#0000FF".
            long rgb = (long?)cs.Attribute("TextColor") ?? 0;
            int? face = (int?)cs.Element("FONTID")?.Attribute("Hangul");
            // Height is in hundredths of a point, and a missing Height gives 1000, i.e. 10pt, the
            // same as the fallback style below.
            shapes[id] = (
                FormTextStyle.Rgb((int)(rgb & 0xFFFFFF)),
                cs.Element("ITALIC") != null,
                cs.Element("BOLD") != null,
                ((int?)cs.Attribute("Height") ?? 1000) / 100.0,
                face.HasValue ? fonts.GetValueOrDefault(face.Value) : null);
            // Strikeout counts only when CharShapeRequest.StrikeoutShown accepts its Shape, which
            // defaults to "Solid"; underline counts unless its Type is "None" in any letter case.
            shapeStyles[id] = (
                cs.Element("SUPERSCRIPT") != null,
                cs.Element("SUBSCRIPT") != null,
                cs.Element("STRIKEOUT") is { } so && CharShapeRequest.StrikeoutShown((string?)so.Attribute("Shape") ?? "Solid"),
                cs.Element("UNDERLINE") is { } un
                    && !string.Equals((string?)un.Attribute("Type"), "None", StringComparison.OrdinalIgnoreCase));
        }

        var paragraphs = new List<StyledParagraph>();
        // Only the first SECTION is read; with no BODY or SECTION the result is an empty list.
        var p = doc.Root?.Element("BODY")?.Element("SECTION");
        int index = 0;
        foreach (var para in p?.Elements("P") ?? [])
        {
            var runs = new List<StyledRun>();
            // at is the offset within this paragraph's joined text, so every run's Start and End
            // are paragraph-relative.
            int at = 0;
            foreach (var run in para.Elements("TEXT"))
            {
                int cs = (int?)run.Attribute("CharShape") ?? 0;
                string text = string.Concat(run.Elements().Select(e => e.Name.LocalName switch
                {
                    "CHAR" => e.Value,
                    "TAB" => "\t",
                    _ => ""                       // LINEBREAK 등은 비워 둔다
                }));
                // Pieces with no CHAR or TAB text are skipped, so they neither move the offset nor
                // split two matching runs.
                if (text.Length == 0) continue;

                // A CharShape id missing from HEAD falls back to black, upright, regular 10pt with
                // no font, and its flags all default to false.
                var style = shapes.GetValueOrDefault(cs, (Color: "#000000", Italic: false, Bold: false, SizePt: 10.0, Font: (string?)null));
                var flags = shapeStyles.GetValueOrDefault(cs);
                // Style and all four flags must match to merge; e.g. "ab" at 0–2 followed by
                // same-styled "cd" becomes one run "abcd" at 0–4.
                if (runs.Count > 0 &&
                    runs[^1].Color == style.Color && runs[^1].Italic == style.Italic &&
                    runs[^1].Bold == style.Bold && runs[^1].SizePt == style.SizePt && runs[^1].Font == style.Font
                    && runs[^1].Superscript == flags.Superscript && runs[^1].Subscript == flags.Subscript
                    && runs[^1].Strikeout == flags.Strikeout && runs[^1].Underline == flags.Underline)
                    runs[^1] = runs[^1] with { End = at + text.Length, Text = runs[^1].Text + text };
                else
                    runs.Add(new StyledRun(at, at + text.Length, text, style.Color, style.Italic,
                                           style.Bold, style.SizePt, style.Font)
                    {
                        Superscript = flags.Superscript,
                        Subscript = flags.Subscript,
                        Strikeout = flags.Strikeout,
                        Underline = flags.Underline
                    });
                at += text.Length;
            }

            var (spanKind, tags) = FormTextStyle.Classify(runs);
            // index advances for every P, including empty ones, so it stays equal to the
            // paragraph's position in the section.
            paragraphs.Add(new StyledParagraph(index++, spanKind, tags, runs));
        }
        return paragraphs;
    }

    /// <summary>
    /// 한 문단에서 지시문 글씨로 남은 구간 — 앞 prefix·뒤 suffix 글자를 뺀 답 자리의 지시문과,
    /// 원본 문단에서 그 앞뒤 자리에 있던 지시문.
    /// </summary>
    public static IReadOnlyList<StyledRun> AnswerRanges(StyledParagraph? old, StyledParagraph current,
                                                        int prefix, int suffix)
    {
        string now = string.Concat(current.Runs.Select(r => r.Text));
        string was = old is null ? "" : string.Concat(old.Runs.Select(r => r.Text));
        // An unchanged paragraph yields nothing; with no old paragraph, only the current
        // paragraph's guide runs inside the window are returned.
        if (old is not null && was == now) return [];   // 손대지 않은 문단은 답으로 보지 않는다

        var result = new List<StyledRun>();
        void Keep(StyledRun r, int start, int end)
        {
            // Keep copies the run with new bounds and drops empty or inverted ranges.
            if (end > start) result.Add(r with { Start = start, End = end });
        }

        // 지금 문단에서 앞 prefix·뒤 suffix 사이에 있는 지시문 글자
        foreach (var r in current.Runs.Where(FormTextStyle.IsGuide))
            Keep(r, Math.Max(prefix, r.Start), Math.Min(now.Length - suffix, r.End));

        // 원본 문단의 지시문 중 앞 prefix·뒤 suffix 자리에 있던 것 — 지금 문단의 위치로 옮긴다.
        if (old is not null)
            foreach (var r in old.Runs.Where(FormTextStyle.IsGuide))
            {
                // The first prefix characters are unchanged, so old guide text there keeps its
                // offsets.
                Keep(r, r.Start, Math.Min(prefix, r.End));                              // 앞부분
                int keepFrom = Math.Max(r.Start, was.Length - suffix);
                // Old guide text in the last suffix characters is shifted by the length change;
                // e.g. was 10, now 15, suffix 4 and a run at 7–10 gives 12–15.
                Keep(r, now.Length - was.Length + keepFrom, now.Length - was.Length + r.End);   // 뒷부분
            }

        return result;
    }

    /// <summary>
    /// Reorders a BGR int into "#RRGGBB", e.g. 0x123456 becomes "#563412".
    /// </summary>
    public static string Rgb(int bgr) => $"#{bgr & 0xFF:X2}{bgr >> 8 & 0xFF:X2}{bgr >> 16 & 0xFF:X2}";

    // '#RRGGBB' → (r, g, b)
    private static (int r, int g, int b) Parts(string rgb) =>
        (Convert.ToInt32(rgb.Substring(1, 2), 16),
         Convert.ToInt32(rgb.Substring(3, 2), 16),
         Convert.ToInt32(rgb.Substring(5, 2), 16));

    /// <summary>이 색을 지시문 색으로 보는가 — 파랑 또는 밝은 회색. 이름이 아니라 색상값으로 가른다</summary>
    public static string? GuideColor(string rgb)
    {
        // Parts expects exactly "#RRGGBB"; a shorter string throws.
        var (r, g, b) = Parts(rgb);
        // Blue means blue is at least 128 and exceeds red by over 48 and green by over 16; e.g.
        // #3366CC gives 204 > 99 and 204 > 118.
        if (b >= 128 && b > r + 48 && b > g + 16) return "blue";
        // Gray means all channels lie within 24 of each other and none is below 96, so #A0A0A0
        // counts while #404040 and black do not.
        if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 24 && Math.Min(r, Math.Min(g, b)) >= 96) return "gray";
        return null;
    }

    /// <summary>지시문 글씨인가 — 기울임이거나 지시문 색</summary>
    public static bool IsGuide(string rgb, bool italic) => italic || FormTextStyle.GuideColor(rgb) != null;

    /// <summary>글자 조각이 지시문 글씨인가</summary>
    public static bool IsGuide(StyledRun run) => IsGuide(run.Color, run.Italic);

    /// <summary>
    /// 문단이 어떤 양식 글자인가
    /// </summary>
    public static (string Kind, IReadOnlyList<string> Tags) Classify(IReadOnlyList<StyledRun> runs)
    {
        string text = string.Concat(runs.Select(r => r.Text));
        // Whitespace-only text is "empty" before any box counting.
        if (string.IsNullOrWhiteSpace(text)) return ("empty", []);

        int boxes = text.Count(Boxes.Contains);
        int chosen = text.Count(Chosen.Contains);
        // A choice needs two or more box marks, or a single marked box that starts the trimmed
        // text; the tag is "checked" if any mark is chosen.
        if (boxes + chosen >= 2 || (chosen >= 1 && boxes + chosen >= 1 &&
                                    text.TrimStart().Length > 0 &&
                                    (Boxes + Chosen).Contains(text.TrimStart()[0])))
            return ("choice", chosen > 0 ? ["checked"] : ["unchecked"]);

        // Only non-whitespace characters count, so spaces inside guide runs don't sway the
        // majority test.
        int total = runs.Sum(FormTextStyle.VisibleLength);
        int guide = runs.Where(FormTextStyle.IsGuide).Sum(FormTextStyle.VisibleLength);
        var tags = new List<string>();
        // Over half is required; e.g. 6 of 10 visible characters gives 12 > 10, while 5 of 10 does
        // not.
        if (total > 0 && guide * 2 > total)      // 지시문 글씨가 절반을 넘는 문단
        {
            // Because guide is above zero here, First always finds a run; tags come from the guide
            // run with the most visible characters.
            var dominant = runs.Where(FormTextStyle.IsGuide).OrderByDescending(FormTextStyle.VisibleLength).First();
            string? colour = FormTextStyle.GuideColor(dominant.Color);
            if (colour != null) tags.Add(colour);
            if (dominant.Italic) tags.Add("italic");
        }
        // A leading ※ makes the paragraph a guide even without guide styling.
        if (text.TrimStart().StartsWith('※')) tags.Add("※");
        if (tags.Count > 0) return ("guide", tags);   // 지시문이거나 다른 줄을 설명하는 메모

        // "Name: Kim" gets the label tag, but "Name:" alone does not, since a non-space must
        // follow the colon.
        string[] label = LabelColon.IsMatch(text) ? ["label:"] : [];
        // Some guide text but not a majority gives a tag such as "guide 3/12자 blue italic".
        if (guide > 0)                          // 지시문 글씨가 섞인 문단
        {
            var dominant = runs.Where(FormTextStyle.IsGuide).OrderByDescending(FormTextStyle.VisibleLength).First();
            return ("mixed", [.. label, $"guide {guide}/{total}자" +
                   (FormTextStyle.GuideColor(dominant.Color) is { } c ? " " + c : "") +
                   (dominant.Italic ? " italic" : "")]);
        }
        // The first placeholder match, such as "ㅇㅇ", is added after any label tag.
        if (Placeholder.Match(text) is { Success: true } ph)   // 자리표시가 있는 문단
            return ("placeholder", [.. label, ph.Value.Trim().Length == 0 ? "빈 괄호" : ph.Value]);
        return ("text", label);
    }

    /// <summary>답 글자의 모습 — 지시문이 아닌 본문 글자에서 가장 많이 쓴 것</summary>
    public static StyledRun? AnswerLook(IEnumerable<StyledParagraph> paragraphs) =>
        paragraphs.SelectMany(p => p.Runs)
                  .Where(r => !FormTextStyle.IsGuide(r) && r.Text.Any(c => !char.IsWhiteSpace(c)))
                  .GroupBy(r => (r.Color, r.Bold, r.SizePt, r.Font))
                  .OrderByDescending(g => g.Sum(r => r.Text.Length))
                  .FirstOrDefault() is { } group
            ? group.First() : null;

    // 공백이 아닌 글자 수
    internal static int VisibleLength(StyledRun r) => r.Text.Count(c => !char.IsWhiteSpace(c));
}
