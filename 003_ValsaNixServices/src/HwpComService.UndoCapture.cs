/*
 * Captures document content as HWPML2X XML so edits can be undone. Before a paragraph is deleted,
 * ReadDeletedSpan saves its XML, plus its neighbour look when the paragraph is empty.
 * UndoDeletedParagraph reinserts that XML after the preceding paragraph and removes the controls
 * the insert added. For block edits, CaptureUndoBefore records the block XML with the list's last
 * paragraph number, and CaptureUndoAfter uses the change in that number to find and fingerprint
 * the block's new end. All dynamic COM calls run inside OnDocumentKeepingCaret lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services
{
    /// <summary>
    /// 한글(HWP) COM 자동화.
    /// </summary>
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        /// <summary>지울 문단의 본문·속성을 범위 지우기 전에 읽어 둔다(지우면 COM이 가리키던 문단이 사라진다)</summary>
        public DeletedSpan? ReadDeletedSpan(HwpDocumentInfo doc, int list, int paragraph)
        {
            try
            {
                return OnDocumentKeepingCaret(doc, h =>
                {
                    string text = ParagraphText(h, list, paragraph, out int head, out int length);
                    // A look is read only when the paragraph has no text and its length is not
                    // past its head, so an empty paragraph's appearance can be restored later.
                    NeighbourLook? look = (text.Length == 0 && length <= head) ? NeighbourLook.Read(h, list, paragraph) : null;
                    bool selected;
                    // The selection starts at the end (neck) of the previous paragraph, so it
                    // includes the break. For example, deleting paragraph 3 selects from 3's
                    // predecessor at neck to paragraph 3 at length.
                    if (paragraph > 0)
                    {
                        ParagraphText(h, list, paragraph - 1, out _, out int neck);
                        ((dynamic)h).SetPos(list, paragraph - 1, neck);
                        selected = (bool)((dynamic)h).SelectText(paragraph - 1, neck, paragraph, length);
                    }
                    else
                    {
                        ((dynamic)h).SetPos(list, 0, 0);
                        // The first paragraph has no earlier break, so the selection runs from 0:0
                        // to the start of paragraph 1.
                        selected = (bool)((dynamic)h).SelectText(0, 0, 1, 0);
                    }
                    if (!selected) return null;

                    string xml;
                    try
                    {
                        // saveblock exports the current selection. The finally cancels that
                        // selection even if the export throws.
                        xml = (string)((dynamic)h).GetTextFile("HWPML2X", "saveblock") ?? "";
                    }
                    finally
                    {
                        ((dynamic)h).HAction.Run("Cancel");
                    }

                    int size = xml.Length;
                    // An empty export gives null, and so does one over MaxUndoXmlChars, so no undo
                    // record is kept.
                    if (size <= 0 || size > MaxUndoXmlChars) return null;
                    return new DeletedSpan(xml, look);
                });
            }
            catch (Exception ex) when (ex is COMException || ex is RuntimeBinderException || ex is ArgumentException || ex is InvalidOperationException)
            {
                // Only these exception types become null; any other exception propagates to the
                // caller.
                return null;
            }
        }

        /// <summary>지운 문단의 어귀는 바로 앞 문단이 된다</summary>
        public static int DeletionGuard(int paragraph) => paragraph <= 0 ? 0 : paragraph - 1;

        /// <summary>지우기 되돌리기 — 앞 문단의 다음으로 붙이고, 삽입으로 늘어난 개체를 지운다</summary>
        public (string After, string Fingerprint) UndoDeletedParagraph(HwpDocumentInfo doc, int list, int paragraph,
            DeletedSpan span, string expected)
        {
            return TraceCom($"UndoDeletedParagraph(doc={doc.DocumentId}, {list}:{paragraph})", () =>
            {
                (string After, string Fingerprint) after = OnDocumentKeepingCaret(doc, h =>
                {
                    // Guard is run on the surviving paragraph before the deleted one, with the
                    // caller's expected value, before anything is inserted.
                    int guard = DeletionGuard(paragraph);
                    Guard(h, list, guard, guard, expected);
                    int owner = Math.Max(0, paragraph - 1);
                    // Controls are counted before the insert. Owner equals guard here: paragraph 0
                    // gives 0, and paragraph 5 gives 4.
                    int before = SectionControls(h, list, owner, guard).Count;
                    if (paragraph > 0)
                    {
                        ParagraphText(h, list, paragraph - 1, out _, out int neck);
                        ((dynamic)h).SetPos(list, paragraph - 1, neck);
                    }
                    else
                    {
                        ((dynamic)h).SetPos(list, 0, 0);
                    }
                    // A zero result from SetTextFile means the fragment was not inserted.
                    if (Convert.ToInt32(((dynamic)h).SetTextFile(span.Xml, "HWPML2X", "insertfile")) == 0)
                    {
                        // 한글이 조각 삽입을 거절하면 한글 Undo로 되살리도록 안내한다
                        throw new InvalidOperationException(
                            $"지운 문단 {list}:{paragraph}을(를) 다시 넣지 못했습니다. 한글에서 Ctrl+Z로 되살리세요.");
                    }
                    // 삽입으로 늘어난 개체(표·그림·도형 등)를 그 수만큼 앞에서부터 지운다
                    var controls = SectionControls(h, list, owner, guard + 1);
                    // Only the surplus is removed. With 2 controls before and 3 after, only
                    // controls[0] is deleted. A failing delete is skipped so the loop continues.
                    for (int i = 0; i < controls.Count - before; i++)
                    {
                        try { ((dynamic)h).DeleteCtrl(controls[i]); }
                        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { }
                    }
                    (span.Look as NeighbourLook)?.Restore(h, list, paragraph);
                    // Returns the restored paragraph's text and a fingerprint covering owner
                    // through paragraph.
                    return (ParagraphText(h, list, paragraph, out _, out int length),
                        BlockFingerprint(h, list, owner, paragraph));
                });
                // Cell bindings are invalidated only after the document work succeeds, outside the
                // caret-keeping scope.
                InvalidateCellBindings(doc.Key);
                return after;
            });
        }

        /// <summary>블록 XML과 마지막 문단 번호·지문을 돌려준다. 마지막 번호가 없으면 목록의 마지막 문단까지 읽는다</summary>
        public (string Xml, int Last, string Fingerprint)? ReadUndoBlock(HwpDocumentInfo doc, int list, int first, int? last)
        {
            return OnDocumentKeepingCaret(doc, h =>
            {
                // When last is null, the block runs to the list's final paragraph, and that number
                // comes back as Last.
                int paragraphs = last ?? LastParagraph(h, list);
                var (xml, fingerprint) = BlockXmlAndFingerprint(h, list, first, paragraphs);
                return (xml, paragraphs, fingerprint);
            });
        }

        /// <summary>백업 전 — 블록 XML과 목록의 마지막 문단 번호를 찍어 둔다</summary>
        public UndoBlockBefore? CaptureUndoBefore(HwpDocumentInfo doc, int list, int first, int? last)
        {
            try
            {
                return OnDocumentKeepingCaret(doc, h =>
                {
                    // The list's last paragraph is stored apart from the block end, so
                    // CaptureUndoAfter can measure how many paragraphs the edit added or removed.
                    int listLast = LastParagraph(h, list);
                    int span = last ?? listLast;
                    var written = UndoBlockBefore(h, list, first, span);
                    // Null is returned when no XML was written or the XML exceeds MaxUndoXmlChars.
                    if (written is not { } w || w.Item1.Length > MaxUndoXmlChars) return null;
                    return new UndoBlockBefore(list, first, span, listLast, w.Item1);
                });
            }
            catch (Exception ex) when (ex is COMException || ex is RuntimeBinderException
                || ex is UndoRefusedException || ex is InvalidOperationException)
            { return null; }
        }

        /// <summary>
        /// Builds the after-state from a before-snapshot. BeforeLast keeps the original block end.
        /// </summary>
        public UndoBlockState? CaptureUndoAfter(HwpDocumentInfo doc, UndoBlockBefore before)
        {
            try
            {
                return OnDocumentKeepingCaret(doc, h =>
                {
                    // The block end shifts by the change in list length. For example, with Last 10
                    // and ListLast 20, a list that now ends at 22 gives 12.
                    int last = before.Last + LastParagraph(h, before.List) - before.ListLast;
                    // No state is made when the edit removed more paragraphs than the block held
                    // past First.
                    if (last < before.First) return null;
                    return new UndoBlockState(before.List, before.First, last, before.Xml,
                        BlockFingerprint(h, before.List, before.First, last))
                    { BeforeLast = before.Last };
                });
            }
            catch (Exception ex) when (ex is COMException || ex is RuntimeBinderException
                || ex is UndoRefusedException || ex is InvalidOperationException)
            { return null; }
        }
    }
}
