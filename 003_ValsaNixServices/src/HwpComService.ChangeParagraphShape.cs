/*
 * Applies a style to the paragraphs picked by a scope in an open Hangul document and returns one
 * change record per paragraph. It reads the document's style sheet, finds the automation object
 * for the document, and does the work inside OnActiveDocument. Table-cell paragraphs are walked by
 * caret first, then the listed paragraphs, all inside one edit action, and the caret is handed to
 * LeaveCaret at the end.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public IReadOnlyList<ParagraphStyleChange> ChangeParagraphShape(HwpDocumentInfo document, HwpStyleInfo style, ParagraphShapeScope scope)
    {
        var styles = GetStyleSheet(document);
        var hwp = FindHwpForDocument(document.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument(hwp, document.DocumentId, () =>
        {
            var styleHwp = (object)hwp.hwp.hwp;
            int list, para, pos;
            ((dynamic)styleHwp).GetPos(out list, out para, out pos);
            var changes = new List<ParagraphStyleChange>();
            bool completed = false;
            try
            {
                var cells = ScopeCells(hwp, document, scope);
                try
                {
                    ((dynamic)styleHwp).BeginAction("Style");
                }
                catch
                {
                }
                try
                {
                    foreach (var (t, c) in cells)
                    {
                        var address = Address(t.Row, t.Col);
                        if (t.Kind == "container")
                        {
                            // Container cells get a placeholder record at paragraph 0 and are not
                            // walked.
                            changes.Add(new ParagraphStyleChange(c, 0, "container", null, null, null) { TableIndex = t.TableIndex, CellIndex = t.CellIndex, Cell = address });
                            continue;
                        }

                        // Walks paragraphs of list c from 0, stopping at 500, at the shared cap,
                        // or when positioning fails.
                        for (int p = 0; p < 500 && changes.Count < MaxShapeParagraphs; p++)
                        {
                            if (!(bool)((dynamic)styleHwp).SetPos(c, p, 0))
                            {
                                break;
                            }
                            ((dynamic)styleHwp).GetPos(out int gl, out int gp, out int gpos);
                            // If SetPos lands on another list or paragraph, the list has no
                            // paragraph p.
                            if (gl != c || gp != p)
                            {
                                break;
                            }
                            // Style ids are named from the sheet, with "?" when the id is absent.
                            changes.Add(StyleAt(styleHwp, c, p, style.Id, id => new ParagraphStyleRef(id, styles.FirstOrDefault(s => s.Id == id)?.Name ?? "?")) with { TableIndex = t.TableIndex, CellIndex = t.CellIndex, Cell = address });
                        }
                    }

                    foreach (var (l, p) in scope.Paragraphs)
                    {
                        if (changes.Count >= MaxShapeParagraphs)
                        {
                            break;
                        }
                        changes.Add(StyleAt(styleHwp, l, p, style.Id, id => new ParagraphStyleRef(id, styles.FirstOrDefault(s => s.Id == id)?.Name ?? "?")));
                    }
                }
                finally
                {
                    // Closes the action even when a step throws.
                    try { ((dynamic)styleHwp).EndAction(); } catch { }
                }
                // Reaching the cap, even exactly, throws after the edits are made.
                if (changes.Count >= MaxShapeParagraphs)
                {
                    throw new ArgumentException($"한 번에 {MaxShapeParagraphs}문단까지입니다. 범위를 나눠 부르세요(앞 {MaxShapeParagraphs}문단은 바뀌었습니다, Ctrl+Z로 되돌림).");
                }
                completed = true;
            }
            finally
            {
                // After success with records, LeaveCaret gets the last changed paragraph at
                // position -1; otherwise it gets null plus the saved caret.
                LeaveCaret(styleHwp, completed && changes.Count > 0 ? (changes[^1].List, changes[^1].Paragraph, -1) : null, (list, para, pos));
            }
            return changes;
        });
    }
}
