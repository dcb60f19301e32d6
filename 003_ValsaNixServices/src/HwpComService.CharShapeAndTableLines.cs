/*
 * Restyles text and inserts or deletes table rows and columns in an open Hancom Hangul document,
 * driving its COM object through late-bound dynamic calls. Each public method runs its work inside
 * TraceCom. SetCharShape finds the document's COM object, runs on the active document, saves the
 * user's caret, selects a paragraph range, applies the shape, cancels the selection and puts the
 * caret back. The table methods each give TableLines a lambda that checks the request against the
 * table model, moves the caret into a chosen cell, and returns the Hancom action names with the
 * expected new size and cell texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ───────────────────────────────────────────────────── table find helpers

    internal static bool TableFindFullScan { get; set; }

    internal static string? LastTableFindPath { get; private set; }

    /// <summary>
    /// Joins every paragraph of the list, each followed by '\n', and looks for find in the joined
    /// text ignoring case, so a match that runs across two paragraphs is found only if find
    /// contains that newline.
    /// </summary>
    private static bool ListHolds(object hwp, int list, string find)
    {
        try
        {
            var last = LastParagraph(hwp, list);
            var all = new StringBuilder();
            for (int p = 0; p <= last; p++)
            {
                all.Append(ParagraphText(hwp, list, p, out _, out _)).Append('\n');
            }
            // Any COM or binding failure answers true, so a list is never dropped from the search
            // just because it could not be read.
            return all.ToString().Contains(find, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Whether the list holds the text is unknown; keep the table so it is checked one by one.
            return true;
        }
    }

    /// <summary>
    /// Replaces `find` with `replace` and applies `shape` to the inserted text.
    /// </summary>
    public StyledReplaceResult ReplaceStyled(
        HwpDocumentInfo doc, string find, string replace, CharShapeRequest shape,
        int? tableIndex, int? cellIndex, int maxMatches, bool hangingIndent = false,
        int? scopeList = null, int? scopeParagraph = null, bool answerStyle = true)
    {
        // A surrogate half is one part of a UTF-16 pair, so this rejects any character outside the
        // Basic Multilingual Plane, such as most emoji.
        if (replace is not null && replace.Any(char.IsSurrogate))
            throw new ArgumentException("replace has characters Hancom COM cannot insert");

        // Special spaces (U+2007·U+00A0) are split off from replace and inserted separately.
        var specials = new List<(int pos, string ch)>();
        // Each special space is kept with its position, so it can be inserted separately after the
        // rest of replace has gone in.
        if (HasSpecialSpaces(replace))
        {
            if (replace!.IndexOfAny(['\n', '\r']) >= 0)
                throw new ArgumentException("고정폭·묶음 빈칸(U+2007·U+00A0)은 줄바꿈 없는 replace에만 됩니다.");
            (replace, specials) = SplitSpecialSpaces(replace);
        }
        // No special spaces have been inserted yet; the count starts at zero and is handed on to
        // the core method.
        int specialSpaces = 0;

        // CRLF and lone CR both become LF before splitting, so "a\r\nb\rc" gives three lines; a
        // null replace leaves replaceLines null.
        var replaceLines = replace?.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return TraceCom($"ReplaceStyled(doc={doc.DocumentId}, find={find.Length}ch, t{tableIndex}:c{cellIndex})",
            () => ReplaceStyledCore(doc, find, replace, replaceLines, specials, specialSpaces, shape,
                tableIndex, cellIndex, maxMatches, hangingIndent, scopeList, scopeParagraph, answerStyle));
    }

    /// <summary>
    /// Applies a character shape to a paragraph range, then restores the caret.
    /// </summary>
    public CharShapeResult SetCharShape(HwpDocumentInfo doc, int list, int paragraph, int? toParagraph,
        int? start, int? end, CharShapeRequest shape, string? expectedText, bool toListEnd = false)
    {
        return TraceCom($"SetCharShape(doc={doc.DocumentId}, {list}:{paragraph}-{(toListEnd ? "end" : (object?)toParagraph)})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object h = hwp.hwp.hwp;

                // Save the user's caret.
                ((dynamic)h).GetPos(out int callLst, out int callPara, out int callPos);
                // With toListEnd the range runs to the list's last paragraph; otherwise it ends at
                // toParagraph, or at paragraph alone.
                int endTop = toListEnd ? LastParagraph(h, list) : toParagraph ?? paragraph;
                if (endTop < paragraph)
                    throw new ArgumentException("toParagraph는 paragraph 이상입니다.");
                // At most 80 paragraphs per call: paragraph 10 with toParagraph 89 spans 79 and
                // passes, but 90 spans 80 and throws.
                if (endTop - paragraph >= 80)
                    throw new ArgumentException($"한 번에 {80}문단까지입니다.");
                try
                {
                    string text = ParagraphText(h, list, paragraph, out int head, out _);
                    // Both texts are normalized before comparing, so only differences that
                    // Normalize keeps count as a stale read.
                    if (expectedText != null && OriginalFormJob.Normalize(text) != OriginalFormJob.Normalize(expectedText))
                        throw new InvalidDataException($"문단 {list}:{paragraph}은(는) \"{Clip(text)}\"입니다. expectedText와 다르니 다시 읽으세요.");

                    // Only the end offset of the last paragraph is needed here; it becomes the
                    // default end of the selection.
                    ParagraphText(h, list, endTop, out _, out int tail);
                    int from = start ?? head;
                    int to = end ?? tail;
                    // A single paragraph with no start or end whose head and tail offsets are
                    // equal is an empty body; it is styled at the caret with no selection made.
                    bool wholeBody = endTop == paragraph && start is null && end is null && to == from;
                    // Inside one paragraph, an end at or before the start is refused unless it is
                    // that empty-body case; for example head 0 and tail 0 pass, but start 5 with
                    // end 5 throws.
                    if (from < 0 || endTop == paragraph && to <= from && !wholeBody)
                        throw new ArgumentException("start·end 범위가 비었습니다.");

                    ((dynamic)h).SetPos(list, paragraph, from);
                    // The sheet and display page are read once the caret is at the start of the
                    // range and are returned in the result.
                    int? savedSheet = HancomPage.Sheet(h);
                    int? savedDisplay = HancomPage.Display(h);
                    if (!wholeBody && !(bool)((dynamic)h).SelectText(paragraph, from, endTop, to))
                        throw new InvalidOperationException($"문단 {list}:{paragraph}~{endTop}을(를) 고르지 못했습니다.");

                    // The shape in place before the change is read and returned, so a caller can
                    // put it back.
                    var priorShape = shape.ReadFromSelection(h);
                    try
                    {
                        // The Cancel in the finally block releases the selection even when
                        // applying the shape throws.
                        if (!shape.ApplyToSelection(h))
                            throw new InvalidOperationException("한글이 글자 모양을 바꾸지 않았습니다(CharShape).");
                    }
                    finally
                    {
                        ((dynamic)h).HAction.Run("Cancel");    // release the selection
                    }

                    // Fingerprint of the changed block for rereading.
                    string? fingerprint = null;
                    // If the fingerprint is refused, the shape change still stands and the result
                    // carries a null fingerprint.
                    try { fingerprint = BlockFingerprint(h, list, paragraph, endTop); }
                    catch (UndoRefusedException) { }
                    return new CharShapeResult(endTop - paragraph + 1, savedSheet, savedDisplay, from, to, priorShape, fingerprint);
                }
                finally
                {
                    // Runs on success and on every throw after the caret was saved, so the user's
                    // caret is put back either way.
                    LeaveCaret(h, null, (callLst, callPara, callPos));
                }
            });
        });
    }

    // ───────────────────────────────────────────────────── table edit

    /// <summary>
    /// Inserts rows above or below a row with Hancom's table insert actions.
    /// </summary>
    public TableLinesResult InsertTableRows(HwpDocumentInfo doc, int tableIndex, int row, int count, bool below)
        => TableLines(doc, $"InsertTableRows(t{tableIndex}:r{row}{(below ? "+" : "-")}{count})", tableIndex,
            (hwp, table, positions) =>
        {
            // Inserts 1 to 100 rows per call.
            if (count is < 1 or > 100)
                throw new ArgumentException("count는 1~100입니다.");
            if (row is < 0 || row >= table.Rows)
                throw new ArgumentException($"표 {tableIndex}은(는) {table.Rows}행입니다(row 0~{table.Rows - 1}).");
            // Below needs a cell whose last row is row; above needs one that starts at row. For
            // example, a cell at row 1 with RowSpan 2 ends at row 2 and serves "below row 2". The
            // smallest span, then the leftmost column, wins.
            var cell = table.Cells.Where(c => below ? c.Row + c.RowSpan - 1 == row : c.Row == row)
                .OrderBy(c => c.RowSpan).ThenBy(c => c.Col).FirstOrDefault()
                ?? throw new InvalidOperationException($"표 {tableIndex}의 {row}행 {(below ? "아래" : "위")}에서 끝나는 칸이 없습니다(합쳐진 칸 안). 다른 행을 고르세요.");
            // Put the caret in that cell; the actions work from it.
            Go(hwp, positions[(tableIndex, cell.Index)].List);
            // One insert action per new row; the expected size grows by count rows, and the
            // pre-insert cell texts are returned.
            return (Enumerable.Repeat(below ? "TableInsertLowerRow" : "TableInsertUpperRow", count).ToList(),
                "row", row, count,
                table.Rows + count, table.Cols,
                table.Cells.Select(c => c.Text).ToList(), null);
        }, false);

    public TableLinesResult InsertTableColumns(HwpDocumentInfo doc, int tableIndex, int col, int count, bool right)
        => TableLines(doc, $"InsertTableColumns(t{tableIndex}:c{col}{(right ? "+" : "-")}{count})", tableIndex,
            (hwp, table, positions) =>
        {
            // Columns are capped lower than rows, at 1 to 30 per call.
            if (count is < 1 or > 30)
                throw new ArgumentException("count는 1~30입니다.");
            if (col is < 0 || col >= table.Cols)
                throw new ArgumentException($"표 {tableIndex}은(는) {table.Cols}열입니다(col 0~{table.Cols - 1}).");
            // Picks a cell that ends at col for right or starts at col for left, preferring the
            // narrowest span, then the top row.
            var cell = table.Cells.Where(c => right ? c.Col + c.ColSpan - 1 == col : c.Col == col)
                .OrderBy(c => c.ColSpan).ThenBy(c => c.Row).FirstOrDefault()
                ?? throw new InvalidOperationException($"표 {tableIndex}의 {col}열 {(right ? "오른쪽" : "왼쪽")}에서 끝나는 칸이 없습니다(합쳐진 칸 안). 다른 열을 고르세요.");
            Go(hwp, positions[(tableIndex, cell.Index)].List);
            return (Enumerable.Repeat(right ? "TableInsertRightColumn" : "TableInsertLeftColumn", count).ToList(),
                "column", col, count,
                table.Rows, table.Cols + count,
                table.Cells.Select(c => c.Text).ToList(), null);
        }, false);

    /// <summary>
    /// Deletes columns with Hancom's TableDeleteRowColumn action, one column at a time from the right.
    /// </summary>
    public TableLinesResult DeleteTableColumns(HwpDocumentInfo doc, int tableIndex, int col, int count,
        string? expectedText)
        => TableLines(doc, $"DeleteTableColumns(t{tableIndex}:c{col}+{count})", tableIndex,
            (hwp, table, positions) =>
        {
            if (count < 1)
                throw new ArgumentException("count는 1 이상이어야 합니다.");
            // The whole range col to col+count-1 must lie inside the table; col 2 with count 3 on
            // a 4-column table throws.
            if (col is < 0 || col + count > table.Cols)
                throw new ArgumentException($"표 {tableIndex}은(는) {table.Cols}열입니다(col 0~{table.Cols - 1}).");
            // Removing every column would leave an empty table, so at least one column must stay.
            if (count >= table.Cols)
                throw new InvalidOperationException($"표 {tableIndex}의 모든 열({table.Cols}열)을 지울 수는 없습니다. 표를 지우려면 delete_table을 쓰세요.");

            // expectedText is checked against the whole column range.
            var cells = table.Cells.Where(e => e.Col >= col && e.Col < col + count).OrderBy(e => e.Index).ToList();
            // The deleted cells are taken in index order, so the text check sees them in table
            // order.
            ExpectText(cells, expectedText, $"표 {tableIndex} {col}열{(count > 1 ? $"~{col + count - 1}열" : "")}");

            var resolution = new List<string>();
            int firstList = -1;
            // Deletes from the rightmost column leftward, so each deletion leaves the columns
            // still to be deleted at their original indexes.
            for (int c = col + count - 1; c >= col; c--)
            {
                // The cell that starts in this column with the narrowest span, then the top row,
                // is the one the caret moves into before the delete.
                var start = table.Cells.Where(e => e.Col == c).OrderBy(e => e.ColSpan).ThenBy(e => e.Row).FirstOrDefault()
                    ?? throw new InvalidOperationException(
                        $"표 {tableIndex} {c}열에는 그 열에서 시작하는 칸이 없습니다(모두 왼쪽 열에서 합쳐진 칸). 합친 칸을 나누거나 왼쪽 열을 지우세요.");
                // The caret is first placed in the cell of the rightmost column, where the first
                // delete runs.
                if (firstList < 0) firstList = positions[(tableIndex, start.Index)].List;
                resolution.Add($"list:{positions[(tableIndex, start.Index)].List}");
                // Each column adds two steps: move to that cell's list, then run the delete. For
                // example, col 1 with count 2 yields steps for column 2, then column 1.
                resolution.Add("TableDeleteRowColumn:0");
            }

            Go(hwp, firstList);
            // Returns the cells outside the range as the survivors, plus the deleted cells' texts
            // with newlines made into spaces and clipped.
            return (resolution, "column", col, count,
                table.Rows, table.Cols - count,
                table.Cells.Where(e => e.Col < col || e.Col >= col + count).Select(e => e.Text).ToList(),
                cells.Select(e => Clip(e.Text.Replace("\n", " "))).ToList());
        }, true);
}
