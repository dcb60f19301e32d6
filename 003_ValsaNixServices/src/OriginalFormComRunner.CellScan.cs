/*
 * Scans list positions of a document upward from 1, keeps each position that lands inside a table
 * cell of a known table, and returns its position, owning table anchor, 0-based row and column,
 * and optionally its text. The anchor is reused from the previous cell when the walk is contiguous
 * and ordered; otherwise it is looked up by moving out of the cell, or from the parent table
 * control when one paragraph holds several tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    // Row / Col 是 0-based。
    internal static List<(Position Position, (int List, int Para, int Offset) Anchor, int Row, int Col, string? Text)> ReadAllCells(
        dynamic hwp, int expectedCells, List<(int List, int Para, int Offset)> tableAnchors, bool readText = true)
    {
        string cellAddr = null!;
        int secCount = 0, secNo = 0, pageNo = 0, colNo = 0, line = 0, linePos = 0;
        short overwrite = 0;
        var anchors = tableAnchors.ToHashSet();
        // 同段里经常有多个表（如左右双表、上下排列的两表），此时 MovePos 得到的段落位置
        // 分不清属于哪个表，只能改由单元格所在的父控件求锚点。
        var multi = tableAnchors.GroupBy(a => (a.List, a.Para)).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var rows = new List<(Position, (int, int, int), int, int, string?)>();
        (int Pos, (int List, int Para, int Offset) Anchor, int Row, int Col)? lastGood = null;
        int miss = 0;
        // Stops once 64 positions in a row miss and at least expectedCells rows are found.
        for (int pos = 1; miss < 64 || rows.Count < expectedCells; pos++)
        {
            // Hard cap: with expectedCells 10, the scan ends after pos 1040.
            if (pos > expectedCells * 4 + 1000) break;
            HancomCancel.ThrowIfRequested();
            // A SetPos that succeeds but lands in another list also counts as a miss.
            if (!(bool)hwp.SetPos(pos, 0, 0) || GetPosition(hwp).List != pos)
            {
                miss++;
                continue;
            }
            miss = 0;

            hwp.KeyIndicator(out secCount, out secNo, out pageNo, out colNo, out line, out linePos, out overwrite, out cellAddr);
            var m = CellAddress.Match(cellAddr ?? "");
            if (!m.Success)
                continue;
            // Column letters read as base 26: "AB" gives 1*26+2 = 28, then 27 after the -1.
            int col = m.Groups[1].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
            int row = int.Parse(m.Groups[2].Value) - 1;
            (int List, int Para, int Offset) anchor;
            // Reuse needs the previous position right before this one, its anchor in list 0, and
            // this cell after it in row-major order.
            if (lastGood is { Pos: var lastPos, Anchor.List: var lastList, Row: var lastRow, Col: var lastCol } &&
                lastPos == pos - 1 && lastList == 0 && (row > lastRow || (row == lastRow && col > lastCol)))
            {
                anchor = lastGood.Value.Anchor;
            }
            else
            {
                hwp.MovePos(24, 0, 0);
                Position lastPosition = GetPosition(hwp);
                if (anchors.Contains((lastPosition.List, lastPosition.Para, lastPosition.Offset)) &&
                    !multi.Contains((lastPosition.List, lastPosition.Para)))
                {
                    anchor = (lastPosition.List, lastPosition.Para, lastPosition.Offset);
                }
                else
                {
                    // Moves back into the cell, since MovePos moved the cursor away, so ParentCtrl
                    // is this cell's table.
                    hwp.SetPos(pos, 0, 0);
                    dynamic parentCtrl = hwp.ParentCtrl;
                    if (parentCtrl == null || (string)parentCtrl.CtrlID != "tbl")
                    {
                        // Clearing lastGood stops the next cell from inheriting an anchor across
                        // an unresolved position.
                        lastGood = null;
                        continue;
                    }
                    anchor = Anchor(parentCtrl.GetAnchorPos(0));
                    if (!anchors.Contains(anchor)) { lastGood = null; continue; }
                }
            }
            hwp.SetPos(pos, 0, 0);
            rows.Add((new Position(pos, 0, 0), anchor, row, col, readText ? ReadCellText(hwp) : null));
            lastGood = (pos, anchor, row, col);
        }
        return rows;
    }
}
