using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>
/// 열린 문서(또는 숨은 한글의 사본)의 쪽 배치를 읽는다: HWPX 사본의 모델에서 문단마다 저장된 줄을,
/// 한글의 캐럿(COM)으로 실제 조판된 줄과 그 쪽을 읽어 <see cref="LayoutAuditReport"/>로 모은다.
/// 항목은 모델의 문단마다 하나이고 순서도 같다(쪽윤곽·쪽 글 배치·정확한 쪽이 그 순서에 기댄다).
/// </summary>
public static partial class DocumentLayoutAudit
{
    /// <summary>읽는 동안 진행을 받는 곳. STA 작업마다 앞의 것에 이어 건다.</summary>
    public static Action<LayoutReadProgress>? Progress { get; set; }

    /// <summary>쪽 글로 놓은 뒤 캐럿으로 줄의 쪽을 확인한다(<see cref="ExactLinePages"/>).</summary>
    public static bool ExactPages { get; set; } = true;

    /// <summary>사본을 HWP로 저장해 hwplayout으로 읽는 길을 먼저 쓴다(실패한 문서는 HWPX로 돌아간다).</summary>
    public static bool HwpSnapshot { get; set; } = true;

    /// <summary>양식 구조(표·칸)를 처음 쓸 때 파일 바이트에서 읽는다.</summary>
    public static bool LazyStructure { get; set; } = true;

    /// <summary>인쇄할 사본에서 찾을 수 없는 연결 문서를 떼어 낸다.</summary>
    public static bool DropMissingDocumentLink { get; set; } = true;

    /// <summary>쪽 배치용 HWPX 사본을 저장할 때 SaveAs에 주는 인수.</summary>
    public static string SnapshotSaveArguments { get; set; } = "lock:false";

    /// <summary>
    /// 쪽 배치를 읽는다. cellLists는 (표, 칸) → 한글 목록(list) 번호이고, 없으면 양식 구조(snapshot)나
    /// 표 순서로 찾는다. verify면 줄마다 캐럿으로 읽고, 아니면 사본에 저장된 줄만 쓴다(쪽은 뒤에 쪽 글·
    /// 정확한 쪽으로 채운다). outline이면 쪽윤곽까지 만든다. 캐럿은 원래 자리로 돌린다.
    /// </summary>
    public static LayoutAuditReport Run(object hwp, string document, HwpxLayoutModel model,
        OriginalFormSnapshot? snapshot, long snapshotMs,
        IReadOnlyDictionary<(int Body, int Cells), int>? cellLists = null, bool verify = true, bool outline = true)
    {
        var clock = Stopwatch.StartNew();
        LayoutCom.GetPos(hwp, out int list0, out int para0, out int pos0);
        try
        {
            var lists = cellLists ?? Lists(hwp, model, snapshot);
            var items = Items(model, lists);
            int pageCount = LayoutCom.PageCount(hwp);
            if (verify) items = Read(hwp, model, items, _ => true);
            var report = Summary(document, model, items, snapshotMs, clock.ElapsedMilliseconds) with
            {
                Verified = verify,
                TextsFromModel = !verify,
                HancomPageCount = pageCount,
                Timings = $"{(verify ? "캐럿으로 줄 읽기" : "저장된 줄")} {clock.ElapsedMilliseconds} ms",
            };
            return outline ? WithOutline(report, model, pageCount) : report;
        }
        finally
        {
            try { LayoutCom.SetPos(hwp, list0, para0, pos0); } catch { /* 문서가 바뀌어 옛 자리가 없다 */ }
        }
    }

    /// <summary>
    /// 캐럿이 놓인 화면 줄 하나를 읽어 lines의 (목록, 문단) 칸에 더한다(같은 시작의 줄은 한 번만).
    /// 캐럿은 그 줄의 시작에 남아 MoveDown이 다음 줄로 간다. 멈춤 요청이 있으면 여기서 멈춘다.
    /// </summary>
    public static void WalkLine(object hwp, Dictionary<(int list, int para), List<LayoutAuditLine>> lines,
        out int list, out int para)
    {
        HancomCancel.ThrowIfRequested();
        LayoutCom.Run(hwp, "MoveLineBegin");
        LayoutCom.GetPos(hwp, out list, out para, out int start);
        LayoutCom.KeyIndicator(hwp, out _, out _, out int printed, out int column, out int pageLine, out _, out _, out _);
        // 종이 순서의 쪽을 먼저 쓰고, 못 읽는 빌드면 인쇄 쪽 번호를 쓴다.
        int page = HancomPage.Sheet(hwp) ?? printed;
        LayoutCom.Run(hwp, "MoveLineEnd");
        LayoutCom.GetPos(hwp, out int endList, out int endPara, out int end);
        // 줄 끝이 문단을 벗어나면 그 줄의 범위는 알 수 없으므로 빈 줄로 남긴다.
        if (endList != list || endPara != para || end < start) end = start;
        string text = "";
        if (end > start && LayoutCom.SelectText(hwp, para, start, para, end))
        {
            text = LayoutCom.BlockText(hwp).TrimEnd('\r', '\n');
            LayoutCom.Run(hwp, "Cancel");
        }
        LayoutCom.SetPos(hwp, list, para, start);
        if (!lines.TryGetValue((list, para), out var seen)) lines[(list, para)] = seen = new List<LayoutAuditLine>();
        if (seen.Any(l => l.Start == start)) return;
        seen.Add(new LayoutAuditLine(start, end, page, text, column, pageLine));
        seen.Sort((a, b) => a.Start.CompareTo(b.Start));
    }

    /// <summary>사본의 모든 문단에 저장된 줄이 있다 — 한글이 끝까지 조판한 뒤 저장했다.</summary>
    public static bool FullyLaidOut(HwpxLayoutModel model) => model.Paragraphs.All(p => p.Lines.Count > 0);

    /// <summary>
    /// 첫 쪽부터 쪽마다 캐럿을 넘겨 한글이 모든 쪽을 조판하게 한다. 캐럿은 원래 자리로 돌린다.
    /// </summary>
    public static void LayOutAllPages(object hwp)
    {
        LayoutCom.GetPos(hwp, out int list0, out int para0, out int pos0);
        try
        {
            LayoutCom.MovePos(hwp, 3, 0, 0); // 문서 끝: 끝까지 조판해야 닿는다
            int total = LayoutCom.PageCount(hwp);
            LayoutCom.MovePos(hwp, 2, 0, 0); // 문서 처음
            for (int page = 1; page < total; page++)
            {
                HancomCancel.ThrowIfRequested();
                Progress?.Invoke(new LayoutReadProgress("전체 조판") { Done = page, Total = total });
                if (!LayoutCom.Run(hwp, "MovePageDown")) break;
                // 앞 쪽을 조판하며 쪽이 늘 수 있다.
                total = Math.Max(total, LayoutCom.PageCount(hwp));
            }
        }
        finally
        {
            try { LayoutCom.SetPos(hwp, list0, para0, pos0); } catch { }
        }
    }

    /// <summary>한글이 쪽마다 내주는 글(GetPageText). 쪽 순서대로.</summary>
    public static List<string> PageTexts(object hwp)
    {
        int total = LayoutCom.PageCount(hwp);
        var texts = new List<string>(total);
        for (int page = 0; page < total; page++)
        {
            HancomCancel.ThrowIfRequested();
            Progress?.Invoke(new LayoutReadProgress("쪽 글 읽기") { Done = page + 1, Total = total });
            texts.Add(LayoutCom.GetPageText(hwp, page, 0));
        }
        return texts;
    }

    /// <summary>
    /// (표, 칸) → 목록 번호. 양식 구조가 있으면 그것으로 한글의 표를 짝짓고, 없거나 짝이 안 맞으면
    /// 표 순서로 찾는다. 둘 다 안 되면 비어 있고, 칸 문단은 읽지 않은 채 남는다.
    /// </summary>
    static IReadOnlyDictionary<(int Body, int Cells), int> Lists(object hwp, HwpxLayoutModel model, OriginalFormSnapshot? snapshot)
    {
        if (model.Tables.Count == 0) return new Dictionary<(int, int), int>();
        if (snapshot is not null)
        {
            try
            {
                Dictionary<(int, int), OriginalFormComRunner.Position> bound = OriginalFormComRunner.Bind(hwp, snapshot.Tables, verifyText: false);
                return bound.ToDictionary(kv => kv.Key, kv => kv.Value.List);
            }
            catch (InvalidDataException exception)
            {
                ComLog.Warn($"쪽 배치: 양식 구조로 표 칸을 짝짓지 못해 표 순서로 찾습니다({exception.Message}).");
            }
        }
        return CellListsByOrder.Find(hwp, model)?.Lists ?? new Dictionary<(int, int), int>();
    }

    /// <summary>모델의 문단마다 항목 하나: 자리(목록·문단), 글, 사본에 저장된 줄(쪽은 아직 모름).</summary>
    static List<LayoutAuditParagraph> Items(HwpxLayoutModel model, IReadOnlyDictionary<(int Body, int Cells), int> lists)
    {
        var items = new List<LayoutAuditParagraph>(model.Paragraphs.Count);
        foreach (var p in model.Paragraphs)
        {
            bool inCell = p.TableIndex is int && p.CellIndex is int;
            int? list = inCell ? lists.TryGetValue((p.TableIndex!.Value, p.CellIndex!.Value), out int l) ? l : null : 0;
            int? para = inCell ? p.Index : p.BodyIndex;
            string? cell = inCell && p.Row is int row && p.Col is int col ? Address(row, col) : null;
            var saved = SavedLines(p);
            var item = new LayoutAuditParagraph(
                inCell ? $"표 {p.TableIndex} 칸 {cell}" : $"본문 {p.BodyIndex}",
                p.TableIndex, p.CellIndex, cell, p.Index,
                list, list is null ? null : para, p.Text,
                saved.Count, null, null, null,
                p.Lines.Select(s => s.TextPos).ToArray(),
                false, false, saved, list is null ? "한글 목록을 찾지 못해 저장된 줄만" : null);
            items.Add(Measured(model, p, item));
        }
        return items;
    }

    /// <summary>사본에 저장된 줄(lineseg): 시작·끝 자리와 그 글. 끝 줄은 문단 끝까지.</summary>
    static List<LayoutAuditLine> SavedLines(HwpxLayoutParagraph p)
    {
        // 자리(position)는 글자 밖 조각(Gaps)까지 센다: 문단 끝 자리는 글 길이에 조각 길이를 더한 것.
        int paragraphEnd = p.Text.Length + p.Gaps.Sum(g => g.Item2);
        var lines = new List<LayoutAuditLine>(p.Lines.Count);
        for (int k = 0; k < p.Lines.Count; k++)
        {
            int start = p.Lines[k].TextPos;
            int end = k + 1 < p.Lines.Count ? p.Lines[k + 1].TextPos : paragraphEnd;
            int from = p.TextIndex(start), to = Math.Max(from, p.TextIndex(end));
            lines.Add(new LayoutAuditLine(start, end, 0, p.Text[from..to]));
        }
        return lines;
    }

    /// <summary>
    /// 읽을 항목(which)만 캐럿으로 줄을 읽어 바꾼다. 한글 목록을 모르는 항목은 그대로 둔다.
    /// 문단을 찾지 못하면 저장된 줄을 두고 그 까닭을 Note에 남긴다.
    /// </summary>
    internal static List<LayoutAuditParagraph> Read(object hwp, HwpxLayoutModel model,
        List<LayoutAuditParagraph> items, Func<int, bool> which)
    {
        var result = new List<LayoutAuditParagraph>(items.Count);
        int total = items.Count(i => i.ComList is int);
        int done = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.ComList is not int list || item.ComParagraph is not int para || !which(i))
            {
                result.Add(item);
                continue;
            }
            Progress?.Invoke(new LayoutReadProgress("줄 읽기") { Done = ++done, Total = total, Caret = (list, para, 0) });
            List<LayoutAuditLine> lines;
            try { lines = ParagraphFitReader.ReadLines(hwp, list, para); }
            catch (ArgumentException exception)
            {
                result.Add(item with { Note = exception.Message });
                continue;
            }
            var starts = lines.Select(l => l.Start).ToArray();
            result.Add(Measured(model, model.Paragraphs[i], item with
            {
                Lines = lines,
                LineCount = lines.Count,
                // 저장된 줄이 없으면 맞는지 말할 수 없다.
                MatchesSaved = item.SavedStarts.Length == 0 || lines.Count == 0 ? null : item.SavedStarts.SequenceEqual(starts),
                Note = null,
            }));
        }
        return result;
    }

    /// <summary>끝 줄 채움(모델의 글자 폭 ÷ 저장된 끝 줄 폭), 줄 수 추정, 짧은 끝 줄, 끝 줄이 다음 쪽인지.</summary>
    internal static LayoutAuditParagraph Measured(HwpxLayoutModel model, HwpxLayoutParagraph p, LayoutAuditParagraph item)
    {
        var lines = item.Lines;
        double? fill = null;
        if (lines.Count > 0 && p.Lines.Count > 0 && p.Lines[^1].HorzSize > 0 && p.CharShapeIds.Count > 0 && model.CharShapes.Count > 0)
        {
            var last = lines[^1].Text.TrimEnd();
            int offset = p.TextIndex(lines[^1].Start);
            HwpxCharShape ShapeAt(int at) =>
                model.CharShapes.TryGetValue(p.CharShapeIds[Math.Min(at, p.CharShapeIds.Count - 1)], out var shape)
                    ? shape : model.CharShapes.Values.First();
            fill = Math.Round(Math.Clamp((double)HancomTextWidth.Width(last, k => ShapeAt(offset + k)) / p.Lines[^1].HorzSize, 0, 1), 2);
        }
        return item with
        {
            LastLineFill = fill,
            EstimatedLines = fill is double f && lines.Count > 0 ? Math.Round(lines.Count - 1 + f, 2) : null,
            ShortLastLine = lines.Count > 0 && ParagraphFit.ShortLast(lines.Count, lines[^1].Text) != null,
            TailOnNextPage = lines.Count > 1 && lines[^2].Page > 0 && lines[^1].Page > lines[^2].Page,
        };
    }

    /// <summary>항목으로 보고서의 수를 센다.</summary>
    static LayoutAuditReport Summary(string document, HwpxLayoutModel model, List<LayoutAuditParagraph> items, long snapshotMs, long comMs)
        => new(document,
            model.Pages.Select(g => new LayoutAuditPage(g.Section, Mm(g.PaperWidth), Mm(g.PaperHeight), g.Landscape,
                Mm(g.Left), Mm(g.Right), Mm(g.Top), Mm(g.Bottom), Mm(g.TextWidth))).ToList(),
            model.Tables.Count, items.Count, items.Sum(i => i.LineCount),
            items.Count(i => i.MatchesSaved == true), items.Count(i => i.MatchesSaved == false),
            items.Count(i => i.ComList is null || i.Note is not null),
            snapshotMs, comMs, items);

    /// <summary>쪽윤곽을 항목의 줄로 다시 만든다.</summary>
    internal static LayoutAuditReport WithOutline(LayoutAuditReport report, HwpxLayoutModel model, int pageCount)
        => report with { Outline = PageOutlineBuilder.Build(model, report.Items, pageCount) };

    /// <summary>HWPUNIT(1/7200인치) → mm.</summary>
    static double Mm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 2);

    /// <summary>한글이 칸에 붙이는 이름: 열은 A, B, …, Z, AA, …, 행은 1부터(예: 0행 27열 → AB1).</summary>
    static string Address(int row, int col)
    {
        var name = "";
        for (int c = col + 1; c > 0; c = (c - 1) / 26) name = (char)('A' + (c - 1) % 26) + name;
        return name + (row + 1);
    }
}
