/*
 * Moves the caret of a running Hancom word processor to a place recorded in a page-layout view,
 * inside a traced COM call that holds an input lock on that process. Before anything moves, the
 * open document's path is checked against the one recorded, and the user's current caret and
 * selection are saved. Table captions, pictures and text lines each get their own selection path,
 * and any other target puts the caret at a line start after the paragraph is checked. On any
 * failure the saved caret or selection is put back. The returned note is null when the place
 * matched, or text explaining why only the line start was reached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melnotor.Automation.JalveRa;
using ValsaNix.ViewModels;
using ValsaNix.Views;
using Microsoft.Win32;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Returns null when the target was selected as recorded, or a message when the live layout
    /// differs and only the caret was placed; exceptions thrown inside the traced lambda carry a
    /// user-facing reason.
    /// </summary>
    private string? MoveCursorToLayoutLineTraced(ValsaNix.Models.HwpDocumentInfo doc, LayoutNavigationTarget target)
    {
        string? note = null;
        TraceCom("NavigateToLayout", () =>
        {
            var process = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("한글 문서가 닫혔습니다.");
            // The lock is released in the outer finally however the body exits, and the null check
            // there allows Hold to return null.
            var locked = HancomInputLock.Hold(AppProcessId(process), "layout-navigation");
            try
            {
                // A null FullName counts as an empty path, and the case-insensitive compare throws
                // if the document now has a different path.
                if (!string.Equals((FindDocument(process, doc.DocumentId) ?? throw new InvalidOperationException("문서가 닫혔습니다.")).FullName ?? "", doc.FullName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("문서 경로가 달라졌습니다. 다시 읽어 주세요.");
                Activate(process, doc.DocumentId);

                dynamic hwp = process.hwp.hwp;
                // The caret and any selection are saved before moving so the finally block can
                // restore them if a step throws.
                hwp.GetPos(out int list, out int para, out int charPos);
                bool hadSelection = (bool)hwp.GetSelectedPos(out int sl, out int sp, out int sc, out int el, out int ep, out int ec);
                // Set to true only on each successful path, so leaving it false means the finally
                // block undoes the move.
                bool restoreCaretSelection = false;
                try
                {
                    if (target.IsTableCaption)
                    {
                        SelectLayoutTableCaption(hwp, target);
                        EnsureStillActive(process, doc.DocumentId);
                        restoreCaretSelection = true;
                        return;
                    }
                    if (target.IsPicture)
                    {
                        if (!(bool)hwp.SetPos(target.List, target.Paragraph, target.Position))
                            throw new InvalidOperationException("그림 위치를 찾지 못했습니다.");

                        // CurrentPage is compared after adding one, so a CurrentPage of 4 matches
                        // a target page of 5.
                        int pageBefore = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage;
                        if (pageBefore + 1 != target.Page)
                            throw new InvalidOperationException("그림의 현재 쪽이 달라졌습니다. 다시 읽어 주세요.");

                        hwp.HAction.Run("MoveRight");
                        hwp.HAction.Run("MoveLeft");
                        hwp.SetPos(target.List, target.Paragraph, target.Position);
                        hwp.FindCtrl();
                        // If the picture control is not selected, the caret is reset, moved with
                        // MovePos and SelectCtrlReverse is run, then the check repeats and throws
                        // on a second failure.
                        if (!SelectPictureControlInternal(hwp))
                        {
                            hwp.HAction.Run("Cancel");
                            hwp.SetPos(target.List, target.Paragraph, target.Position);
                            hwp.MovePos(16, 0, 0);
                            hwp.HAction.Run("SelectCtrlReverse");
                        }
                        if (!SelectPictureControlInternal(hwp))
                            throw new InvalidOperationException("현재 그림 개체를 확인하지 못했습니다. 다시 읽어 주세요.");
                        EnsureStillActive(process, doc.DocumentId);
                        restoreCaretSelection = true;
                        return;
                    }

                    if (target.EndPosition.HasValue && target.LineText != null)
                    {
                        try
                        {
                            SelectLayoutTextLine(hwp, target);
                            EnsureStillActive(process, doc.DocumentId);
                            restoreCaretSelection = true;
                            return;
                        }
                        catch (LayoutPlaceMismatchException ex)
                        {
                            note = ex.Message;
                            hwp.HAction.Run("Cancel");
                        }
                    }

                    if (!(bool)hwp.SetPos(target.List, target.Paragraph, 0))
                        throw new InvalidOperationException("문단 위치를 찾지 못했습니다.");
                    hwp.HAction.Run("MoveParaEnd");
                    // After MoveParaEnd the caret position is the paragraph's length, so a target
                    // at 40 in a paragraph ending at 35 throws.
                    hwp.GetPos(out int plist, out int ppara, out int ppos);
                    if (plist != target.List || ppara != target.Paragraph || target.Position > ppos)
                        throw new InvalidOperationException("문단 위치가 달라졌습니다. 다시 읽어 주세요.");

                    string paragraphText = "";
                    // An empty paragraph skips selection and compares as an empty string.
                    if (ppos > 0)
                    {
                        if (!(bool)hwp.SelectText(ppara, 0, ppara, ppos))
                            throw new InvalidOperationException("문단 확인에 실패했습니다.");
                        paragraphText = OriginalFormComRunner.BlockText(hwp) ?? "";
                        hwp.HAction.Run("Cancel");
                    }
                    if (OneLine(paragraphText) != OneLine(target.ParagraphText))
                        throw new InvalidOperationException("문단 내용이 바뀌었습니다. 쪽윤곽을 다시 읽어 주세요.");

                    if (!(bool)hwp.SetPos(target.List, target.Paragraph, target.Position))
                        throw new InvalidOperationException("줄 위치를 찾지 못했습니다.");
                    int pageNow = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage;
                    int pageAfter = pageNow + 1;
                    // A page mismatch here only adds a note; the caret stays at the line start.
                    if (pageAfter != target.Page)
                        note = $"한글에서는 {pageAfter}쪽입니다(쪽윤곽 {target.Page}쪽).";
                    if (note != null)
                    {
                        note += " 한글의 지금 조판이 쪽윤곽을 읽을 때와 달라 줄 시작에 커서만 두었습니다. 쪽윤곽을 다시 읽어 주세요.";
                        ComLog.Warn($"쪽윤곽 이동: 조판 다름 — 쪽윤곽 {target.Page}쪽, 한글 {pageAfter}쪽, 자리 {target.List}:{target.Paragraph}:{target.Position}");
                    }
                    EnsureStillActive(process, doc.DocumentId);
                    restoreCaretSelection = true;
                }
                finally
                {
                    if (!restoreCaretSelection)
                    {
                        hwp.HAction.Run("Cancel");
                        // The old selection is restored only if it started and ended in the same
                        // list as the saved caret; otherwise only the caret position is restored.
                        if (hadSelection && sl == el && sl == list)
                            hwp.SelectText(sp, sc, ep, ec);
                        else
                            hwp.SetPos(list, para, charPos);
                    }
                }
            }
            finally
            {
                locked?.Dispose();
            }
        });
        return note;
    }
}
