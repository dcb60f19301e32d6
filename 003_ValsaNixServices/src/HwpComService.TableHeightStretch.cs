/*
 * Measures and adjusts table geometry in an HWP document, driven through a dynamic COM object and
 * checked against a parsed HWPX layout model. RoomOnPage reads line positions from the model to
 * find the free body height below a table. Distribute grows table rows one resize step at a time
 * through HWP actions until a height limit is reached. Both depend on CellHeight, which reads the
 * cell under the current cursor, so each SetPos must come before it. The remaining helpers count
 * lines, find lone trailing words in wrapped cells and package column-fit results in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>표 아래 첫 문단의 남은 높이.</summary>
    private (int? Height, string Error) RoomOnPage(object hwp, HwpxLayoutModel m, HwpxTable t, CellBinding binding)
    {
        // Only tables anchored in a body paragraph can be measured; a nested table has no
        // AnchorBody.
        if (t.AnchorBody is not { } anchor)
            return (null, "표가 본문 문단에 있지 않음(다른 표 안의 표)");
        // Body-level paragraphs sorted by index, so the first one past the anchor is the paragraph
        // right after the table.
        var paras = m.Paragraphs.Where(p => p.BodyIndex != null && p.TableIndex == null).OrderBy(p => p.BodyIndex).ToList();
        var next = paras.FirstOrDefault(p => p.BodyIndex > anchor);
        if (next == null)
            return (null, "표 뒤에 문단이 없어 쪽 끝을 모름 — targetHeightMm을 주세요");
        // When the next paragraph forces a page break and the table is inline as a character, the
        // scan below starts from the first body paragraph instead of after the anchor.
        var breakAfter = next.PageBreakBefore && t.TreatAsChar;
        // Falls back to the first page's size when the table's section has no page entry.
        var page = m.Pages.ElementAtOrDefault(t.Section) ?? m.Pages.FirstOrDefault();
        if (page == null)
            return (null, "쪽 크기를 모름");
        var cell0 = t.Cells.Where(c => c.Row == 0).OrderBy(c => c.Col).FirstOrDefault();
        var spilled = -1;
        // Probes the table's first cell (row 0, lowest column) only when the binding knows its
        // list; otherwise spilled stays -1, which disables the check below.
        if (cell0 != null && binding?.Positions.TryGetValue((t.Index, cell0.Index), out var pos) == true)
        {
            ((dynamic)hwp).SetPos(pos.List, 0, 0);
            spilled = CellHeight(hwp);
        }
        ((dynamic)hwp).SetPos(0, next.BodyIndex.Value, 0);
        var after = CellHeight(hwp);
        // A larger reading at the following paragraph than inside the first cell is treated as
        // that paragraph already being on a later page, unless breakAfter accounts for it.
        if (spilled > 0 && after > spilled && !breakAfter)
            return (null, $"표 뒤 문단(list 0 paragraph {next.BodyIndex})이 이미 다음 쪽에 있어 남은 높이를 모름 — 빈 문단이면 지우고 다시 부르세요(blankPagesSpill)");
        var usedOnPage = 0;
        var maxVert = -1;
        foreach (var p in paras.Where(p => breakAfter || p.BodyIndex > anchor))
            foreach (var line in p.Lines)
            {
                // Line positions restart near the top on a new page, so the first line below the
                // running maximum ends the scan; usedOnPage is the lowest line bottom before that.
                if (line.VertPos < maxVert)
                    goto done;
                maxVert = line.VertPos;
                usedOnPage = Math.Max(usedOnPage, line.VertPos + line.VertSize);
            }
        done:
        return (Math.Max(0, page.BodyHeight - usedOnPage), null);
    }

    /// <summary>
    /// 표 하나 높이를 목표 높이까지 늘린다.
    /// </summary>
    /// <returns>
    /// 행별 단계 수와 멈춘 이유.
    /// </returns>
    private static (Dictionary<int, int> Steps, string Reason) Distribute(
        object h, List<(int Row, int H, bool Header)> rows, Dictionary<int, (int Cell, int Vert, int H)> heights,
        int tableHeight, int limit, int maxPages, string reachedLimit)
    {
        var steps = rows.ToDictionary(r => r.Row, _ => 0);
        if (rows.Count == 0)
            return (steps, "늘릴 행 없음");

        var added = 0;
        bool Over() => tableHeight + added > limit;
        // One resize step on the row's cell block (TableResizeDown grows, TableResizeUp shrinks);
        // returns the change of the cell height, so a step taken back gives a negative value.
        int Height(object h, int row, bool grow)
        {
            dynamic d = h;
            // The row's H value is passed to SetPos as the list, which puts the cursor in that
            // row; a failed cell block selection counts as no growth.
            d.SetPos(rows.First(x => x.Row == row).H, 0, 0);
            if (!(bool)d.HAction.Run("TableCellBlock")) return 0;
            try
            {
                // Cancel runs in finally, so the cell block is dropped even if measuring throws.
                int was = CellHeight(h);
                d.HAction.Run(grow ? "TableResizeDown" : "TableResizeUp");
                return CellHeight(h) - was;
            }
            finally { d.HAction.Run("Cancel"); }
        }
        // Already past the limit before any step, so nothing is changed.
        if (Over())
            return (steps, "최소 높이로도 목표를 넘음");

        var stuck = new HashSet<int>();
        // Each round gives every row not yet stuck at most one step, least-grown rows first.
        // Example: tableHeight 1000, limit 1200, steps of 150: row 0 brings added to 150, row 1 to
        // 300, which is over the limit, so row 1's step is undone and the result is {0:1, 1:0}.
        for (var round = 0; round < 60; round++)
        {
            foreach (var r in rows.OrderBy(r => steps[r.Row]).ThenBy(r => r.Row).Where(r => !stuck.Contains(r.Row)).ToList())
            {
                var step = Height(h, r.Row, true);
                // A row whose resize gives no positive change is never tried again.
                if (step <= 0)
                {
                    stuck.Add(r.Row);
                    continue;
                }
                added += step;
                if (Over())
                {
                    // The page count is read before the step is undone, which tells whether the
                    // overshoot went past maxPages.
                    bool grew = Pages((dynamic)h) > maxPages;
                    added += Height(h, r.Row, false);
                    return (steps, grew ? "쪽 수가 늘어나기 직전" : reachedLimit);
                }
                steps[r.Row]++;
            }
            if (stuck.Count == rows.Count)
                return (steps, "한글이 더 늘리지 않음");
        }
        return (steps, "행마다 60단계까지");
    }

    internal static int Tall(HwpxTable t) => PageOutlineBuilder.Sizes(t.Rows, t.Cells.Select(c => (c.Row, c.RowSpan, c.Height)), t.Height, true).Sum();


    private static int CellHeight(object h)
    {
        // GetDefault fills the set from the cell at the cursor, so the result depends on the
        // preceding SetPos.
        var dlg = ((dynamic)h).CreateAction("TablePropertyDialog");
        var s = dlg.CreateSet();
        dlg.GetDefault(s);
        return Convert.ToInt32(s.Item("ShapeTableCell").Item("Height"));
    }

    /// <summary>
    /// Either side may be null; both null gives null.
    /// </summary>
    private static string Join(string a, string b) => a == null ? b : b == null ? a : a + " " + b;

    /// <summary>Lone trailing word of cells that still wrap once the table gets wider.</summary>
    public static List<LoneTail> LoneTailsOf(HwpxLayoutModel model, HwpxTable table)
    {
        var tails = new List<LoneTail>();
        foreach (var cell in table.Cells)
        {
            var paras = model.Paragraphs.Where(p => p.TableIndex == table.Index && p.CellIndex == cell.Index).ToList();
            for (int i = 0; i < paras.Count; i++)
            {
                var p = paras[i];
                if (p.Lines.Count < 2)
                    continue;
                var text = p.Text.Replace("\uFEFF", "");
                // Start of the last line, clamped to the text length; 0 means there is no tail.
                var last = System.Math.Min(p.Lines[p.Lines.Count - 1].TextPos, text.Length);
                if (last <= 0)
                    continue;
                var word = text.Substring(last).TrimEnd();
                // Example: "alpha beta" with the last line at 6 gives "beta"; text[5] is a space,
                // so inWord is false and oneWord true. The index i counts paragraphs within the
                // cell only.
                if (TableColumnFit.IsLoneTail(word, inWord: !char.IsWhiteSpace(text[last - 1]), oneWord: !word.Contains(' ')))
                    tails.Add(new LoneTail(cell.Row, cell.Col, i, word));
            }
        }
        return tails;
    }

    /// <summary>
    /// A paragraph with no lines still counts as one line.
    /// </summary>
    private static int LinesOf(HwpxLayoutModel model, HwpxTable table) =>
        model.Paragraphs.Where(p => p.TableIndex == table.Index).Sum(p => Math.Max(1, p.Lines.Count));

    private static TableColumnFitResult Result(int tableIndex, bool applied, int[] before, int[] after, bool[] kept,
        int heightBefore, int? heightAfter, int linesBefore, int? linesAfter, ColumnFitPlan plan, string note)
    {
        static double mm(int hwpUnit) => Math.Round(hwpUnit / HwpPerMm, 2);
        // A missing measured height or line count is estimated from the measured before value plus
        // the plan's change, e.g. 5000 with a plan going from 4000 to 4600 gives 5600; only
        // linesAfter decides the source label.
        return new TableColumnFitResult(
            tableIndex, applied,
            mm(before.Sum()),
            mm(after.Sum()),
            Enumerable.Range(0, before.Length).Select(i => new ColumnWidth(i, mm(before[i]), mm(after[i]), kept[i])).ToList(),
            mm(heightBefore),
            mm(heightAfter ?? heightBefore + plan.HeightAfter - plan.HeightBefore),
            linesBefore,
            linesAfter ?? linesBefore + plan.LinesAfter - plan.LinesBefore,
            linesAfter != null ? "hancom" : "estimate",
            note)
        {
            EqualGroups = plan.EqualGroups,
        };
    }
}
