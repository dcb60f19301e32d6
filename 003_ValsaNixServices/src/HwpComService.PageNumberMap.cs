/*
 * Maps between a page's position from the first page of an open Hancom document (its sheet) and
 * the page number printed on it, and finds which body paragraphs start on a sheet. Each COM-facing
 * method finds the document's automation object, runs inside OnActiveDocument, saves the caret and
 * restores it in a finally block, because the lookups move the caret with SetPos. Printed-label
 * matching works offline on the list that PageNumberMap returns. The formatting helpers render
 * numbers as circled digits, Roman numerals or letters. ReadParagraphs adds memo text from a saved
 * snapshot only when a memo is present.
 */
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Returns every sheet whose shown page number equals displayPage. The list is empty when none
    /// match and has several entries when numbering restarts.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> SheetsForDisplayPage(
        ValsaNix.Models.HwpDocumentInfo doc, int displayPage) =>
        TraceCom($"SheetsForDisplayPage(doc={doc.DocumentId}, {displayPage})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new System.InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // The sampling below moves the caret, so the user's position is captured first and
                // restored in the finally block.
                hwp.hwp.hwp.GetPos(out int caretList, out int caretPara, out int caretPos);
                try
                {
                    var totalPages = (int)hwp.hwp.hwp.PageCount;
                    // The document start is always sampled, so sheet 1 gets a reading whenever
                    // SetPos succeeds there.
                    var starts = new System.Collections.Generic.List<(int list, int para, int pos)> { (0, 0, 0) };
                    for (var ctrl = hwp.hwp.hwp.HeadCtrl; ctrl != null; ctrl = ctrl.Next)
                    {
                        // Anchors of page-number controls are sampled because numbering can change
                        // at those points.
                        if (!PageNumberCtrlIds.Contains(CtrlId(ctrl))) continue;
                        // An anchor that cannot be read is skipped, and the paragraph grid below
                        // still covers that area.
                        try { starts.Add(OriginalFormComRunner.Anchor(ctrl.GetAnchorPos(0))); }
                        catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException
                            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                            or System.InvalidCastException) { }
                    }
                    var last = LastParagraph(hwp.hwp.hwp, 0);
                    // Caps the grid at about 80 samples. For example, last = 399 gives step 5 and
                    // samples paragraphs 0, 5, …, 395, then 399. With last = 10, the step is 1.
                    var step = System.Math.Max(1, (last + 1) / 80);
                    for (var para = 0; para <= last; para += step) starts.Add((0, para, 0));
                    starts.Add((0, last, 0));
                    var shownAt = new System.Collections.Generic.SortedDictionary<int, int>();
                    // Distinct keeps the first occurrence, so control anchors come before grid
                    // points. Through TryAdd, an anchor's reading wins for its sheet.
                    foreach (var (list, para, pos) in starts.Distinct())
                    {
                        if (!(bool)hwp.hwp.hwp.SetPos(list, para, pos)) continue;
                        // A sample counts only when both the sheet and the shown number can be
                        // read.
                        if (HancomPage.Sheet(hwp.hwp.hwp) is int sheet && HancomPage.Display(hwp.hwp.hwp) is int shown)
                            shownAt.TryAdd(sheet, shown);
                    }
                    var sheets = new System.Collections.Generic.List<int>();
                    for (var s = 1; s <= totalPages; s++)
                    {
                        // Extrapolates from the nearest sampled sheet at or before s. With samples
                        // {1→1, 4→1} and displayPage 2, sheet 2 (1+1) and sheet 5 (1+1) both
                        // match. Key 0 means no sample precedes s.
                        var seg = shownAt.LastOrDefault(kv => kv.Key <= s);
                        if (seg.Key != 0 && seg.Value + (s - seg.Key) == displayPage) sheets.Add(s);
                    }
                    return sheets;
                }
                finally
                {
                    LeaveCaret(hwp.hwp.hwp, null, (caretList, caretPara, caretPos));
                }
            });
        });

    /// <summary>
    /// Requires exactly one match. Zero or several matches throw and name the candidate sheets.
    /// </summary>
    public int SheetForDisplayPage(ValsaNix.Models.HwpDocumentInfo doc, int displayPage)
    {
        var sheets = this.SheetsForDisplayPage(doc, displayPage);
        return sheets.Count switch
        {
            0 => throw new System.ArgumentException($"쪽 번호가 {displayPage}로 찍힌 쪽이 없습니다. 문서 첫 쪽부터 센 쪽이면 page로 주세요."),
            1 => sheets[0],
            _ => throw new System.ArgumentException($"쪽 번호 {displayPage}이(가) 여러 쪽에 찍혀 있습니다(쪽 번호를 새로 시작한 곳이 있음): 문서 첫 쪽부터 {string.Join("·", sheets)}번째 쪽. 그중 하나를 page로 주세요."),
        };
    }

    public (int from, int to) BodyParagraphsOnSheet(ValsaNix.Models.HwpDocumentInfo doc, int sheet) =>
        TraceCom($"BodyParagraphsOnSheet(doc={doc.DocumentId}, {sheet})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new System.InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                hwp.hwp.hwp.GetPos(out int caretList, out int caretPara, out int caretPos);
                try
                {
                    var last = LastParagraph(hwp.hwp.hwp, 0);
                    int lo = 0, hi = last + 1;
                    // The first binary search finds the first paragraph whose page is at least
                    // sheet. The second finds the first paragraph past sheet. Both assume page
                    // numbers never decrease along list 0.
                    while (lo < hi) { var mid = (lo + hi) / 2; if (PageOf(hwp.hwp.hwp, mid) < sheet) lo = mid + 1; else hi = mid; }
                    var from = lo;
                    hi = last + 1;
                    while (lo < hi) { var mid = (lo + hi) / 2; if (PageOf(hwp.hwp.hwp, mid) <= sheet) lo = mid + 1; else hi = mid; }
                    var to = lo - 1;
                    // No paragraph starts on this sheet, so the paragraph just before is returned.
                    // With pages [1,1,3,3] and sheet 2, the result is (1,1). A sheet past the end
                    // yields (last,last).
                    if (to < from)
                    {
                        if (from == 0) throw new System.ArgumentException(sheet + "번째 쪽에 본문 문단이 없습니다.");
                        return (from - 1, from - 1);
                    }
                    return (from, to);
                }
                finally
                {
                    LeaveCaret(hwp.hwp.hwp, null, (caretList, caretPara, caretPos));
                }
            });
        });

    public System.Collections.Generic.IReadOnlyList<PrintedPageNumber> PageNumberMap(ValsaNix.Models.HwpDocumentInfo doc) =>
        TraceCom($"PageNumberMap(doc={doc.DocumentId})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new System.InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic h = hwp.hwp.hwp;
                h.GetPos(out int caretList, out int caretPara, out int caretPos);
                // The object is cast back from dynamic so the call binds to PrintedPageNumbers'
                // object parameter.
                try { return PrintedPageNumbers((object)h); }
                finally { LeaveCaret(h, null, (caretList, caretPara, caretPos)); }
            });
        });

    public static System.Collections.Generic.IReadOnlyList<PrintedPageNumber> MatchPrintedPage(
        System.Collections.Generic.IReadOnlyList<PrintedPageNumber> map, string printed)
    {
        // Whitespace is removed before trimming. For example, "- iv -" becomes "iv" and "4쪽"
        // becomes "4".
        var want = new string(printed.Where(c => !char.IsWhiteSpace(c)).ToArray()).Trim('-', '–', '—', '·', '(', ')', '[', ']');
        if (want.EndsWith('쪽')) want = want[..^1];
        if (want.Length == 0) throw new System.ArgumentException("printedPage가 비었습니다. 쪽에 찍힌 글(예 \"4\", \"ii\", \"- 4 -\")을 주세요.");
        var matched = map.Where(m => m.Label != null && string.Equals(m.Label, want, System.StringComparison.OrdinalIgnoreCase)).ToList();
        var confirmed = matched.Where(m => m.Shown != null).ToList();
        // Labels whose shown number was read are preferred. Unconfirmed matches are returned only
        // when no confirmed match exists.
        return confirmed.Count > 0 ? confirmed : matched;
    }

    /// <summary>
    /// Requires exactly one matching entry and returns its sheet. Ambiguous matches throw and list
    /// each candidate's sheet and section.
    /// </summary>
    public static int SheetForPrintedPage(
        System.Collections.Generic.IReadOnlyList<PrintedPageNumber> map, string printed)
    {
        var sheets = MatchPrintedPage(map, printed);
        return sheets.Count switch
        {
            0 => throw new System.ArgumentException($"쪽 번호 「{printed}」이(가) 찍힌 쪽이 없습니다. get_page_numbers로 쪽마다 찍힌 번호를 보세요."),
            1 => sheets[0].Page,
            _ => throw new System.ArgumentException($"쪽 번호 「{printed}」이(가) 여러 쪽에 있습니다: 문서 첫 쪽부터 {string.Join("·", sheets.Select(x => $"{x.Page}번째(구역 {x.Section})"))}. 그중 하나를 page로 주세요."),
        };
    }

    private static int? SectionNumber(object hwp)
    {
        int count, section, printedPage, column, line, pos;
        short overwrite;
        string ctrlName;
        // KeyIndicator fills eight out values, and only the section is used.
        try { ((dynamic)hwp).KeyIndicator(out count, out section, out printedPage, out column, out line, out pos, out overwrite, out ctrlName); return section; }
        catch (System.Exception ex) when (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or System.Runtime.InteropServices.COMException)
        { return default; } // 구역 번호를 읽지 못하면 null(불분명).
    }

    /// <summary>쪽 번호 모양 코드 → 글.</summary>
    private static string FormatName(int format) => format switch
    {
        0 => "arabic", 1 => "circled", 2 => "roman-upper", 3 => "roman-lower",
        4 => "latin-upper", 5 => "latin-lower", _ => $"format-{format}",
    };

    /// <summary>쪽 번호 모양으로 셀 때 찍히는 모습. 1‥20번 원숫자·로마 숫자(1‥3999)·알파벳(1‥)을 지원하고, 범위를 넘거나 n≤0이면 아라비아 그대로.</summary>
    internal static string FormatNumber(int n, int format) => format switch
    {
        1 when n is >= 1 and <= 20 => ((char)('①' + n - 1)).ToString(),
        2 => Roman(n),
        3 => Roman(n).ToLowerInvariant(),
        4 when n >= 1 => Letters(n, 'A'),
        5 when n >= 1 => Letters(n, 'a'),
        _ => n.ToString(),
    };

    /// <summary>
    /// Works greedily from largest to smallest value. For example, 1994 becomes M, CM, XC, IV,
    /// giving "MCMXCIV". Values outside 1 to 3999 fall back to digits.
    /// </summary>
    private static string Roman(int n)
    {
        if (n is <= 0 or >= 4000) return n.ToString();
        var sb = new System.Text.StringBuilder();
        // The subtractive pairs (CM, XC, IV and so on) sit in the table, so no symbol repeats four
        // times.
        foreach (var (value, symbol) in new (int, string)[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        })
            while (n >= value) { sb.Append(symbol); n -= value; }
        return sb.ToString();
    }

    /// <summary>
    /// Repeats one letter instead of using base-26 digits. For example, 1 gives "A", 26 gives "Z",
    /// 27 gives "AA", 28 gives "BB" and 53 gives "AAA".
    /// </summary>
    private static string Letters(int n, char a) => new((char)(a + (n - 1) % 26), (n - 1) / 26 + 1);

    /// <summary>문단 목록에서 정해진 문단의 글(짧게)·수준·번호.</summary>
    public System.Collections.Generic.IReadOnlyList<ParagraphInfo> ReadParagraphs(ValsaNix.Models.HwpDocumentInfo doc, int list, int from, int to)
    {
        // Arguments are checked before any COM work. The cap keeps one request to 80 paragraphs.
        if (from < 0 || to < from) throw new System.ArgumentException("from·to는 0 이상이고 from ≤ to여야 합니다.");
        if (to - from + 1 > 80) throw new System.ArgumentException($"한 번에 {80}문단까지입니다.");
        return TraceCom($"ReadParagraphs(doc={doc.DocumentId}, {list}:{from}-{to})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new System.InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            // 캐럿을 옮기고 선택(모양 복사의 set_para_shape 기준 복귀 포함)을 편다 — 편집 중인 문서의 선택을 들어냈다가 되돌린다.
            var rows = OnActiveDocument(hwp, doc.DocumentId, () => this.ReadParagraphsOnActiveDocument(hwp, list, from, to));
            // 메모가 든 문단이 있으면 저장본의 메모를 읽어 그 번호와 글을 붙인다.
            if (!rows.Any(r => r.Controls?.Any(c => c.Type == "memo") == true)) return rows;
            var attach = new MemoPool { memos = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos), used = new() };
            // A single pool serves all rows, so its used set carries over from one row to the next
            // in row order.
            return rows.Select(attach.AttachMemos).ToList();
        });
    }
}
