// Left out of the build (see README): a block of HwpComService.126.cs from another generation.

// ---- from src/HwpComService.126.cs, lines 15-227: FitTableRows overload called by nothing (fit_table_rows calls the one in HwpComService.FitTableRows); it measures rows by inserting a memo into the document and needs about 15 members that exist nowhere (a hwp field, SetBinding, ExpectCellText, RowTargetsMatch, TargetsMet, RowFitEx, HwpRowHeightConverter, BlankOnlyParagraph, NonzeroY, HwpxCell.List/Column...). The same job runs through FitTableRowsCore -> RowFitScope.Fit -> RowFitSession.FitRows (HwpComService.Jobs.cs) with the closure RowFitState (HwpComService.EditOps.cs)
    public TableRowFitResult FitTableRows(HwpDocumentInfo doc, int tableIndex, IReadOnlyList<int>? rows,
        string distribute, double? targetHeightMm, int? targetPages, int paddingSteps)
    {
        // The caret position read here is restored at the end, and also when a mismatch forces a
        // rollback.
        dynamic hwpCtrl = hwp.hwp.hwp;
        hwpCtrl.GetPos(out int list0, out int para0, out int pos0);
        HwpxLayoutModel? model = null;
        // MeasureHeight returns the table height from model. The BindCells callback fills model,
        // so it must run before any call to MeasureHeight.
        int MeasureHeight() { hwp.hwp.GetPos(out _, out _, out _); return Tall(model!.Tables[tableIndex]); }

        CellBinding binding;
        // Redraw is suspended only for the single BindCells statement.
        using (HancomRedraw.Suspend(doc.FileName))
            binding = BindCells(hwp, doc.Key, path => model = HwpxLayoutModel.Read(path), null);
        // tableIndex can only be checked once model has been loaded by BindCells.
        if (tableIndex < 0 || tableIndex >= model!.Tables.Count)
            throw new ArgumentException($"표 {tableIndex}이(가) 없습니다. 문서의 표는 {model.Tables.Count}개입니다(get_tables).");
        var table = model.Tables[tableIndex];
        // Each requested row must lie in the range 0 to Rows - 1.
        if (rows is { } rc && rc.Any(r => r < 0 || r >= table.Rows))
            throw new ArgumentException($"표 {tableIndex}은(는) {table.Rows}행입니다(row 0~{table.Rows - 1}).");
        int totalPages = Pages(hwpCtrl);
        bool evenSet = distribute == "even";
        // The cell texts are captured by cell Index before any change, so PerfectlyFitsRow can
        // compare against them later.
        var textsBefore = table.Cells.Select(CellText).ToList();
        var textOf = table.Cells.Zip(textsBefore).ToDictionary(p => p.First.Index, p => p.Second);

        var roomSkips = new List<RowFitSkip>();
        // 항목 = (행, 캐럿을 둘 리스트, 아래로 합쳐진 칸인지)
        var targets = new List<(int row, int list, bool rowSpan)>();
        // Requested rows are deduplicated and sorted. Null or empty means all rows. Example:
        // [3,1,3] becomes 1, 3.
        var rowsToFit = rows is { Count: > 0 } rc2 ? rc2.Distinct().Order() : Enumerable.Range(0, table.Rows);
        foreach (var r in rowsToFit)
        {
            // Only cells that start in row r are used. The first one by column supplies the list
            // where the caret goes.
            var row = table.Cells.Where(c => c.Row == r).OrderBy(c => c.Column).ThenBy(c => c.ColumnSpan).ToList();
            if (row.Count == 0) { roomSkips.Add(new(r, "이 행에서 시작하는 칸이 없습니다(모두 위 행에서 합쳐진 칸).")); continue; }
            // Rows with an empty cell are skipped only when the caller named no rows.
            if ((rows is not { Count: > 0 })
                && table.Cells.Where(c => c.Row == r).Any(c => CellText(c) == ""))
            { roomSkips.Add(new(r, "빈 칸(채울 자리)이 있어 그대로 두었습니다. rows에 넣으면 줄입니다.")); continue; }
            if (!binding.Positions.TryGetValue((tableIndex, row[0].Index), out var p))
            { roomSkips.Add(new(r, "칸 위치를 찾지 못했습니다.")); continue; }
            // rowSpan marks rows whose first cell reaches down into later rows.
            targets.Add((r, p.List, row[0].RowSpan > 1));
        }

        // units is the number of padding steps currently applied. heights records before, grow and
        // last for each row.
        int units = 0;
        var heights = new Dictionary<int, (int before, int grow, int last)>();

        // ApplyPadding moves from units to steps using Undo or Redo. Example: units 3 and steps 1
        // gives 2 Undo calls; units 0 and steps 2 gives 2 Redo calls. It then measures every
        // target again.
        void ApplyPadding(int steps)
        {
            for (int i = 0; i < units - steps; i++) hwp.hwp.Execute("Undo");
            for (int i = units; i < steps; i++) hwp.hwp.Execute("Redo");

            units = steps;
            heights.Clear();
            foreach (var (r, list, _) in targets)
            {
                SetBinding(hwp, list, 0);
                ExpectCellText(hwp, r <= 0 ? "칸 끝" : "표 끝");
                hwp.hwp.Execute("MoveDown");
                hwp.hwp.Execute("MoveParaBegin");
                int end = MeasureHeight();
                hwp.hwp.GetPos(out _, out var p1, out var o1);
                // Moves down until the caret stops changing or returns to the starting paragraph.
                // end holds the height at the last new position.
                while (true)
                {
                    hwp.hwp.Execute("MoveDown");
                    hwp.hwp.GetPos(out _, out var p2, out var o2);
                    if ((p2 != para0 || o2 != pos0) && (p2 != p1 || o2 != o1)) { end = MeasureHeight(); (p1, o1) = (p2, o2); }
                    else break;
                }
                hwp.hwp.Execute("MoveParaBegin");
                int before = MeasureHeight();
                // Each padding step is two MoveDown actions.
                for (int i = 0; i < steps; i++)
                {
                    hwp.hwp.Execute("MoveDown");
                    hwp.hwp.Execute("MoveDown");
                }
                hwp.hwp.Execute("MoveParaEnd");
                int grow = MeasureHeight();
                // Inserts a memo with the text "jalvera" at the paragraph end, then measures last.
                hwp.hwp.Execute("InsertFieldMemo");
                hwp.hwp.TextDrive("Memo", new() { ["Text"] = "jalvera" });
                hwp.hwp.Execute("CloseEx");
                int last = MeasureHeight();
                heights[r] = (before, grow, last);
                // Without explicit rows, measurement stops at the first row where HasSpill reports
                // a spill.
                if (rows is not { Count: > 0 } && RowFitEx.HasSpill(last, grow, steps)) break;
            }
        }

        // Even mode starts from zero padding; otherwise paddingSteps is applied.
        ApplyPadding(evenSet ? 0 : paddingSteps);
        InvalidateCellBindings(doc.Key);
        hwpCtrl.GetPos(out int list1, out int para1, out int pos1);

        // A fresh HWPX snapshot is read. If RowTargetsMatch rejects it, all units steps are
        // undone, the bindings are dropped, the caret is restored where possible, and the method
        // throws.
        var fresh = ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
        if (!RowTargetsMatch(fresh))
        {
            for (int u = 0; u < units; u++) hwpCtrl.HAction.Run("Undo");
            InvalidateCellBindings(doc.Key);
            try { hwpCtrl.SetPos(list0, para0, pos0); } catch { }
            throw new InvalidDataException(
                $"표 {tableIndex}의 행 높이를 줄인 뒤 칸 글이나 표 모양이 달라져 되돌렸습니다. 한글에서 확인하세요.");
        }

        int pagesAfterFit = Pages(hwpCtrl);
        bool paddingUndone = false;
        Dictionary<int, int>? evenSteps = null;
        string? evenLimit = null;                          // 고르게 늘린 한계, 늘리지 않았으면 그 이유
        if (evenSet)
        {
            int tableAfter = Tall(fresh!.Tables[tableIndex]);
            int? room;
            string? roomReason;
            // A height target without a page target skips the room check. Otherwise RoomOnPage
            // gives the space left on the page.
            if (targetHeightMm is not null && targetPages is null)
            { room = null; roomReason = null; }
            else
                (room, roomReason) = RoomOnPage((object)hwpCtrl, fresh, fresh.Tables[tableIndex], binding);

            // Converts millimetres to HWP units of 1/7200 inch. Example: 100 mm gives
            // floor(28346.45) = 28346.
            int? targetEven = targetHeightMm is { } cap ? (int)Math.Floor(cap * 7200d / 25.4) : null;
            // The room on the page caps the target at tableAfter + clip.
            if (room is { } clip) targetEven = Math.Min(targetEven ?? int.MaxValue, tableAfter + clip);
            if (targetEven is null) evenLimit = roomReason ?? "남은 높이를 모름";
            int pagesBeforeEven = Pages(hwpCtrl);
            if (targetEven is not null)
            {
                // The label says the height goal was reached when the target equals the converted
                // goal; otherwise it says the page end was reached.
                string reached = targetHeightMm is { } goalMm && (int)Math.Floor(goalMm * 7200d / 25.4) == targetEven
                    ? "목표 높이에 닿음" : "쪽 끝에 닿음";
                (evenSteps, evenLimit) = Distribute((object)hwpCtrl, targets.Where(t => !t.rowSpan).ToList(), heights,
                    tableAfter, targetEven.Value, pagesBeforeEven, reached);
            }
            // Distribute changes the layout, so the bindings, snapshot and page count are
            // refreshed.
            InvalidateCellBindings(doc.Key);
            fresh = ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
            pagesAfterFit = Pages(hwpCtrl);
        }
        else if ((targetHeightMm is not null || targetPages is not null)
                 && !TargetsMet(fresh, pagesAfterFit) && paddingSteps > 0 && targets.Count > 0)
        {
            ApplyPadding(0);
            paddingUndone = true;
            InvalidateCellBindings(doc.Key);
            fresh = ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
            pagesAfterFit = Pages(hwpCtrl);
        }

        LeaveCaret((object)hwpCtrl, (list1, para1, pos1), (list0, para0, pos0));
        var now = fresh!.Tables[tableIndex];
        // Builds one RowHeightFit per target from that row's first cell in the new model.
        var results = targets.Select(t =>
        {
            var first = now.Cells.Where(c => c.Row == t.row).OrderBy(c => c.Column).First();
            var (cell, lines) = first;
            var visible = lines.Where(p => p.Text.Length > 0).ToList();
            string? skipped = null;
            // A row is marked skipped when HasSpill holds for its recorded heights. The reason
            // depends on rowSpan.
            if (heights.TryGetValue(t.row, out var h) && RowFitEx.HasSpill(h.last, h.grow, paddingSteps))
                skipped = t.rowSpan ? "아래로 합쳐진 칸(rowSpan)이 걸려 건너뛰었습니다." : "빈 문단의 캐럿이 칸 끝 차례를 지나가 건너뛰었습니다.";
            return new RowHeightFit(t.row, HwpRowHeightConverter.ParagraphMinHeightMm(cell), RowFitEx.PerfectlyFitsRow(visible, textOf.GetValueOrDefault(first.Index)), skipped);
        }).ToList();

        // Reports cells where every paragraph is empty and there is more than one. Example: "",
        // "", "" gives 3 = 3 and is reported; "a", "", "" gives 2 ≠ 3 and is not.
        var trailingRemoved = now.Cells.Select(c => (c, paragraphs: hwp.hwp.Paragraphs(c.List)))
            .Select(x => (x.c, trailing: x.paragraphs.AsEnumerable().Reverse().TakeWhile(p => p.Text == "").Count()))
            .Where(x => x.trailing > 1 && x.trailing == hwp.hwp.Paragraphs(x.c.List).Count)
            .Select(x => new TrailingEmpty(x.c.Index, x.trailing))
            .ToList();

        // fits is null when no height or page target was given.
        bool? fits = targetHeightMm is not null || targetPages is not null ? TargetsMet(fresh, pagesAfterFit) : null;
        double tableMin = HwpUnitToMm(Tall(now));
        // The table height is tableMin plus each row's HeightGrowMm, rounded to 0.1 mm.
        double tableHeight = Math.Round(tableMin + results.Sum(x => x.HeightGrowMm), 1);
        // The height check allows 0.05 mm of tolerance, and it is true when there is no height
        // target.
        bool heightFits = targetHeightMm is not { } want || tableMin <= want + 0.05;
        // pagesOver means only BlankOnlyParagraph pages lie past maxPages. Example: maxPages 2 and
        // 4 pages checks pages 3 and 4.
        bool pagesOver = targetPages is { } maxPages && pagesAfterFit > maxPages
                         && Enumerable.Range(maxPages + 1, pagesAfterFit - maxPages).All(p => BlankOnlyParagraph(fresh!, p));
        // Collects the trailing empty list-0 paragraphs at the document end, in ascending order.
        var blankParagraphs = fresh!.Paragraphs.Where(p => p.List == 0 && NonzeroY(p) != null).OrderBy(p => p.Index).ToList()
            .AsEnumerable().Reverse()
            .TakeWhile(p => p.Runs.Select(r => r.Text).Concat(p.Lines.Select(l => l.Text)).All(t => t == ""))
            .Select(p => p.Index).Reverse().ToList();
        // Contiguous runs longer than two are shown as "a~b"; otherwise the indices are joined
        // with commas. Example: [10,11,12] gives "10~12", and [10,12] gives "10,12".
        string? target = fits switch
        {
            false when heightFits && pagesOver =>
                $"표는 목표 안입니다(표 {tableMin} mm{(targetHeightMm is { } t2 ? $" ≤ {t2} mm" : "")}). {targetPages}쪽 뒤로 넘친 것은 글 없는 빈 문단뿐입니다" +
                (blankParagraphs.Count <= 0
                    ? "."
                    : $": 문서 끝 빈 문단 list 0 paragraph {(blankParagraphs.Count > 2 && blankParagraphs[^1] - blankParagraphs[0] == blankParagraphs.Count - 1 ? $"{blankParagraphs[0]}~{blankParagraphs[^1]}" : string.Join(",", blankParagraphs))}을(를) delete_paragraph로 지우면 {targetPages}쪽이 됩니다(뒤에서부터)."),
            false => $"목표에 이르지 못했습니다(표 {tableMin} mm{(targetHeightMm is { } goal && !heightFits ? $", 목표 {goal} mm보다 {Math.Round(tableMin - goal, 1)} mm 큼" : "")}, {pagesAfterFit}쪽). 행은 내용 최소 높이입니다: 글을 줄이거나 글자·줄 간격·셀 여백을 줄이세요"
                     + (trailingRemoved.Count > 0 ? ", 칸 끝 빈 문단(trailingEmpty)을 지우면 더 줄어듭니다" : "") + ".",
            _ when evenSet && evenSteps is null => $"고르게 늘리지 않았습니다: {evenLimit}",
            _ when evenSet => $"행마다 내용 최소 높이 위에 Ctrl+↓를 고르게 더했습니다(행 사이 차이는 1단계 이하, {evenLimit}). 행별 여유는 rows[].paddingMm.{(targets.Any(t => t.rowSpan) ? " 아래로 합친 칸이 시작하는 행은 최소 높이로 두었습니다." : "")}",
            _ => results.All(x => x.PerfectFit) && targets.Count > 0 ? "모든 행이 이미 내용에 맞는 높이입니다." : null
        };
        // HeightReached is null without a height target, and BlankPagesSpill is set only when
        // pagesOver holds.
        return new TableRowFitResult(tableIndex, results, roomSkips, tableHeight, tableMin, totalPages, pagesAfterFit,
            paddingSteps, paddingUndone, fits, trailingRemoved.Count > 0 ? trailingRemoved : null, target)
        {
            HeightReached = targetHeightMm is not null ? heightFits : null,
            BlankPagesSpill = pagesOver ? blankParagraphs : null,
            EvenSteps = evenSteps,
            EvenLimit = evenLimit,
        };
    }
