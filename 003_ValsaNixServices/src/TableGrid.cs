/*
 * Flattens a grid of spanning cells into value cells, each labelled with a row heading and a
 * column heading. Project maps which cell covers each slot, settles the header row count, then
 * walks the body rows. Lines splits each value cell into parallel text, kind and nested-table
 * lists.
 */
namespace ValsaNix.Services;

/// <summary>중앙 표 그리드를 본문용 논리 프로젝션으로 바꾸는 로직.</summary>
public static class TableGrid
{
    /// <summary>그리드를 본문용 논리 표로 변환. (머리행 수, 값 셀) 반환.</summary>
    public static (int HeaderRows, List<GridValue> Cells) Project(TableGridModel grid)
    {
        // Each slot holds the cell whose span covers it, with spans clipped to the grid. Cell, by
        // contrast, matches only anchor slots.
        var at = new GridCell?[grid.Rows, grid.Columns];
        foreach (var c in grid.Cells)
            for (int r = c.Row; r < Math.Min(grid.Rows, c.Row + c.RowSpan); r++)
                for (int k = c.Col; k < Math.Min(grid.Columns, c.Col + c.ColSpan); k++)
                    at[r, k] = c;

        GridCell? Cell(int r, int k) => grid.Cells.FirstOrDefault(c => c.Row == r && c.Col == k);
        bool FullWidth(int r) => grid.Cells.Count(c => c.Row == r) == 1
                                 && Cell(r, 0) is { } lone && lone.ColSpan >= grid.Columns;

        int h = grid.HeaderRows
                ?? (grid.Rows > 1 ? 1 : 0);
        // A top-left cell spanning rows widens an implicit header. RowSpan 3 gives h = 3 in a
        // 5-row grid, and min(3, 2) = 2 in a 3-row grid, which leaves at least one body row.
        if (grid.HeaderRows is null && Cell(0, 0) is { } first
            && first.RowSpan >= 2 && grid.Rows > 2)
            h = Math.Min(first.RowSpan, grid.Rows - 1);
        // While every header row so far is a title-only row, the next row joins the header if it
        // has two or more cells and one of them spans columns, as a grouped column heading would.
        while (h > 0 && h < grid.Rows - 1 && Enumerable.Range(0, h).All(FullWidth))
        {
            var nextPattern = grid.Cells.Where(c => c.Row == h).ToList();
            if (nextPattern == null || nextPattern.Count < 2
                || !nextPattern.Any(c => c.ColSpan > 1)) break;
            h++;
        }

        var vals = new List<GridValue>();
        for (int r = h; r < grid.Rows; r++)
        {
            var head = at[r, 0];
            string rowHead;
            int startCol;
            // A first-column cell that spans rows is a group label, so the column-1 cell joins it
            // as a sub-heading and values start after the sub-heading's span.
            if (head?.RowSpan > 1 && grid.Columns > 2)
            {
                var hSub = at[r, 1];
                rowHead = string.Join(" · ",
                    new[] { Label(head), hSub is null ? "" : Label(hSub) }
                        .Where(t => t.Length > 0));
                startCol = hSub is null ? 1 : hSub.Col + hSub.ColSpan;
            }
            else
            {
                rowHead = head is null ? "" : Label(head);
                startCol = head is null ? 0 : head.Col + head.ColSpan;
            }
            for (int k = startCol; k < grid.Columns; k++)
            {
                // Only anchored cells yield values, so a spanning cell is reported once.
                var c = Cell(r, k);
                if (c is null) continue;
                var (texts, kinds, tables) = Lines(c);
                vals.Add(new GridValue(r, k, rowHead, ColHead(k),
                    texts, kinds, tables));
            }
        }
        return (h, vals);

        // Joins the distinct labels above col, skipping title rows and cells anchored in column 0.
        // 'Q1' over columns 1–2 and 'Sales' in column 1 give 'Q1 · Sales'.
        string ColHead(int col)
        {
            var parts = new List<string>();
            for (int r = 0; r < h; r++)
            {
                if (FullWidth(r)) continue;
                var cell = at[r, col];
                if (cell is null || cell.Col == 0) continue;
                var t = Label(cell);
                if (t.Length > 0 && !parts.Contains(t)) parts.Add(t);
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>셀의 표지(단락 텍스트 합치기).</summary>
    public static string Label(GridCell cell) =>
        TableRef.CellText(cell.Paragraphs
            .Where(p => p.Kind != "table").Select(p => p.Text)
            .Where(t => t.Trim().Length > 0));

    /// <summary>
    /// Returns three lists of equal length, with one entry per line. A nested table becomes one
    /// empty-text 'table' entry that carries its token.
    /// </summary>
    private static (List<string>, List<string>, List<string?>) Lines(GridCell cell)
    {
        var texts = new List<string>();
        var kinds = new List<string>();
        var tables = new List<string?>();
        foreach (var p in cell.Paragraphs)
        {
            var k = p.Kind ?? "body";
            if (k == "table")
            {
                // 중첩 표는 대표 텍스트가 아니라 명시 토큰으로만 표현한다.
                texts.Add(""); kinds.Add("table"); tables.Add(p.Text);
                continue;
            }
            foreach (var t in p.Text.Replace("\r\n", "\n").Split('\n'))
            {
                texts.Add(t.Trim().Length == 0 ? "" : t);
                kinds.Add(k);
                tables.Add(null);
            }
        }
        // A cell with no paragraphs, or with only blank body lines, collapses to one empty body
        // line. When no nested table was seen, the table list is null.
        if (texts.All(t => t.Length == 0) && !kinds.Any(k => k != "body"))
            return (new() { "" }, new() { "body" }, null);
        return (texts, kinds, tables.Any(x => x != null) ? tables : null);
    }
}
