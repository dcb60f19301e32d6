/*
 * Builds per-style formatting profiles from the header.xml entry of an HWPX zip, and measures page
 * placement around an edited paragraph range through the open Hangul COM object to report layout
 * warnings. ParseStyleSheet reads the font tables first, then character and paragraph shapes that
 * refer to them by id, and finally styles that refer to those shapes. EditLayoutWarnings saves the
 * caret position, lets ScanEditLayout move the caret paragraph by paragraph to read page numbers,
 * then puts the caret back.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>header.xml의 글꼴·글자서식·문단서식·스타일 표를 읽어 스타일별 서식 프로필을 만든다.</summary>
    internal static IReadOnlyList<HwpStyleInfo> ParseStyleSheet(ZipArchive zip)
    {
        var entry = zip.GetEntry("Contents/header.xml");
        // A zip without a header entry yields an empty list rather than an error.
        if (entry == null) return Array.Empty<HwpStyleInfo>();
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        // id → 글꼴 이름: HANGUL(한글 글꼴)을 기본으로 쓰고, LATIN은 보조로 둔다.
        var hangulFonts = doc.Descendants(_hh + "fontface").FirstOrDefault(e => (string?)e.Attribute("lang") == "HANGUL")
            ?.Elements(_hh + "font").ToDictionary(f => (int)f.Attribute("id")!, f => (string)f.Attribute("face")!)
            ?? new Dictionary<int, string>();
        var latinFonts = doc.Descendants(_hh + "fontface").FirstOrDefault(e => (string?)e.Attribute("lang") == "LATIN")
            ?.Elements(_hh + "font").ToDictionary(f => (int)f.Attribute("id")!, f => (string)f.Attribute("face")!)
            ?? new Dictionary<int, string>();
        // id → HwpCharShape: 글자 서식(크기, 굵게/기울임/밑줄, 글자색, 장평)
        var charShapes = new Dictionary<int, HwpCharShape>();
        foreach (var cp in doc.Descendants(_hh + "charPr"))
        {
            // A missing id becomes 0, and a repeated id overwrites the earlier entry.
            int id = (int?)cp.Attribute("id") ?? 0;
            // Height is divided by 100 and rounded to one decimal, so 1050 gives 10.5 and a
            // missing height gives 10.
            double size = Math.Round(((int?)cp.Attribute("height") ?? 1000) / 100.0, 1);
            var fr = cp.Element(_hh + "fontRef");
            int hangul = (int?)fr?.Attribute("hangul") ?? 0, latin = (int?)fr?.Attribute("latin") ?? 0;
            // A font id missing from the table becomes an empty name instead of failing.
            string hFont = hangulFonts.TryGetValue(hangul, out var hf) ? hf : "";
            string lFont = latinFonts.TryGetValue(latin, out var lf) ? lf : "";
            int ratio = (int?)cp.Element(_hh + "ratio")?.Attribute("hangul") ?? 100;
            // Integer division truncates toward zero, so 25 gives 2 and -15 gives -1.
            int spacing = ((int?)cp.Element(_hh + "spacing")?.Attribute("hangul") ?? 0) / 10;
            int offset = (int?)cp.Element(_hh + "offset")?.Attribute("hangul") ?? 0;
            bool bold = cp.Element(_hh + "bold") != null;
            bool italic = cp.Element(_hh + "italic") != null;
            // Underline counts only when the element exists and its type is not "NONE"; an element
            // with no type attribute counts as underlined.
            bool underline = cp.Element(_hh + "underline") is { } ul && (string?)ul.Attribute("type") != "NONE";
            bool strikeout = CharShapeRequest.StrikeoutShown((string?)cp.Element(_hh + "strikeout")?.Attribute("shape"));
            string color = (string?)cp.Attribute("textColor") ?? "";
            charShapes[id] = new HwpCharShape(id, hFont, lFont, size, bold, italic, underline, strikeout, color, ratio, spacing, offset);
        }

        // id → HwpParaShape: 문단 서식(정렬, 들여쓰기, 줄간격)
        var paraShapes = new Dictionary<int, HwpParaShape>();
        XNamespace hc = "http://www.hancom.co.kr/hwpml/2011/core";
        foreach (var pp in doc.Descendants(_hh + "paraPr"))
        {
            int id = (int?)pp.Attribute("id") ?? 0;
            string rawAlign = (string?)pp.Element(_hh + "align")?.Attribute("horizontal") ?? "JUSTIFY";
            // Unknown alignment values are passed through unchanged.
            string align = rawAlign switch { "JUSTIFY" => "양쪽", "LEFT" => "왼쪽", "RIGHT" => "오른쪽", "CENTER" => "가운데", "DISTRIBUTE" => "배분", _ => rawAlign };
            // 여백: 첫 margin 요소(hp:case가 있으면 그것)의 hc:left·right·intent·prev·next value를 읽는다.
            // hp:default 아래 값은 두 배로 적혀 있어 반으로 읽는다(HwpxLayoutModel과 같음).
            var margin = pp.Descendants(_hh + "margin").FirstOrDefault();
            // Only the local name of the parent is checked, so any namespace's "default" element
            // halves the values.
            bool doubled = margin?.Parent?.Name.LocalName == "default";
            // A missing value becomes 0 mm. The first-line key is spelled "intent" as in the file.
            double MarginOf(string name) => ToMm(((int?)margin?.Element(hc + name)?.Attribute("value") ?? 0) / (doubled ? 2 : 1));
            double left = MarginOf("left"), right = MarginOf("right"), indentMm = MarginOf("intent"), prev = MarginOf("prev"), next = MarginOf("next");
            // 줄 간격: hh:lineSpacing의 type·value(HwpxParaShape.LineSpacing).
            var spacing = HwpxParaShape.LineSpacing(pp);
            string rawLine = spacing?.Type ?? "PERCENT";
            string lineType = rawLine switch { "PERCENT" => "비율", "FIXED" => "고정", "BETWEEN_LINES" => "줄사이", "AT_LEAST" => "최소", _ => rawLine };
            int line = spacing?.Value ?? 160;
            // Only fixed spacing is divided by 100 to one decimal; the other types keep the raw
            // number, so the default 160 percent stays 160.
            double lineValue = lineType == "고정" ? Math.Round(line / 100.0, 1) : line;
            paraShapes[id] = new HwpParaShape(id, align, left, right, indentMm, prev, next, lineType, lineValue);
        }

        // 스타일 표 (header.xml의 hh:style) — 문서에 나온 순서대로.
        // 각 스타일의 paraPrIDRef→문단서식, charPrIDRef→글자서식을 함께 묶는다.
        var styles = new List<HwpStyleInfo>();
        foreach (var st in doc.Descendants(_hh + "style"))
        {
            int id = (int?)st.Attribute("id") ?? 0;
            // A nameless style with id 3 is labelled "style#3".
            string name = (string?)st.Attribute("name") ?? $"style#{id}";
            string rawType = (string?)st.Attribute("type") ?? "";
            int paraRef = (int?)st.Attribute("paraPrIDRef") ?? 0, charRef = (int?)st.Attribute("charPrIDRef") ?? 0;
            int nextRef = (int?)st.Attribute("nextStyleIDRef") ?? 0, baseRef = (int?)st.Attribute("baseStyleIDRef") ?? 0;
            string kind = rawType switch { "para" => "문단", "char" => "글자", "numbering" => "개요", _ => "기타" };
            // Unresolved shape references give null shapes, so a style is still listed when its
            // shapes are missing.
            HwpParaShape? ps = paraShapes.TryGetValue(paraRef, out var p) ? p : null;
            HwpCharShape? cs = charShapes.TryGetValue(charRef, out var c) ? c : null;
            styles.Add(new HwpStyleInfo(id, name, kind, ps, cs, nextRef, baseRef));
        }
        return styles;
        // 1417 units give 1417 / 7200 × 25.4 ≈ 4.999, rounded to 5.0 mm.
        double ToMm(int hwpunit) => Math.Round(hwpunit / 7200.0 * 25.4, 2); // 7200 HWPUNIT = 1 inch = 25.4 mm
    }

    /// <summary>편집한 문단 범위 주변의 쪽 배치를 재어 레이아웃 경고(쪽 맨 위 빈 문단, 쪽 끝에 홀로 남은 제목)를 돌려준다.
    /// 재는 동안 옮긴 커서는 끝난 뒤 원래 위치로 되돌린다.</summary>
    public IReadOnlyList<EditLayoutWarning> EditLayoutWarnings(HwpDocumentInfo doc, int from, int to)
        => TraceCom($"EditLayoutWarnings(doc={doc.DocumentId}, 0:{from}~{to})", () =>
        {
            // The call fails with an exception when no open window holds the document.
            var melnotor = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(melnotor, doc.DocumentId, () =>
            {
                var h = melnotor.hwp.hwp;
                dynamic hd = h;
                int _listId = 0, _startPos = 0, _endPos = 0;
                // The caret is saved first because scanning moves it with SetPos.
                hd.GetPos(ref _listId, ref _startPos, ref _endPos);
                // The finally block restores the caret even if the scan throws, and errors from
                // the restore are swallowed so they do not replace the result or the original
                // exception.
                try { return ScanEditLayout(h, from, to); }
                finally { try { dynamic hd2 = h; hd2.SetPos(_listId, _startPos, _endPos); } catch { } }
            });
        });

    private static IReadOnlyList<EditLayoutWarning> ScanEditLayout(object h, int from, int to)
    {
        // Places the caret at the paragraph's text start and then at its length to read the start
        // and end pages. A paragraph is blank only when the text length is zero and the cleaned
        // text is empty.
        ParaPages Read(int p)
        {
            var text = OneLine(Cp949Fix(ParagraphText(h, 0, p, out int textStart, out int textLength)));
            dynamic hd = h;
            hd.SetPos(0, p, textStart);
            int start = CurrentPage(h);
            hd.SetPos(0, p, textLength);
            int end = CurrentPage(h);
            return new ParaPages(p, start, end, textLength == 0 && text.Length == 0, OutlineHeadings.IsSectionHeading(text), text);
        }

        int count = BodyParagraphCount(h);
        if (count == 0) return Array.Empty<EditLayoutWarning>();
        // Widens the range by one paragraph on each side, clamped to the body: from 0, to 4 and 10
        // paragraphs give 0 to 5.
        int lo = Math.Clamp(from - 1, 0, count - 1), hi = Math.Clamp(to + 1, 0, count - 1);
        var ppsAll = new List<ParaPages>();
        // The number of measured paragraphs is capped by MaxEditLayoutParagraphs in both loops.
        for (int p = lo; p <= hi && ppsAll.Count < MaxEditLayoutParagraphs; p++)
            ppsAll.Add(Read(p));
        // After the range, paragraphs are read until one starts beyond the last page reached, so
        // the following page's first paragraph is included.
        int last = ppsAll[^1].EndPage;
        for (int p = hi + 1; p < count && ppsAll.Count < MaxEditLayoutParagraphs; p++)
        {
            var one = Read(p);
            ppsAll.Add(one);
            if (one.StartPage > last) break;
        }

        // 규칙 1: 쪽 맨 위의 빈 문단 — 쪽 나눔으로 시작하는 문단은 제외한다.
        // 규칙 2: 제목이 쪽 끝에 홀로 남고 본문은 다음 쪽에서 시작함.
        var warnings = new List<EditLayoutWarning>();
        // Starts at 1 because both rules compare a paragraph with the one before it.
        for (int i = 1; i < ppsAll.Count; i++)
        {
            var prev = ppsAll[i - 1];
            var cur = ppsAll[i];
            // A blank paragraph is flagged only when it begins on a later page than the previous
            // paragraph ended and does not start with a page break.
            if (cur.Blank && cur.StartPage > prev.EndPage && !StartsWithPageBreak(h, cur.Paragraph, count))
                warnings.Add(new EditLayoutWarning("page-top-blank", cur.Paragraph, cur.StartPage,
                    $"{cur.StartPage}쪽 맨 위가 빈 문단 0:{cur.Paragraph}입니다.",
                    $"delete_paragraph {{list:0, paragraph:{cur.Paragraph}, expectedText:\"\"}}"));
            // Finds the first non-blank paragraph from the current one on; if all remaining ones
            // are blank, it falls back to the last paragraph read.
            var next = ppsAll.Skip(i).FirstOrDefault(p => !p.Blank) ?? ppsAll[^1];
            if (prev.Heading && !prev.Blank && next.StartPage > prev.EndPage)
                warnings.Add(new EditLayoutWarning("heading-at-page-bottom", prev.Paragraph, prev.EndPage,
                    $"제목 0:{prev.Paragraph} 「{Clip(prev.Text)}」이(가) {prev.EndPage}쪽 끝에 홀로 남고 본문은 {next.StartPage}쪽에서 시작합니다.",
                    $"insert_page_break {{list:0, paragraph:{prev.Paragraph}}} (제목 앞에서 쪽 나눔)"));
        }
        return warnings;
    }
}
