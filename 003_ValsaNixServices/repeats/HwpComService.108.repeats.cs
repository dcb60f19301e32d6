// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.108.cs, lines 137-322: DeleteMemoAsync: nothing calls it; delete_memo runs through DeleteMemo (HwpComService.MemoEdits) and DeleteMemoInDocument (HwpComService.DeleteMemo). It needs DoesMemoOverlap, DumpControls, HwpEditMode, OnUndo, a settable JalveRa.EditMode and a three-value DeleteMemoResult, which exist nowhere
public async Task<DeleteMemoResult> DeleteMemoAsync(HwpDocumentInfo doc, int number, string expectedText, CancellationToken ct)
    {
        // Task.Run's token can only cancel the work before it starts. Once running, the whole
        // delete, repair and check sequence finishes or fails as one unit.
        return await Task.Run(() =>
        {
            // If no open Hwp instance matches the document key, the method throws before anything
            // is read or edited.
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            // The lambda's return value becomes the task's result.
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // This memo snapshot from before the change is used three times: to pick the memo,
                // to build the expected state after the delete, and to check that a rollback
                // restored the document.
                var before = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                // Chooses the memo by its number and the text the caller expects.
                var old = MemoToChange(before, number, expectedText);
                dynamic doc2 = hwp.hwp.hwp;
                // The caret is saved here so the finally block can hand it to LeaveCaret, whatever
                // the outcome.
                int caretList = 0, caretPara = 0, caretPos = 0;
                doc2.GetPos(out caretList, out caretPara, out caretPos);
                (int list, int para, int pos)? landed = null;
                try
                {
                    (int list, int para, int pos) pos2 = MemoAt(doc2, before.Count, number, old);
                    // The position from MemoAt is kept so the caret can be put back there after
                    // each repair pass.
                    var list = pos2.list;
                    var para = pos2.para;
                    var pos = pos2.pos;
                    // MemoDelete acts at the current caret. If it refuses, landed is still null,
                    // so the outer catch runs no Undo.
                    if (!(doc2.Run("MemoDelete") is true)) throw new InvalidOperationException("한글이 메모 지우기(MemoDelete)를 거절했습니다.");
                    try
                    {
                        // Setting landed right after the delete marks that any later failure must
                        // be undone.
                        landed = (list, para, pos);
                        // Each pass either rebuilds overlapping memo boxes or takes one FileUndo
                        // step. It then checks the same list and paragraph again.
                        while (DoesMemoOverlap(doc2, list, para))
                        {
                            // Walks the chain of "%%*" controls whose two anchor positions are
                            // equal. It stops at the one already visited (known) so the walk
                            // cannot cycle.
                            dynamic moved = doc2.HeadCtrl;
                            var posAfter = 0;
                            dynamic? known = null;
                            while (moved != null && !(moved.Equals(known) is true) && moved.CtrlID == "%%*" && (int)moved.GetAnchorPos(1) == (int)moved.GetAnchorPos(0))
                            {
                                // posAfter counts the matching controls before moved, then
                                // subtracts 2 for a memoshape control or 1 otherwise. Example: two
                                // matching controls before a memoshape control gives 2 - 2 = 0.
                                posAfter = 0;
                                for (var runCtrl = doc2.HeadCtrl; runCtrl.Equals(moved) is not true; runCtrl = runCtrl.Next)
                                    if (runCtrl.CtrlID == "%%*" && (int)runCtrl.GetAnchorPos(1) == (int)runCtrl.GetAnchorPos(0))
                                        posAfter++;
                                posAfter -= moved.UserDesc?.EndsWith("]memoshape[eou]") is true ? 2 : 1;
                                known = moved;
                                moved = moved.Next;
                            }
                            // With a positive count, the control is deleted and its HwpWriteBox is
                            // moved Right and closed at its own anchor. The box is then used as
                            // moved.
                            if (posAfter > 0)
                            {
                                doc2.SetPosBySet(moved.GetAnchorPos(0));
                                moved.Reform();
                                var box = moved.GetObj("HwpWriteBox");
                                moved.Delete();
                                doc2.SetPosBySet(box.GetAnchorPos(0));
                                box.Move("Right");
                                doc2.SetPosBySet(box.GetAnchorPos(0));
                                box.Move("CloseEx");
                                moved = box;
                            }
                            else
                            {
                                // One FileUndo step is taken (UndoNumber = 1), then the overlap
                                // test runs again.
                                doc2.HAction.GetDefault("FileUndo", 0).UndoNumber = 1;
                                doc2.HAction.Execute("FileUndo", 0);
                                continue;
                            }
                            // from holds the smallest list seen. to holds the current target's
                            // list, and -1 means there is no open target.
                            dynamic? target = null;
                            var to = -1;
                            var from = int.MaxValue;
                            // Second walk over the memoshape controls up to known, pairing info
                            // memos with the boxes before them.
                            for (moved = doc2.HeadCtrl; moved != null && !(moved.Equals(known) is true); moved = moved.Next)
                            {
                                if (moved.CtrlID != "%%*" || moved.UserDesc?.EndsWith("]memoshape[eou]") is not true) continue;
                                int listNow = moved.GetAnchorPos(0).Item;
                                // For a memoshape that is not an info memo, any open target is
                                // first anchored here and closed. The caret is then stepped up to
                                // 100000 times until the inner box's anchor list equals listNow.
                                if (moved.UserDesc?.EndsWith("_InfoMemo[eou]") is not true)
                                {
                                    if (target != null)
                                    {
                                        target.AnchorPos = moved.GetAnchorPos(0);
                                        var c = target.GetObj("HwpWriteBox");
                                        doc2.MovePos(6);
                                        c.Move("CloseEx");
                                        c.Move("CloseEx");
                                        target = null;
                                        to = -1;
                                    }
                                    var inner = moved.GetObj("HwpWriteBox");
                                    for (var item = 0; item < 100000; item++)
                                    {
                                        doc2.MovePos(24);
                                        if (inner.GetAnchorPos(0).Item != listNow) continue;
                                        target = moved;
                                        from = Math.Min(from, listNow);
                                        to = listNow;
                                        break;
                                    }
                                }
                                else if (listNow == to + 1)
                                {
                                    target = null;
                                    to = -1;
                                }
                                else if (target == null)
                                {
                                    target = moved;
                                    from = Math.Min(from, listNow);
                                }
                            }
                            // A target still open after the walk is anchored at known's position.
                            if (target != null)
                            {
                                target.AnchorPos = known.GetAnchorPos(0);
                                var c = target.GetObj("HwpWriteBox");
                                doc2.MovePos(6);
                                c.Move("CloseEx");
                                c.Move("CloseEx");
                            }
                            // from below int.MaxValue means at least one run was recorded. Every
                            // memoshape at that list or later gets SetMemoShape(21) and then
                            // SetMemoShape(20).
                            if (from < int.MaxValue)
                            {
                                for (moved = doc2.HeadCtrl; moved != null && !(moved.Equals(known) is true); moved = moved.Next)
                                {
                                    if (moved.CtrlID != "%%*" || moved.UserDesc?.EndsWith("]memoshape[eou]") is not true) continue;
                                    if ((int)moved.GetAnchorPos(0).Item < from) continue;
                                    moved.SetMemoShape(21);
                                    moved.SetMemoShape(20);
                                }
                            }
                            // Returns the caret to the memo position and records it as the place
                            // to leave the caret.
                            doc2.SetPos(list, para, pos);
                            landed = (list, para, pos);
                        }
                        WriteMemoListAndLeave(doc2, null, caretList);
                    }
                    catch (Exception ex)
                    {
                        // The dump is best effort; its errors are swallowed so the original
                        // exception is kept.
                        try { DumpControls(doc2, true); } catch { }
                        // EditMode is switched to View only while OnUndo runs, and the finally
                        // block restores it.
                        var beforeText = hwp.EditMode;
                        hwp.EditMode = (int)HwpEditMode.View;
                        try
                        {
                            return OnUndo(hwp, () => throw new InvalidOperationException("메모를 지운 뒤 남아 있던 글 위치를 고치지 못했습니다. 한글에서 확인하세요.", ex));
                        }
                        finally { hwp.EditMode = beforeText; }
                    }
                    // The check: the memos afterwards must equal the earlier ones minus the
                    // deleted number, in the same order, compared by text and anchor text.
                    // Example: with memos 1, 2, 3, deleting 2 expects [(t1,a1),(t3,a3)]. A split
                    // or altered memo throws, and the outer catch rolls back.
                    var after = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                    var expected = before.Where(m => m.Number != number)
                        .Select(m => (text: m.Text, anchor: m.AnchorText)).ToList();
                    var afterKeys = after.Select(m => (m.Text, m.AnchorText));
                    if (!afterKeys.SequenceEqual(expected))
                        throw new InvalidDataException($"메모 {number}을(를) 지웠지만 한글이 본문을 토막내거나 메모를 고쳐 놓아 되돌렸습니다.");
                    // Reports the removed memo together with the memo counts before and after.
                    return new DeleteMemoResult(old, before.Count, after.Count);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Deletion may leave up to three undo entries (delete, repositioning, memo
                        // list), so three Undo calls are made once the delete has run (landed is
                        // set); a failure before it undoes nothing. The snapshot check below
                        // decides whether that was enough.
                        for (var attempt = 0; landed != null && attempt < 3; attempt++)
                            doc2.HAction.Run("Undo");
                        // After the Undo calls, the full memo list must match the list from before
                        // the change.
                        var now = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                        var nowKeys = now.Select(m => (m.Text, m.AnchorText));
                        if (!nowKeys.SequenceEqual(before.Select(m => (m.Text, m.AnchorText))))
                        {
                            throw new InvalidOperationException("메모 지우기를 되돌리려 했지만 원래대로 돌아오지 않았습니다. 한글에서 확인하세요(Ctrl+Z).");
                        }
                    }
                    catch (Exception undo)
                    {
                        // If the rollback fails, both messages are combined and the original error
                        // is kept as the inner exception.
                        throw new InvalidOperationException($"{undo.Message} (처음 오류: {ex.Message})", ex);
                    }
                    // The rollback succeeded, so the first error is rethrown unchanged.
                    throw;
                }
                finally { LeaveCaret(doc2, landed, (caretList, caretPara, caretPos)); }
            });
        }, ct);
    }
