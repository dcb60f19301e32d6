using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ValsaNix.Models;

namespace ValsaNix.Services;

// 조판 점검·메모 넣기·서식 있는 찾아 바꾸기·표 행 지우기·칸 글 쓰기·행 높이 맞춤이 잡는 요청 값과 작업 범위, 그 람다 몸통.
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ---- 서식 있는 찾아 바꾸기

    /// <summary>ReplaceStyled 가 넘긴 요청 값.</summary>
    private sealed class StyledReplaceRequest
    {
        public HwpDocumentInfo doc;
        public HwpComService service;
        public string find;
        public string? replace;
        public string[]? replaceLines;
        public List<(int pos, string ch)> specials;
        public int specialSpaces;
        public CharShapeRequest? shape;
        public int? tableIndex;
        public int? cellIndex;
        public int maxMatches;
        public bool hangingIndent;
        public int? scopeList;
        public int? scopeParagraph;
        public bool answerStyle;
    }

    private sealed partial class StyledReplaceJob
    {
        public Melnotor.Automation.JalveRa.JalveRa hwp;
        public StyledReplaceRequest outer;

        /// <summary>칸 리스트에 찾는 글이 있을 수 있는지(읽지 못하면 있다고 본다).</summary>
        internal bool ListMayHoldFind(int list) => ListHolds(hwp.hwp.hwp, list, outer.find);

        /// <summary>남은 칸이 있으면 다음 칸 처음으로 옮겨 찾기를 잇는다. 남은 칸이 없으면 false.</summary>
        internal bool NextCell(ref Queue<int>? pending, ref int? singleList)
        {
            if (pending is null || pending.Count == 0) return false;
            singleList = pending.Dequeue();
            dynamic h = hwp.hwp.hwp;
            h.HAction.Run("Cancel");
            h.SetPos(singleList.Value, 0, 0);
            return true;
        }

        /// <summary>바뀐 곳이 걸친 문단들(리스트, 문단).</summary>
        internal static IEnumerable<(int, int)> ChangedParagraphs(StyledChange change)
        {
            for (int p = change.Paragraph; p <= (change.EndParagraph ?? change.Paragraph); p++)
                yield return (change.List, p);
        }
    }

    // ---- 표 행 지우기

    /// <summary>DeleteTableRow 가 넘긴 요청 값.</summary>
    private sealed class RowDeleteRequest
    {
        public HwpDocumentInfo doc;
        public HwpComService service;
        public int tableIndex;
        public int row;
        public int count;
        public string expectedText;
    }

    private sealed partial class RowDeleteJob
    {
        public Melnotor.Automation.JalveRa.JalveRa hwp;
        public RowDeleteRequest request;
    }

    // ---- 메모 넣기

    private sealed class MemoInsertScope
    {
        public IReadOnlyList<HwpMemo> before;
        public object h;
        public int[] lists;
        public int memosBefore;
        public MemoInsert insert;

        /// <summary>요청은 리스트 번호가 큰 것부터 넣는다.</summary>
        internal int ListAt(int i) => lists[i];

        /// <summary>넣기 전 사본에 없던 메모.</summary>
        internal bool IsNewMemo(HwpMemo memo) => !before.Any(b => b.Id == memo.Id);

        /// <summary>되돌리기가 끝났는지: 메모 수가 넣기 전과 같다.</summary>
        internal bool IsMemoCountRestored() => MemoControls(h).Count == memosBefore;
    }

    private sealed class MemoRequestMatch
    {
        public int i;
        public MemoInsertScope scope;

        /// <summary>요청 i 의 메모: 그 내용을 담고 찾은 글에 붙었으며, 칸을 준 요청이면 그 칸에 있다.</summary>
        internal bool IsRequestedMemo(HwpMemo memo)
        {
            MemoRequest request = scope.insert.outer.requests[i];
            return OriginalFormJob.Normalize(memo.Text) == OriginalFormJob.Normalize(scope.insert.outer.texts[i])
                && OriginalFormJob.Normalize(memo.AnchorText ?? "") == OriginalFormJob.Normalize(request.Find ?? "")
                && (request.TableIndex is null || memo.Table == request.TableIndex && memo.Cell == request.CellIndex);
        }
    }

    // ---- 조판 점검

    /// <summary>점검할 문서.</summary>
    private sealed class AuditDocument
    {
        public HwpDocumentInfo doc;
    }

    /// <summary>점검 하나가 읽어 둔 사본과 시간.</summary>
    private sealed class AuditSnapshot
    {
        public AuditDocument audit;
        public Melnotor.Automation.JalveRa.JalveRa hwp;
        public HwpxLayoutModel model;
        /// <summary>칸 리스트를 모두 방문해 구한다(순서로 찾지 못했을 때).</summary>
        public Func<Dictionary<(int, int), int>> visitCellLists;
        public long snapshotMs;
        public List<string> pageTexts;
        public string laidOut;
        public string snapshotNote;
    }

    private sealed partial class AuditRun
    {
        public AuditSnapshot snapshot;
        public bool orderMiss;
        public IReadOnlyList<LayoutAuditParagraph> estimated;
    }

    private struct LapClock
    {
        public Stopwatch step;
    }

    // ---- 표 칸 글 쓰기

    private sealed partial class FormCellWrite
    {
        public HwpDocumentInfo doc;
        public HwpComService service;
        public int tableIndex;
        public int cellIndex;
        public string expectedText;
        public string text;
        public int? color;
        public int? maxLines;
        public bool hangingIndent;
        public ParagraphShapeRequest? paraShape;
        public bool answerStyle;
        public bool rejected;
        public List<StyleFix>? fixes;
        public List<HangingIndentResult>? indents;
        public List<ParagraphShapeChange>? shapes;
        public (string, int)? undoBefore;
        public UndoBlockState? undo;
    }

    // ---- 표 행 높이 맞춤 (FitTableRowsCore → RowFitScope.Fit → RowFitSession.FitRows)

    private sealed partial class RowFitSession
    {
        /// <summary>
        /// 행마다 대표 칸으로 내용 최소 높이까지 줄인 뒤 여백 단계만큼 늘리고(even 이면 여백 없이 줄인 뒤
        /// Distribute 로 고르게 늘린다), 사본으로 칸 글과 표 모양이 그대로인지 확인한다. 어긋나면 모두 되돌린다.
        /// </summary>
        internal TableRowFitResult FitRows()
        {
            var s = new RowFitState { session = this, h = hwp.hwp.hwp, heights = new() };
            dynamic h = s.h;
            h.GetPos(out int list0, out int para0, out int pos0);
            int tableIndex = request.tableIndex;
            CellBinding binding;
            using (HancomRedraw.Suspend(request.doc.FileName))
                binding = request.service.BindCells(hwp, request.doc.Key, s.ReadModel, null);
            if (tableIndex < 0 || tableIndex >= s.model.Tables.Count)
                throw new ArgumentException($"표 {tableIndex}이(가) 없습니다. 문서의 표는 {s.model.Tables.Count}개입니다(get_tables).");
            s.table = s.model.Tables[tableIndex];
            if (request.rows is { } asked && asked.Any(s.IsRowOutOfRange))
                throw new ArgumentException($"표 {tableIndex}은(는) {s.table.Rows}행입니다(row 0~{s.table.Rows - 1}).");
            int pagesBefore = Pages(h);
            s.textsBefore = s.table.Cells.Select(s.ReadCellText).ToList();
            s.textOf = s.table.Cells.Zip(s.textsBefore).ToDictionary(p => p.First.Index, p => p.Second);
            s.emptyFilter = s.IsEmptyCell;

            // Named rows are de-duplicated and sorted; none means every row of the table.
            bool named = request.rows is { Count: > 0 };
            var skipped = new List<RowFitSkip>();
            s.targets = new();
            foreach (int r in named ? request.rows.Distinct().Order() : Enumerable.Range(0, s.table.Rows))
            {
                var row = new RowFilter { r = r };
                // The row is moved through a cell that starts and ends in it; only a row without one
                // is moved through a cell merged down from it.
                var cell = s.table.Cells.Where(row.IsInRow).OrderBy(c => c.RowSpan > 1).ThenBy(c => c.Col).FirstOrDefault();
                if (cell is null) { skipped.Add(new RowFitSkip(r, "이 행에서 시작하는 칸이 없습니다(모두 위 행에서 합쳐진 칸).")); continue; }
                // Rows holding an empty cell are left alone only in whole-table mode. Naming the row
                // in rows makes it shrink anyway.
                if (!named && s.table.Cells.Where(row.CoversRow).Any(s.emptyFilter))
                { skipped.Add(new RowFitSkip(r, "빈 칸(채울 자리)이 있어 그대로 두었습니다. rows에 넣으면 줄입니다.")); continue; }
                if (!binding.Positions.TryGetValue((tableIndex, cell.Index), out var position))
                { skipped.Add(new RowFitSkip(r, "칸 위치를 찾지 못했습니다.")); continue; }
                s.targets.Add((r, position.List, cell.RowSpan > 1));
            }

            bool even = request.distribute == "even";
            s.ResizeRows(even ? 0 : request.paddingSteps);
            request.service.InvalidateCellBindings(request.doc.Key);
            h.GetPos(out int list1, out int para1, out int pos1);
            s.fresh = ReadHwpxSnapshotFile(hwp, request.doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
            if (!s.HasSameTexts(s.fresh))
            {
                // Every row changed counts as one undo unit, so this puts the table back as it was.
                for (int u = 0; u < s.units; u++) h.HAction.Run("Undo");
                request.service.InvalidateCellBindings(request.doc.Key);
                try { h.SetPos(list0, para0, pos0); } catch { }
                throw new InvalidDataException($"표 {tableIndex}의 행 높이를 줄인 뒤 칸 글이나 표 모양이 달라져 되돌렸습니다. 한글에서 확인하세요.");
            }

            int pagesAfter = Pages(h);
            bool paddingDropped = false;
            Dictionary<int, int>? evenSteps = null;
            string? evenLimit = null;
            if (even)
            {
                int tableAfter = Tall(s.fresh.Tables[tableIndex]);
                int? room = null;
                string? roomReason = null;
                // A height target alone needs no page room.
                if (request.targetHeightMm is null || request.targetPages is not null)
                    (room, roomReason) = request.service.RoomOnPage(s.h, s.fresh, s.fresh.Tables[tableIndex], binding);
                // Millimetres to HWP units, floored so the target is never overshot.
                int? limit = request.targetHeightMm is { } cap ? (int)Math.Floor(cap * 7200d / 25.4) : null;
                if (room is { } clip) limit = Math.Min(limit ?? int.MaxValue, tableAfter + clip);
                if (limit is null) evenLimit = roomReason ?? "남은 높이를 모름";
                else
                {
                    string reached = request.targetHeightMm is { } goalMm && (int)Math.Floor(goalMm * 7200d / 25.4) == limit
                        ? "목표 높이에 닿음" : "쪽 끝에 닿음";
                    // Rows moved through a merged-down cell keep their minimum height.
                    (evenSteps, evenLimit) = Distribute(s.h, s.targets.Where(t => !t.allowDown).ToList(), s.heights,
                        tableAfter, limit.Value, Pages(s.h), reached);
                    request.service.InvalidateCellBindings(request.doc.Key);
                    s.fresh = ReadHwpxSnapshotFile(hwp, request.doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
                    pagesAfter = Pages(h);
                }
            }
            else if ((request.targetHeightMm is not null || request.targetPages is not null)
                     && !request.FitsTarget(s.fresh, pagesAfter) && request.paddingSteps > 0 && s.targets.Count > 0)
            {
                // A target missed with padding is tried again at the content minimum.
                s.ResizeRows(0);
                paddingDropped = true;
                request.service.InvalidateCellBindings(request.doc.Key);
                s.fresh = ReadHwpxSnapshotFile(hwp, request.doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
                pagesAfter = Pages(h);
            }

            LeaveCaret(s.h, (list1, para1, pos1), (list0, para0, pos0));
            s.now = s.fresh.Tables[tableIndex];
            var results = s.targets.Select(s.ToRowHeightFit).ToList();
            // Empty paragraphs after a cell's last text (a cell keeps one paragraph), in cells over
            // the fitted rows: deleting them shrinks the row further.
            var trailing = s.now.Cells.Select(s.WithParagraphs)
                .Select(x => (x.cell, span: x.ps.Count - Math.Max(1, x.ps.FindLastIndex(p => !string.IsNullOrWhiteSpace(p.Text.Replace("\uFEFF", ""))) + 1)))
                .Where(x => s.CoversFittedRow(x))
                .Select(x => new TrailingEmpty(x.cell.Index, x.cell.Row, x.cell.Col, x.span))
                .ToList();

            bool? fits = request.targetHeightMm is not null || request.targetPages is not null ? request.FitsTarget(s.fresh, pagesAfter) : null;
            double tableBefore = HwpunitToMm(Tall(s.table));
            double tableAfterMm = HwpunitToMm(Tall(s.now));
            // 0.05 mm absorbs rounding from the unit conversion.
            bool heightFits = request.targetHeightMm is not { } want || tableAfterMm <= want + 0.05;
            // Pages past the page target count as spill only when none of them holds text.
            List<int>? blankPages = null;
            if (request.targetPages is { } maxPages && pagesAfter > maxPages)
            {
                var past = Enumerable.Range(maxPages + 1, pagesAfter - maxPages).ToList();
                if (past.All(s.IsPageBlank)) blankPages = past;
            }
            // The trailing run of empty body paragraphs, in ascending order.
            var blankParagraphs = s.fresh.Paragraphs.Where(p => p.BodyIndex is not null && p.TableIndex is null)
                .OrderBy(p => p.BodyIndex).Reverse()
                .TakeWhile(p => string.IsNullOrWhiteSpace(p.Text.Replace("\uFEFF", "")))
                .Select(p => p.BodyIndex!.Value).Reverse().ToList();
            string? note = fits switch
            {
                false when heightFits && blankPages is not null =>
                    $"표는 목표 안입니다(표 {tableAfterMm} mm{(request.targetHeightMm is { } t2 ? $" ≤ {t2} mm" : "")}). {request.targetPages}쪽 뒤로 넘친 것은 글 없는 빈 문단뿐입니다" +
                    (blankParagraphs.Count <= 0
                        ? "."
                        : $": 문서 끝 빈 문단 list 0 paragraph {(blankParagraphs.Count > 2 && blankParagraphs[^1] - blankParagraphs[0] == blankParagraphs.Count - 1 ? $"{blankParagraphs[0]}~{blankParagraphs[^1]}" : string.Join(",", blankParagraphs))}을(를) delete_paragraph로 지우면 {request.targetPages}쪽이 됩니다(뒤에서부터)."),
                false => $"목표에 이르지 못했습니다(표 {tableAfterMm} mm{(request.targetHeightMm is { } goal && !heightFits ? $", 목표 {goal} mm보다 {Math.Round(tableAfterMm - goal, 1)} mm 큼" : "")}, {pagesAfter}쪽). 행은 내용 최소 높이입니다: 글을 줄이거나 글자·줄 간격·셀 여백을 줄이세요"
                         + (trailing.Count > 0 ? ", 칸 끝 빈 문단(trailingEmpty)을 지우면 더 줄어듭니다" : "") + ".",
                _ when even && evenSteps is null => $"고르게 늘리지 않았습니다: {evenLimit}",
                _ when even => $"행마다 내용 최소 높이 위에 Ctrl+↓를 고르게 더했습니다(행 사이 차이는 1단계 이하, {evenLimit}). 행별 높이는 rows[].heightAfterMm, 내용 최소 높이는 rows[].minimumMm.{(s.targets.Any(t => t.allowDown) ? " 아래로 합친 칸이 시작하는 행은 최소 높이로 두었습니다." : "")}",
                _ => s.units == 0 && s.targets.Count > 0 ? "모든 행이 이미 내용에 맞는 높이입니다." : null
            };
            return new TableRowFitResult(tableIndex, results, skipped, tableBefore, tableAfterMm, pagesBefore, pagesAfter,
                request.paddingSteps, paddingDropped, fits, trailing.Count > 0 ? trailing : null, note)
            {
                HeightReached = request.targetHeightMm is not null ? heightFits : null,
                BlankPagesSpill = blankPages,
                EvenSteps = evenSteps,
                EvenLimit = evenLimit,
            };
        }
    }

    // ---- 표 열 너비 맞춤 (RunTableColumnFit → ColumnFitRequest.Run → ColumnFitSession.FitColumns)

    private sealed partial class ColumnFitSession
    {
        /// <summary>
        /// 칸 글로 열 너비를 계획하고(dryRun 이면 계획과 추정만 돌려준다), 한글 Ctrl+→/←로 옮긴 뒤 사본으로 칸 글이
        /// 그대로인지 확인한다. optimize 면 외톨이 줄이 남은 열을 1 mm씩 넓혀 다시 보고, 끝으로 행 높이를
        /// rowHeights 대로 맞춘다. 칸 글이나 표 모양이 달라지면 모두 되돌린다.
        /// </summary>
        internal TableColumnFitResult FitColumns()
        {
            ColumnFitRequest r = request;
            var a = new ColumnFitState { session = this, stages = new StringBuilder(), mark = clock.ElapsedMilliseconds };
            object com = hwp.hwp.hwp;
            dynamic h = com;
            h.GetPos(out int list0, out int para0, out int pos0);
            CellBinding binding;
            HwpxLayoutModel model;
            using (HancomRedraw.Suspend(r.doc.FileName))
                binding = r.service.BindForTable(hwp, com, r.doc, r.tableIndex, out model);
            if (r.tableIndex < 0 || r.tableIndex >= model.Tables.Count)
                throw new ArgumentException($"표 {r.tableIndex}이(가) 없습니다. 문서의 표는 {model.Tables.Count}개입니다(get_tables).");
            HwpxTable table = a.table = model.Tables[r.tableIndex];
            var cells = TableColumnFit.Cells(model, table);
            int[] current = Widths(table);
            ColumnFitPlan plan = a.plan = TableColumnFit.Plan(table.Cols, current, cells,
                r.widthMm is { } width ? MmToHwpunit(width) : null, r.keepColumns, r.options);
            a.floors = plan.Floors?.Select(f => f.Item1).ToArray();
            // Columns of an equal-width group keep the width they share.
            a.equal = plan.EqualGroups?.SelectMany(g => g).ToHashSet() ?? new HashSet<int>();
            var textsBefore = table.Cells.Select(c => CellText(model, table.Index, c.Index)).ToList();
            int heightBefore = Tall(table);
            int linesBefore = LinesOf(model, table);
            a.rowLinesBefore = RowLines(model, table);
            a.Stage("plan");
            if (r.dryRun)
            {
                LeaveCaret(com, null, (list0, para0, pos0));
                var planned = new ColumnWidthContext { before = current, after = plan.After, kept = plan.Kept, plan = plan };
                return Result(r.tableIndex, false, current, plan.After, plan.Kept, heightBefore,
                        EstimatedRowHeights(table, model, cells, plan, r.rowHeights).Sum(), linesBefore, null, plan,
                        "dryRun: 바꾸지 않고 계획과 추정만 돌려줍니다.")
                    with { Columns = Enumerable.Range(0, table.Cols).Select(planned.ToColumnWidth).ToList() };
            }

            // A column is moved through a cell whose right edge lies on it.
            var lookup = new TableCellLookup { table = table };
            a.handles = new Dictionary<int, int>();
            for (int c = 0; c < table.Cols; c++)
                if (lookup.LastCellInColumn(c) is { } edge && binding.Positions.TryGetValue((r.tableIndex, edge.Index), out var position))
                    a.handles[c] = position.List;
            var stuck = Enumerable.Range(0, table.Cols).Where(c => !plan.Kept[c]).Where(a.HasNoHandle).ToList();
            (int, int, int)? anchor = binding.Anchors.TryGetValue(r.tableIndex, out var at) ? at : null;
            (string, int)? undoBefore = anchor is { } an ? UndoBlockBefore(com, an.Item1, an.Item2, an.Item2) : null;

            // Every column or row moved in one cell block is one undo unit.
            int undoUnits = MoveColumns(com, r.doc, table.Cols, a.handles, current, plan.After, out int _);
            a.Stage("move");
            HwpxLayoutModel fresh = ReadColumns();
            a.now = fresh.Tables.ElementAtOrDefault(r.tableIndex);
            if (!SameTexts(fresh)) Rollback();
            a.measured = Widths(a.now);
            var off = Enumerable.Range(0, table.Cols).Where(c => !plan.Kept[c] && !stuck.Contains(c)).Where(a.IsMoved).ToList();
            a.Stage("read");

            int rounds = 0;
            if (r.optimize)
            {
                a.nowCellAt = a.NowCellAt;
                a.columnFilter = a.IsUnsettled;
                var tails = LoneTailsOf(fresh, a.now);
                while (tails.Count > 0 && rounds < r.maxRounds && clock.Elapsed.TotalSeconds < r.timeBudgetSec)
                {
                    var widen = tails.Select(a.nowCellAt).OfType<HwpxCell>().Select(c => c.Col + c.ColSpan - 1)
                        .Distinct().Where(a.columnFilter).ToList();
                    // The millimetres go to the widened columns from the widest other column that stays
                    // above its floor, so the table keeps its width.
                    var donors = Enumerable.Range(0, table.Cols).Where(a.columnFilter).Except(widen)
                        .Where(c => a.measured[c] - TableColumnFit.Step * widen.Count >= (a.floors is { } f && c < f.Length ? f[c] : 0))
                        .ToList();
                    if (widen.Count == 0 || donors.Count == 0) break;
                    int donor = donors.MaxBy(c => a.measured[c]);
                    var next = (int[])a.measured.Clone();
                    foreach (int c in widen) next[c] += TableColumnFit.Step;
                    next[donor] -= TableColumnFit.Step * widen.Count;
                    int moved = MoveColumns(com, r.doc, table.Cols, a.handles, a.measured, next, out int _);
                    rounds++;
                    var tried = ReadColumns();
                    var triedTable = tried.Tables.ElementAtOrDefault(r.tableIndex);
                    var triedTails = triedTable is null ? null : LoneTailsOf(tried, triedTable);
                    // A round is kept only when it leaves fewer lone tails without making the table taller.
                    if (triedTable is null || !SameTexts(tried) || triedTails!.Count >= tails.Count || Tall(triedTable) > Tall(a.now))
                    {
                        for (int u = 0; u < moved; u++) h.HAction.Run("Undo");
                        fresh = ReadColumns();
                        break;
                    }
                    undoUnits += moved;
                    fresh = tried;
                    a.now = triedTable;
                    a.measured = Widths(a.now);
                    tails = triedTails;
                }
                a.Stage("optimize");
            }

            HashSet<int>? settled = null;
            if (r.rowHeights != "keep")
            {
                settled = RowsToSettle(table, model, cells, plan).Select(x => x.Item1).ToHashSet();
                int rowUnits;
                using (HancomRedraw.Suspend(r.doc.FileName))
                    ShrinkRows(com, table, model, cells, plan, binding, r.tableIndex, r.rowHeights, out rowUnits);
                undoUnits += rowUnits;
                fresh = ReadColumns();
                a.now = fresh.Tables.ElementAtOrDefault(r.tableIndex);
                if (!SameTexts(fresh)) Rollback();
                if (r.rowHeights == "report")
                {
                    // Paddings planned from estimated line counts are corrected with the lines Hancom laid out.
                    int fixedRows = ReportPadFix(com, r.doc, table, model, cells, plan, binding, r.tableIndex, fresh, a.now);
                    if (fixedRows > 0)
                    {
                        undoUnits += fixedRows;
                        fresh = ReadColumns();
                        a.now = fresh.Tables.ElementAtOrDefault(r.tableIndex);
                        if (!SameTexts(fresh)) Rollback();
                    }
                }
                a.Stage("rows");
            }

            a.measured = Widths(a.now);
            a.rowLinesAfter = RowLines(fresh, a.now);
            UndoBlockState? undo = null;
            if (undoUnits > 0 && anchor is { } block && undoBefore is { } has)
            {
                try
                {
                    undo = new UndoBlockState(block.Item1, block.Item2, block.Item2, has.Item1,
                        BlockFingerprint(com, block.Item1, block.Item2, block.Item2)) { BeforeLast = has.Item2 };
                }
                catch (UndoRefusedException) { }
            }
            LeaveCaret(com, null, (list0, para0, pos0));

            var kept = Enumerable.Range(0, table.Cols).Select(c => plan.Kept[c] || stuck.Contains(c)).ToArray();
            var widths = new ColumnWidthContext { before = current, after = a.measured, kept = kept, plan = plan };
            var notes = new List<string>();
            if (stuck.Count > 0) notes.Add($"열 {string.Join(",", stuck)}은(는) 오른쪽 선이 그 열에서 끝나는 칸이 없어 그대로 두었습니다.");
            if (off.Count > 0) notes.Add($"열 {string.Join(",", off)}은(는) 한글이 계획한 너비까지 옮기지 않았습니다.");
            var tailsLeft = LoneTailsOf(fresh, a.now);
            var uneven = settled is null ? null : UnevenRows(a.now, a.rowLinesAfter, settled);
            ComLog.Info($"FitTableColumns t{r.tableIndex}:{a.stages}");
            return Result(r.tableIndex, undoUnits > 0, current, a.measured, kept, heightBefore, Tall(a.now), linesBefore,
                    LinesOf(fresh, a.now), plan, notes.Count > 0 ? string.Join(" ", notes) : null)
                with
                {
                    Columns = Enumerable.Range(0, table.Cols).Select(widths.ToColumnWidth).ToList(),
                    Undo = undo,
                    RowDetails = Enumerable.Range(0, Math.Min(table.Rows, a.now.Rows)).Where(a.RowHeightChanged).Select(a.RowHeightChangeAt).ToList(),
                    HeaderLines = HeaderLinesOf(cells, a.measured),
                    LoneTails = tailsLeft.Count > 0 ? tailsLeft : null,
                    Mispredicted = Mispredicted(fresh, a.now, cells, a.measured),
                    RowWarnings = uneven,
                    Rounds = r.optimize ? rounds : null,
                };

            static int[] Widths(HwpxTable t) =>
                PageOutlineBuilder.Sizes(t.Cols, t.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), t.Width, false);

            // A fresh copy of the document, remembered as the last copy for the next fit.
            HwpxLayoutModel ReadColumns()
            {
                r.service.InvalidateCellBindings(r.doc.Key);
                var read = ReadFitCopy(hwp, r.doc, out string path);
                r.service.RememberFitCopy(r.doc.Key, read, path);
                return read;
            }

            // The table keeps its shape and every cell its text.
            bool SameTexts(HwpxLayoutModel m) =>
                m.Tables.ElementAtOrDefault(r.tableIndex) is { } t && t.Rows == table.Rows && t.Cols == table.Cols
                && t.Cells.Select(c => CellText(m, t.Index, c.Index)).SequenceEqual(textsBefore);

            void Rollback()
            {
                for (int u = 0; u < undoUnits; u++) h.HAction.Run("Undo");
                r.service.InvalidateCellBindings(r.doc.Key);
                try { h.SetPos(list0, para0, pos0); } catch { }
                throw new InvalidDataException($"표 {r.tableIndex}의 열 너비를 바꾼 뒤 칸 글이나 표 모양이 달라져 되돌렸습니다. 한글에서 확인하세요.");
            }
        }
    }
}
