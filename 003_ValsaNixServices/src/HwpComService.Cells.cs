using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Melnotor.Automation.JalveRa;
using Microsoft.CSharp.RuntimeBinder;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 여러 표의 칸(표·칸 순)을 한 묶음으로 쓴다. 먼저 모든 칸을 읽어 Before·Address를 적고 expectedText와 맞춰 보며,
    /// 하나라도 다르거나 찾지 못했으면(Error) 또는 dryRun이면 아무 칸도 바꾸지 않는다. 칸마다 set_cell_text처럼
    /// 쓰고(FormCellWrite) 끝에 모두 다시 읽어 확인한다. 한 칸이라도 어긋나면 이 묶음에서 쓴 칸을 되돌리고
    /// CellBatchRollbackException을 낸다(RolledBack은 원래 글로 돌아왔는지).
    /// </summary>
    public CellBatchTiming WriteCells(HwpDocumentInfo doc, IReadOnlyList<CellBatchItem> items, int? color, bool answerStyle, bool dryRun)
    {
        // The scope holds the timing, which is set on every normal return path.
        var scope = new CellBatchScope { doc = doc, items = items, color = color, answerStyle = answerStyle, dryRun = dryRun, service = this };
        return TraceCom($"WriteCells(doc={doc.DocumentId}, {items.Count}칸{(dryRun ? ", dryRun" : "")})", () => OnCells<CellBatchTiming>(doc, !dryRun, hwp =>
        {
            var clock = Stopwatch.StartNew();
            // clock measures the whole call, and step measures each phase through Lap.
            var step = Stopwatch.StartNew();
            object app = hwp.hwp.hwp;
            // 묶음의 표를 한 번 짝짓고, 짝짓지 못한 표의 칸에는 그 까닭을 적는다.
            var tables = items.Select(i => i.Table).Distinct().ToList();
            // The stored binding is reused only when every table in the batch is still bound.
            // Otherwise the tables are bound again.
            var filter = new StaleTableFilter { binding = BatchBinding(hwp, doc.Key, tables) };
            filter.stale = tables.Where(filter.IsUnbound).ToList();
            foreach (var item in items.Where(filter.IsStaleAndClean))
                item.Error = $"표 {item.Table}이(가) 없습니다(get_tables로 확인하세요).";
            long bind = Lap(step);

            var touched = new List<(CellBatchItem, int)>();
            // Items that already have an error are not read, so they get no Before or Address.
            foreach (var item in items.Where(i => i.Error == null))
            {
                var target = TargetFor(filter.binding, item);
                // A cell needs both a target in the snapshot and a recorded position, or it is
                // reported as missing.
                if (target is null || !filter.binding.Positions.TryGetValue((item.Table, item.Cell), out var position))
                {
                    item.Error = $"표 {item.Table} 칸 {item.Cell}이(가) 없습니다(get_tables로 확인하세요).";
                    continue;
                }
                item.Address = Address(target.Row, target.Col);
                if (target.Kind == "container")
                {
                    item.Error = "표나 그림을 담은 칸입니다. 그 안쪽 칸에 쓰세요.";
                    continue;
                }
                ((dynamic)app).SetPos(position.List, 0, 0);
                item.Before = CellText(app);
                // Both sides are normalized, so differences that Normalize removes do not count as
                // a mismatch.
                if (OriginalFormJob.Normalize(item.Before) != OriginalFormJob.Normalize(item.Expected))
                    item.Error = $"지금 글이 「{Clip(item.Before)}」(으)로 expectedText와 다릅니다.";
                else
                    touched.Add((item, position.List));
            }
            long check = Lap(step);
            // One error anywhere means nothing is written. The null list sends the caret back to
            // the user's position.
            if (dryRun || items.Any(i => i.Error != null))
                return (scope.timing = new CellBatchTiming(bind, check, 0, 0, 0, clock.ElapsedMilliseconds, items.Count), null);

            // 묶음 전체를 되돌리기 하나로 묶는다. 칸 모양 맞추기(answerStyle)는 칸마다 쓰는 동안 하므로 Write에 든다.
            CellBatchFailure? failure = null;
            // A host that refuses BeginAction still gets the writes, but they are not grouped into
            // one undo step.
            try { ((dynamic)app).BeginAction("SetCells"); }
            catch { }
            try
            {
                foreach (var (item, list) in touched)
                {
                    try
                    {
                        // The first failure stops the loop, so the cells after it are never
                        // written.
                        WriteBoundCell(app, doc, TargetFor(filter.binding, item), list, item.Expected, item.Text, color, answerStyle);
                        item.Written = true;
                    }
                    catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidDataException
                        or InvalidOperationException or ArgumentException)
                    {
                        item.Error = ex.Message;
                        failure = new CellBatchFailure { failed = item, h = app, scope = scope };
                        break;
                    }
                }
            }
            finally
            {
                // EndAction runs in finally, even after the loop breaks on a failure.
                try { ((dynamic)app).EndAction(); }
                catch { }
            }
            long write = Lap(step);

            // 뒤 칸을 쓰다 앞 칸이 바뀌지 않았는지 모두 다시 읽는다.
            if (failure == null)
                foreach (var (item, list) in touched)
                {
                    ((dynamic)app).SetPos(list, 0, 0);
                    // Every touched cell is checked again, because writing a later cell can change
                    // an earlier one.
                    string now = CellText(app);
                    if (OriginalFormJob.Normalize(now) == OriginalFormJob.Normalize(item.Text)) continue;
                    item.Error = $"쓴 뒤 다시 읽으니 「{Clip(now)}」입니다.";
                    failure = new CellBatchFailure { failed = item, h = app, scope = scope };
                    break;
                }
            long verify = Lap(step);

            if (failure != null)
            {
                // Only cells that were written, plus the one that failed, are checked for
                // restoration.
                var restore = new TouchedRestoreCheck { touched = touched.Where(failure.IsWrittenOrFailed).ToList(), failure = failure };
                string where = failure.failed.Address ?? $"표 {failure.failed.Table} 칸 {failure.failed.Cell}";
                try
                {
                    // 아무것도 바뀌지 않았으면 되돌리지 않는다(사용자의 앞 편집을 되돌리지 않도록).
                    if (!restore.AllRestored())
                        UndoUntil(app, restore.AllRestored, null, restore.touched.Count + 8);
                }
                catch (Exception ex) when (ex is InvalidOperationException or COMException or RuntimeBinderException)
                {
                    // RolledBack is false here, which means the document may still hold some of
                    // the written text.
                    throw new CellBatchRollbackException(
                        $"{where} 칸을 쓰지 못했고({failure.failed.Error}) 되돌려도 앞서 쓴 칸이 원래 글로 돌아오지 않았습니다.", false);
                }
                // Written is cleared only after the rollback has succeeded.
                foreach (var (item, _) in touched) item.Written = false;
                throw new CellBatchRollbackException(
                    $"{where} 칸을 쓰지 못해({failure.failed.Error}) 이 호출에서 쓴 칸을 모두 되돌렸습니다(문서는 전과 같음).", true);
            }
            scope.timing = new CellBatchTiming(bind, check, write, 0, verify, clock.ElapsedMilliseconds, items.Count);
            // The last touched cell's list is returned, so OnCells leaves the caret at the last
            // written cell.
            return (scope.timing, touched.Count > 0 ? touched[^1].Item2 : null);
        }));
    }

    /// <summary>
    /// 표 table의 startRow+i행, startCol+j열에서 시작하는 칸에 rows[i][j]를 set_cell_text처럼 쓴다(지금 글 그대로 두고
    /// 바꿈, 칸 첫 글자 모양을 이어받음). null은 건너뛰고, 병합으로 가려진 자리는 skipped, 없는 칸이나 쓰지 못한 칸은
    /// failed로 알리고 다음 칸으로 간다. 결과는 칸마다 status(written·skipped·failed)를 담는다.
    /// </summary>
    public List<object> SetTableData(HwpDocumentInfo doc, int table, JsonArray rows, int startRow, int startCol, int? color)
    {
        // The rows are checked before any COM work, so a non-array row fails with nothing changed.
        var grid = rows.Select((row, i) => (row as JsonArray ?? throw new ArgumentException($"rows[{i}]는 칸 글 배열입니다."))
            .Select(v => (string?)v).ToList()).ToList();
        return TraceCom($"SetTableData(doc={doc.DocumentId}, t{table})", () => OnCells<List<object>>(doc, true, hwp =>
        {
            object app = hwp.hwp.hwp;
            var binding = BatchBinding(hwp, doc.Key, new[] { table });
            if (!binding.Has(table))
                throw new ArgumentException($"표 {table}이(가) 없습니다(get_tables로 확인하세요).");
            var cells = binding.Snapshot.Targets.Where(t => t.TableIndex == table).ToList();
            var results = new List<object>();
            int? lastList = null;
            object Result(int r, int c, int? cell, string status, string? error = null)
                => new { row = r, col = c, cellIndex = cell, address = Address(r, c), status, error };

            try { ((dynamic)app).BeginAction("SetTableData"); }
            catch { }
            try
            {
                // Cells are written in row-major order, and rows may have different lengths.
                for (int i = 0; i < grid.Count; i++)
                for (int j = 0; j < grid[i].Count; j++)
                {
                    // A null entry is skipped and adds no result.
                    if (grid[i][j] is not { } text) continue;
                    int r = startRow + i, c = startCol + j;
                    var target = cells.FirstOrDefault(t => t.Row == r && t.Col == c);
                    if (target is null || !binding.Positions.TryGetValue((table, target.CellIndex), out var position))
                    {
                        // A position inside another cell's span counts as covered. For example, a
                        // cell at row 1 with RowSpan 2 hides row 2 at its columns.
                        results.Add(cells.Any(t => t.Row <= r && r < t.Row + t.RowSpan && t.Col <= c && c < t.Col + t.ColSpan)
                            ? Result(r, c, null, "skipped", "병합된 칸에 가려진 자리입니다.")
                            : Result(r, c, null, "failed", "그 자리에 칸이 없습니다(행이 모자라면 insert_table_row로 늘리세요)."));
                        continue;
                    }
                    try
                    {
                        ((dynamic)app).SetPos(position.List, 0, 0);
                        // The current text is passed as the expected text, so the expected-text
                        // check never rejects the existing content.
                        WriteBoundCell(app, doc, target, position.List, CellText(app), text, color, true);
                        // lastList moves only after a successful write, so the caret ends at the
                        // last cell that was written.
                        lastList = position.List;
                        results.Add(Result(r, c, target.CellIndex, "written"));
                    }
                    catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidDataException
                        or InvalidOperationException or ArgumentException)
                    {
                        // A failure is recorded and the loop goes on. Cells already written are
                        // not rolled back, unlike in WriteCells.
                        results.Add(Result(r, c, target.CellIndex, "failed", ex.Message));
                    }
                }
            }
            finally
            {
                try { ((dynamic)app).EndAction(); }
                catch { }
            }
            return (results, lastList);
        }));
    }

    /// <summary>
    /// tables가 모두 기억해 둔 칸 자리 그대로면 그 짝짓기를, 아니면 그 표들을 다시 짝지어 돌려준다.
    /// </summary>
    private CellBinding BatchBinding(JalveRa hwp, HwpDocumentKey document, IReadOnlyCollection<int> tables)
        => _cellBindings.TryGetValue(document, out var binding) && tables.All(t => StillBound(hwp, binding, t))
            ? binding
            : BindCells(hwp, document, null, tables);

    /// <summary>목록 list의 칸 target을 set_cell_text와 같이 쓰고 다시 읽어 확인한다(FormCellWrite).</summary>
    private void WriteBoundCell(object app, HwpDocumentInfo doc, OriginalFormTarget target, int list, string expected, string text,
        int? color, bool answerStyle)
    {
        ((dynamic)app).SetPos(list, 0, 0);
        // The cursor is set to the start of the cell list before WriteCell runs.
        new FormCellWrite
        {
            doc = doc, service = this, tableIndex = target.TableIndex, cellIndex = target.CellIndex, expectedText = expected,
            text = text, color = color, answerStyle = answerStyle,
        }.WriteCell(app, list, target);
    }

    /// <summary>
    /// 문서에서 칸 작업 work를 돌린다(InCell도 이것으로 돈다). write면 문서를 쓰기로 열고 작업이 준 칸(목록 번호) 끝에 커서를 두며,
    /// 아니면 쓰기 모드를 올리지 않고 읽기만 한 뒤 사용자 커서를 되돌린다.
    /// </summary>
    private T OnCells<T>(HwpDocumentInfo doc, bool write, Func<JalveRa, (T, int?)> work)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        T Run()
        {
            // The user's position is read inside Run, so on the write path it is taken after
            // OnActiveDocument starts.
            object h = hwp.hwp.hwp;
            ((dynamic)h).GetPos(out int userList, out int userPara, out int userPos);
            (int, int, int)? leaveAt = null;
            try
            {
                var (result, list) = work(hwp);
                // The caret moves to the returned list only in write mode. Otherwise leaveAt stays
                // null.
                if (write && list is { } at) leaveAt = (at, -1, -1);
                return result;
            }
            finally
            {
                LeaveCaret(h, leaveAt, (userList, userPara, userPos));
            }
        }
        // Reads skip OnActiveDocument, hold the input lock instead, and check afterwards that the
        // document is still active.
        if (write) return OnActiveDocument(hwp, doc.DocumentId, Run);
        using var input = HancomInputLock.Hold(AppProcessId(hwp), "cell");
        Activate(hwp, doc.DocumentId);
        var result = Run();
        EnsureStillActive(hwp, doc.DocumentId);
        return result;
    }
}
