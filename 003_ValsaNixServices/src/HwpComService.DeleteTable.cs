/*
 * Deletes one table from an HWP document through the shared TableLines routine. The callback
 * checks the table's first row against the caller's expected text, moves the cursor into the
 * table's first cell, and returns a DeleteCtrl action along with the first-row texts. A text
 * mismatch or a failed cursor move throws before any action is returned.
 */
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public TableLinesResult DeleteTable(HwpDocumentInfo doc, int tableIndex, string expectedText)
    {
        return TableLines(doc, $"DeleteTable(t{tableIndex})", tableIndex,
            (h, table, positions) =>
            {
                // The row-0 cells, in Index order, are both checked against expectedText and
                // returned as the readable summary of what was deleted.
                var first = table.Cells.Where(c => c.Row == 0).OrderBy(c => c.Index).ToList();
                ExpectText(first, expectedText, $"표 {tableIndex} 첫 행");
                var cell = table.Cells.OrderBy(c => c.Index).First();
                Go(h, positions[(tableIndex, cell.Index)].List);
                return (new() { "DeleteCtrl" }, "table", 0, 1, 0, 0, (List<string>?)null,
                    first.Select(c => Clip(c.Text.Replace("\n", " "))).ToList());
            }, true);
    }

    // 복합 커서 이동(SetPos)으로 지우므로 같은 칸을 같은 글자로 읽었는지 먼저 본다.
    private static void ExpectText(IEnumerable<OriginalFormCell> cells, string expectedText, string where)
    {
        var actual = string.Join(" | ", cells.Select(c => c.Text.Replace("\n", " ")));

        // Pipes are dropped after normalizing, so the " | " separators added between cells do not
        // have to appear in expectedText.
        string Loose(string s) => OriginalFormJob.Normalize(s).Replace("|", "");
        if (Loose(actual) != Loose(expectedText))
            throw new InvalidDataException($"{where}은(는) \"{Clip(actual)}\"입니다. expectedText와 다르니 get_tables로 다시 읽으세요.");
    }

    private static void Go(dynamic h, int list)
    {
        // The position is the start of the given list. SetPos is reached through dynamic, so its
        // result is cast to bool, and a false result stops the deletion.
        if (!(bool)h.SetPos(list, 0, 0))
            throw new InvalidOperationException("표의 칸으로 가지 못했습니다.");
    }
}
