/*
 * Sets the outside top and bottom margins of tables in an open Hancom document through COM.
 * SetTableOutsideMargins finds the document's window and binds table cells to caret positions
 * while redraw is suspended. For each change, it puts the caret in the table's first cell, reads
 * the margins, runs the table property action with the new values, and reads the margins again. It
 * returns the old and new margins per change and restores the caret afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Counts the tables that follow index in list order and are nested inside it at any depth,
    /// stopping at the first one whose parent is outside that group; for parents [null, 0, 1, null]
    /// and index 0 the result is 2.
    /// </summary>
    private static int Descendants(IReadOnlyList<HwpxTable> tables, int index)
    {
        HashSet<int> inside = new() { index };
        int total = 0;
        for (int i = index + 1; i < tables.Count; i++)
        {
            if (tables[i].ParentTable is not int p || !inside.Contains(p))
            {
                break;
            }
            inside.Add(i);
            total++;
        }
        return total;
    }

    public IReadOnlyList<TableMarginSet> SetTableOutsideMargins(
        HwpDocumentInfo doc,
        IReadOnlyList<(int Index, int? Top, int? Bottom)> changes) =>
        TraceCom($"SetTableOutsideMargins(doc={doc.DocumentId}, {changes.Count})", () =>
        {
            JalveRa hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // The caret is saved here so the finally block can put it back.
                hwp.hwp.hwp.GetPos(out int orgList, out int orgPara, out int orgPos);
                HwpxLayoutModel? model = null;
                CellBinding bound;
                using (HancomRedraw.Suspend(doc.FileName))
                {
                    // The model is set only inside this callback, so the model! below relies on
                    // BindCells having invoked it; each table index is bound once.
                    bound = BindCells(hwp, doc.Key, xml => model = HwpxLayoutModel.Read(xml),
                        changes.Select(c => c.Index).Distinct().ToList());
                }

                List<TableMarginSet> results = new();
                try
                {
                    foreach ((int index, int? top, int? bottom) in changes)
                    {
                        if (index < 0 || index >= model!.Tables.Count)
                        {
                            throw new ArgumentException($"표 {index}이(가) 없습니다.");
                        }
                        // The top-left cell's bound position is used to place the caret inside the
                        // target table.
                        HwpxCell? first = model.Tables[index].Cells
                            .OrderBy(c => c.Row).ThenBy(c => c.Col).FirstOrDefault();
                        if (first is null || !bound.Positions.TryGetValue((index, first.Index), out OriginalFormComRunner.Position pos))
                        {
                            throw new InvalidOperationException($"표 {index}의 칸 위치를 찾지 못했습니다.");
                        }
                        // The caret goes to the start of that cell's list so the table action and
                        // SampleMargins act on this table.
                        hwp.hwp.hwp.SetPos(pos.List, 0, 0);
                        (int oldTop, int oldBottom) = SampleMargins(hwp);
                        dynamic action = hwp.hwp.hwp.CreateAction("TablePropertyDialog");
                        dynamic set = action.CreateSet();
                        action.GetDefault(set);
                        // A null value keeps the action's default for that margin, and negative
                        // values are sent as 0.
                        if (top is { } t)
                        {
                            set.SetItem("OutsideMarginTop", Math.Max(0, t));
                        }
                        if (bottom is { } b)
                        {
                            set.SetItem("OutsideMarginBottom", Math.Max(0, b));
                        }
                        action.Execute(set);
                        // The caret is put back in the same cell so the new margins are read from
                        // this table.
                        hwp.hwp.hwp.SetPos(pos.List, 0, 0);
                        (int newTop, int newBottom) = SampleMargins(hwp);
                        results.Add(new TableMarginSet(index, oldTop, oldBottom, newTop, newBottom));
                    }
                }
                finally
                {
                    // Restore errors are swallowed so they cannot replace an exception thrown by
                    // the loop.
                    try
                    {
                        hwp.hwp.hwp.SetPos(orgList, orgPara, orgPos);
                    }
                    catch
                    {
                    }
                }

                return results;
            });
        });
}
