namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    // A table anchored on a master page is not one of the body tables the original lists.
    private static bool IsBodyAnchor(dynamic hwp, Dictionary<int, bool> masterLists, (int, int, int) anchor) =>
        !OnMasterPage(hwp, anchor, masterLists);

    // The first Hancom table, in the given order, whose cells match the original's one by one;
    // -1 when none does.
    private static int FindPairedTable(List<List<(Position Pos, int Row, int Col, string Text)>> com,
        List<int> order, List<OriginalFormCell> expected, bool verifyText) =>
        order.FirstOrDefault(k => com[k].Count == expected.Count
            && Enumerable.Range(0, expected.Count).All(i => !IsCellMismatch(com[k][i], expected[i], verifyText)), -1);

    // A cell differs when its address differs or, when text is verified, its normalized text.
    private static bool IsCellMismatch((Position Pos, int Row, int Col, string Text) own, OriginalFormCell expected, bool verifyText) =>
        own.Row != expected.Row || own.Col != expected.Col
        || verifyText && OriginalFormJob.Normalize(CellText(own)) != OriginalFormJob.Normalize(expected.Text);

    private static string CellText((Position Pos, int Row, int Col, string Text) cell) => cell.Text ?? "";
}
