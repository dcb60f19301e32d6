namespace ValsaNix.Services;

/// <summary>캐럿으로 줄을 읽지 않고 쪽을 정하는 길: 저장된 줄의 흐름, 쪽 글, 캐럿으로 묻는 쪽.</summary>
public static partial class DocumentLayoutAudit
{
    /// <summary>
    /// 사본에 저장된 줄만으로 추정한 항목: 본문 줄은 세로 자리가 위로 되돌아가는 곳(단·쪽 넘김)에서
    /// 쪽을 넘기고, 표 칸의 줄은 표가 걸린 문단의 쪽에서 시작해 칸 안에서 되돌아가는 곳마다 넘긴다.
    /// </summary>
    public static List<LayoutAuditParagraph> Estimate(HwpxLayoutModel model, OriginalFormSnapshot? snapshot,
        IReadOnlyDictionary<(int Body, int Cells), int>? cellLists)
    {
        var items = Items(model, cellLists ?? new Dictionary<(int, int), int>());
        var pages = new int[model.Paragraphs.Count][];
        var flow = new HwpxColumnFlow();
        int page = 1;
        for (int i = 0; i < model.Paragraphs.Count; i++)
        {
            var p = model.Paragraphs[i];
            if (p.BodyIndex is null) continue;
            pages[i] = new int[Math.Max(1, p.Lines.Count)];
            for (int k = 0; k < pages[i].Length; k++)
            {
                if (flow.Next(p, k) == HwpxColumnFlow.Step.NextPage) page++;
                pages[i][k] = page;
            }
        }
        var byCell = Enumerable.Range(0, model.Paragraphs.Count)
            .Where(i => model.Paragraphs[i].TableIndex is int && model.Paragraphs[i].CellIndex is int)
            .ToLookup(i => (model.Paragraphs[i].TableIndex!.Value, model.Paragraphs[i].CellIndex!.Value));
        var body = Enumerable.Range(0, model.Paragraphs.Count).Where(i => model.Paragraphs[i].BodyIndex is not null)
            .ToDictionary(i => model.Paragraphs[i].BodyIndex!.Value);
        // 바깥 표가 안쪽 표보다 먼저 나오므로, 안쪽 표의 기준 문단은 이미 쪽이 있다.
        foreach (var table in model.Tables)
        {
            int anchor = table.ParentTable is int pt && table.ParentCell is int pc
                ? byCell[(pt, pc)].FirstOrDefault(i => model.Paragraphs[i].Index == table.AnchorParagraph, -1)
                : table.AnchorBody is int ab ? body.GetValueOrDefault(ab, -1) : -1;
            int start = anchor >= 0 && pages[anchor] is { Length: > 0 } a ? a[0] : 0;
            foreach (var cell in table.Cells)
            {
                int at = start, top = -1;
                foreach (int i in byCell[(table.Index, cell.Index)])
                {
                    var p = model.Paragraphs[i];
                    pages[i] = new int[Math.Max(1, p.Lines.Count)];
                    for (int k = 0; k < pages[i].Length; k++)
                    {
                        int vert = k < p.Lines.Count ? p.Lines[k].VertPos : top;
                        if (at > 0 && vert < top) at++;
                        top = vert;
                        pages[i][k] = at;
                    }
                }
            }
        }
        return items.Select((item, i) => pages[i] is not { } on ? item : Measured(model, model.Paragraphs[i], item with
        {
            Lines = item.Lines.Select((l, k) => l with { Page = on[Math.Min(k, on.Length - 1)] }).ToList(),
        })).ToList();
    }

    /// <summary>
    /// 한글이 쪽 글에 내놓는 순서의 문단 글: 본문 문단마다 그 뒤에 거기 걸린 표의 칸을 목록 번호 순으로
    /// (모르면 칸 순서로), 칸 안의 표는 그 칸의 걸린 문단 뒤에.
    /// </summary>
    public static List<string> BodyOrder(HwpxLayoutModel model, IReadOnlyDictionary<(int Body, int Cells), int>? cellLists)
    {
        var order = new List<string>();
        var byCell = model.Paragraphs.Where(p => p.TableIndex is int && p.CellIndex is int)
            .ToLookup(p => (p.TableIndex!.Value, p.CellIndex!.Value));
        var nested = model.Tables.Where(t => t.ParentTable is int).ToLookup(t => (t.ParentTable!.Value, t.ParentCell ?? -1, t.AnchorParagraph));
        var anchored = model.Tables.Where(t => t.ParentTable is null && t.AnchorBody is int).ToLookup(t => t.AnchorBody!.Value);
        void Tables(IEnumerable<HwpxTable> tables)
        {
            foreach (var table in tables.OrderBy(t => t.Index))
                foreach (var cell in table.Cells.OrderBy(c => cellLists is not null && cellLists.TryGetValue((table.Index, c.Index), out int l) ? l : int.MaxValue).ThenBy(c => c.Index))
                    foreach (var p in byCell[(table.Index, cell.Index)].OrderBy(p => p.Index))
                    {
                        order.Add(p.Text);
                        Tables(nested[(table.Index, cell.Index, p.Index)]);
                    }
        }
        foreach (var p in model.Paragraphs.Where(p => p.BodyIndex is not null).OrderBy(p => p.BodyIndex))
        {
            order.Add(p.Text);
            Tables(anchored[p.BodyIndex!.Value]);
        }
        return order;
    }

    /// <summary>
    /// 항목의 줄을 한글의 쪽 글에서 찾아 쪽에 놓는다(<see cref="HancomPagePlacement"/>). 쪽은 추정이므로
    /// 검증되지 않은 보고서가 된다. outline이면 쪽윤곽도 다시 만든다.
    /// </summary>
    public static LayoutAuditReport WithPageTexts(LayoutAuditReport report, HwpxLayoutModel model,
        IReadOnlyList<string> pageTexts, bool outline)
    {
        var placed = HancomPagePlacement.Apply(model, report.Items, pageTexts)
            .Select((item, i) => Measured(model, model.Paragraphs[i], item)).ToList();
        var result = report with
        {
            Items = placed,
            PageTexts = pageTexts,
            HancomPageCount = pageTexts.Count,
            Verified = false,
        };
        return outline ? WithOutline(result, model, pageTexts.Count) : result;
    }

    /// <summary>
    /// 캐럿을 줄로 옮겨 한글에 쪽을 물어 줄마다 쪽을 정한다(<see cref="ExactLinePages"/>). 물은 쪽이므로
    /// 검증된 보고서가 되고, 쪽윤곽을 다시 만든다.
    /// </summary>
    public static LayoutAuditReport WithExactPages(LayoutAuditReport report, HwpxLayoutModel model, object hwp, int pageCount)
    {
        var exact = ExactLinePages.Apply(hwp, model, report.Items, pageCount);
        var items = exact.Items.Select((item, i) => Measured(model, model.Paragraphs[i], item)).ToList();
        return WithOutline(report with
        {
            Items = items,
            ExactLines = exact.Lines,
            Verified = true,
            Timings = report.Timings + $" · 쪽 물음 {exact.Queries}회",
        }, model, pageCount);
    }
}
