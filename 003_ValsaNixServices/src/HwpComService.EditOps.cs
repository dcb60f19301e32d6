/*
 * Holds the state for one pass that shrinks table rows in an open Hancom document through COM
 * automation, then reports row heights before and after. ReadModel loads the layout model, and its
 * cell texts feed the emptiness checks and the later text comparison. ResizeRows moves the editor
 * to each target cell, shrinks it until its height stops falling, then pads it back down,
 * recording heights per source row. HasSameTexts checks that a re-read model still holds the same
 * table and texts. ToRowHeightFit turns the recorded heights into millimetre results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services
{
    public partial class HwpComService
    {
        private sealed partial class RowFitState
        {
            public HwpxLayoutModel model;

            public HwpxTable table;

            public Dictionary<int, string> textOf;

            /// <summary>
            /// Here src is the row used as the key in heights and in results, dst is the position
            /// given to SetPos, and allowDown adds a note to the result.
            /// </summary>
            public List<(int src, int dst, bool allowDown)> targets;

            public object h;

            /// <summary>
            /// Counts targets whose height changed during shrinking or padding.
            /// </summary>
            public int units;

            /// <summary>
            /// Per source row: the first starting height seen, the height after shrinking, and the
            /// final height after padding.
            /// </summary>
            public Dictionary<int, (int height, int ended, int spanned)> heights;

            public List<string> textsBefore;

            public HwpxTable now;

            public HwpxLayoutModel fresh;

            public RowFitSession session;

            public Func<HwpxCell, bool> emptyFilter;

            internal void ReadModel(string path)
            {
                model = HwpxLayoutModel.Read(path);
            }

            /// <summary>
            /// Negative rows and rows at or past table.Rows count as out of range, so both -1 and
            /// Rows return true.
            /// </summary>
            internal bool IsRowOutOfRange(int r)
            {
                if (r >= 0)
                {
                    return r >= table.Rows;
                }
                return true;
            }

            internal string ReadCellText(HwpxCell c)
            {
                return HwpComService.CellText(model, table.Index, c.Index);
            }

            internal bool IsEmptyCell(HwpxCell c)
            {
                // Whitespace-only text counts as empty. Every queried index must be a key in
                // textOf, or the indexer throws.
                return string.IsNullOrWhiteSpace(textOf[c.Index]);
            }

            internal void ResizeRows(int padding)
            {
                // Redraw stays suspended for the whole loop and resumes on dispose, even if a step
                // throws.
                using (HancomRedraw.Suspend(session.request.doc.FileName))
                {
                    foreach (var target in targets)
                    {
                        (h as dynamic).SetPos(target.dst, 0, 0);
                        // If the cell block cannot be selected, the target is skipped and nothing
                        // is recorded for it.
                        if ((bool)(h as dynamic).HAction.Run("TableCellBlock"))
                        {
                            // The finally block runs Cancel, so the cell block selection is
                            // released even when a step throws.
                            try
                            {
                                int num = (int)CellHeight(h as dynamic);
                                int num2 = num;
                                // Each round tries up to four resize-up steps and stops early when
                                // the action fails. It runs at most 200 rounds and stops once a
                                // round fails to lower the height, so 1000, 900, 900 ends at 900.
                                for (int i = 0; i < 200; i++)
                                {
                                    for (int j = 0; j < 4; j++)
                                    {
                                        if (!(bool)(h as dynamic).HAction.Run("TableResizeUp"))
                                        {
                                            break;
                                        }
                                    }
                                    int num3 = (int)CellHeight(h as dynamic);
                                    if (num3 >= num2)
                                    {
                                        break;
                                    }

                                    num2 = num3;
                                }

                                int num4 = num2;
                                // When session.request.rows holds entries, padding always runs; otherwise
                                // it only runs while the row is below its starting height.
                                bool flag = session.request.rows != null && session.request.rows.Count > 0;
                                for (int k = 0; k < padding && (flag || num2 < num); k++)
                                {
                                    (h as dynamic).HAction.Run("TableResizeDown");
                                    int num5 = (int)CellHeight(h as dynamic);
                                    // Without requested rows, a step that rises above the start is
                                    // undone. For example, starting at 1000 and shrunk to 900, a
                                    // step to 1010 is reverted and the height is read again.
                                    if (!flag && num5 > num)
                                    {
                                        (h as dynamic).HAction.Run("TableResizeUp");
                                        num2 = (int)CellHeight(h as dynamic);
                                        break;
                                    }

                                    // A step that does not raise the height ends the padding.
                                    if (num5 <= num2)
                                    {
                                        break;
                                    }

                                    num2 = num5;
                                }

                                if (num4 != num || num2 != num)
                                {
                                    units++;
                                }

                                (int, int, int) value2 = (heights.TryGetValue(target.src, out (int height, int ended, int spanned) value) ? value.height : num, num4, num2);
                                // If a src appears more than once, the starting height from its
                                // first visit is kept.
                                heights[target.src] = value2;
                            }
                            finally
                            {
                                (h as dynamic).HAction.Run("Cancel");
                            }
                        }
                    }
                }
            }

            internal bool HasSameTexts(HwpxLayoutModel m)
            {
                // Returns false when the table index is past the end or the row or cell counts
                // differ. Only then are the texts compared in cell order.
                if (session.request.tableIndex >= m.Tables.Count || m.Tables[session.request.tableIndex].Rows != table.Rows || m.Tables[session.request.tableIndex].Cells.Count != table.Cells.Count)
                {
                    return false;
                }

                return m.Tables[session.request.tableIndex].Cells.Select((HwpxCell c) => HwpComService.CellText(m, m.Tables[session.request.tableIndex].Index, c.Index)).SequenceEqual(textsBefore);
            }

            internal RowHeightFit ToRowHeightFit((int src, int dst, bool allowDown) t)
            {
                (int height, int ended, int spanned) value;
                // Without a recorded entry, the first height comes from table and the other two
                // come from now.
                return new RowHeightFit(
                    t.src,
                    HwpComService.HwpunitToMm(heights.TryGetValue(t.src, out value) ? value.height : HwpComService.RowHeight(table, t.src)),
                    HwpComService.HwpunitToMm(heights.TryGetValue(t.src, out value) ? value.spanned : HwpComService.RowHeight(now, t.src)),
                    HwpComService.HwpunitToMm(heights.TryGetValue(t.src, out value) ? value.ended : HwpComService.RowHeight(now, t.src)),
                    t.allowDown ? "아래로 합친 칸으로 줄였습니다. 같은 칸이 걸친 다른 행 높이도 바뀌었을 수 있습니다." : null);
            }

            internal (HwpxCell cell, List<HwpxLayoutParagraph> ps) WithParagraphs(HwpxCell c)
            {
                // Takes the paragraphs of fresh that belong to this cell of now, in model order.
                return (cell: c, ps: fresh.Paragraphs.Where((HwpxLayoutParagraph p) => p.TableIndex == now.Index && p.CellIndex == c.Index).ToList());
            }

            internal bool CoversFittedRow((HwpxCell c, int span) x)
            {
                if (x.span > 0)
                {
                    // A cell at Row 2 with RowSpan 3 covers rows 2, 3 and 4, so it matches any
                    // target whose src is in that range.
                    return targets.Any(((int src, int dst, bool allowDown) t) => x.c.Row <= t.src && t.src < x.c.Row + x.c.RowSpan);
                }

                return false;
            }
        }
    }
}
