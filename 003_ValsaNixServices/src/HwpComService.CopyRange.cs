using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using Melnotor.Automation.JalveRa;
using Microsoft.Win32;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// list의 첫 자리로 옮겨 셀 주소 표시가 (row, col)과 맞는지 확인하고, 그 셀을 담은 표의 앵커 위치를 돌려준다.
    /// 자리나 셀 주소가 다르거나 표 안이 아니면 null.
    /// </summary>
    private static (int List, int Para, int Pos)? CellAnchor(dynamic h, int list, int row, int col)
    {
        if (!(bool)h.SetPos(list, 0, 0)) return null;
        h.GetPos(out int gotList, out int para, out int pos);
        if (gotList != list) return null;
        h.KeyIndicator(out int sectionCount, out int section, out int page, out int column, out int line, out int position, out short overwrite, out string text);
        // The indicator text must begin with the cell address in parentheses, e.g. "(B3)" for row
        // 2, col 1. This confirms the caret landed in the requested cell and not just somewhere in
        // the list.
        if (!(text ?? "").StartsWith("(" + Address(row, col) + ")", StringComparison.Ordinal)) return null;
        dynamic table = h.ParentCtrl;
        // Only a table parent counts. A cell-like list inside another control yields null instead
        // of an anchor.
        if (table == null || (string)table.CtrlID != "tbl") return null;
        return OriginalFormComRunner.Anchor(table.GetAnchorPos(0));
    }

    private static string Address(int row, int col)
    {
        var name = "";
        // Bijective base 26 with no zero digit: col 0 gives "A", col 25 gives "Z", col 26 gives
        // "AA", col 27 gives "AB". The row is shown 1-based, so (row 0, col 27) becomes "AB1".
        for (int c = col + 1; c > 0; c = (c - 1) / 26)
            name = (char)('A' + (c - 1) % 26) + name;
        return name + (row + 1);
    }

    /// <summary>
    /// 문단 번호 머리(글머리 기호·번호)를 따로 떼어 출력 모델의 Head에 담는다 — 각 문단의 첫 줄에만 붙인다.
    /// 머리 길이가 선택 구간을 뺀 문단 글자 수(+1)를 넘지 않을 때만 인정한다.
    /// </summary>
    private static List<CellLine> WithParagraphHeads(dynamic hwp, int list, List<CellLine> lines)
    {
        var heads = new Dictionary<int, string>();
        foreach (int p in lines.Select(l => l.Paragraph).Distinct())
        {
            try
            {
                string text = ParagraphText(hwp, list, p, out int begin, out int end);
                // Paragraphs whose text is entirely covered by the selection span get no head.
                if (text.Length - Math.Max(0, end - begin) <= 0) continue;
                int? gb = BulletPrefixLength(text);
                // The head is accepted only if it fits in the unselected length plus one.
                if (gb.HasValue && gb.Value <= text.Length - Math.Max(0, end - begin) + 1) heads[p] = text[..gb.Value];
            }
            catch (ArgumentException) { }
        }
        if (heads.Count == 0) return lines;
        var firstSeen = new HashSet<int>();
        return lines.Select(l =>
        {
            if (!heads.TryGetValue(l.Paragraph, out var head)) return l;
            // Add returns true only the first time a paragraph is seen. Only that line carries
            // Head, while later lines still lose the prefix from their text.
            bool first = firstSeen.Add(l.Paragraph);
            string keep = head.TrimEnd();
            // Lines that don't start with the trimmed head keep their text. The first of them
            // still receives the head.
            if (!l.Text.StartsWith(keep, StringComparison.Ordinal))
                return first ? l with { Head = head } : l;
            return l with { Text = l.Text[keep.Length..].TrimStart(), Head = first ? head : null };
        }).ToList();
    }

    public static int ParseColor(string color)   // #RRGGBB → HWP의 COLORREF(0x00BBGGRR)
    {
        var m = Regex.Match(color, "^#([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})$");
        if (!m.Success) throw new ArgumentException("color must be #RRGGBB");
        int Hex(int i) => Convert.ToInt32(m.Groups[i].Value, 16);
        // The groups are reversed into 0x00BBGGRR, so "#112233" becomes 0x332211.
        return Hex(3) << 16 | Hex(2) << 8 | Hex(1);
    }

    /// <summary>
    /// 원본 문서의 from~to 문단을 복사해 after번째 문단(0 기반) 뒤에, after가 null이면 문서 끝에 붙인다.
    /// expectedFirstText로 자리를 검증하고, newPage면 붙인 첫 문단이 새 쪽에서 시작하며, stripPictures면 그림을 뺀다.
    /// </summary>
    public CopyRangeResult CopyRange(HwpDocumentInfo doc, int from, int to, int? after,
        string expectedFirstText, bool newPage, bool stripPictures = false)
    {
        // Checked before any automation call, so bad ranges never touch the document.
        if (from < 0 || to < from) throw new ArgumentException("from ≤ to인 본문 문단 번호(0부터)를 주세요.");
        return TraceCom($"CopyRange(doc={doc.DocumentId}, 0:{from}~{to} → {after?.ToString() ?? "end"})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var result = OnActiveDocument(hwp, doc.DocumentId,
                () => CopyParagraphRange((object)hwp.hwp.hwp, from, to, after, expectedFirstText, newPage, stripPictures));
            // 복제로 문단 자리가 밀리므로 기억해 둔 칸 자리를 버린다.
            InvalidateCellBindings(doc.Key);
            return result;
        });
    }

    /// <summary>
    /// 본문 그림(&lt;PICTURE…/&gt; 또는 &lt;PICTURE&gt;…&lt;/PICTURE&gt;)을 모두 지우고, 지운 개수와 함께 돌려준다.
    /// </summary>
    internal static (string Data, int Removed) WithoutPictures(string data)
    {
        int removed = 0;
        string stripped = Regex.Replace(data, @"<PICTURE\b(?:[^>]*/>|.*?</PICTURE>)",
            _ => { removed++; return ""; }, RegexOptions.Singleline, TimeSpan.FromSeconds(10));
        return (stripped, removed);
    }

    /// <summary>
    /// 구역 첫 문단에 PageBreak를 켜서 새 쪽에서 시작하게 한다. 첫 문단을 찾지 못하면 원본과 false.
    /// </summary>
    internal static (string data, bool ok) WithFirstPageBreak(string data)
    {
        var m = Regex.Match(data, @"<SECTION[^>]*>\s*<P(?<attrs>[^>]*)>");
        if (!m.Success) return (data, false);
        var g = m.Groups["attrs"];
        // An existing PageBreak value is overwritten. Otherwise the attribute is prepended to the
        // original attributes.
        string attrs = g.Value.Contains("PageBreak=\"")
            ? Regex.Replace(g.Value, @"PageBreak=""[^""]*""", "PageBreak=\"true\"")
            : " PageBreak=\"true\"" + g.Value;
        return (data[..g.Index] + attrs + data[(g.Index + g.Length)..], true);
    }

    /// <summary>
    /// 구역 첫 문단을 그 안의 중첩 문단과 함께 뗀다. 첫 문단에 글자가 있거나 뒤에 문단이 없으면 null.
    /// </summary>
    internal static string? WithoutFirstParagraph(string data)
    {
        var start = Regex.Match(data, @"<SECTION[^>]*>\s*");
        if (!start.Success) return null;
        int firstStart = start.Index + start.Length;
        int depth = 0;
        bool textBeforeFirstClose = false;
        // The first paragraph must start right after the section tag, or null is returned.
        if (!Regex.IsMatch(data[firstStart..Math.Min(data.Length, firstStart + 3)], "^<P[ >]")) return null;
        foreach (Match token in Regex.Matches(data[firstStart..], "<P[ >]|</P>|<CHAR>(?<t>[^<]*)</CHAR>"))
        {
            if (token.Value.StartsWith("<CHAR>", StringComparison.Ordinal))
                textBeforeFirstClose = textBeforeFirstClose || (depth == 1 && !string.IsNullOrWhiteSpace(token.Groups["t"].Value));
            else
            {
                depth += token.Value == "</P>" ? -1 : 1;
                // Depth returns to 0 at the close of the first paragraph, including its nested
                // ones.
                if (depth <= 0)
                {
                    if (textBeforeFirstClose) return null;
                    int end = firstStart + token.Index + token.Length;
                    string tail = data[end..].TrimStart();
                    // Null when nothing follows, so a section is never left without paragraphs.
                    return tail.StartsWith("<P", StringComparison.Ordinal) ? data[..firstStart] + tail : null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// 구역의 직속 문단(&lt;P…&gt;…&lt;/P&gt;) 구간들(표 셀 등 중첩 문단은 제외).
    /// </summary>
    private static List<(int Start, int End)> TopParagraphs(string data)
    {
        var result = new List<(int, int)>();
        var start = Regex.Match(data, @"<SECTION[^>]*>");
        if (!start.Success) return result;
        int depth = 0, topStart = -1;
        foreach (Match m in Regex.Matches(data, @"<P[ >]|</P>|</SECTION>", RegexOptions.None, TimeSpan.FromSeconds(10)))
        {
            // Paragraphs before the section start are ignored, and scanning stops at the section's
            // end.
            if (m.Index < start.Index) continue;
            if (m.Value == "</SECTION>") break;
            if (m.Value != "</P>")
            {
                // Only a depth-0 opening starts a range. Nested opens just deepen the count until
                // the matching close.
                if (depth++ == 0) topStart = m.Index;
            }
            else if (--depth == 0) result.Add((topStart, m.Index + m.Length));
        }
        return result;
    }

    internal static int TopParagraphCount(string data) => TopParagraphs(data).Count;

    /// <summary>
    /// 직속 문단이 하나뿐인 구역 뒤에 같은 글자 모양의 빈 문단(쪽 나눔 없음)을 붙인다. 그렇지 않으면 null.
    /// </summary>
    internal static string? WithTrailingEmptyParagraph(string data)
    {
        var topParagraphs = TopParagraphs(data);
        if (topParagraphs.Count != 1) return null;
        var (start, end) = topParagraphs[0];
        var paragraph = Regex.Match(data[start..end], @"^<P(?<attrs>[^>]*)>");
        var text = Regex.Match(data[start..end], @"<TEXT(?<attrs>[^>/]*)");
        if (!paragraph.Success) return null;
        // The copy never inherits a page break, so the empty paragraph stays on the same page.
        string attrs = Regex.Replace(paragraph.Groups["attrs"].Value, @"PageBreak=""[^""]*""", "PageBreak=\"false\"");
        // The first TEXT tag's attributes are reused so the new paragraph keeps the same character
        // shape. With no TEXT tag, a bare TEXT is written.
        return data[..end] + $"<P{attrs}><TEXT{(text.Success ? text.Groups["attrs"].Value : "")}/></P>" + data[end..];
    }

    /// <summary>
    /// Latin-1 범위(128~255) 문자가 섞인 문자열을 그 바이트 그대로 CP949로 다시 읽는다.
    /// 255를 넘는 문자가 있거나 변환에 실패하면 그대로 돌려준다.
    /// </summary>
    internal static string Cp949Fix(string s)
    {
        // Strings with no 128–255 chars, or with any char above 255, are returned unchanged. Only
        // a pure Latin-1 string with high bytes is reread.
        if (!s.Any(c => c is >= (char)128 and <= (char)255) || s.Any(c => c > 255)) return s;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Each char becomes one byte, and those bytes are decoded as CP949. Any decode error
        // returns the input.
        try { return Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(Encoding.Latin1.GetBytes(s)); } catch { return s; }
    }

    private static string OneLine(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    private static string CompactText(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static T TraceCom<T>(string opName, Func<T> action)
    {
        ComLog.Trace(opName);
        var timer = Stopwatch.StartNew();
        try
        {
            var result = action();
            timer.Stop();
            ComLog.TraceEnd(opName, timer.ElapsedMilliseconds);
            return result;
        }
        catch (Exception ex)
        {
            timer.Stop();
            ComLog.TraceError(opName, ex);
            throw;
        }
    }

    private static void TraceCom(string opName, Action action) => TraceCom<object?>(opName, () =>
    {
        action();
        return null;
    });

    public bool IsHwpRunning
    {
        get
        {
            // Any failure while listing instances reads as not running.
            try { return TraceCom("IsHwpRunning", () => HancomRot.List().Count > 0); }
            catch { return false; }
        }
    }
}
