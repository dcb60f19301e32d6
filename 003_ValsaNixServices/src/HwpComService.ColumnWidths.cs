/*
 * Sets the widths of chosen columns in one table of the open document, either to a fixed size in
 * millimetres or to the average of their current widths, and then verifies the edit. It binds cell
 * positions while redraw is suspended, checks the requested columns, and picks one handle cell per
 * column. MoveColumns then drags each column toward its planned width, and an optional
 * distribute-width action can follow. A fresh snapshot is compared against fingerprints taken
 * before the edit. On any mismatch every counted step is undone and the call throws; otherwise
 * per-column before and after widths are reported with notes.
 */
using System.IO;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public ColumnWidthsResult SetColumnWidths(int tableIndex, string mode, IReadOnlyList<int>? cols, double? widthMm,
        HwpDocumentInfo doc)
    {
        return WithHwpForDocument(doc, hwp => OnActiveDocument(hwp, doc.DocumentId, () => TraceMethod(nameof(SetColumnWidths), doc, () =>
        {
            dynamic com = hwp.hwp.hwp;
            // The starting caret is saved so that a rollback can put it back.
            com.GetPos(out int startList, out int startPara, out int startPos);

            CellBinding binding;
            HwpxLayoutModel model;
            using (HancomRedraw.Suspend(doc.FileName))
            {
                binding = BindForTable(hwp, com, doc, tableIndex, out model);
            }

            var table = model.Tables[tableIndex];
            if (cols != null && cols.Any(c => c < 0 || c >= table.Cols))
            {
                throw new ArgumentException($"표 {tableIndex}은(는) {table.Cols}열입니다(col 0~{table.Cols - 1}).");
            }

            // Duplicate column numbers are removed and the rest sorted; a null or empty list
            // selects every column.
            var chosen = cols is { Count: > 0 } ? cols.Distinct().Order().ToList() : Enumerable.Range(0, table.Cols).ToList();
            if (mode == "equal" && chosen.Count < 2)
            {
                throw new ArgumentException("equal에는 열이 둘 이상 필요합니다.");
            }

            var current = PageOutlineBuilder.Sizes(table.Cols,
                table.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), table.Width, false);

            var handles = new Dictionary<int, int>();
            for (int c = 0; c < table.Cols; c++)
            {
                // Each column is moved through the first cell, from the top row down, whose right
                // border is that column's right line. A column with no such cell gets no handle and
                // is reported as stuck.
                var p = table.Cells.Where(k => k.Col + k.ColSpan - 1 == c).OrderBy(k => k.Row).ThenBy(k => k.Index).FirstOrDefault();
                if (p is not null)
                {
                    handles[c] = binding.Positions[(tableIndex, p.Index)].List;
                }
            }

            var stuck = chosen.Where(c => !handles.ContainsKey(c)).ToList();
            // Fingerprints of every cell are taken before any edit, so that changes to cell text
            // or table shape can be detected afterwards.
            var before = table.Cells.Select(c => CellFingerprint(model, table.Index, c.Index)).ToList();

            // Fixed mode converts millimetres at 7200 units per 25.4 mm, so 30 mm becomes
            // round(8503.9), which is 8504. Equal mode uses the mean of the chosen columns, so
            // widths of 8000 and 9000 give 8500.
            int targetWidth = mode == "fixed"
                ? (int)Math.Round(widthMm!.Value * 7200 / 25.4)
                : (int)Math.Round(chosen.Average(c => (double)current[c]));

            // The plan is built on a copy because current must still hold the original widths for
            // the report.
            var planned = (int[])current.Clone();
            foreach (var c in chosen)
            {
                planned[c] = targetWidth;
            }

            // The returned step count is the number of Undo actions needed to reverse the moves.
            int steps = MoveColumns(com, doc, table.Cols, handles, current, planned, out int _);
            string method = "steps";

            // The distribute action is only tried when Runs yields one group. It works on the
            // first row in which every chosen column has an unmerged 1x1 cell, and success adds
            // one more step to undo.
            if (mode == "equal" && Runs(chosen).Count() == 1)
            {
                int? row = Enumerable.Range(0, table.Rows).Cast<int?>().FirstOrDefault(r =>
                    chosen.All(c => table.Cells.Any(x => x.Row == r && x.Col == c && x.RowSpan == 1 && x.ColSpan == 1)));
                if (row.HasValue)
                {
                    int r0 = row.Value;
                    var lists = chosen.Select(c => binding.Positions[(tableIndex,
                        table.Cells.First(x => x.Row == r0 && x.Col == c && x.RowSpan == 1 && x.ColSpan == 1).Index)].List).ToList();
                    if (CellBlockAction(com, lists, "TableRightCell", "TableDistributeCellWidth"))
                    {
                        steps++;
                        method = "hancom-equal";
                    }
                }
            }

            // Cached bindings are dropped because the edits may have shifted cell positions.
            InvalidateCellBindings(doc.Key);
            com.GetPos(out int endList, out int endPara, out int endPos);

            var fresh = ReadHwpxSnapshotFile<HwpxLayoutModel>(hwp, doc.DocumentId,
                "jalvera_cols", HwpxLayoutModel.Read, "HWPX", "lock:false");
            var now = tableIndex < fresh.Tables.Count ? fresh.Tables[tableIndex] : null;
            // The result is rejected if the table is gone, its column or cell count changed, or
            // any cell fingerprint differs from the earlier ones.
            if (now is null || now.Cols != table.Cols || now.Cells.Count != table.Cells.Count
                || !now.Cells.Select(c => CellFingerprint(fresh, now.Index, c.Index)).SequenceEqual(before))
            {
                for (int i = 0; i < steps; i++)
                {
                    com.HAction.Run("Undo");
                }

                InvalidateCellBindings(doc.Key);
                try
                {
                    // Restoring the caret is best effort, so the InvalidDataException below is the
                    // error that reaches the caller.
                    com.SetPos(startList, startPara, startPos);
                }
                catch
                {
                }

                throw new InvalidDataException($"표 {tableIndex}의 열 너비를 바꾼 뒤 칸 글이나 표 모양이 달라져 되돌렸습니다. 한글에서 확인하세요.");
            }

            LeaveCaret((object)com, (endList, endPara, endPos), (startList, startPara, startPos));

            var after = PageOutlineBuilder.Sizes(now.Cols,
                now.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), now.Width, false);

            // A column is flagged when it was not chosen or had no handle.
            var result = Enumerable.Range(0, table.Cols)
                .Select(c => new ColumnWidth(c, Mm(current[c]), Mm(after[c]),
                    !chosen.Contains(c) || stuck.Contains(c))).ToList();

            // Spread is the gap between the largest and smallest new width among the chosen
            // columns that had handles. It is 0 when none of them did.
            double spread = chosen.Any(c => !stuck.Contains(c))
                ? Math.Round(chosen.Where(c => !stuck.Contains(c)).Max(c => (double)after[c])
                                       - chosen.Where(c => !stuck.Contains(c)).Min(c => (double)after[c]), 1)
                : 0;

            var notes = new List<string>();
            if (mode == "equal")
            {
                notes.Add(spread <= 0.1
                    ? $"{chosen.Count}개 열을 같은 너비로 맞췄습니다."
                    : $"열 너비 차이가 {spread} mm 남았습니다(Ctrl+→ 한 단계 1 mm 단위).");
            }

            if (stuck.Count > 0)
            {
                notes.Add($"{String.Join(",", stuck)}열은 오른쪽 선에서 끝나는 칸이 없어(모든 행이 그 선을 넘어 합쳐짐) 그대로 두었습니다.");
            }

            // 300 units is about 1.06 mm at 7200 units per 25.4 mm, so smaller changes in total
            // width go unreported.
            if (Math.Abs(after.Sum() - current.Sum()) > 300)
            {
                notes.Add($"표 너비가 {Mm(current.Sum())} → {Mm(after.Sum())} mm로 바뀌었습니다.");
            }

            return new ColumnWidthsResult(tableIndex, mode, result, Mm(current.Sum()), Mm(after.Sum()),
                Mm(Tall(table)), Mm(Tall(now)), method, String.Join(" ", notes));
        })));
    }
}
