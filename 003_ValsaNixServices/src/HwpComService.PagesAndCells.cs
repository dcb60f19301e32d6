using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.Services.Fit;
using System.Xml.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 문단의 지금 한컴 줄 시작을 XML 오프셋(map의 역)으로 읽는다. 첫 줄은 늘 문단 시작(0)이다.
    /// </summary>
    private static int[] HancomLineStarts(object h, int list, int para, int[] map)
    {
        int[] starts = ParagraphFitReader.ReadLines(h, list, para)
            .Select(l => HwpxBodyText.OffsetOf(map, l.Start)).Distinct().Order().ToArray();
        return starts is [0, ..] ? starts : starts.Skip(1).Prepend(0).ToArray();
    }

    /// <summary>
    /// 미리 띄운 한글이 아직 떠 있으면 그 한글을 돌려준다(기록은 ForgetPrepared가 지운다).
    /// 사라졌으면 기록을 지우고 null.
    /// </summary>
    private JalveRa? TakePreparedHancom(out int pid)
    {
        lock (this)
        {
            pid = _preparedPid;
            if (pid == 0 || _preparedEntry is not { } entry) { pid = 0; return null; }
            if (HancomRot.Get(entry) is { } app) return new JalveRa(app);
            _preparedPid = 0;
            _preparedEntry = null;
            pid = 0;
            return null;
        }
    }

    /// <summary>
    /// 본문(목록 0) 문단마다 걸린 구역 정의(secd)·단 정의(cold) 컨트롤.
    /// </summary>
    private static Dictionary<int, List<object>> BodySectionControls(object hwp, IEnumerable<int> paragraphs)
        => paragraphs.Distinct().ToDictionary(p => p, p => SectionControls(hwp, 0, p, p));

    /// <summary>
    /// 본문 문단 para의 pos 자리에 캐럿을 두고 한글이 알려 주는 (그 자리의 구역 번호, 문서의 구역 수)를 읽는다.
    /// </summary>
    private static (int Section, int? Sections) SectionOfPara(object hwp, int para, int pos)
    {
        dynamic h = hwp;
        h.SetPos(0, para, pos);
        h.KeyIndicator(out int sectionCount, out int section, out int _, out int _, out int _, out int _, out short _, out string _);
        return (section, sectionCount);
    }

    /// <summary>
    /// 매개변수 묶음 set의 HWPUNIT 값(1pt = 100)을 pt로 읽는다. 읽지 못하면 COM 오류가 그대로 난다.
    /// </summary>
    private static double HwpPt(dynamic set, string item) => Math.Round(Convert.ToInt32(set.Item(item)) / 100.0, 1);

    /// <summary>
    /// 캡션(hp:caption)이나 글상자 글(hp:drawText) 안 문단들의 글을 한 줄로 모은다. 없으면 "".
    /// </summary>
    private static string HwpxCaptionText(XElement? holder) => holder is null ? "" : OneLine(string.Join(" ",
        holder.Descendants(_hp + "p").Select(p => string.Concat(p.Elements(_hp + "run").Elements(_hp + "t").Select(RunText)))));

    /// <summary>
    /// 본문 문단 para의 첫 자리가 놓인 쪽(문서 첫 쪽부터 1). 캐럿을 그 자리로 옮긴다; 쪽을 못 읽으면 0.
    /// </summary>
    private static int PageOf(object hwp, int para)
    {
        ((dynamic)hwp).SetPos(0, para, 0);
        return HancomPage.Sheet(hwp) ?? 0;
    }

    /// <summary>양식 문단의 글(글자 칸을 이은 것).</summary>
    private static string Flat(StyledParagraph paragraph) => string.Concat(paragraph.Runs.Select(r => r.Text));

    /// <summary>채우기 전후의 문단을 짝짓는 열쇠 — 공백을 뺀 글.</summary>
    private static string Signature(StyledParagraph paragraph) => CompactText(Flat(paragraph));

    /// <summary>
    /// 표 tableIndex의 칸 cellIndex 안에서 body(한컴 개체, 칸의 목록 번호, 칸)를 돌리고, 그 뒤 칸의 줄(쪽·글)과
    /// 마지막 줄 채움, 칸 높이 전후를 읽어 돌려준다. 기억해 둔 칸 자리가 그대로가 아니면 그 표를 다시 짝짓는다(Rebound).
    /// writable이면 문서를 쓰기로 열고 커서를 칸 끝에 두며, 아니면 읽기만 하고 커서를 되돌린다.
    /// </summary>
    private CellTextResult InCell(HwpDocumentInfo doc, int tableIndex, int cellIndex,
        Func<dynamic, int, OriginalFormTarget, string> body, bool writable = true)
    {
        var clock = Stopwatch.StartNew();
        return OnCells(doc, writable, hwp =>
        {
            object h = hwp.hwp.hwp;
            var bindClock = Stopwatch.StartNew();
            var rebound = !_cellBindings.TryGetValue(doc.Key, out var binding) || !StillBound(hwp, binding, tableIndex);
            if (rebound)
                binding = BindCells(hwp, doc.Key, null, new[] { tableIndex });
            long bindMs = bindClock.ElapsedMilliseconds;
            var target = binding!.Snapshot.Targets.FirstOrDefault(t => t.TableIndex == tableIndex && t.CellIndex == cellIndex);
            if (target is null || !binding.Positions.TryGetValue((tableIndex, cellIndex), out var position))
                throw new ArgumentException($"표 {tableIndex} 칸 {cellIndex}이(가) 없습니다(get_tables로 확인하세요).");
            int list = position.List;

            ((dynamic)h).SetPos(list, 0, 0);
            int? heightBefore = ParagraphFitReader.CellHeight(h);
            string text = body(h, list, target);

            // 칸의 문단마다 한글이 나눈 줄을 읽는다.
            var lines = new List<CellLine>();
            var shortLines = new List<ShortLine>();
            ParagraphFit? last = null;
            for (int p = 0; p < 500; p++)
            {
                if (!(bool)((dynamic)h).SetPos(list, p, 0)) break;
                ((dynamic)h).GetPos(out int atList, out int atPara, out int _);
                if (atList != list || atPara != p) break;
                last = ParagraphFitReader.Measure(h, list, p);
                lines.AddRange(last.Lines.Select(l => new CellLine(p, l.Page, l.Text,
                    (bool)((dynamic)h).SetPos(list, p, l.Start) ? HancomPage.Display(h) : null)));
                if (last.ShortLastLine is { } shortLine) shortLines.Add(new ShortLine(p, shortLine));
            }
            lines = WithParagraphHeads(h, list, lines);
            ((dynamic)h).SetPos(list, 0, 0);
            int? heightAfter = ParagraphFitReader.CellHeight(h);
            int pages = (int)((dynamic)h).PageCount;
            return (new CellTextResult(tableIndex, cellIndex, Address(target.Row, target.Col), text, pages,
                lines.Count, lines, rebound, bindMs, clock.ElapsedMilliseconds)
            {
                LastLineFill = last?.LastLineFill,
                ShortLastLines = shortLines.Count > 0 ? shortLines : null,
                EstimatedLines = last is null ? null : lines.Count - last.LineCount + last.EstimatedLines,
                SpareLines = last?.SpareLines,
                HeightBefore = heightBefore,
                HeightAfter = heightAfter,
                List = list,
                LineBreakParagraphs = last is null ? null : ParagraphsWithLineBreaks(h, list, last.Paragraph),
            }, (int?)list);
        });
    }

    /// <summary>
    /// 본문 문단 paragraph 앞(after면 뒤, 곧 다음 문단 앞)에 쪽 나눔(Ctrl+Enter)을 넣거나, remove면 그 자리의 쪽 나눔을
    /// 문단을 합치지 않고 지운다. 마지막 문단 뒤에 넣으면 새 쪽에 빈 문단이 생긴다. 이미 새 쪽에서 시작하면(force가 아니면)
    /// already, 지울 나눔이 없으면 none. 결과가 어긋나면 되돌리고 예외를 낸다. 성공하면 커서를 그 문단 첫 자리에 둔다.
    /// </summary>
    private static PageBreakResult PageBreakAt(object hwp, int paragraph, bool after, bool remove, string? expectedText, bool force)
    {
        dynamic h = hwp;
        h.GetPos(out int userList, out int userPara, out int userPos);
        (int, int, int)? leaveAt = null;
        try
        {
            h.HAction.Run("Cancel");
            int count = BodyParagraphCount(hwp);
            if (paragraph >= count)
                throw new ArgumentException($"본문 문단 {paragraph}이(가) 없습니다. 본문은 0~{count - 1}입니다.");
            string text = Cp949Fix(ParagraphText(hwp, 0, paragraph, out _, out int length));
            if (expectedText is not null && !CompactText(text).Contains(CompactText(expectedText)))
                throw new ArgumentException($"문단 0:{paragraph}의 글이 expectedText와 다릅니다(지금 「{Clip(text)}」). 아무것도 바꾸지 않았습니다.");
            // 쪽 나눔이 걸리는 문단: before면 그 문단, after면 다음 문단(마지막 문단 뒤면 새로 생길 빈 문단).
            int at = after ? paragraph + 1 : paragraph;
            bool atEnd = at >= count;
            string atText = atEnd ? "" : at == paragraph ? text : Cp949Fix(ParagraphText(hwp, 0, at, out _, out _));
            int pageBefore = PageOf(hwp, atEnd ? paragraph : at);
            PageBreakResult Unchanged(string status, string note) =>
                new(0, at, status, pageBefore, pageBefore, count, count, Clip(OneLine(atText))) { Note = note };

            if (remove)
            {
                if (atEnd || at == 0 || !StartsWithPageBreak(hwp, at, count))
                    return Unchanged("none", $"문단 0:{at} 앞에 쪽 나눔(Ctrl+Enter)이 없습니다.");
                // 나눔 양쪽 문단의 글은 지운 뒤에도 같아야 한다.
                List<string> Around() => Enumerable.Range(at - 1, Math.Min(3, count - at + 1))
                    .Select(p => CompactText(Cp949Fix(ParagraphText(hwp, 0, p, out _, out _)))).ToList();
                var around = Around();
                RemovePageBreak(hwp, at, count);
                if (BodyParagraphCount(hwp) != count || StartsWithPageBreak(hwp, at, count) || !Around().SequenceEqual(around))
                {
                    UndoUntil(hwp, () => BodyParagraphCount(hwp) == count && StartsWithPageBreak(hwp, at, count),
                        "쪽 나눔 지우기를 되돌리려 했지만 원래대로 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.");
                    throw new InvalidOperationException($"문단 0:{at} 앞의 쪽 나눔을 지우지 못해 되돌렸습니다(문서는 전과 같음).");
                }
                leaveAt = (0, at, 0);
                return new PageBreakResult(0, at, "removed", pageBefore, PageOf(hwp, at), count, count, Clip(OneLine(atText)));
            }

            if (at == 0)
                return Unchanged("already", "첫 문단은 언제나 첫 쪽에서 시작합니다.");
            if (!atEnd && !force && StartsWithPageBreak(hwp, at, count))
                return Unchanged("already", $"문단 0:{at}은(는) 이미 쪽 나눔으로 새 쪽에서 시작합니다(force:true면 그래도 넣음).");

            h.HAction.Run("Cancel");
            // 마지막 문단 뒤면 그 끝에서, 아니면 그 문단 첫 자리에서 나눈다.
            if (atEnd) h.SetPos(0, paragraph, length);
            else h.SetPos(0, at, 0);
            if (!(bool)h.HAction.Run("BreakPage"))
                throw new InvalidOperationException($"문단 0:{at} 앞에 쪽 나눔을 넣지 못했습니다.");
            int countAfter = BodyParagraphCount(hwp);
            // 나눔이 빈 문단을 만들었으면 글은 그만큼 뒤로 밀린다.
            int now = atEnd ? count : at + (countAfter - count);
            bool placed = now < countAfter && (atEnd ? countAfter == count + 1 : StartsWithPageBreak(hwp, now, countAfter))
                && CompactText(Cp949Fix(ParagraphText(hwp, 0, now, out _, out _))) == CompactText(atText);
            if (!placed)
            {
                UndoUntil(hwp, () => BodyParagraphCount(hwp) == count && (atEnd || !StartsWithPageBreak(hwp, at, count)),
                    "쪽 나눔 넣기를 되돌리려 했지만 원래대로 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.");
                throw new InvalidOperationException($"문단 0:{at} 앞에 넣은 쪽 나눔이 예상과 달라 되돌렸습니다(문서는 전과 같음).");
            }
            leaveAt = (0, now, 0);
            return new PageBreakResult(0, now, "inserted", pageBefore, PageOf(hwp, now), count, countAfter, Clip(OneLine(atText)))
            {
                Note = countAfter != count && !atEnd ? $"쪽 나눔과 함께 빈 문단이 생겨 그 문단은 0:{now}이(가) 되었습니다." : null,
            };
        }
        finally
        {
            LeaveCaret(hwp, leaveAt, (userList, userPara, userPos));
        }
    }

    /// <summary>
    /// 문단 at 머리의 쪽 나눔을 지운다: 앞 문단 끝부터 고른 구간을 HWPML로 받아 at 문단의 PageBreak를 끄고 그 자리에 다시 넣는다.
    /// 문단은 합쳐지지 않는다.
    /// </summary>
    private static void RemovePageBreak(object hwp, int at, int count)
    {
        dynamic h = hwp;
        ParagraphText(hwp, 0, at - 1, out int _, out int previousEnd);
        h.HAction.Run("Cancel");
        // StartsWithPageBreak와 같은 구간: 앞 문단 끝 ~ 다음 문단 첫 자리(at이 마지막이면 at 첫 자리).
        int end = at + 1 < count ? at + 1 : at;
        h.SetPos(0, at - 1, previousEnd);
        if (!(bool)h.SelectText(at - 1, previousEnd, end, 0))
            throw new InvalidOperationException($"문단 0:{at} 앞을 고르지 못했습니다.");
        string block;
        try { block = (string)h.GetTextFile("HWPML2X", "saveblock") ?? ""; }
        catch { h.HAction.Run("Cancel"); throw; }
        var paragraphs = Regex.Matches(block, @"<P\s[^>]*>");
        if (paragraphs.Count < 2 || !paragraphs[1].Value.Contains("PageBreak=\"true\""))
        {
            h.HAction.Run("Cancel");
            throw new InvalidOperationException($"문단 0:{at}의 쪽 나눔을 한컴 XML에서 찾지 못했습니다.");
        }
        var head = paragraphs[1];
        block = block[..head.Index] + head.Value.Replace("PageBreak=\"true\"", "PageBreak=\"false\"") + block[(head.Index + head.Length)..];
        if (!(bool)h.HAction.Run("Delete"))
        {
            h.HAction.Run("Cancel");
            throw new InvalidOperationException($"문단 0:{at} 앞을 지우지 못했습니다.");
        }
        if (Convert.ToInt32(h.SetTextFile(block, "HWPML2X", "insertfile")) == 0)
            throw new InvalidOperationException($"문단 0:{at} 앞을 지운 뒤 다시 넣지 못했습니다. 한글에서 Ctrl+Z로 되살리세요.");
    }

    /// <summary>
    /// 쪽(문서 첫 쪽부터 1)마다 한글이 세는 쪽 번호, 구역, 그 구역 쪽 번호 위치(pgnp)의 모양으로 찍히는 글을 읽는다.
    /// 번호는 SheetsForDisplayPage처럼 쪽 번호 컨트롤 자리와 고르게 고른 문단에서 읽고, 사이 쪽은 하나씩 이어 센다.
    /// 쪽 번호 위치가 없거나 「없음」인 구역의 쪽은 Shown 없이 NotShown에 no-page-number를, 감추기로 쪽 번호를 감춘 쪽은
    /// hidden을 적는다. 커서를 옮긴다.
    /// </summary>
    private static IReadOnlyList<PrintedPageNumber> PrintedPageNumbers(object hwp)
    {
        dynamic h = hwp;
        int total = (int)h.PageCount;
        // 구역마다 쪽 번호 위치의 (번호 모양, 찍는 자리; 0이면 안 찍음).
        var positions = new Dictionary<int, (int Format, int Draw)>();
        // 감추기(pghd)의 Fields에 쪽 번호(0x20)가 든 쪽.
        var hidden = new HashSet<int>();
        var probes = new List<(int List, int Para, int Pos)> { (0, 0, 0) };
        for (dynamic ctrl = h.HeadCtrl; ctrl != null; ctrl = ctrl.Next)
        {
            string id = CtrlId((object)ctrl);
            if (!PageNumberCtrlIds.Contains(id)) continue;
            try
            {
                var anchor = OriginalFormComRunner.Anchor((object)ctrl.GetAnchorPos(0));
                probes.Add(anchor);
                if (id != "pgnp" && id != "pghd") continue;
                h.SetPos(anchor.Item1, anchor.Item2, anchor.Item3);
                if (id == "pghd")
                {
                    if ((Convert.ToInt32((object)ctrl.Properties.Item("Fields")) & 0x20) != 0 && HancomPage.Sheet(hwp) is int hiddenSheet) hidden.Add(hiddenSheet);
                    continue;
                }
                dynamic props = ctrl.Properties;
                positions[SectionNumber(hwp) ?? 0] = (Convert.ToInt32(props.Item("NumberFormat")), Convert.ToInt32(props.Item("DrawPos")));
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { }
        }
        int last = LastParagraph(hwp, 0);
        int step = Math.Max(1, (last + 1) / PageNumberSamples);
        for (int para = 0; para <= last; para += step) probes.Add((0, para, 0));
        probes.Add((0, last, 0));
        // 쪽마다 처음 읽은 (찍힌 번호, 구역).
        var seen = new SortedDictionary<int, (int Number, int Section)>();
        foreach (var (list, para, pos) in probes.Distinct())
        {
            if (!(bool)h.SetPos(list, para, pos)) continue;
            if (HancomPage.Sheet(hwp) is int sheet && HancomPage.Display(hwp) is int number)
                seen.TryAdd(sheet, (number, SectionNumber(hwp) ?? 0));
        }
        var pages = new List<PrintedPageNumber>();
        for (int sheet = 1; sheet <= total; sheet++)
        {
            var from = seen.LastOrDefault(kv => kv.Key <= sheet);
            if (from.Key == 0)
            {
                pages.Add(new PrintedPageNumber(sheet, null, null, "", null!, 0, "no-page-number"));
                continue;
            }
            int n = from.Value.Number + (sheet - from.Key), section = from.Value.Section;
            if (!positions.TryGetValue(section, out var place))
                pages.Add(new PrintedPageNumber(sheet, n, null, "", null!, section, "no-page-number"));
            else if (place.Draw == 0)
                pages.Add(new PrintedPageNumber(sheet, n, null, FormatName(place.Format), null!, section, "no-page-number"));
            else if (hidden.Contains(sheet))
                pages.Add(new PrintedPageNumber(sheet, n, FormatNumber(n, place.Format), FormatName(place.Format), null!, section, "hidden"));
            else
            {
                string shown = FormatNumber(n, place.Format);
                pages.Add(new PrintedPageNumber(sheet, n, shown, FormatName(place.Format), shown, section, null!));
            }
        }
        return pages;
    }
}
