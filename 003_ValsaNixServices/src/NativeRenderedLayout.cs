/*
 * Walks a live Hancom document line by line through its automation object, recording each rendered
 * line's list, paragraph, start and end offsets, page and optional text, then groups the lines
 * into paragraphs with two layout flags. The caret is saved first and put back in a finally block,
 * so callers find it where it was even after a throw. When the limit is reached, a
 * "list:paragraph:lineStart" cursor is returned that can be split into fromList, fromParagraph and
 * fromOffset to resume.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public static class NativeRenderedLayout
{
    /// <summary>Reads the rendered line layout of a live Hancom document and restores the caret afterwards.</summary>
    public static RenderedLayoutReport Inspect(
        dynamic hwp,
        int documentId,
        int maxLines = 200,
        bool includeText = true,
        int? fromList = null,
        int? fromParagraph = null,
        int? fromOffset = null,
        bool stayInList = false)
    {
        if (maxLines is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(maxLines));
        if (fromList.HasValue != fromParagraph.HasValue)
            throw new ArgumentException("fromList and fromParagraph must be supplied together");
        if (fromOffset.HasValue && !fromList.HasValue)
            throw new ArgumentException("fromOffset requires fromList and fromParagraph");

        int listAtStart = 0, paragraphAtStart = 0, posAtStart = 0;
        hwp.GetPos(out listAtStart, out paragraphAtStart, out posAtStart);
        var timer = Stopwatch.StartNew();
        var lines = new List<RenderedLine>();
        var truncated = false;
        string? nextCursor = null;

        try
        {
            // An offset above zero puts the caret one past it, so the following MoveLineBegin
            // settles on the line holding that offset: cursor "0:12:40" gives SetPos(0, 12, 41).
            if (fromList.HasValue && fromParagraph.HasValue)
                hwp.SetPos(fromList.Value, fromParagraph.Value, fromOffset is > 0 ? fromOffset.Value + 1 : 0);
            else
                hwp.HAction.Run("MoveDocBegin");
            var seen = new HashSet<(int List, int Paragraph, int Line)>();
            // The loop runs maxLines + 1 times; the extra pass records no line and only checks
            // whether another line exists, so maxLines 200 yields at most 200 lines.
            for (var index = 0; index <= maxLines; index++)
            {
                hwp.HAction.Run("MoveLineBegin");
                int list = 0, paragraph = 0, lineStart = 0;
                hwp.GetPos(out list, out paragraph, out lineStart);
                if (stayInList && list != fromList) break;
                if (!seen.Add((list, paragraph, lineStart))) break; // live Hancom MoveDown can echo the final line

                int sectionCount = 0, sectionNumber = 0, printedPage = 0, columnNumber = 0, lineNumber = 0, position = 0;
                short overwrite = 0;
                string? controlName = null;
                hwp.KeyIndicator(out sectionCount, out sectionNumber, out printedPage, out columnNumber, out lineNumber, out position, out overwrite, out controlName);
                // The printed page from KeyIndicator is the fallback when HancomPage.Sheet returns
                // null, and it is kept separately on each line.
                int page = HancomPage.Sheet(hwp) ?? printedPage;
                hwp.HAction.Run("MoveLineEnd");
                int listAtEnd = 0, paragraphAtEnd = 0, lineEnd = 0;
                hwp.GetPos(out listAtEnd, out paragraphAtEnd, out lineEnd);
                // Throwing here still reaches the finally block, so the caret is restored.
                if (listAtEnd != list || paragraphAtEnd != paragraph || lineEnd < lineStart)
                    throw new InvalidOperationException("Hancom line end moved outside its paragraph");
                // The cursor is the start of the first line that was not recorded.
                if (index == maxLines) { truncated = true; nextCursor = $"{list}:{paragraph}:{lineStart}"; break; }

                string? text = null;
                // Empty lines and runs without text keep a null text.
                if (includeText && lineEnd > lineStart)
                {
                    hwp.SetPos(list, paragraph, lineStart);
                    if ((bool)hwp.SelectText(paragraph, lineStart, paragraph, lineEnd))
                    {
                        // Unicode export is tried first; a COM failure or an empty result falls
                        // back to plain text, and null becomes "".
                        try { text = (string)hwp.GetTextFile("UNICODE", "saveblock"); }
                        catch (COMException) { }
                        if (string.IsNullOrEmpty(text))
                            text = (string)hwp.GetTextFile("TEXT", "saveblock") ?? "";
                    }
                    // The selection is cancelled even when SelectText fails, and the caret returns
                    // to the line end so MoveDown continues from this line.
                    hwp.HAction.Run("Cancel");
                    hwp.SetPos(list, paragraph, lineEnd);
                }

                lines.Add(new RenderedLine(list, paragraph, lineStart, lineEnd, page, text, printedPage));
                // MoveDown returning false ends the walk at the last line.
                if (!(bool)hwp.HAction.Run("MoveDown")) break;
            }
        }
        finally
        {
            // Leave callers at the original caret even if inspection stopped early.
            try { hwp.HAction.Run("Cancel"); } catch { }
            hwp.SetPos(listAtStart, paragraphAtStart, posAtStart);
        }

        timer.Stop();
        var paragraphs = lines.GroupBy(line => (line.List, line.Paragraph)).Select(group =>
        {
            var sorted = group.ToArray();
            var last = sorted[^1];
            // A paragraph is complete unless the resume cursor points into it: with cursor
            // "0:12:40", paragraph (0, 12) is not.
            var terminal = !truncated || !nextCursor!.StartsWith($"{group.Key.List}:{group.Key.Paragraph}:", StringComparison.Ordinal);
            // Counts text elements, so a combining sequence counts as one character.
            var visible = new StringInfo(last.Text?.Trim() ?? "").LengthInTextElements;
            // The first flag marks a complete multi-line paragraph whose last line holds one or
            // two visible characters; the second marks one whose last line falls on a later page
            // than the line before it.
            return new RenderedParagraph(group.Key.List, group.Key.Paragraph, sorted[0].Page, last.Page,
                sorted, terminal && includeText && sorted.Length > 1 && visible is 1 or 2,
                terminal && sorted.Length > 1 && last.Page > sorted[^2].Page);
        }).ToArray();
        // Elapsed time covers the walk and the caret restore.
        return new RenderedLayoutReport(documentId, "hancom-live-com", paragraphs, lines.Count, truncated, nextCursor, timer.ElapsedMilliseconds);
    }
}
