/*
 * Replaces the text of one form-table cell through a dynamic Hancom COM object and checks the
 * result. It refuses the write up front if the cell is a container or no longer reads as expected.
 * It then records undo, style and mark baselines and performs the replacement inside a
 * BeginAction/EndAction pair, with optional colouring, restyling and mark clearing. Finally it
 * reads the cell back, applies indents or paragraph shapes, and undoes the write if it exceeds
 * maxLines. Results go back through instance state such as text, fixes, rejected, undo, indents
 * and shapes.
 */
using System.IO;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed partial class FormCellWrite
    {
        /// <summary>Writes one form cell's text and reads it back. Containers
        /// and cells that no longer hold the expected text are refused before
        /// anything changes.</summary>
        internal string WriteCell(dynamic hwp, int list, OriginalFormTarget target)
        {
            // Container cells are refused before any COM call changes the document.
            if (target.Kind == "container")
                throw new InvalidDataException(
                    $"t{tableIndex}:c{cellIndex} holds a table or picture; " +
                    "write into its inner cells instead");
            string before = CellText(hwp);
            // Both sides pass through Normalize. A mismatch means the cell changed since it was
            // read, and nothing has been edited yet.
            if (OriginalFormJob.Normalize(before) != OriginalFormJob.Normalize(expectedText))
                throw new InvalidDataException(
                    $"t{tableIndex}:c{cellIndex} reads " +
                    $"\"{Clip(before)}\", not expectedText; read it again with " +
                    "get_cell_lines");
            // Normalise once, up front, so every use below agrees.
            text = text.Replace("\r\n", "\n");
            // Any surrogate char, such as half of an emoji pair, rejects the whole text before
            // undo state is captured.
            if (text.Any(char.IsSurrogate))
                throw new ArgumentException(
                    "text has characters Hancom COM cannot insert");
            // The baseline is taken before any edit; the undo block recorded at the end is built
            // from it.
            undoBefore = UndoBlockBefore(hwp, list, 0, null);
            // Restyling needs answerStyle, no explicit colour and non-empty text. When a colour is
            // given, originalStyles and originalLook both stay null.
            bool restyle = answerStyle && color is null && text.Length > 0;
            List<StyledParagraph>? originalStyles = restyle
                ? ReadCellStyles(hwp, list) : null;
            // The look comes from the cell's own runs first and falls back to a neighbouring cell
            // when AnswerLook returns null.
            StyledRun? originalLook = restyle
                ? (FormTextStyle.AnswerLook(
                        originalStyles ?? new List<StyledParagraph>())
                    ?? service.NeighbourAnswerLook(
                        hwp, doc, tableIndex, cellIndex))
                : null;
            (int?, int?) marksBefore = text.Length > 0
                && OriginalFormJob.Normalize(before) != ""
                ? ListMarks(hwp, list)
                : ((int?)0, (int?)0);
            hwp.SetPos(list, 0, 0);
            // A failed BeginAction is ignored, so the edit still runs, just ungrouped.
            try { hwp.BeginAction("SetCellText"); }
            catch { }
            try
            {
                // The position is set again after BeginAction so the selection below starts at the
                // list head.
                hwp.SetPos(list, 0, 0);
                // Select the old content; Delete clears it, InsertText
                // replaces it.
                if (OriginalFormJob.Normalize(before) != ""
                    || LastParagraph(hwp, list) > 0)
                {
                    // The list is selected only when it has content or more than one paragraph. An
                    // empty single paragraph has nothing to replace.
                    hwp.HAction.Run("MoveListBegin");
                    hwp.HAction.Run("MoveSelListEnd");
                    if (text.Length == 0)
                    {
                        // Empty text clears the selection with Delete. Non-empty text overwrites
                        // it through InsertText instead.
                        if (!(bool)hwp.HAction.Run("Delete"))
                            throw new InvalidOperationException("Delete failed");
                    }
                }
                if (text.Length > 0)
                {
                    // Internal text uses "\n" and the COM insert gets "\r\n", so "a\nb" is
                    // inserted as "a\r\nb".
                    OriginalFormComRunner.InsertText(
                        hwp, text.Replace("\n", "\r\n"));
                    if (color is { } marker)
                    {
                        // Select from the list start to the caret, which is
                        // exactly the inserted text.
                        hwp.GetPos(out int caretList, out int caretPara,
                            out int caretPos);
                        // The caret must still be in the same list. Otherwise the range from 0,0
                        // would not be the inserted text.
                        if (caretList != list
                            || !(bool)hwp.SelectText(0, 0,
                                caretPara, caretPos))
                            throw new InvalidDataException(
                                "Could not select the written text");
                        OriginalFormComRunner.SetColor(hwp, marker);
                        // Cancel drops the selection so later actions do not act on it.
                        hwp.HAction.Run("Cancel");
                    }
                    if (restyle)
                    {
                        // Match the original answer's look; without the
                        // original runs the styling is reported as not
                        // verified.
                        if (originalStyles is null)
                            fixes = new List<StyleFix>
                            {
                                new StyleFix(0, 0, 0, "read", "", "")
                                {
                                    // This single placeholder fix marks the styling as unchecked
                                    // instead of leaving fixes stale.
                                    Reason = "original runs unavailable; automatic styling not verified"
                                }
                            };
                        else
                            fixes = AnswerStyle(hwp, list,
                                originalStyles,
                                originalLook, 0);
                    }
                    // Clear marks the insert left behind, unless the list
                    // has none or the original carried them.
                    (int?, int?) marksAfter = ListMarks(hwp, list);
                    // A mark is left alone (null) when the cell now has none or the original
                    // carried it; otherwise false clears it. For example, marksBefore (0,0) and
                    // marksAfter (1,0) give firstMark false and secondMark null.
                    bool? firstMark = marksAfter.Item1 == 0
                        || marksBefore.Item1 == 1 ? null : false;
                    bool? secondMark = marksAfter.Item2 == 0
                        || marksBefore.Item2 == 1 ? null : false;
                    var shape = new CharShapeRequest(
                        null, null, null, null, firstMark, null, null, null,
                        null, secondMark, secondMark);
                    // When every argument is null there is nothing to apply, so no selection is
                    // made.
                    if (!shape.IsEmpty)
                    {
                        // Apply over the whole list, then drop the selection.
                        hwp.SetPos(list, 0, 0);
                        hwp.HAction.Run("MoveListBegin");
                        hwp.HAction.Run("MoveSelListEnd");
                        // Cancel runs in a finally block, so the selection is dropped even if
                        // applying the shape throws.
                        try { shape.ApplyToSelection(hwp); }
                        finally { hwp.HAction.Run("Cancel"); }
                    }
                }
            }
            finally
            {
                // EndAction always runs, and its failures are ignored.
                try { hwp.EndAction(); }
                catch { }
            }
            // Land the caret before reading back.
            hwp.SetPos(list, 0, 0);
            string after = CellText(hwp);
            // The cell is compared with the text after line-ending conversion, using the same
            // Normalize.
            if (OriginalFormJob.Normalize(after) != OriginalFormJob.Normalize(text))
                throw new InvalidDataException(
                    $"t{tableIndex}:c{cellIndex} was written but reads " +
                    $"\"{Clip(after)}\"; check it in Hancom (Ctrl+Z undoes " +
                    "it)");
            // Indents and paragraph shapes are applied only after the text itself has been
            // verified.
            if (hangingIndent && text.Length > 0)
                indents = HangingIndentList(hwp, list, null);
            if (paraShape is not null)
                shapes = ParagraphShapeRange(hwp, list,
                    0, LastParagraph(hwp, list), paraShape);
            // Refuse, don't truncate: a cell that wraps past maxLines is
            // undone and reported instead of silently altered.
            if (maxLines is { } allowed
                && CellLineCount(hwp, list) > allowed)
            {
                // Each check moves the caret home first, so CellText reads this cell while undoing
                // runs until it reads as before.
                UndoUntil(hwp, new Func<bool>(() =>
                {
                    hwp.SetPos(list, 0, 0);
                    return OriginalFormJob.Normalize(CellText(hwp))
                        == OriginalFormJob.Normalize(before);
                }), null, 8);
                // The caller sees rejected set and gets the cell's current text back instead of an
                // exception.
                rejected = true;
                hwp.SetPos(list, 0, 0);
                return CellText(hwp);
            }
            // Record the write as one undo block over the list's paragraphs.
            if (undoBefore is { } has)
            {
                // The last paragraph is read after the write, so the block covers every paragraph
                // now in the list.
                int last = LastParagraph(hwp, list);
                try
                {
                    undo = new UndoBlockState(list, 0, last, has.Item1,
                        BlockFingerprint(hwp, list, 0, last))
                    { BeforeLast = has.Item2 };
                }
                catch (UndoRefusedException) { }
                hwp.SetPos(list, 0, 0);
            }
            // This returns the text read back before indents or shapes were applied.
            return after;
        }
    }
}
