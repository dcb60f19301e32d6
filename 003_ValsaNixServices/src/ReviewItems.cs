using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>제출 전에 눈으로 훑는 명세서용 — 고칠 건 없지만 사람이 봐야 할 것. 한 번의 zip 읽기.</summary>
public static class ReviewItems
{
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    // 항목은 글이 길어도 잘라서만 넘긴다 — 패널이 세로로 과하게 커지는 것을 막는다.
    private const int Clip = 80;

    public static List<ReviewItem> Read(ZipArchive zip, ReviewOptions options)
    {
        // Patterns come from options, so matching is bounded by a one-second timeout to stop a
        // costly pattern from stalling the scan.
        var guide = new Regex(options.PlaceholderPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));   // 자리표(양식 잔재)
        var caption = new Regex(options.FigureCaptionPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        var guideColors = options.GuideColors?.Select(c => c.Trim().ToUpperInvariant()).ToHashSet();
        var guideCharPrs = new HashSet<string>();   // 양식이 깐 작성 안내 색 글
        var struckCharPrs = new HashSet<string>(); // 검토본 표시 글(취소선)
        var headParaPrs = new HashSet<string>();   // 자동 문단 머리 쓰는 문단 모양
        // charPr 중 안내 색 글과 취소선 글을 고른다.
        var headerEntry = zip.GetEntry("Contents/header.xml");
        if (headerEntry != null)
        {
            var header = Load(headerEntry);
            foreach (var charPr in header.Descendants(Hh + "charPr"))
            {
                var color = ((string?)charPr.Attribute("textColor") ?? "").ToUpperInvariant();
                // With no configured colors, any "#RRGGBB" value that FormTextStyle.GuideColor
                // recognizes counts as guide color; a configured set replaces that test entirely,
                // and comparison is in upper case on both sides.
                if (guideColors != null ? guideColors.Contains(color) : (color.Length == 7 && color[0] == '#' && FormTextStyle.GuideColor(color) != null))
                    guideCharPrs.Add((string?)charPr.Attribute("id") ?? "");
                var strikeout = charPr.Element(Hh + "strikeout");
                if (strikeout != null && CharShapeRequest.StrikeoutShown((string?)strikeout.Attribute("shape")))
                    struckCharPrs.Add((string?)charPr.Attribute("id") ?? "");
            }
            foreach (var paraPr in header.Descendants(Hh + "paraPr"))
            {
                var heading = paraPr.Element(Hh + "heading");
                // A heading with no type attribute counts as NONE, so only paragraph shapes with a
                // real automatic heading are recorded.
                if (heading != null && !string.Equals((string?)heading.Attribute("type") ?? "NONE", "NONE", StringComparison.OrdinalIgnoreCase))
                    headParaPrs.Add((string?)paraPr.Attribute("id") ?? "");
            }
        }
        var items = new List<ReviewItem>();
        // 한글 섹션은 파일 이름 순서가 곧 문서 순서다.
        var sections = zip.Entries.Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.m.Success).OrderBy(e => int.Parse(e.m.Groups[1].Value)).ToList();
        // Both counters carry on across sections, so paragraph and table numbers are document-wide
        // rather than restarting in each section file.
        int sectionParagraph = 0;     // 문서 전체에서 센 문단 번호[ReviewItem.Paragraph]
        int sectionTable = 0;         // 문서 전체에서 센 표 번호[ReviewItem.TableIndex]
        foreach (var (entry, _) in sections)
        {
            var doc = Load(entry);
            var paragraphs = doc.Root!.Elements(Hp + "p").ToList();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                var text = Text(p);
                var at = sectionParagraph + i;
                Check(items, text, p, guide, guideCharPrs, struckCharPrs, headParaPrs, new ReviewItem("", "") { List = 0, Paragraph = at });
                // 그림 캡션 같은 문단은, 그 문단이나 앞뒤 문단에 그림이 있는지 본다(차례 줄은 빼고).
                if (caption.IsMatch(text) && !IsContentsLine(p) && !HasPicture(p)
                    && !(i > 0 && HasPicture(paragraphs[i - 1])) && !(i + 1 < paragraphs.Count && HasPicture(paragraphs[i + 1])))
                    items.Add(new ReviewItem("emptyFigure", Trim(text)) { List = 0, Paragraph = at, Note = "그림 캡션 같은 문단인데 앞뒤 문단에 그림이 없습니다." });
            }
            var sectionStart = sectionParagraph;
            sectionParagraph += paragraphs.Count;
            // 표 칸 안 글도 점검한다 — 중첩 표의 글은 제 주인 칸으로 건너뛴다.
            var tablePara = new Dictionary<XElement, (int, int)>();   // 칸 → (표 번호, 칸 번호)
            foreach (var tbl in doc.Descendants(Hp + "tbl"))
            {
                var paraNo = 0;
                foreach (var cell in tbl.Elements(Hp + "tr").Elements(Hp + "tc"))
                {
                    tablePara[cell] = (sectionTable, paraNo);
                    var own = cell.Element(Hp + "subList");
                    // A cell's paragraphs are those whose nearest subList is this cell's own, so
                    // text in a nested table is checked once, under its own cell, and not again
                    // under the outer cell.
                    foreach (var cp in cell.Descendants(Hp + "p").Where(p => p.Ancestors(Hp + "subList").First() == own))
                        Check(items, Text(cp), cp, guide, guideCharPrs, struckCharPrs, headParaPrs, new ReviewItem("", "") { TableIndex = sectionTable, CellIndex = paraNo });
                    paraNo++;
                }
                sectionTable++;
            }
            // 검토 의견(메모) — 붙은 곳(본문 문단이면 문단 번호, 표 안이면 칸)도 함께 건다.
            var paraAt = paragraphs.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => sectionStart + x.i);
            foreach (var fb in doc.Descendants(Hp + "fieldBegin").Where(f => (string?)f.Attribute("type") == "MEMO"))
            {
                var host = fb.Ancestors(Hp + "p").FirstOrDefault();
                if (host == null) continue;
                var note = string.Join(" ", fb.Elements(Hp + "subList").Elements(Hp + "p").Select(Text)).Trim();
                // The memo number is null when the Number parameter is missing or not an integer.
                int? memoNo = int.TryParse(fb.Descendants(Hp + "integerParam").FirstOrDefault(e => (string?)e.Attribute("name") == "Number")?.Value, out int memoN) ? memoN : null;
                var memo = new ReviewItem("memo", Trim(note)) { MemoNumber = memoNo, Match = note, Note = $"메모가 남아 있습니다(붙은 문단: 「{Trim(Text(host))}」). 제출 전에 지우세요(delete_memo)." };
                if (paraAt.TryGetValue(host, out var memoAt))
                    items.Add(memo with { List = 0, Paragraph = memoAt });
                else if (host.Ancestors(Hp + "tc").FirstOrDefault() is { } cell && tablePara.TryGetValue(cell, out var loc))
                    items.Add(memo with { TableIndex = loc.Item1, CellIndex = loc.Item2 });
                else items.Add(memo);
            }
        }
        // 문단도 한 줄씩 나가면 명세서가 수백 줄이 되고, 그게 곧 화면이 된다. 연달아 이어진 작성 안내
        // 글(위 글자 모양에 걸린 연속 문단)은 한 항목으로 묶고, 같은 표 칸의 안내 글은 한 줄로 잇는다.
        return MergeGuideRuns(items);
    }

    private static List<ReviewItem> MergeGuideRuns(List<ReviewItem> items)
    {
        var merged = new List<ReviewItem>();
        foreach (var item in items)
        {
            // A guide item merges into the previous one only when both are body paragraphs and the
            // new paragraph number is exactly one past the end of the previous run, e.g. runs at
            // 4, 5, 6 become one item with Paragraph 4 and ToParagraph 6; a gap, a table item or
            // any other kind in between starts a new item.
            if (item.Kind == "guideText" && item.List == 0 && merged.Count is var n and > 0 && merged[n - 1] is { Kind: "guideText" } prev && prev.List == 0
                && (prev.ToParagraph ?? prev.Paragraph) + 1 == item.Paragraph)
                merged[n - 1] = prev with { ToParagraph = item.Paragraph };
            else if (item.Kind == "guideText" && item.TableIndex != null && merged.Count > 0 && merged[^1] is { Kind: "guideText" } trow
                && trow.TableIndex == item.TableIndex && trow.CellIndex == item.CellIndex)
                merged[^1] = trow with { Text = trow.Text.Length >= Clip ? trow.Text : Trim(trow.Text + " / " + item.Text) };
            else merged.Add(item);
        }
        return merged;
    }

    private static void Check(List<ReviewItem> items, string text, XElement p, Regex placeholder, HashSet<string> guideCharPrs, HashSet<string> struckCharPrs, HashSet<string> headParaPrs, ReviewItem at)
    {
        foreach (Match m in placeholder.Matches(text))
            items.Add(at with { Kind = "placeholder", Text = Trim(text), Match = m.Value });
        // 비워 둔 날짜 — 사람이 놓치기 쉬운 곳.
        foreach (Match b in ReviewRules.BlankDate.Matches(text))
            items.Add(at with { Kind = "blankDate", Text = Trim(text), Match = b.Value, Note = "빈 날짜 — 문서 날짜를 기본 제안으로 함께 물으세요." });
        // 날짜와 요일이 안 맞는 문단 — 어느 쪽으로 고칠지는 사람이 문맥에서 고른다.
        foreach (var w in DateWeekdays.Find(text, DateTime.Today))
            items.Add(at with { Kind = "dateWeekday", Text = Trim(text), Match = w.Match, Note = w.Note });
        // 검토본 표시(취소선 글)가 남아 있으면 항목으로 건다 — 지우거나 표시를 걷는다.
        if (struckCharPrs.Count > 0)
        {
            var struckText = string.Concat(p.Elements(Hp + "run").Where(r => struckCharPrs.Contains((string?)r.Attribute("charPrIDRef") ?? ""))
                .SelectMany(r => r.Elements(Hp + "t")).Select(t => t.Value));
            if (struckText.Trim().Length > 0)
            {
                // Trimmed struck text equal to the trimmed paragraph text means the whole
                // paragraph is struck; anything shorter is partial or a marker only.
                var whole = struckText.Trim() == text.Trim();
                // 문단 머리(ol/ul) 글머리에만 걸린 표시 — 문단을 다시 쓰면 새 글이 이어받을 수 있다.
                var listMarker = !whole
                    && System.Text.RegularExpressions.Regex.IsMatch(struckText, @"^[\s\-–·•○●◦□■▪※*ㅇ]+$")
                    && text.TrimStart().StartsWith(struckText.Trim());
                items.Add(at with { Kind = "strikeout", Text = Trim(text), Match = Trim(struckText),
                    Note = listMarker ? "문단 머리 기호에만 취소선이 남아 있습니다. 이 문단을 다시 쓰면 새 글이 취소선을 이어받을 수 있습니다(set_char_shape strikeout:false로 지우기)."
                        : whole ? "문단 전체가 취소선입니다(검토본의 지울 글). 지우거나 취소선을 빼세요." : "취소선 글이 남아 있습니다(검토본 표시). 지우거나 취소선을 빼세요(set_char_shape strikeout:false)." });
            }
            else if (headParaPrs.Contains((string?)p.Attribute("paraPrIDRef") ?? ""))
            {
                // 지운 게 문단 머리(글머리·번호)뿐이면 글에 취소선이 남지 않는다 — 별개로 찾아 건다.
                var lastRun = p.Elements(Hp + "run").LastOrDefault();
                // This only applies when no visible run is struck: the last run must use a
                // strikeout shape and carry no text, which is the paragraph-end mark whose shape
                // the automatic heading takes.
                if (lastRun != null && struckCharPrs.Contains((string?)lastRun.Attribute("charPrIDRef") ?? "") && !lastRun.Elements(Hp + "t").Any(t => t.Value.Length > 0))
                    items.Add(at with { Kind = "strikeout", Text = Trim(text), Match = "(문단 머리)",
                        Note = "문단 머리(자동 글머리·번호)에 취소선이 남아 있습니다. 문단 끝 표시의 글자 모양이 취소선이라 그렇습니다(set_char_shape strikeout:false로 문단 전체를 지우면 없어짐)." });
            }
        }
        if (guideCharPrs.Count == 0) return;
        // 안내 글은 '이런 식으로 적습니다'라 고칠 내용이 없다 — 지우거나 실제 글로 바꾸라고 건다.
        var guideText = string.Concat(p.Elements(Hp + "run").Where(r => guideCharPrs.Contains((string?)r.Attribute("charPrIDRef") ?? ""))
            .SelectMany(r => r.Elements(Hp + "t")).Select(t => t.Value));
        if (guideText.Trim().Length > 0)
            items.Add(at with { Kind = "guideText", Text = Trim(guideText), Note = "양식의 작성 안내 색 글입니다. 실제 내용으로 바꾸거나 지우세요." });
    }

    /// <summary>문단 자신의 글(안에 든 표 칸 등 다른 문단의 글은 빼고).</summary>
    private static string Text(XElement p) => string.Concat(p.Descendants(Hp + "t").Where(t => t.Ancestors(Hp + "p").First() == p).Select(t => t.Value));

    /// <summary>차례 줄인지 — 채움선 있는 탭 뒤의 글이 쪽 번호(숫자·로마 숫자)뿐이면 차례 줄이다.</summary>
    private static bool IsContentsLine(XElement p)
    {
        // The last leader tab that belongs to this paragraph itself is used, ignoring tabs inside
        // nested paragraphs; a leader of "0" or NONE draws no fill and is skipped.
        var tab = p.Descendants(Hp + "tab")
            .LastOrDefault(t => t.Ancestors(Hp + "p").First() == p && ((string?)t.Attribute("leader") is { } l && l != "0" && !l.Equals("NONE", StringComparison.OrdinalIgnoreCase)));
        if (tab == null) return false;
        // Page-number text can follow the tab in the same t element, in later t elements of the
        // same run, or in later runs; all three are joined before testing.
        var between = string.Concat(tab.NodesAfterSelf().OfType<XText>().Select(t => t.Value))
            + string.Concat(tab.Ancestors(Hp + "t").First().ElementsAfterSelf(Hp + "t").Select(t => t.Value))
            + string.Concat(tab.Ancestors(Hp + "run").First().ElementsAfterSelf(Hp + "run").SelectMany(r => r.Elements(Hp + "t")).Select(t => t.Value));
        // Only digits or Roman-numeral letters after the leader tab mark a contents line, e.g.
        // "....12" or "....iv"; any other text makes it an ordinary paragraph.
        return System.Text.RegularExpressions.Regex.IsMatch(between.Trim(), @"^([0-9]+|[ivxlcIVXLC]+)$");
    }

    /// <summary>
    /// Unlike Text, this looks at all descendants, so a picture inside a nested element also
    /// counts.
    /// </summary>
    private static bool HasPicture(XElement p) => p.Descendants(Hp + "pic").Any();

    private static string Trim(string text)
    {
        text = text.Trim();
        // Text is trimmed first, then cut to Clip characters with an ellipsis, e.g. 100 characters
        // become 80 plus "…".
        return text.Length > Clip ? text[..Clip] + "…" : text;
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var zs = entry.Open();
        // DTDs are refused, no external resolver is used, and a part is capped at 64 MiB of
        // characters, so one oversized or crafted XML entry cannot expand without bound.
        using var reader = XmlReader.Create(zs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024 * 1024 });
        return XDocument.Load(reader);
    }
}
