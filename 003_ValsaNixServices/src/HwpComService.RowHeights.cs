/*
 * Fits the row heights of one table in an open Hangul document by driving the editor through COM.
 * The table's layout is read from an HWPX snapshot, and each requested row is mapped to one cell
 * that lies only in that row. Each row's current height and content minimum are probed by
 * shrinking the row, then a goal height is computed. Cell heights are moved toward that goal with
 * resize actions, and where possible the editor's equal-height command is applied to runs of rows.
 * Every change that adds an undo unit is counted in units, so that if a fresh snapshot shows
 * changed structure or cell text, exactly those units are undone.
 */
using ValsaNix.Models;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 표 hwpTableIndex의 행 높이를 맞춘다. equal은 행을 같은 높이로 맞추고, 내용이 큰 행이 있으면
    /// 가장 큰 최소 높이로 올린다. fixed는 heightMm으로 맞춘다. targetHeightMm이나 fitPage는 표 전체
    /// 높이의 한계를 준다. 바꾼 뒤 칸 글이나 표 모양이 달라지면 바꾼 것을 모두 되돌린다.
    /// </summary>
    private RowHeightsResult ApplyRowHeightsOn(Melnotor.Automation.JalveRa.JalveRa jalveRa, HwpDocumentInfo doc,
        int hwpTableIndex, IReadOnlyCollection<int>? rows, string mode, double? heightMm, bool fitPage,
        double? targetHeightMm)
    {
        dynamic hwp = jalveRa.hwp.hwp;
        int startList = 0, startPara = 0, startPos = 0;
        // The starting caret position is kept so it can be restored after a rollback and handed to
        // LeaveCaret on success.
        hwp.GetPos(out startList, out startPara, out startPos);
        HwpxLayoutModel? model = null;
        CellBinding binding;
        // 칸을 읽는 동안 화면을 그리지 않는다.
        using (HancomRedraw.Suspend(doc.FileName))
            binding = BindCells(jalveRa, doc.Key, path => model = HwpxLayoutModel.Read(path));

        // model is assigned inside the BindCells callback, so this check relies on that callback
        // having run.
        if (hwpTableIndex < 0 || hwpTableIndex >= model!.Tables.Count)
            throw new ArgumentException(
                $"표 {hwpTableIndex}이(가) 없습니다. 문서의 표는 {model!.Tables.Count}개입니다(get_tables).");
        var table = model!.Tables[hwpTableIndex];
        if (rows != null && rows.Any(row => row < 0 || row >= table.Rows))
            throw new ArgumentException($"표 {hwpTableIndex}은(는) {table.Rows}행입니다(row 0~{table.Rows - 1}).");
        // Explicit rows are deduplicated and sorted. A null or empty rows argument falls back to
        // DataRows, and the error below fires when that yields nothing.
        var set = rows != null && rows.Count > 0 ? rows.Distinct().Order().ToList() : DataRows(table);
        if (set.Count == 0)
            throw new ArgumentException($"표 {hwpTableIndex}에 맞출 행이 없습니다(머리 행만 있음). rows로 행을 주세요.");

        int pagesAtStart = Pages(hwp);
        // Cell texts are captured in table.Cells order, because PagesMismatch compares them
        // position by position against the changed table.
        var textsBefore = table.Cells.Select(cell => CellText(model, table.Index, cell.Index)).ToList();

        var skipped = new List<RowFitSkip>();
        // 행마다 그 행에서 시작해 그 행에서 끝나는 칸 가운데 맨 앞 것으로 높이를 읽고 바꾼다.
        // 그런 칸이 없는 행은 건너뛴다.
        var targets = new List<(int row, int list, int col)>();
        foreach (var r in set)
        {
            // Only a cell that starts and ends in this row can change this row alone. The
            // narrowest such cell wins, then the leftmost; for example, of a two-column cell at
            // col 0 and a one-column cell at col 2, col 2 is picked.
            var cell = table.Cells
                .Where(c => c.Row == r && c.RowSpan == 1)
                .OrderBy(c => c.ColSpan).ThenBy(c => c.Col)
                .FirstOrDefault();
            if (cell == null)
                skipped.Add(new RowFitSkip(r, "이 행에서 시작해 이 행에서 끝나는 칸이 없습니다(모두 합친 칸). 높이를 따로 읽고 바꿀 수 없습니다."));
            else if (!binding.Positions.TryGetValue((hwpTableIndex, cell.Index), out var position))
                skipped.Add(new RowFitSkip(r, "칸 위치를 찾지 못했습니다."));
            else
                targets.Add((r, position.List, cell.Col));
        }
        if (targets.Count == 0)
            throw new InvalidOperationException(
                $"표 {hwpTableIndex}에서 높이를 바꿀 수 있는 행이 없습니다: " +
                string.Join(" ", skipped.Select(s => $"{s.Row}행 {s.Reason}")));

        // units counts the undo units this method has added. before holds the heights from the
        // first read, minimum holds the content minimums, and now holds the current heights.
        // indexSteps holds the last observed resize step size and is used only in the remark.
        var units = 0;
        var before = new Dictionary<int, int>();
        var minimum = new Dictionary<int, int>();
        var now = new Dictionary<int, int>();
        var indexSteps = 566;
        // This probes minimums, then undoes the shrink, so the document is unchanged afterwards.
        Read(false);
        // Rows whose cell block could not be selected got no reading and are dropped here.
        targets = targets.Where(t => before.ContainsKey(t.row)).ToList();

        var tall = Tall(table);
        // room is the height of the table outside the target rows. For example, a table of 20000
        // whose targets sum to 15000 gives a room of 5000.
        var room = tall - targets.Sum(t => before[t.row]);
        int? limit = null;
        string? roomReason = null;
        if (targetHeightMm.HasValue)
            limit = MmToHwpunit(targetHeightMm.GetValueOrDefault());
        else if (fitPage)
        {
            // For fitPage, all targets are shrunk to their minimum so that the free space on the
            // page can be measured. room is recomputed from the minimums. Those shrink units are
            // then undone, and now is re-read from the document, keeping the old value where
            // ReadRow gives null.
            var unitsBefore = units;
            Read(true);
            InvalidateCellBindings(doc.Key);
            HwpxLayoutModel snapshot = ReadHwpxSnapshotFile<HwpxLayoutModel>(jalveRa, doc.DocumentId, "jalvera_rows", (Func<string, HwpxLayoutModel>)HwpxLayoutModel.Read, "HWPX", "lock:false");
            var tallNow = Tall(snapshot.Tables[hwpTableIndex]);
            room = tallNow - targets.Sum(t => minimum[t.row]);
            (int? Left, string? Reason) free = RoomOnPage(hwp, snapshot, snapshot.Tables[hwpTableIndex], binding);
            if (free.Left is int left) limit = tallNow + left; else roomReason = free.Reason;
            for (var k = unitsBefore; k < units; k++) hwp.HAction.Run("Undo");
            units = unitsBefore;
            foreach (var (row, list, _) in targets) now[row] = ReadRow(hwp, list) ?? now[row];
        }
        var highest = targets.Max(target => minimum[target.row]);
        int goal;
        // heightMm.Value throws when fixed mode gets no height. With a limit, each target gets an
        // even share of what the limit leaves after room: limit 30000, room 6000 and 4 targets
        // give 6000 each. Without a limit, the goal is the rounded average of the first-read
        // heights.
        if (mode == "fixed") goal = MmToHwpunit(heightMm.Value);
        else goal = limit is int ceiling
            ? (ceiling - room) / targets.Count
            : (int)Math.Round(targets.Average(t => before[t.row]));
        // A row is blocked when its content minimum exceeds the goal. The reason is "limit" when
        // the minimum also exceeds the limit itself, and "content" otherwise.
        var blocked = targets.Where(t => minimum[t.row] > goal)
            .Select(t => new RowHeightBlock(t.row, Mm(minimum[t.row]), limit is int c && minimum[t.row] > c ? "limit" : "content"))
            .ToList();

        // In equal mode the goal is raised to the highest minimum so that all rows can match. In
        // fixed mode rows are lifted one by one to their own minimum below.
        var set1 = mode == "equal"
            ? Math.Max(goal, highest)
            : goal;

        var keep = limit.HasValue;

        using (HancomRedraw.Suspend(doc.FileName))
        {
            foreach (var (row, list, _) in targets)
            {
                var want = Math.Max(set1, minimum[row]);
                // A difference of 28 units or less counts as already reached.
                if (Math.Abs(now[row] - want) <= 28) continue;
                var smaller = now[row] < want;
                hwp.SetPos(list, 0, 0);
                // If the block cannot be selected, the row is skipped before the try block, so no
                // Cancel is sent for it.
                if (!(bool)hwp.HAction.Run("TableCellBlock")) continue;
                try
                {
                    var height = now[row];
                    var moved = false;
                    // TableResizeDown grows the selected row and TableResizeUp shrinks it. The
                    // loop stops at 400 passes, on reaching the tolerance, or when a step changes
                    // nothing.
                    for (var pass = 0; pass < 400 && Math.Abs(height - want) > 28; pass++)
                    {
                        hwp.HAction.Run(smaller ? "TableResizeDown" : "TableResizeUp");
                        int steps = CellHeight(hwp);
                        if (steps == height) break; // 더 안 변한다
                        moved = true;
                        indexSteps = Math.Abs(steps - height);
                        // This handles an overshoot past the tolerance. Without a limit, the step
                        // is kept only if it landed closer: at height 5000, want 5100 and a step
                        // of 300, the result 5300 is farther away, so the row steps back to 5000.
                        // With a limit, a growing overshoot is always stepped back and a shrinking
                        // one is always kept, so the table does not end up above the limit.
                        if (smaller ? steps > want + 28 : steps < want - 28)
                        {
                            // 지나쳤다. 더 가까워졌고 한계가 있을 때 늘린 것이 아니거나, 한계 안으로 줄인
                            // 때만 그대로 두고, 아니면 한 걸음 되돌린다.
                            var stay = Math.Abs(steps - want) < Math.Abs(height - want) && !(keep && smaller)
                                       || keep && !smaller;
                            if (!stay)
                            {
                                hwp.HAction.Run(smaller ? "TableResizeUp" : "TableResizeDown");
                                steps = CellHeight(hwp);
                            }
                            height = steps;
                            break;
                        }
                        height = steps;
                    }
                    now[row] = height;
                    // All resize steps on one row are counted as a single undo unit.
                    if (moved) units++;
                }
                finally
                {
                    // Cancel releases the cell block even when a resize call throws.
                    hwp.HAction.Run("Cancel");
                }
            }
        }

        var method = "steps";
        if (targets.Count > 1)
        {
            var allEqualized = true;
            var equalized = false;
            var equalizedRuns = 0;
            foreach (var run in Runs(targets.Select(t => t.row).ToList()))
            {
                // Runs of one row, and runs that are already equal, need no equal-height command.
                if (run.Count < 2 || run.All(r => now[r] == now[run[0]])) continue;
                // In fixed mode, a run holding a row whose content exceeds the goal is left to the
                // stepped heights.
                if (mode == "fixed" && run.Any(r => minimum[r] > goal))
                {
                    allEqualized = false;
                    continue;
                }
                if (EqualizeRun(hwp, table, binding, hwpTableIndex, run))
                {
                    units++;
                    equalizedRuns++;
                    equalized = true;
                }
                else allEqualized = false;
            }
            if (equalized)
            {
                InvalidateCellBindings(doc.Key);
                HwpxLayoutModel check = ReadHwpxSnapshotFile<HwpxLayoutModel>(jalveRa, doc.DocumentId, "jalvera_rows", (Func<string, HwpxLayoutModel>)HwpxLayoutModel.Read, "HWPX", "lock:false");
                // Only the structure is compared here. Because the equalize units are the newest
                // on the undo stack, undoing equalizedRuns units removes exactly those.
                if (hwpTableIndex >= check.Tables.Count || check.Tables[hwpTableIndex].Rows != table.Rows
                    || check.Tables[hwpTableIndex].Cells.Count != table.Cells.Count)
                {
                    // 「셀 높이를 같게」가 행이나 칸 수를 바꿨으면 그것만 되돌린다.
                    for (var k = 0; k < equalizedRuns; k++) hwp.HAction.Run("Undo");
                    units -= equalizedRuns;
                    equalized = false;
                    allEqualized = false;
                    ComLog.Info($"SetRowHeights t{hwpTableIndex}: 셀 높이를 같게가 행 수를 바꿔 되돌림({table.Rows} → {(hwpTableIndex < check.Tables.Count ? check.Tables[hwpTableIndex].Rows : -1)})");
                }
            }
            if (equalized) method = allEqualized ? "hancom-equal" : "hancom-equal+steps";
            // Heights are re-read because the equal-height command may have moved rows without
            // updating now.
            foreach (var (row, list, _) in targets) now[row] = ReadRow(hwp, list) ?? now[row];
        }

        InvalidateCellBindings(doc.Key);
        int endList = 0, endPara = 0, endPos = 0;
        hwp.GetPos(out endList, out endPara, out endPos);
        HwpxLayoutModel snapshotAfter = ReadHwpxSnapshotFile<HwpxLayoutModel>(jalveRa, doc.DocumentId, "jalvera_rows", (Func<string, HwpxLayoutModel>)HwpxLayoutModel.Read, "HWPX", "lock:false");
        // If rows, columns or cell texts differ, every counted unit is undone and the caret goes
        // back to where it started.
        if (!PagesMatchTemplate(snapshotAfter))
        {
            for (var k = 0; k < units; k++) hwp.HAction.Run("Undo");
            InvalidateCellBindings(doc.Key);
            try { hwp.SetPos(startList, startPara, startPos); } catch { }
            throw new InvalidDataException(
                $"표 {hwpTableIndex}의 행 높이를 바꾼 뒤 칸 글이나 표 모양이 달라져 되돌렸습니다({PagesMismatch(snapshotAfter)}). 한글에서 확인하세요.");
        }
        LeaveCaret(hwp, (endList, endPara, endPos), (startList, startPara, startPos));
        int after0 = Pages(hwp);
        var xmm = Mm(Tall(snapshotAfter.Tables[hwpTableIndex]));
        var tableMm = Mm(tall);
        var heights = targets.Select(t => new RowHeightSet(t.row, Mm(before[t.row]), Mm(now[t.row]), Mm(minimum[t.row])) { MinimumNote = MinimumNote(table, t.row) }).ToList();
        var spreadMm = Math.Round(Mm(targets.Max(t => now[t.row])) - Mm(targets.Min(t => now[t.row])), 1);
        // zero is null without a limit. Otherwise it tells whether the final table height is
        // within 28 units above the limit.
        bool? zero = limit is int cl ? Tall(snapshotAfter.Tables[hwpTableIndex]) <= cl + 28 : null;

        var remarks = new List<string>();
        // The spread is rounded to 0.1 mm, so a spread at or below 0.1 mm counts as equal.
        if (mode == "equal") remarks.Add(spreadMm <= 0.1
            ? $"{targets.Count}개 행을 {Mm(now[targets[0].row])} mm로 같게 맞췄습니다."
            : $"행 높이 차이가 {spreadMm} mm 남았습니다: 한글 Ctrl+↓/↑가 한 번에 약 {Mm(indexSteps)} mm씩 움직이고, 세로 합친 칸이 있는 표는 한글 「셀 높이를 같게」가 칸 줄을 나눠 쓰지 않았습니다.");
        if (blocked.Count > 0) remarks.Add(mode == "equal"
            ? $"목표 높이 {Mm(goal)} mm보다 내용이 큰 행이 있어(blockedBy) 가장 큰 최소 높이 {Mm(highest)} mm로 올렸습니다."
            : $"{string.Join(",", blocked.Select(block => block.Row))}행은 내용이 {Mm(goal)} mm보다 커서 내용 최소 높이로 두었습니다(blockedBy).");
        if (roomReason != null) remarks.Add($"쪽 안 높이를 몰라 지금 행 평균으로 맞췄습니다: {roomReason}");
        if (zero == false)
            remarks.Add($"표가 목표 {Mm(limit!.Value)} mm를 넘습니다({xmm} mm): 행 내용이 커서 더 줄일 수 없습니다.");
        if (after0 > pagesAtStart) remarks.Add($"문서가 {pagesAtStart}쪽에서 {after0}쪽이 됐습니다. fitPage:true로 쪽 안에 맞출 수 있습니다.");
        if (skipped.Count > 0) remarks.Add("skipped의 행은 그대로입니다.");
        RowHeightsResult own = new(hwpTableIndex, mode, heights, skipped,
            tableMm, xmm, pagesAtStart, after0,
            Mm(set1),
            blocked.Count > 0 ? blocked : null,
            method, string.Join(" ", remarks)) { SpreadMm = spreadMm };
        own.LimitMm = limit is int lm ? Mm(lm) : (double?)null;
        own.LimitReached = zero;
        return own;

        // Reads each target row's height through its cell block (before only on the first read)
        // and its content minimum: the height where TableResizeUp stops lowering it. With keep the
        // rows stay at that minimum, one undo unit each; otherwise the shrink is undone.
        void Read(bool keep)
        {
            using (HancomRedraw.Suspend(doc.FileName))
                foreach (var (row, list, _) in targets)
                {
                    hwp.SetPos(list, 0, 0);
                    if (!(bool)hwp.HAction.Run("TableCellBlock")) continue;
                    int height, lowest;
                    try
                    {
                        // height is the row's height before probing. lowest then follows each
                        // shrink until TableResizeUp fails or stops lowering it.
                        height = CellHeight(hwp);
                        lowest = height;
                        for (var pass = 0; pass < 400; pass++)
                        {
                            if (!(bool)hwp.HAction.Run("TableResizeUp")) break;
                            int shrunk = CellHeight(hwp);
                            if (shrunk >= lowest) break;
                            lowest = shrunk;
                        }
                    }
                    finally
                    {
                        hwp.HAction.Run("Cancel");
                    }
                    // TryAdd keeps the first reading, so the fitPage re-read, which runs after
                    // that, cannot overwrite before.
                    before.TryAdd(row, height);
                    minimum[row] = lowest;
                    now[row] = keep ? lowest : height;
                    // A row that did not shrink added no undo unit. For a row that did shrink, its
                    // unit is either counted and kept, or undone at once.
                    if (lowest == height) continue;
                    if (keep) units++;
                    else hwp.HAction.Run("Undo");
                }
        }

        // The table must keep its rows, columns and cell texts after the change.
        bool PagesMatchTemplate(HwpxLayoutModel after) => PagesMismatch(after) is null;

        string? PagesMismatch(HwpxLayoutModel after)
        {
            if (hwpTableIndex >= after.Tables.Count) return $"표 {after.Tables.Count}개";
            var changed = after.Tables[hwpTableIndex];
            if (changed.Rows != table.Rows || changed.Cols != table.Cols || changed.Cells.Count != table.Cells.Count)
                return $"{table.Rows}행 {table.Cols}열 칸 {table.Cells.Count}개 → {changed.Rows}행 {changed.Cols}열 칸 {changed.Cells.Count}개";
            var texts = changed.Cells.Select(cell => CellText(after, changed.Index, cell.Index)).ToList();
            // The counts were checked equal just above, so Zip pairs every cell.
            int differs = texts.Zip(textsBefore).Count(pair => pair.First != pair.Second);
            return differs > 0 ? $"칸 글 {differs}개가 달라짐" : null;
        }
    }

}
