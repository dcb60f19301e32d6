namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Width in HWPUNIT of the text in [from, to) of a paragraph, each character measured with
    /// its own character shape; a missing shape id falls back to the first shape in the table.
    /// </summary>
    private static int MeasureRun(HwpxLayoutModel model, HwpxLayoutParagraph p, int from, int to)
    {
        to = Math.Min(to, p.Text.Length);
        if (to <= from || p.CharShapeIds.Count == 0 || model.CharShapes.Count == 0) return 0;
        return HancomTextWidth.Width(p.Text[from..to], k =>
            model.CharShapes.TryGetValue(p.CharShapeIds[Math.Min(from + k, p.CharShapeIds.Count - 1)], out var shape)
                ? shape : model.CharShapes.Values.First());
    }
}

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// One layout pass over the saved layout. Each body paragraph becomes one block per page its
    /// audited lines are on, its lines at their saved positions below that page's body top; a
    /// line the audit gives no page keeps the page of the line before. The body tables anchored
    /// in a paragraph follow its block (see <see cref="TableBlocks"/>). Each page then gets its
    /// footnotes, missing fonts and uncertain readings; pages up to <paramref name="pageCount"/>
    /// that hold nothing are kept empty.
    /// </summary>
    private static List<PageOutline> BuildOnceMemo(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, int? pageCount)
    {
        building = (model, audit);
        pageNumberRestarts = new SortedDictionary<int, int>();
        try
        {
            var pages = new SortedDictionary<int, (HwpxPage, List<OutlineBlock>)>();
            var byKey = new Dictionary<string, HwpxLayoutParagraph>(StringComparer.Ordinal);
            int lastPage = 1;
            // 단 설정은 구역마다 따로 있고 그 설정을 가진 문단부터 적용된다; 쪽마다 가장 많은 단 수를 적는다.
            var columnsOn = new SortedDictionary<int, HwpxColumns>();
            var columns = HwpxColumns.One;
            int columnsSection = -1;
            for (int i = 0; i < model.Paragraphs.Count && i < audit.Count; i++)
            {
                var p = model.Paragraphs[i];
                if (p.TableIndex is int ti && p.CellIndex is int ci)
                    byKey.TryAdd($"s{p.Section}/t{ti}/c{ci}/p{p.Index}", p);
                if (p.BodyIndex is null || model.Pages.FirstOrDefault(g => g.Section == p.Section) is not { } geometry)
                    continue;
                var a = audit[i];
                if (p.Section != columnsSection) (columns, columnsSection) = (HwpxColumns.One, p.Section);
                columns = p.Columns ?? columns;
                string key = $"s{p.Section}/body/{p.Index}";
                byKey.TryAdd(key, p);
                var linePages = new int[p.Lines.Count];
                for (int k = 0; k < p.Lines.Count; k++)
                    lastPage = linePages[k] = k < a.Lines.Count && a.Lines[k].Page > 0 ? a.Lines[k].Page : lastPage;
                if (p.NewPageNumber is int number && linePages.Length > 0)
                    pageNumberRestarts[linePages[0]] = number;
                foreach (int page in linePages.Distinct())
                {
                    if (!columnsOn.TryGetValue(page, out var had) || had.Count < columns.Count) columnsOn[page] = columns;
                    double left = Mm(geometry.Left + geometry.GutterShift(PageNumber(page))), top = Mm(geometry.BodyTop);
                    var lines = Enumerable.Range(0, p.Lines.Count).Where(k => linePages[k] == page)
                        .Select(k => BodyLine(model, p, a, k, key, left, top)).ToList();
                    double blockLeft = lines.Min(l => l.Left), blockTop = lines.Min(l => l.Top);
                    Page(pages, page, geometry).Blocks.Add(new OutlineBlock("문단", a.Location, blockLeft, blockTop,
                        lines.Max(l => l.Left + l.Width) - blockLeft, lines.Max(l => l.Top + l.Height) - blockTop,
                        lines.Count, a.EstimatedLines, Flags(a), string.Concat(lines.Select(l => l.Text)), lines, [])
                    {
                        Pictures = BodyPicturesOn(model, audit, p, geometry, page)
                    });
                }
                foreach (var table in AnchoredTables(model, p).Where(t => t.ParentTable is null))
                    foreach (var (page, tableGeometry, block) in TableBlocks(model, audit, table, lastPage))
                        Page(pages, page, tableGeometry).Blocks.Add(block);
            }
            if (pageCount is int count && model.Pages.Count > 0)
                for (int page = 1; page <= count; page++)
                    Page(pages, page, pages.LastOrDefault(e => e.Key < page).Value.Item1 ?? model.Pages[0]);

            // Where each line was drawn, so notes of a cell split over pages go with its first part.
            var drawnOn = new Dictionary<(string Location, int SourceLine), int>();
            foreach (var (page, (_, blocks)) in pages)
                foreach (var line in blocks.SelectMany(b => b.LineBoxes.Concat(FlattenCells(b.Cells).SelectMany(c => c.LineBoxes))))
                    if (line.ParagraphKey is string lineKey && line.SourceLine is int source)
                        drawnOn.TryAdd((lineKey, source), page);

            var result = new List<PageOutline>();
            var carry = new List<(OutlineFootnote Note, HwpxCaption Body)>();
            foreach (var (page, (geometry, blocks)) in pages)
            {
                double bodyTop = Mm(geometry.BodyTop), bodyHeight = Mm(geometry.BodyHeight);
                double used = Math.Max(0, blocks.Select(b => b.Top + b.Height).DefaultIfEmpty(bodyTop).Max() - bodyTop);
                var outline = new PageOutline(page, geometry.Section, Mm(geometry.PaperWidth), Mm(geometry.PaperHeight),
                    Mm(geometry.Left + geometry.GutterShift(PageNumber(page))), bodyTop, Mm(geometry.TextWidth), bodyHeight,
                    Math.Round(used, 2), Math.Round(bodyHeight - used, 2), blocks);
                // A page without body lines of its own (a table piece) keeps the columns of the page before.
                var cols = columnsOn.LastOrDefault(e => e.Key <= page).Value ?? HwpxColumns.One;
                var spans = Enumerable.Range(0, cols.Count).Select(k => cols.Span(k, geometry.TextWidth))
                    .Select(s => (Left: outline.BodyLeft + Mm(s.Start), Right: outline.BodyLeft + Mm(s.Start + s.Width))).ToList();
                var lefts = AnchorLefts(blocks);
                var (notes, area) = PageFootnotes(model, audit, geometry, page, AnchorBottoms(blocks), carry, drawnOn, TextEnd(blocks),
                    (spans, lefts, r => TextEnd(blocks, (r.X, r.X + r.Width))));
                if (area is not null)
                    outline = outline.WithFootnotes((notes, area));
                // The columns the notes are anchored in, as PageFootnotes finds them.
                var noteColumns = notes.Select(n => lefts.TryGetValue($"{n.ParagraphKey}#{n.AnchorLine}", out double left)
                        || lefts.TryGetValue(n.ParagraphKey, out left) ? spans.FindIndex(s => left >= s.Left - 0.5 && left < s.Right + 0.5) : -1)
                    .Where(c => c >= 0).ToList();
                outline = outline with
                {
                    Columns = cols.Count,
                    RightColumnHasNotes = cols.Count > 1 && noteColumns.Contains(cols.Count - 1),
                    NoteWidthMm = area is null ? null : noteColumns.Count == 0 ? outline.BodyWidth
                        : Math.Round(spans[noteColumns.Max()].Right - spans[noteColumns.Min()].Left, 2),
                };
                var missing = PageMissingFonts(model, byKey,
                    outline.Blocks.SelectMany(b => b.LineBoxes.Concat(FlattenCells(b.Cells).SelectMany(c => c.LineBoxes))));
                outline = outline with { MissingLocalFonts = missing, MissingFontSubstitutes = SubstitutesOf(model, missing) };
                result.Add(outline with { Uncertain = UncertainReasons(outline) });
            }
            return result;
        }
        finally
        {
            building = null;
            pageNumberRestarts = null;
        }
    }

    /// <summary>Line <paramref name="k"/> of a body paragraph, from the body's left and top in mm.</summary>
    private static OutlineLine BodyLine(HwpxLayoutModel model, HwpxLayoutParagraph p, LayoutAuditParagraph a, int k,
        string key, double left, double top)
    {
        var seg = p.Lines[k];
        var (ratio, stretch) = Bar(model, p, a, k);
        string text = LineText(p, a, k);
        var inline = InlineObjects(model, p, k).ToList();
        var tables = AnchoredTables(model, p)
            .Where(t => t.TreatAsChar && t.ControlPosition >= 0 && LineHolding(p, t.ControlPosition) == k).ToList();
        bool last = k == p.Lines.Count - 1;
        return new OutlineLine(left + Mm(seg.HorzPos) + Mm(seg.HorzSize) * stretch, top + Mm(seg.VertPos),
            Mm(seg.HorzSize), Mm(seg.VertSize), ratio)
        {
            Baseline = top + Mm(seg.VertPos + seg.Baseline),
            InkOffset = Mm(seg.HorzSize) * stretch,
            Shadow = TextShadowAt(model, p, seg),
            Hollow = HollowAt(model, p, seg),
            Text = text,
            NavigationText = text,
            // A line with nothing that prints holds an object's anchor, blanks, or nothing.
            EmptyKind = Prints(text) ? null
                : inline.Count > 0 || tables.Count > 0 || AnchoredTables(model, p).Any(t => LineHolding(p, t.ControlPosition) == k) ? "anchor"
                : text.Length > 0 ? "whitespace" : "empty",
            List = a.ComList,
            Paragraph = a.ComParagraph,
            ComStart = k < a.Lines.Count ? a.Lines[k].Start : null,
            ComEnd = k < a.Lines.Count ? a.Lines[k].End : null,
            ParagraphKey = key,
            SourceLine = k,
            StartsParagraph = k == 0,
            EndsParagraph = last,
            Align = model.Aligns.GetValueOrDefault(p.ParaShapeId, "JUSTIFY"),
            TrailingSpacing = Mm(seg.Spacing),
            ParagraphBefore = k == 0 ? Mm(model.SpaceBefore.GetValueOrDefault(p.ParaShapeId)) : 0,
            ParagraphAfter = last ? Mm(model.SpaceAfter.GetValueOrDefault(p.ParaShapeId)) : 0,
            HeadWidth = k == 0 ? Mm(p.HeadWidth) : 0,
            HeadingText = k == 0 ? p.HeadText : null,
            HangingHead = p.HeadHangs,
            OutlineLevel = p.OutlineLevel,
            CollapsedGap = model.IsCollapsedGap(p),
            UnprintedField = p.HasUnprintedField,
            LeadingObjectWidth = LeadingObjects(model, p, k),
            InlineAdvance = Mm(inline.Sum(ObjectAdvance) + tables.Sum(t => t.Width + t.OutMarginLeft + t.OutMarginRight)),
        };
    }

    /// <summary>
    /// A body table as one block per page its cells' lines are on. A table on one page is laid out
    /// whole by <see cref="Cells"/>, with its nested tables and pictures; a table over several
    /// pages is cut into pieces through <see cref="TableSplitScope"/>: on each page a row is as
    /// tall as its lines there (its full height when it lies on that page alone), and every piece
    /// after the first starts at the body top.
    /// </summary>
    private static IEnumerable<(int Page, HwpxPage Geometry, OutlineBlock Block)> TableBlocks(HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table, int anchorPage)
    {
        if (model.Pages.FirstOrDefault(g => g.Section == table.Section) is not { } geometry) yield break;
        int anchor = table.AnchorBody is int body ? IndexOf(model).ByBody.GetValueOrDefault(body, -1) : -1;
        var p = anchor >= 0 ? model.Paragraphs[anchor] : null;
        int held = p is null || p.Lines.Count == 0 ? -1
            : table.TreatAsChar || FloatingTableHoldingLine ? LineHolding(p, table.ControlPosition) : 0;
        if (held >= 0 && held < audit[anchor].Lines.Count && audit[anchor].Lines[held].Page > 0)
            anchorPage = audit[anchor].Lines[held].Page;
        int basePage = TableFirstComPage(model, audit, table) is > 0 and var comPage ? comPage : anchorPage;

        var scope = new TableSplitScope
        {
            model = model, audit = audit, table = table, rows = Math.Max(1, table.Rows), startPage = basePage,
        };
        foreach (var cell in table.Cells)
            scope.lines[cell.Index] = PagedLines(model, audit, table, cell, basePage).Select(l =>
            {
                // The line's bar (ratio, start) and its paragraph's COM address and alignment.
                int at = IndexOf(model).ByKey.GetValueOrDefault((table.Index, cell.Index, ParagraphOfKey(l.Key)), -1);
                return new CellLine(l.Line, l.Page, l.BarLeft, l.Prints)
                {
                    Text = l.Text, Slide = l.BarTop, ParagraphKey = l.Key, SourceLine = l.Grow.Index,
                    StartsParagraph = l.Grow.First, EndsParagraph = l.Grow.Last,
                    List = at >= 0 ? audit[at].ComList : null,
                    Paragraph = at >= 0 ? audit[at].ComParagraph : null,
                    Align = at >= 0 ? model.Aligns.GetValueOrDefault(model.Paragraphs[at].ParaShapeId, "JUSTIFY") : null,
                };
            }).ToList();
        // Each row's first and last page: those of the lines of the cells starting in it, or the
        // page the row before ends on.
        scope.first = new int[scope.rows];
        var lastOf = new int[scope.rows];
        for (int r = 0, previous = basePage; r < scope.rows; r++)
        {
            var rowPages = table.Cells.Where(c => c.Row == r).SelectMany(scope.LinesOf).Select(l => l.Page).ToList();
            scope.first[r] = rowPages.Count > 0 ? rowPages.Min() : previous;
            previous = lastOf[r] = rowPages.Count > 0 ? Math.Max(rowPages.Max(), scope.first[r]) : previous;
        }
        var rowHeight = HeightFloor(table, Sizes(scope.rows, table.Cells.Select(scope.TrackOf), table.Height, true));
        var tablePages = scope.first.Concat(lastOf).Distinct().OrderBy(pg => pg).ToList();
        int firstPage = tablePages[0], lastPage = tablePages[^1];

        double bodyLeft = Mm(geometry.Left + geometry.GutterShift(PageNumber(firstPage)));
        double left, top;
        if (p is not null && held >= 0 && table.TreatAsChar)
        {
            left = bodyLeft + Mm(InlineLeft(model, p, table, held));
            top = Mm(geometry.BodyTop + p.Lines[held].VertPos + InlineDrop(model, p, table, p.Lines[held]) + table.OutMarginTop);
        }
        else
        {
            left = Mm(FloatingLeft(geometry, table, p is null ? default : model.ParagraphMargins.GetValueOrDefault(p.ParaShapeId))
                + (table.HorzRelTo == "PAPER" ? 0 : geometry.GutterShift(PageNumber(firstPage))));
            top = Mm(FloatingTop(geometry, table, p is not null && held >= 0 ? p.Lines[held].VertPos : 0) + table.CaptionAbove);
        }
        scope.left = left;
        var cols = Sizes(table.Cols, table.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), table.Width, false);

        if (firstPage == lastPage)
        {
            var rowTop = RowTops(rowHeight);
            var whole = Cells(model, audit, table, left, top, rowTop, rowHeight, 0);
            var cells = whole.Select((c, i) => WithLineTexts(model, table, c) with
            {
                TableIndex = table.Index,
                Pictures = CellPictures(table, table.Cells[i], audit, firstPage, null, model, null,
                    c.Left + Mm(table.Cells[i].MarginLeft), c.Top + Mm(table.Cells[i].MarginTop), 0).ToList(),
                NestedCells = NestedTableCells(model, audit, table, table.Cells[i],
                    c.Left + Mm(table.Cells[i].MarginLeft), c.Top + Mm(table.Cells[i].MarginTop), firstPage),
            }).ToList();
            yield return (firstPage, geometry, TableBlock(table, geometry, firstPage, firstPage, lastPage, left, top,
                Mm(rowHeight.Sum()), cells));
            yield break;
        }

        foreach (int page in tablePages)
        {
            double pieceLeft = scope.LeftOnPage(page);
            double pieceTop = page == firstPage ? top : Mm(geometry.BodyTop);
            // Rows on this page, each from the piece top, as tall as its lines here when it is
            // split and as its full height when it lies on this page alone.
            int y = 0;
            for (int r = 0; r < scope.rows; r++)
            {
                if (page < scope.first[r] || page > lastOf[r]) continue;
                int height = scope.first[r] == lastOf[r] ? rowHeight[r]
                    : table.Cells.Where(c => c.Row == r).Select(c =>
                    {
                        var here = scope.LinesOf(c).Where(l => l.Page == page).ToList();
                        return here.Count == 0 ? 0 : here.Max(l => l.Seg.VertPos + l.Seg.VertSize)
                            - here.Min(l => l.Seg.VertPos) + c.MarginTop + c.MarginBottom;
                    }).DefaultIfEmpty(0).Max();
                scope.rowTop[(r, page)] = (y, height);
                y += height;
            }
            var cells = new List<OutlineCell>();
            foreach (var cell in table.Cells)
            {
                var spanned = Enumerable.Range(cell.Row, Math.Max(1, cell.RowSpan))
                    .Where(r => scope.rowTop.ContainsKey((r, page))).ToList();
                if (spanned.Count == 0) continue;
                int cellTop = scope.rowTop[(spanned[0], page)].Item1;
                int cellHeight = spanned.Sum(r => scope.rowTop[(r, page)].Item2);
                var all = scope.LinesOf(cell).ToList();
                var here = all.Where(l => l.Page == page).ToList();
                // A piece after the cell's first page counts from its own first line.
                int origin = here.Count > 0 && all.Any(l => l.Page < page) ? here.Min(l => l.Seg.VertPos) : 0;
                double x = pieceLeft + Mm(CellX(table, cell, cols)), cellY = pieceTop + Mm(cellTop);
                var place = new CellPlacementScope
                {
                    piece = new CellPieceScope { page = page, cellScope = new CellSplitScope { outer = scope, cell = cell, row = cell.Row, cellLines = all } },
                    here = here, x = x, cellY = cellY, origin = origin,
                };
                var paragraphs = CellParagraphs(model, table.Index, cell.Index);
                string text = string.Join(" ", paragraphs.Select(i => model.Paragraphs[i].Text)).Trim();
                cells.Add(new OutlineCell(paragraphs.Count > 0 && audit[paragraphs[0]].Cell is { } address ? address : $"{cell.Row}:{cell.Col}",
                    cell.Index, x, cellY, Mm(CellWidth(table, cell, cols)), Mm(cellHeight), here.Count, null,
                    text.Length > 60 ? text[..60] + "…" : text)
                {
                    LineBoxes = here.Select(place.PlaceLine).ToList(),
                    Border = model.Borders.GetValueOrDefault(cell.BorderFill),
                    TableIndex = table.Index,
                    Pictures = CellPictures(table, cell, audit, page, null, model, null,
                        x + Mm(cell.MarginLeft), cellY + Mm(cell.MarginTop), origin).ToList(),
                });
            }
            yield return (page, geometry, TableBlock(table, geometry, page, firstPage, lastPage, pieceLeft, pieceTop, Mm(y), cells));
        }
    }

    /// <summary>The block of one page's piece of a table, with its placement and any overflow.</summary>
    private static OutlineBlock TableBlock(HwpxTable table, HwpxPage geometry, int page, int firstPage, int lastPage,
        double left, double top, double height, List<OutlineCell> cells)
    {
        var flags = new[] { page > firstPage ? "앞 쪽에서" : null, page < lastPage ? "다음 쪽으로" : null }
            .Where(f => f != null).ToList();
        string text = string.Join(" ", cells.Select(c => c.Text).Where(t => t.Length > 0));
        return new OutlineBlock("표", $"표 {table.Index}", left, top, Mm(table.Width), height,
            cells.Sum(c => c.LineBoxes.Count), null, string.Join(" ", flags), text, [], cells)
        {
            TablePlacement = new TablePlacementInfo(table.Index, table.TreatAsChar, table.PageBreak,
                Mm(table.Width), Mm(table.Height), firstPage, lastPage)
            {
                HeaderRows = Enumerable.Range(0, Math.Max(1, table.Rows)).TakeWhile(r => HeaderRow(table, r)).Count(),
                RepeatHeader = table.RepeatHeader,
                Overflow = TableOverflow(table, geometry, cells, top + height),
                Wrap = table.Wrap,
                SizeHeightMm = Mm(table.Height),
            }
        };
    }

    /// <summary>
    /// The cells of the tables nested in a placed cell, each table at its anchor line inside the
    /// cell's content box (in mm), with the tables nested in them.
    /// </summary>
    private static IReadOnlyList<OutlineCell> NestedTableCells(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit,
        HwpxTable parent, HwpxCell cell, double contentX, double contentY, int page)
    {
        var nested = new List<OutlineCell>();
        foreach (var child in CellTables(model, parent.Index, cell.Index)
                     .Where(t => t.ParentTable == parent.Index && t.ParentCell == cell.Index))
        {
            var anchor = CellParagraph(model, parent.Index, cell.Index, child.AnchorParagraph);
            if (anchor is null || anchor.Lines.Count == 0) continue;
            int held = child.TreatAsChar || FloatingTableHoldingLine ? LineHolding(anchor, child.ControlPosition) : 0;
            var line = anchor.Lines[held];
            double left = contentX + Mm(child.TreatAsChar ? InlineLeft(model, anchor, child, held) : child.HorzOffset + child.OutMarginLeft);
            double top = contentY + Mm(line.VertPos + (child.TreatAsChar ? InlineDrop(model, anchor, child, line) : child.VertOffset)
                + child.OutMarginTop);
            var rowHeight = HeightFloor(child, Sizes(Math.Max(1, child.Rows),
                child.Cells.Select(c => (c.Row, c.RowSpan, TrackHeight(model, child, c))), child.Height, true));
            nested.AddRange(Cells(model, audit, child, left, top, RowTops(rowHeight), rowHeight, 0).Select((c, i) => WithLineTexts(model, child, c) with
            {
                TableIndex = child.Index,
                Pictures = CellPictures(child, child.Cells[i], audit, page, null, model, null,
                    c.Left + Mm(child.Cells[i].MarginLeft), c.Top + Mm(child.Cells[i].MarginTop), 0).ToList(),
                NestedCells = NestedTableCells(model, audit, child, child.Cells[i],
                    c.Left + Mm(child.Cells[i].MarginLeft), c.Top + Mm(child.Cells[i].MarginTop), page),
            }));
        }
        return nested;
    }

    /// <summary>A cell from <see cref="Cells"/> with each line's text, from its paragraph's saved lines.</summary>
    private static OutlineCell WithLineTexts(HwpxLayoutModel model, HwpxTable table, OutlineCell c) => c with
    {
        LineBoxes = c.LineBoxes.Select(l => l.ParagraphKey is string key && l.SourceLine is int k
            && CellParagraph(model, table.Index, c.CellIndex, ParagraphOfKey(key)) is { } p && k < p.Lines.Count
                ? l with { Text = SavedLineText(p, k), NavigationText = SavedLineText(p, k) }
                : l).ToList()
    };

    /// <summary>Top of each row from the table top: the heights of the rows above it.</summary>
    private static int[] RowTops(int[] rowHeight)
    {
        var tops = new int[rowHeight.Length];
        for (int r = 1; r < tops.Length; r++) tops[r] = tops[r - 1] + rowHeight[r - 1];
        return tops;
    }

    /// <summary>
    /// A floating table's top in HWPUNIT from the paper top: from the paper, the page body or its
    /// anchor paragraph's line at <paramref name="anchorTop"/>, by its vertical alignment and offset.
    /// </summary>
    private static int FloatingTop(HwpxPage geometry, HwpxTable table, int anchorTop)
    {
        var (start, room) = table.VertRelTo switch
        {
            "PAPER" => (0, geometry.PaperHeight),
            "PAGE" => (geometry.BodyTop, geometry.BodyHeight),
            _ => (geometry.BodyTop + anchorTop, 0),
        };
        int box = table.OutMarginTop + table.CaptionAbove + table.Height + table.CaptionBelow + table.OutMarginBottom;
        return table.VertRelTo is "PAPER" or "PAGE" && table.VertAlign is "CENTER"
                ? start + (room - box) / 2 + table.VertOffset + table.OutMarginTop
            : table.VertRelTo is "PAPER" or "PAGE" && table.VertAlign is "BOTTOM" or "OUTSIDE"
                ? start + room - box - table.VertOffset + table.OutMarginTop
            : start + table.VertOffset + table.OutMarginTop;
    }

    /// <summary>The paragraph number at the end of a cell line's key ("…/p3" gives 3); -1 if none.</summary>
    private static int ParagraphOfKey(string key) =>
        int.TryParse(key[(key.LastIndexOf("/p", StringComparison.Ordinal) + 2)..], out int number) ? number : -1;
}
