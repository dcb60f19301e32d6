/*
 * Reads an HWPX package (a zip) and builds a flat list of outline, figure and table entries, which
 * Check then marks with numbering problems. Read first takes heading shapes, numbering definitions
 * and style names from Contents/header.xml. It then walks Contents/sectionN.xml in numeric order,
 * sending every paragraph, including those nested in tables and text boxes, through Head so that
 * numbering counters advance in document order across all sections. Caption paragraphs become 표/그림
 * items, while only top-level paragraphs can become 개요 items; each item stores the index of its
 * top-level paragraph.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>HWPX 한 파일의 글을 읽어 개요·그림·표 차례를 만든다.</summary>
public static class DocumentNavigator
{
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";
    /// <summary>
    /// Matches a typed label such as "〈표 3-2〉. 배관 계통": group 1 is "표" and group 2 is "3-2". The
    /// full match length is cut off to leave the title.
    /// </summary>
    private static readonly Regex TypedCaption = new(@"^\s*[<〈\[(]?\s*(표|그림|Table|Fig\.?|Figure)\s*(\d+(?:\s*[.\-]\s*\d+)*)\s*[>〉\])]?[.:]?\s*", RegexOptions.Compiled);
    /// <summary>
    /// Needs at least two dot-separated numbers, so "5.6.1. 배관 검사" matches with number "5.6.1", but
    /// "1. 서론" does not; single numbers are matched by a separate pattern in Read.
    /// </summary>
    private static readonly Regex TypedHeading = new(@"^\s*(\d+(?:\.\d+)+)\.?\s+(\S.*)$", RegexOptions.Compiled);
    /// <summary>
    /// "제 3 장 개요" gives "3" and "개요"; the title group may be empty.
    /// </summary>
    private static readonly Regex Chapter = new(@"^\s*제\s*(\d+)\s*장\s*(.*)$", RegexOptions.Compiled);

    public static NavigatorResult Read(string hwpxPath, string source)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var zip = ZipFile.OpenRead(hwpxPath);

        // 1) 머리말: paraPr별 제목 모양과 번호 매김.
        var header = XDocument.Load(zip.GetEntry("Contents/header.xml")?.Open()
            ?? throw new InvalidDataException("HWPX 머리(header.xml)가 없습니다."));
        // Keyed by numbering id and then by 1-based level, as Head looks them up.
        var numberings = HwpxHeadings.Numberings(header);
        // Only paraPr entries with a NUMBER or OUTLINE heading are kept. A missing id maps to "",
        // and a later duplicate id overwrites an earlier one.
        var heads = new Dictionary<string, (string Type, int IdRef, int Level)>();
        foreach (var pp in header.Descendants(Hh + "paraPr"))
        {
            if (pp.Element(Hh + "heading") is { } h && h.Attribute("type")?.Value is "NUMBER" or "OUTLINE")
                heads[pp.Attribute("id")?.Value ?? ""] = (h.Attribute("type")!.Value,
                    (int?)h.Attribute("idRef") ?? 0, (int?)h.Attribute("level") ?? 0);
        }
        // ToDictionary throws if two styles share an id; a missing name becomes "".
        var styles = header.Descendants(Hh + "style").ToDictionary(s => s.Attribute("id")?.Value ?? "",
                                                                 s => s.Attribute("name")?.Value ?? "");

        // 2) 구역들을 번호 순으로 읽는다.
        var items = new List<NavigatorItem>();
        // One counter array per numbering id, created once here so numbering continues across
        // section boundaries.
        var counters = new Dictionary<int, int[]>();
        // Starts at -1 so the first top-level paragraph gets index 0.
        var para = -1;
        int? chapterLine = null;     // '제 n 장' 제목줄이 잠깐 비워 둔 자리(다음 줄이 장 제목이 된다)
        // Sorting by the parsed number puts section10 after section2, not after section1.
        var sections = zip.Entries
            .Select(e => (Entry: e, Match: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.Match.Success)
            .OrderBy(e => int.Parse(e.Match.Groups[1].Value))
            .ToList();
        foreach (var (zipEntry, _) in sections)
        {
            XElement secRoot;
            using (var stream = zipEntry.Open()) secRoot = XDocument.Load(stream).Root!;
            // The outline numbering id comes from the section's first secPr, or 0 if there is
            // none; OUTLINE headings in this section use it.
            var outline = (int?)secRoot.Descendants(Hp + "secPr").FirstOrDefault()?.Attribute("outlineShapeIDRef") ?? 0;
            foreach (var top in secRoot.Elements(Hp + "p"))
            {
                para++;
                foreach (var p in top.DescendantsAndSelf(Hp + "p"))    // 표·글상자 안 문단도
                {
                    // Head runs before any skip, so paragraphs that are dropped later still
                    // advance the counters.
                    var head = Head(p, heads, numberings, counters, outline, out var outlineHead);
                    var text = OwnText(p).Trim();                      // 이 문단 안의 글만
                    var owner = p.Ancestors(Hp + "caption").FirstOrDefault();
                    var style = styles.GetValueOrDefault((string?)p.Attribute("styleIDRef") ?? "", "");
                    // A paragraph outside a caption element still counts as a caption if it is
                    // shorter than 200 characters and either its style name looks like a caption
                    // or its number starts with 표 or 그림.
                    var captioned = owner is null && text.Length < 200
                                    && (Regex.IsMatch(style, "그림제목|표제목|캡션|[Cc]aption")
                                        || head is not null && (head.TrimStart().StartsWith("표") || head.TrimStart().StartsWith("그림")));

                    if (owner is not null || captioned)
                    {
                        // Drops empty unnumbered paragraphs, and drops style-detected captions
                        // that have neither a number nor a typed label. Paragraphs inside a
                        // caption element are kept even without a label, and they get an empty
                        // Number.
                        if ((head is null && text.Length == 0) || !(!captioned || head is not null || TypedCaption.IsMatch(text)))
                            continue;
                        // owner?.Parent is the element that holds the caption, so a caption of a
                        // tbl falls back to 표.
                        var kind = KindOf(head ?? text, owner?.Parent);
                        if (head is not null)
                        {
                            // The true flag marks a number produced by header numbering; Check
                            // uses it to find manual and automatic numbers mixed in one chapter.
                            items.Add(new(kind, 0, head.Trim(), text, true, para));
                            continue;
                        }
                        var typed = TypedCaption.Match(text);
                        // "Figure 2.1: 계통도" becomes Number "그림 2.1" with Title "계통도".
                        items.Add(typed.Success
                            ? new(kind, 0, (typed.Groups[1].Value.StartsWith('표') || typed.Groups[1].Value == "Table" ? "표" : "그림") + " " + typed.Groups[2].Value,
                                  text[typed.Length..].Trim(), false, para)
                            : new(kind, 0, "", text, false, para));
                        continue;
                    }
                    if (!ReferenceEquals(p, top)) continue;      // 표·글상자 안 문단은 제목으로 보지 않는다

                    if (text.Length == 0 && head is null) continue;
                    // '제 n 장'만 한 줄로 쓰고 장 제목을 다음 줄에 쓴 문서 — 다음 줄을 장 제목으로 채운다.
                    if (chapterLine is { } wanted)
                    {
                        if (head is null && text.Length is > 0 and < 80)
                        {
                            items[wanted] = items[wanted] with { Title = text };
                            chapterLine = null;
                            continue;
                        }
                    }
                    // Paragraphs in a table-of-contents style are never headings.
                    if (style.Contains("차례") || style.Contains("목차")) continue;
                    // 끝이 쪽 번호이고 탭이 든 문단은 차례 줄로 보고 건너뛴다.
                    if (Regex.IsMatch(text, @"\d+$") && p.Elements(Hp + "run").Elements(Hp + "t").Any(t => t.Element(Hp + "tab") is not null))
                        continue;
                    // Level comes from the dots: "2.3" and "2.3." both give 2, and any number
                    // containing 장 gives 1.
                    if (head is not null && (outlineHead || head.Contains('장'))
                        && !head.StartsWith("표") && !head.StartsWith("그림"))
                    {
                        // 머리말 번호가 붙은 개요 문단.
                        items.Add(new("개요", head.Contains('장') ? 1 : Math.Max(1, head.Count(c => c == '.') + (head.EndsWith('.') ? 0 : 1)),
                                      head.Trim(), text, true, para));
                        // An empty chapter head records its item index, so the next short
                        // unnumbered line fills in its Title. The slot stays pending until such a
                        // line arrives.
                        if (head.Contains('장') && text.Length == 0)
                        {
                            chapterLine = items.Count - 1;
                            continue;
                        }
                        continue;
                    }
                    var headingChapter = Chapter.Match(text);
                    // The Chapter pattern gives level 1 with a "제n장" number; it does not set
                    // chapterLine, even when the title is empty.
                    if (headingChapter.Success && text.Length < 80)
                        items.Add(new("개요", 1, "제" + headingChapter.Groups[1].Value + "장", headingChapter.Groups[2].Value.Trim(), false, para));
                    else if (IsHeadingStyle(style) || style == "1." && Regex.IsMatch(text, @"^\d+\.\s+\S"))
                    {
                        // Long paragraphs in a heading style are treated as body text.
                        if (text.Length >= 120) continue;
                        var numbered = Regex.Match(text, @"^(\d+)\.\s+(\S.*)$");    // '1. 화재 안전평가' 번호 문단
                        if (numbered.Success)
                            items.Add(new("개요", 1, numbered.Groups[1].Value + ".", numbered.Groups[2].Value.Trim(), false, para));
                        else
                        {
                            var typedOutline = TypedHeading.Match(text);      // '5.6.1. 배관 검사' — 번호를 글에 손으로 적은 문단
                            if (typedOutline.Success)
                                items.Add(new("개요", typedOutline.Groups[1].Value.Count(c => c == '.') + 1,
                                              typedOutline.Groups[1].Value, typedOutline.Groups[2].Value.Trim(), false, para));
                            else
                                items.Add(new("개요", LevelOfStyle(style), "", text, false, para));
                        }
                    }
                }
            }
        }
        // 장 줄이 따로 잡힌 문서 — 장이 아닌 개요는 한 수준 내린다.
        if (items.Any(i => i.Kind == "개요" && i.Number.Contains('장')))
            for (var i = 0; i < items.Count; i++)
                if (items[i].Kind == "개요" && !items[i].Number.Contains('장'))
                    items[i] = items[i] with { Level = items[i].Level + 1 };

        // Check runs on the items, and the elapsed time is rounded to one decimal second.
        return new NavigatorResult(Check(items), source, Math.Round(clock.Elapsed.TotalSeconds, 1));
    }

    /// <summary>문단의 직접 글 — 하위 글상자 글은 자기 제목으로 따로 잡힌다(차례·그림이 중복되지 않게).</summary>
    private static string OwnText(XElement p) => string.Concat(
        p.Elements(Hp + "run").Elements(Hp + "t").Select(t => t.Value));

    /// <summary>
    /// A label prefix decides the kind first. Otherwise a caption owned by a tbl is 표, and
    /// everything else, including items with no owner, is 그림.
    /// </summary>
    private static string KindOf(string text, XElement? owner)
        => text.TrimStart().StartsWith("표") || text.TrimStart().StartsWith("Table") ? "표"
         : text.TrimStart().StartsWith("그림") || text.TrimStart().StartsWith("Fig") ? "그림"
         : owner?.Name == Hp + "tbl" ? "표" : "그림";

    /// <summary>
    /// Accepts names such as "1.1", "1.1.제목", "개요 2", "Heading 3", "장제목" and "절제목".
    /// </summary>
    private static bool IsHeadingStyle(string style) => Regex.IsMatch(style, @"^(\d+\.)+\d+\.?(제목)?$|^(개요|제목|Heading)\s*\d+$|^장제목$|^절제목$");

    private static int LevelOfStyle(string style)
    {
        // "개요 2" gives 2. A dotted name counts its dots instead: "1.2.3" gives 3, "1.2.3." gives 3
        // and "1.2.제목" gives 2. "장제목" has no digit and gives 1.
        var m = Regex.Match(style, @"\d+$");                 // '개요 1','Heading 2','제목2' 등 끝 숫자
        return m.Success && !style.Contains('.') ? int.Parse(m.Value)
               : style.Count(c => c == '.') + (style.EndsWith('.') || style.EndsWith("제목") && style.Contains('.') ? 0 : 1);
    }

    /// <summary>문단의 번호 매김을 이어 준다(머리말 모양 + 자리별 이어서 번호·시작 번호).</summary>
    private static string? Head(XElement p, Dictionary<string, (string Type, int IdRef, int Level)> heads,
        Dictionary<int, Dictionary<int, HwpxHeadLevel>> numberings, Dictionary<int, int[]> counters, int outline, out bool outlineHead)
    {
        // Set first so that every early return reports false.
        outlineHead = false;
        if (!heads.TryGetValue((string?)p.Attribute("paraPrIDRef") ?? "", out var head)) return null;
        var number = head.Type == "OUTLINE" ? outline : head.IdRef;        // 개요 번호(구역 정의)는 바탕글의 번호
        outlineHead = head.Type == "OUTLINE";
        // HWPX heading levels start at 0 and numbering levels are keyed from 1, hence the +1. An
        // unknown numbering or level returns null and leaves the counters untouched.
        if (!numberings.TryGetValue(number, out var levels) || !levels.TryGetValue(head.Level + 1, out var level)) return null;
        // Eleven slots let levels 1–10 index directly; slot 0 is unused.
        if (!counters.TryGetValue(number, out var count)) counters[number] = count = new int[11];
        var pos = Math.Clamp(head.Level + 1, 1, 10);
        count[pos] = count[pos] == 0 ? Math.Max(level.Start, 1) : count[pos] + 1;        // 시작 번호는 첫 줄에만 적용하고 이어서 늘린다
        // Clearing deeper slots makes the next deeper paragraph restart at its Start. After 2.1
        // and 2.2, a level-1 paragraph gives 3, and the next level-2 paragraph gives 3.1.
        for (var i = pos + 1; i <= 10; i++) count[i] = 0;
        // Each ^n becomes level n's counter, formatted with its NumFormat or DIGIT. A level not
        // used yet shows its Start, and an n outside 1–10 shows 1.
        return Regex.Replace(level.Text, @"\^(\d+)",
            m => { var n = int.Parse(m.Groups[1].Value);                    // 이어 붙이기(^1.^2.) — 위 칸 번호를 얹는다
                   return HwpxHeadings.Format(n is >= 1 and <= 10 ? Math.Max(count[n], levels.TryGetValue(n, out var l0) ? l0.Start : 1) : 1,
                                              levels.TryGetValue(n, out var l) ? l.NumFormat : "DIGIT"); });
    }

    /// <summary>그림·표 번호 검사 — 안 난 번호·겹침·어긋난 장.</summary>
    public static List<NavigatorItem> Check(List<NavigatorItem> items)
    {
        // Works on a copy, so the caller's list is unchanged; only Problem is set on the copy's
        // items.
        var result = new List<NavigatorItem>(items);
        // Taken from the first digit run of each level-1 outline number: "제3장" gives 3 and "2."
        // gives 2. It stays 0 until one appears.
        var chapter = 0;
        var seen = new Dictionary<string, int>();                   // 종류·번호 → 먼저 나온 자리
        // Holds the highest number seen for each kind and leading part. The mixed set lets the
        // mixing warning appear once per kind and chapter.
        var lastByChapter = new Dictionary<(string, string), int>();
        var autoByChapter = new HashSet<(string, int)>();            // 자동 번호를 쓴 종류·장
        var manualByChapter = new HashSet<(string, int)>();
        var mixedByChapter = new HashSet<(string, int)>();
        for (var i = 0; i < result.Count; i++)
        {
            var it = result[i];
            if (it.Kind == "개요")
            {
                if (it.Level == 1 && Regex.Match(it.Number, @"\d+") is { Success: true } m) chapter = int.Parse(m.Value);
                continue;
            }
            // Items with no number, such as unlabelled captions, are not checked.
            if (it.Number.Length == 0) continue;
            if (chapter == 0 && result.Any(x => x.Kind == "개요" && x.Level == 1 && x.Number.Contains('장'))) continue;   // 책 앞머리
            var problems = new List<string>();
            // Strips the label: "표 3 - 2" becomes "3 - 2".
            var number = Regex.Replace(it.Number, @"^\D+", "");
            // "3 - 2" and "3. 2" are flagged, but "3-2" is not.
            if (Regex.IsMatch(number, @"\d\s*[.\-]\s+\d|\d\s+[.\-]")) problems.Add("번호 안에 빈칸");
            var compact = Regex.Replace(number, @"\s", "");
            var key = it.Kind + " " + compact;
            // A duplicate is compared only with its first occurrence.
            if (seen.TryGetValue(key, out var first)) problems.Add($"번호가 겹침(앞의 {result[first].Display})");
            else seen[key] = i;
            var parts = compact.Split('.', '-');
            // Only numbers with two or more parts get the chapter and gap checks; "표 5" is checked
            // only for duplicates.
            if (parts.Length >= 2 && int.TryParse(parts[0], out var bucket) && int.TryParse(parts[^1], out var n))
            {
                if (chapter > 0 && bucket != chapter) problems.Add($"{chapter}장 안인데 {bucket}장 번호");
                var key2 = (it.Kind, parts[0]);
                // If the last number was 2, then 4 reports "3.3 빠짐" and 5 reports "3.3~3.4 빠짐". A
                // repeat of the same number is allowed here, and no gap is reported when a
                // duplicate was already found.
                if (lastByChapter.TryGetValue(key2, out var last) && n != last + 1 && n != last)
                    if (!problems.Any(p => p.StartsWith("번호가 겹침")))
                        problems.Add(n == last + 2 ? $"{it.Kind} {parts[0]}.{last + 1} 빠짐"
                                     : n > last + 2 ? $"{it.Kind} {parts[0]}.{last + 1}~{parts[0]}.{n - 1} 빠짐"
                                     : $"앞 번호({parts[0]}.{last})보다 작음");
                // Keeping the maximum stops a smaller number from lowering the mark for later
                // items.
                lastByChapter[key2] = Math.Max(n, lastByChapter.GetValueOrDefault(key2));
                (it.Auto ? autoByChapter : manualByChapter).Add((it.Kind, bucket));
                if ((it.Auto ? manualByChapter.Contains((it.Kind, bucket)) : autoByChapter.Contains((it.Kind, bucket)))
                    && mixedByChapter.Add((it.Kind, bucket)))
                    problems.Add("자동 번호와 직접 쓴 번호가 섞임(그림·표를 넣고 빼면 번호가 어긋남)");
            }
            // Several problems are joined with " · ".
            if (problems.Count > 0) result[i] = it with { Problem = string.Join(" · ", problems) };
        }
        return result;
    }
}
