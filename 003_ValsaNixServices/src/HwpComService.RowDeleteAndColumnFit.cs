/*
 * Deletes a run of table rows in an open Hancom document through its automation object, and holds
 * the request, session and state objects used to fit table columns. DeleteRows binds the
 * document's cells, checks the table, the row range and the expected text against that snapshot,
 * and finds one caret target per row from the bottom up. It then runs the delete action once per
 * row, re-reads the document as HWPX, and undoes every completed deletion if the new table does
 * not match. ColumnFitRequest.Run checks the row-height mode, starts a clock, finds the Hancom
 * instance and runs the session's FitColumns on the active document. ColumnFitState keeps one
 * run's tables, measurements and plan, with small column and row tests over them.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using ValsaNix.Models;

namespace ValsaNix.Services;


public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed partial class RowDeleteJob
    {
        /// <summary>
        /// Returns the table and row counts before and after, the clipped texts of the deleted
        /// cells, and a note when a merged cell starting in the range reaches below it.
        /// </summary>
        internal TableRowDeleteResult DeleteRows()
        {
            dynamic a = hwp.hwp.hwp;
            // The starting caret is kept so LeaveCaret can use it after the edit.
            a.GetPos(out int num, out int num2, out int num3);
            HwpComService.CellBinding cellBinding;
            // Redraw is suspended only while the cells are bound, not during the deletions.
            using (HancomRedraw.Suspend(request.doc.FileName))
            {
                cellBinding = request.service.BindCells(hwp, request.doc.Key);
            }
            List<OriginalFormTable> tables = cellBinding.Snapshot.Tables;
            if (request.tableIndex < 0 || request.tableIndex >= tables.Count)
            {
                throw new ArgumentException($"표 {request.tableIndex}이(가) 없습니다. 문서의 표는 {tables.Count}개입니다(get_tables).");
            }
            OriginalFormTable originalFormTable = tables[request.tableIndex];
            // The block must fit inside the table: with 5 rows, row 3 and count 2 passes, but row
            // 3 and count 3 fails.
            if (request.row < 0 || request.row + request.count > originalFormTable.Rows)
            {
                throw new ArgumentException($"표 {request.tableIndex}은(는) {originalFormTable.Rows}행입니다(row 0~{originalFormTable.Rows - 1}).");
            }
            // After the range check, this only catches row 0 with a count equal to the row count.
            if (request.count >= originalFormTable.Rows)
            {
                throw new InvalidOperationException($"표 {request.tableIndex}의 모든 행({originalFormTable.Rows}행)을 지울 수는 없습니다. 한 행은 남겨야 합니다.");
            }
            // Only cells whose top row lies in the range are taken; cells merged down from above
            // are left out.
            List<OriginalFormCell> list = (from c in originalFormTable.Cells
                                           where c.Row >= request.row && c.Row < request.row + request.count
                                           orderby c.Index
                                           select c).ToList();
            string value = string.Join(" | ", (from c in list
                                               select c.Text.Replace("\n", " ")).ToList());
            // Newlines are flattened and cells joined with " | " before both sides are normalized,
            // so a mismatch means the caller's view of the rows is out of date.
            if (HwpComService.NormalizeCellText(value) != HwpComService.NormalizeCellText(request.expectedText))
            {
                throw new InvalidDataException($"표 {request.tableIndex} {request.row}행{((request.count > 1) ? $"~{request.row + request.count - 1}행" : "")}은(는) \"{HwpComService.Clip(value)}\"입니다. expectedText와 다르니 get_tables로 다시 읽으세요.");
            }
            List<int> list2 = new List<int>();
            // Walks from the last row upward, so each deletion removes a row below the rows still
            // to be visited.
            for (int num4 = request.row + request.count - 1; num4 >= request.row; num4--)
            {
                int rowIndex = num4;
                // The leftmost cell that starts in the row is the caret target; a row made only of
                // cells merged from above has no target and stops the job.
                OriginalFormCell originalFormCell = (from c in originalFormTable.Cells
                                                     where c.Row == rowIndex
                                                     orderby c.Col
                                                     select c).FirstOrDefault() ?? throw new InvalidOperationException($"표 {request.tableIndex} {rowIndex}행에는 그 행에서 시작하는 칸이 없습니다(모두 위 행에서 합쳐진 칸). 합친 칸을 나누거나 위 행을 지우세요.");
                // The bound position gives the list id that SetPos uses to put the caret at the
                // start of that cell.
                list2.Add(cellBinding.Positions[(request.tableIndex, originalFormCell.Index)].List);
            }
            // Counts the finished deletions, so a rollback undoes exactly that many steps.
            int num5 = 0;
            try
            {
                foreach (int item in list2)
                {
                    if (!(bool)a.SetPos(item, 0, 0))
                    {
                        throw new InvalidOperationException("지울 행의 칸으로 가지 못했습니다.");
                    }
                    dynamic obj2 = a.CreateAction("TableDeleteRowColumn");
                    dynamic obj3 = obj2.CreateSet();
                    obj2.GetDefault(obj3);
                    obj3.SetItem("Type", 1);
                    if (!(bool)obj2.Execute(obj3))
                    {
                        throw new InvalidOperationException("한글이 행을 지우지 않았습니다.");
                    }
                    num5++;
                }
            }
            catch
            {
                // On any failure, each finished deletion is undone, the cached bindings are
                // dropped because positions may have moved, and the error is rethrown.
                for (int num6 = 0; num6 < num5; num6++)
                {
                    a.HAction.Run("Undo");
                }
                request.service.InvalidateCellBindings(request.doc.Key);
                throw;
            }
            // Bindings are also dropped on success, since every list position after the deleted
            // rows is now stale.
            request.service.InvalidateCellBindings(request.doc.Key);
            a.GetPos(out int num7, out int num8, out int num9);
            // Re-reads the document as an HWPX snapshot, so the check uses the document's real
            // structure.
            List<OriginalFormTable> list3 = HwpComService.ReadHwpxSnapshotFile(hwp, request.doc.DocumentId, "jalvera_rows", (string path) => new OriginalFormReader().ReadStructure(path, false), "HWPX", "lock:false").Tables;
            // Texts of the cells that should survive, normalized, for an in-order check against
            // the new table's cells.
            List<string> remainingTexts = (from c in originalFormTable.Cells
                                           where c.Row < request.row || c.Row >= request.row + request.count
                                           select OriginalFormJob.Normalize(c.Text)).ToList();
            OriginalFormTable? originalFormTable2 = ((request.tableIndex < list3.Count) ? list3[request.tableIndex] : null);
            // The edit counts as good only if the table is still there, lost exactly count rows,
            // and still holds the surviving texts in order.
            if (originalFormTable2 == null || originalFormTable2.Rows != originalFormTable.Rows - request.count || !HwpComService.IsSubsequence(remainingTexts, (from c in originalFormTable2.Cells
                                                                                                                                                           select OriginalFormJob.Normalize(c.Text)).ToList()))
            {
                for (int num10 = 0; num10 < num5; num10++)
                {
                    a.HAction.Run("Undo");
                }
                throw new InvalidDataException($"표 {request.tableIndex}에서 행을 지웠지만 남은 표가 예상과 달라 되돌렸습니다" + $"({originalFormTable.Rows}행 → {originalFormTable2?.Rows.ToString() ?? "?"}행). 한글에서 확인하세요.");
            }
            HwpComService.LeaveCaret(a, (num7, num8, num9), (num, num2, num3));
            // Deleted-range cells whose span reaches past the last deleted row; any such cell
            // turns on the note in the result.
            List<OriginalFormCell> list4 = (from c in list
                                            where c.Row + c.RowSpan > request.row + request.count
                                            select c).ToList();
            return new TableRowDeleteResult(request.tableIndex, request.row, request.count, originalFormTable.Rows, originalFormTable2.Rows, tables.Count, list3.Count, (from c in list
                                                                                                                                                          select HwpComService.Clip(c.Text.Replace("\n", " "))).ToList(), (list4.Count > 0) ? "지운 행에서 시작해 아래로 합쳐진 칸은 한 행 짧아진 채 글과 함께 남았습니다." : null);
        }
    }

    /// <summary>
    /// Carries the column-fit arguments; Run passes itself to a new session as its request.
    /// </summary>
    private sealed class ColumnFitRequest
    {
        public string? rowHeights;

        public HwpDocumentInfo doc;

        public HwpComService service;

        public int tableIndex;

        public double? widthMm;

        public IReadOnlyCollection<int> keepColumns;

        public FitOptions options;

        public bool dryRun;

        public bool optimize;

        public int maxRounds;

        public double timeBudgetSec;

        internal TableColumnFitResult Run()
        {
            ColumnFitSession session = new HwpComService.ColumnFitSession();
            session.request = this;
            // Any other value, null included, is rejected before the Hancom instance is looked up.
            if (!(rowHeights is "report" or "uniform" or "shrink-only" or "keep"))
            {
                throw new ArgumentException("rowHeights는 report·uniform·shrink-only·keep 중 하나입니다.");
            }
            session.clock = Stopwatch.StartNew();
            // Fails at once when no open Hancom window holds the document's key.
            session.hwp = HwpComService.FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            // FitColumns runs through OnActiveDocument with the document id.
            return HwpComService.OnActiveDocument<TableColumnFitResult>(session.hwp, doc.DocumentId, new Func<TableColumnFitResult>(session.FitColumns));
        }
    }

    private sealed partial class ColumnFitSession
    {
        public Melnotor.Automation.JalveRa.JalveRa hwp;

        public Stopwatch clock;

        public ColumnFitRequest request;
    }

    private sealed partial class ColumnFitState
    {
        /// <summary>
        /// Collects one " name milliseconds" entry per finished stage.
        /// </summary>
        public StringBuilder stages;

        public long mark;

        /// <summary>
        /// Keyed by column index, as HasNoHandle and IsUnsettled look columns up in it.
        /// </summary>
        public Dictionary<int, int> handles;

        public HwpxTable table;

        public int[] rowLinesBefore;

        public int[] measured;

        public ColumnFitPlan plan;

        public HwpxTable now;

        public HashSet<int> equal;

        public int[] floors;

        public int[] rowLinesAfter;

        public ColumnFitSession session;

        public Func<LoneTail, HwpxCell>? nowCellAt;

        public Func<int, bool>? columnFilter;

        internal void Stage(string name)
        {
            // With mark at 120 and the clock at 450, Stage("bind") appends " bind 330" and moves
            // mark to 450.
            stages.Append($" {name} {session.clock.ElapsedMilliseconds - mark}");
            mark = session.clock.ElapsedMilliseconds;
        }

        internal bool HasNoHandle(int c)
        {
            return !handles.ContainsKey(c);
        }

        internal bool IsMoved(int c)
        {
            // True when the measured width and the planned width differ by more than 283 units.
            return Math.Abs(measured[c] - plan.After[c]) > 283;
        }

        internal HwpxCell NowCellAt(LoneTail t)
        {
            // Returns the first cell at exactly that row and column, or null if there is none.
            return now.Cells.FirstOrDefault((HwpxCell c) => c.Row == t.Row && c.Col == t.Col);
        }

        internal bool IsUnsettled(int c)
        {
            // A column is unsettled only when it is not kept, has a handle, and is not in the
            // equal set.
            if (!plan.Kept[c] && handles.ContainsKey(c))
            {
                return !equal.Contains(c);
            }
            return false;
        }

        internal bool RowHeightChanged(int r)
        {
            // Compares the row's height in the starting table with its height in the current
            // table.
            return !(HwpComService.RowHeight(table, r) == HwpComService.RowHeight(now, r));
        }

        internal RowHeightChange RowHeightChangeAt(int r)
        {
            // Both heights are turned into millimetres with Mm for the report.
            return new RowHeightChange(r, HwpComService.Mm(HwpComService.RowHeight(table, r)), HwpComService.Mm(HwpComService.RowHeight(now, r)));
        }

        internal bool IsPlannedMove(int c)
        {
            // Uses the same 283-unit limit as IsMoved.
            return Math.Abs(measured[c] - plan.After[c]) > 283;
        }
    }
}
