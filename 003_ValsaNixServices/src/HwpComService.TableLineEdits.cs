/*
 * Applies a caller-built list of table edits to one table of an open Hancom document through COM,
 * then checks the result by rereading the saved document. TableLines binds cells and reads the
 * layout model, hands the table snapshot and cell positions to the plan delegate, runs each
 * returned call in order, and counts the calls that edit the document. If a call fails, or the
 * reread table does not match what the plan predicted, that many Undo actions are run and cell
 * bindings are invalidated before throwing. On success the caret is restored and a result with
 * sizes, table counts and widths is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 표의 DeleteCtrl(표·안쪽 표 포함) + 줄 조정. 호출은 모두 plan이 정한다.
    // deleting: 표를 통째로 지우는 중이면 "남은 칸이 몇 개냐"로 검증하지 않는다(하나도 없을 수 있다).
    private TableLinesResult TableLines(HwpDocumentInfo doc, string trace, int tableIndex,
        Func<dynamic, OriginalFormTable, Dictionary<(int, int), OriginalFormComRunner.Position>,
            (List<string> Calls, string Kind, int RemovedRows, int RemovedCols,
             int OldRows, int OldCols, List<string> CellTexts, List<string> Notes)> plan, bool deleting = false)
        => TraceCom(trace + " doc=" + doc.DocumentId, () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // Caret position before any edit; LeaveCaret later receives it together with the
                // position after the edits.
                hwp.hwp.hwp.GetPos(out int lSec0, out int lPara0, out int lPos0);
                // 저장본이 바뀌면 이전 그림과 다른 표가 될 수 있으니(실제로 그랬다) 먼저 내린다.
                HwpxLayoutModel? model = null;
                CellBinding binding;
                // Redraw is suspended only while the document is bound; the callback keeps the
                // layout model so table widths and nested tables can be measured later.
                using (HancomRedraw.Suspend(doc.FileName))
                    binding = BindCells(hwp, doc.Key, path => model = HwpxLayoutModel.Read(path), null);
                var tables = binding.Snapshot.Tables;
                // The index is checked against this freshly bound snapshot.
                if (tableIndex < 0 || tableIndex >= tables.Count)
                    throw new ArgumentException($"표 {tableIndex}이(가) 없습니다. 문서의 표는 {tables.Count}개입니다(get_tables).");
                var before = tables[tableIndex];
                // The plan sees the table as it is now and returns the calls plus the kind,
                // expected sizes and cell texts used by the checks below.
                var plan2 = plan((object)hwp.hwp.hwp, before, binding.Positions);
                // 표를 지우면 안쪽 표는 통째로 사라진다 — tables[tableIndex]는 새 문서의 **다음** 표다.
                int nested = Descendants(model.Tables, tableIndex);
                // plan이 정한 호출이 어디선가 거부되면 거기서 멈추는데, 그때까지 지운 것은 되돌려야 한다(한컴에서 Undo).
                int done = 0;
                try
                {
                    using (HancomRedraw.Suspend(doc.FileName))
                        foreach (var call in plan2.Calls)
                        {
                            // A list:N call only moves with Go and is not counted in done, so the
                            // Undo loop runs once per editing call that succeeded.
                            if (call.StartsWith("list:")) Go(hwp.hwp.hwp, int.Parse(call[5..]));
                            else
                            {
                                bool ok;
                                if (call == "DeleteCtrl")
                                {
                                    // 위치(GetPos)가 표 호출에서 어긋나면 DeleteCtrl은 도형에 닿고, 그 도형 안의 표들을 차례로 지워 문서가 크게 바뀐다(한컴 파일 49.melnotor).
                                    var ctrl = hwp.hwp.hwp.ParentCtrl;
                                    // Nothing is deleted unless the parent control's id is tbl.
                                    if (ctrl == null || (string)ctrl.CtrlID != "tbl") throw new InvalidOperationException("표를 찾지 못했습니다.");
                                    ok = hwp.hwp.hwp.DeleteCtrl(ctrl);
                                }
                                else
                                {
                                    // A call shaped Name:N creates that action with its default
                                    // parameter set and sets Type to N; any other string is run as
                                    // a plain action name.
                                    var parts = call.Split(':');
                                    if (parts.Length == 2)
                                    {
                                        var action = hwp.hwp.hwp.CreateAction(parts[0]);
                                        var set = action.CreateSet();
                                        action.GetDefault(set);
                                        set.SetItem("Type", int.Parse(parts[1]));
                                        ok = action.Execute(set);
                                    }
                                    else ok = hwp.hwp.hwp.HAction.Run(call);
                                }
                                // A false return is treated as a refusal and reaches the catch,
                                // which undoes the calls counted so far.
                                if (!ok) throw new InvalidOperationException($"한글이 {call}을(를) 하지 않았습니다.");
                                done++;
                            }
                        }
                }
                catch
                {
                    // Bindings are dropped because the cached cell positions may no longer match
                    // the document.
                    for (int i = 0; i < done; i++) hwp.hwp.hwp.HAction.Run("Undo");
                    InvalidateCellBindings(doc.Key);
                    throw;
                }
                // Cached bindings are cleared after a successful run too, so later calls rebind
                // against the changed document.
                InvalidateCellBindings(doc.Key);
                hwp.hwp.hwp.GetPos(out int lSec, out int lPara, out int lPos);
                HwpxLayoutModel? freshModel = null;
                // Rereads the document as HWPX, keeping a fresh layout model for widths and the
                // table structure for the checks.
                var after = ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_lines",
                    path => { freshModel = HwpxLayoutModel.Read(path); return new OriginalFormReader().ReadStructure(path, verify: false); },
                    "HWPX", "lock:false").Tables;
                OriginalFormTable? after0 = null;
                string? expectation;
                if (plan2.Kind == "table")
                {
                    // 지워진 자리(tableIndex+nested)에 원래 다음 표가 와 있어야 한다. 그 아래 글과 칸이 그대로인지 본다.
                    var matches = tables.Where((_, i) => i < tableIndex || i > tableIndex + nested)
                        .Select(t => string.Concat(t.Cells.Select(c => OriginalFormJob.Normalize(c.Text)))).ToList();
                    // Example: with 5 tables, tableIndex 1 and nested 2, after must hold 2 tables
                    // whose joined normalized texts equal those of old tables 0 and 4, in order.
                    expectation = after.Count != tables.Count - 1 - nested
                        ? $"표 수 {tables.Count} → {after.Count}"
                        : !matches.SequenceEqual(after.Select(t => string.Concat(t.Cells.Select(c => OriginalFormJob.Normalize(c.Text)))))
                            ? "다른 표의 글이 달라짐" : null;
                }
                else
                {
                    // For row or column edits the edited table is expected at the same index
                    // afterwards.
                    after0 = tableIndex < after.Count ? after[tableIndex] : null;
                    var removed = plan2.CellTexts.Select(OriginalFormJob.Normalize).Where(t => t.Length > 0).ToList();
                    // Checks in order: table present, size equal to the plan's OldRows by OldCols,
                    // removed a subsequence of the remaining non-empty cell texts, and unless
                    // deleting, the non-empty cell count equal to removed.Count.
                    expectation = after0 == null ? "표를 찾지 못함"
                        : after0.Rows != plan2.OldRows || after0.Cols != plan2.OldCols
                            ? $"{before.Rows}×{before.Cols} → {after0.Rows}×{after0.Cols}(예상 {plan2.OldRows}×{plan2.OldCols})"
                        // 지운 칸에 글이 있지 않았는지: 남은 칸이 원래 칸의 부분집합이어야 한다.
                        : !IsSubsequence(removed, after0.Cells.Select(c => OriginalFormJob.Normalize(c.Text)).Where(t => t.Length > 0).ToList())
                            ? "남은 칸의 글이 달라짐"
                        : !deleting && after0.Cells.Count(c => OriginalFormJob.Normalize(c.Text).Length > 0) != removed.Count
                            ? "새 칸에 글이 들어감" : null;
                }
                // Any failed check rolls back every counted call, the same way as a refused call.
                if (expectation != null)
                {
                    for (int i = 0; i < done; i++) hwp.hwp.hwp.HAction.Run("Undo");
                    InvalidateCellBindings(doc.Key);
                    throw new InvalidDataException($"표 {tableIndex}을(를) 바꿨지만 결과가 예상과 달라 되돌렸습니다({expectation}). 한글에서 확인하세요.");
                }
                // The caret is only moved once verification has passed.
                LeaveCaret(hwp.hwp.hwp, (lSec, lPara, lPos), (lSec0, lPara0, lPos0));
                // 너비가 원래 표보다 더 넓어졌는지 — 열을 넣으면 표가 ~18 mm 넓어진다. fit_table_columns로 되돌린다.
                var width0 = tableIndex < model.Tables.Count ? (double?)Mm(model.Tables[tableIndex].Width) : null;
                // width1 is read only when the edited table was found afterwards.
                var width1 = after0 == null || tableIndex >= freshModel.Tables.Count ? null : (double?)Mm(freshModel.Tables[tableIndex].Width);
                // If either width is null the lifted comparison is false and no note is made; 150
                // mm before and 152 mm after gives the note, 150.8 mm after does not.
                string? widened = plan2.Kind == "column" && !deleting && width1 > width0 + 1
                    ? "열을 넣어 표가 넓어졌습니다. fit_table_columns { widthMm }로 원래 너비에 맞출 수 있습니다." : null;
                // For a table deletion with nested tables this message replaces the widening note.
                if (plan2.Kind == "table" && nested > 0) widened = $"안쪽 표 {nested}개도 함께 지워졌습니다.";
                // Row and column counts after fall back to 0 when no table was found at the index.
                return new TableLinesResult(tableIndex, plan2.Kind, plan2.RemovedRows, plan2.RemovedCols,
                    before.Rows, after0?.Rows ?? 0, before.Cols, after0?.Cols ?? 0, tables.Count, after.Count,
                    plan2.Notes, width0, width1, widened);
            });
        });
}
