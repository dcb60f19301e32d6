/*
 * Works out which rows of an HWP table hold data and whether they already share one height.
 * EqualRowGroup reads a layout snapshot of the open document and keeps the data rows found by
 * DataRows that start at least one single-row cell. It returns those rows with their average
 * height in millimetres only when they differ by at most 142 units. Runs, MinimumNote and ReadRow
 * help with grouping rows, explaining merged-cell limits and reading one cell's height through the
 * live editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public RowHeightsResult SetRowHeights(HwpDocumentInfo doc, int tableIndex, IReadOnlyCollection<int> rows, string mode, double? heightMm, bool fitPage, double? targetHeightMm)
    {
        // The label carries the document, table and mode so the traced call can be told apart.
        return TraceCom($"SetRowHeights(doc={doc.DocumentId}, t{tableIndex}, {mode})",
            () => ApplyRowHeights(doc, tableIndex, rows, mode, heightMm, fitPage, targetHeightMm));
    }

    public (List<int> Rows, double HeightMm, int Pages)? EqualRowGroup(HwpDocumentInfo doc, int tableIndex)
    {
        return TraceCom<(List<int>, double, int)?>($"EqualRowGroup(doc={doc.DocumentId}, t{tableIndex})", () =>
        {
            // With no matching open editor the whole call fails, rather than returning null as it
            // does for a bad table index.
            JalveRa hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument<(List<int>, double, int)?>(hwp, doc.DocumentId, () =>
            {
                HwpxLayoutModel layout = ReadHwpxSnapshotFile<HwpxLayoutModel>(hwp, doc.DocumentId, "jalvera_rows", HwpxLayoutModel.Read, "HWPX", "lock:false");
                if (tableIndex < 0 || tableIndex >= layout.Tables.Count)
                {
                    return null;
                }

                HwpxTable table = layout.Tables[tableIndex];
                // A row whose cells all continue merges from above has no height of its own to
                // compare, so it is dropped.
                List<int> singleRows = DataRows(table)
                    .Where(r => table.Cells.Any(c => c.Row == r && c.RowSpan == 1))
                    .ToList();
                if (singleRows.Count < 2)
                {
                    return null;
                }

                List<int> heights = singleRows.Select(r => RowHeight(table, r)).ToList();
                // The spread limit is 142 units, about 0.5 mm at 7200 units per inch. For example,
                // heights 1000 and 1130 pass, but 1000 and 1150 return null.
                if (heights.Max() - heights.Min() > 142)
                {
                    return null;
                }

                // Units become millimetres as units × 25.4 / 7200, so an average of 1440 gives
                // 5.08.
                return (singleRows, Math.Round(heights.Average() * 25.4 / 7200d, 2), Pages((object)hwp.hwp.hwp));
            });
        });
    }

    internal static List<int> DataRows(HwpxTable table)
    {
        List<int> headerRows = Enumerable.Range(0, table.Rows)
            .TakeWhile(r =>
            {
                List<HwpxCell> rowCells = table.Cells.Where(c => c.Row == r).ToList();
                return rowCells != null && rowCells.Count > 0 && rowCells.All(c => c.Header);
            })
            .ToList();

        // Without flagged header rows, the tallest row span among row-0 cells sets the start. A
        // 2-row merged title makes data begin at row 2.
        int first = headerRows.Count > 0
            ? headerRows.Count
            : table.Cells.Where(c => c.Row == 0).Select(c => c.RowSpan).DefaultIfEmpty(1).Max();

        if (headerRows.Count == 0)
        {
            // Up to three more leading rows are skipped while each is at least 142 units shorter
            // than the upper median of the later rows. For example, with a median of 1000, a first
            // row of 800 is skipped but 900 is kept.
            for (int attempt = 0; attempt < 3 && table.Rows - first > 2; attempt++)
            {
                List<int> heights = Enumerable.Range(first + 1, table.Rows - first - 1)
                    .Select(r => RowHeight(table, r))
                    .Where(x => x > 0)
                    .Order()
                    .ToList();
                if (heights.Count < 2)
                {
                    break;
                }

                int median = heights[heights.Count / 2];
                int firstHeight = RowHeight(table, first);
                if (firstHeight <= 0 || firstHeight >= median - 142)
                {
                    break;
                }

                // A row that starts a vertical merge is never skipped, so the merge stays whole.
                if (table.Cells.Any(c => c.Row == first && c.RowSpan > 1))
                {
                    break;
                }

                first++;
            }
        }

        return Enumerable.Range(first, Math.Max(0, table.Rows - first)).ToList();
    }

    private static string? MinimumNote(HwpxTable table, int row)
    {
        // Collects every vertical merge covering the row, including those that begin above it.
        List<HwpxCell> spanning = table.Cells
            .Where(c => c.RowSpan > 1 && c.Row <= row && row < c.Row + c.RowSpan)
            .ToList();
        if (spanning.Count != 0)
        {
            return "세로 합친 칸 "
                + string.Join(", ", spanning.Select(c => Address(c.Row, c.Col) + ":" + Address(c.Row + c.RowSpan - 1, c.Col + c.ColSpan - 1)))
                + "이 걸쳐 있어 그 칸 글이 행마다 나뉘어 최소 높이가 다를 수 있습니다";
        }

        return null;
    }

    private static IEnumerable<List<int>> Runs(List<int> rows)
    {
        List<int> run = new List<int>();
        // Sorted input is split at each gap, so 5, 2, 3 yields 2–3 and then 5.
        foreach (int r in rows.Order())
        {
            if (run.Count > 0 && r != run[run.Count - 1] + 1)
            {
                yield return run;
                // A fresh list is started so a run already yielded is not changed afterwards.
                run = new List<int>();
            }

            run.Add(r);
        }

        if (run.Count > 0)
        {
            yield return run;
        }
    }

    private static int? ReadRow(dynamic h, int list)
    {
        h.SetPos(list, 0, 0);
        // Null means the cell block could not be selected at that list position.
        if (!(bool)h.HAction.Run("TableCellBlock"))
        {
            return null;
        }

        try
        {
            return CellHeight(h);
        }
        finally
        {
            // The block selection is cancelled even if reading the height throws.
            h.HAction.Run("Cancel");
        }
    }
}
