/*
 * Reads cell text from a table and matches a form table to a table in a document, both through a
 * late-bound automation object. ReadTableCells moves rightward from cell to cell, keyed by each
 * cell's list id. BindOneTable first tries a table found at a given body paragraph, then scans the
 * control chain near an expected index, using one candidate matcher for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    internal static List<(Position Address, string Text)> ReadTableCells(dynamic hwp, dynamic tableCtrl, int limit)
    {
        EnterTable(hwp, tableCtrl);
        var cells = new List<(Position, string)>();
        var visited = new HashSet<int>();
        while (cells.Count < limit)
        {
            Position address = GetPosition(hwp);
            // List id 0 means no cell, and a list id already seen means the walk has returned to a
            // read cell, so either one ends reading.
            if (address.List == 0 || !visited.Add(address.List)) break;
            address = new Position(address.List, 0, 0);
            hwp.SetPos(address.List, 0, 0);
            cells.Add((address, string.Concat(((IEnumerable<TextPart>)ReadCell(hwp)).Select(p => p.Text))));
            hwp.SetPos(address.List, 0, 0);
            // Moves right past cells already read and stops at the first new cell or when the move
            // fails; at most limit+1 tries, so a cycle of read cells cannot loop forever.
            for (var guard = 0; guard <= limit; guard++)
            {
                hwp.HAction.Run("TableCellBlock");
                var moved = (bool)hwp.HAction.Run("TableRightCell");
                hwp.HAction.Run("Cancel");
                if (!moved || !visited.Contains(GetPosition(hwp).List)) break;
            }
        }

        return cells;
    }

    /// <summary>
    /// 양식 표와 같은 표를 훑어 List → 칸(line/pos) 대응을 만든다.
    /// </summary>
    internal static (Dictionary<int, Position> Lists, (int List, int Line, int Pos)? Head)?
        BindOneTable(dynamic hwp, OriginalFormTable table, int tableIndex,
            (int Paragraph, int Line)? bodyParagraph = null, bool walk = true)
    {
        var expected = new Dictionary<(int Row, int Col), OriginalFormCell>();
        // If two cells share a (Row, Col), the later one wins.
        foreach (var cell in table.Cells) expected[(cell.Row, cell.Col)] = cell;
        var BindMatchingTable = CreateTableCandidateMatcher((object)hwp, expected);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        object? body = bodyParagraph is { } p ? TableInBodyParagraph(hwp, p.Paragraph, p.Line) : null;
        (Dictionary<int, Position> Lists, (int List, int Line, int Pos)? Head)? bodyMatch =
            body is null ? null : BindMatchingTable(body!);
        // 문서에서 직접 잡은 표가 양식과 칸 모양이 같으면 그것을 쓴다. 양식 줄을 잘못
        // 짚었던 경우엔 모양이 다르니, 사슬을 걷는 대응으로 떨어진다.
        if (bodyMatch != null)
            return bodyMatch;
        if (bodyParagraph is { } bodyRef)
            ComLog.Info($"BindOneTable t{tableIndex}: 문단 {(bodyParagraph is { } b ? (int?)b.Paragraph : null)}에서 {(body is null ? "표를 찾지 못해" : "칸이 맞지 않아")} 컨트롤 사슬을 걷습니다({sw.ElapsedMilliseconds} ms).");

        // With walk false, only the paragraph match is tried.
        if (!walk) return null;

        // 머리 컨트롤에서 사슬을 걸으며 후보를 모은다.
        var controls = new List<dynamic>();
        // Only "tbl" controls are kept, so an index counts tables, not all controls.
        for (dynamic? c = hwp.HeadCtrl; c != null; c = c.Next)
            if ((string)c.CtrlID == "tbl") controls.Add(c);

        // 최근방 표부터(거리 차).
        foreach (var n in new[] { 0, 1, -1, 2, -2, 3, -3, 4, -4 }
                     .Select(d => tableIndex + d)
                     .Where(n => n >= 0 && n < controls.Count))
        {
            // Indices run tableIndex, +1, -1, up to ±4, skipping any out of range; for example,
            // tableIndex 0 with three tables tries 0, 1, 2.
            var result = BindMatchingTable(controls[n]);
            if (result != null)
                return result;
        }

        return null;
    }
}
