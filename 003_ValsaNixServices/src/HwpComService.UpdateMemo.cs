/*
 * Replaces the text of one memo in an open HWP document by deleting that memo and inserting a new
 * one over the same anchored text, running on a thread-pool task against the active document. A
 * snapshot of all memos is read before and after the edit, and the edit is accepted only if the
 * list matches the original with just the chosen memo's text changed. The counter done records how
 * many editor steps have run, so that a failure can undo exactly those steps. The caret goes back
 * to where it started unless the edit landed.
 */
using System.Buffers.Binary;
using Melnotor.Automation.JalveRa;
using System.IO;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
/// <summary>
/// number is the memo's 1-based position in the snapshot, as after[number - 1] shows, and
/// MemoToChange uses it together with expectedText to pick the memo.
/// </summary>
public async Task<UpdateMemoResult> UpdateMemoAsync(HwpDocumentInfo doc, int number, string expectedText, string memoText, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                var before = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                var old = MemoToChange(before, number, expectedText);
                // When the text is unchanged nothing is edited: the original memo is returned as
                // both old and new, and the flag is false.
                if (old.Text == memoText) return new UpdateMemoResult(old, old, before.Count, false);
                if (old.AnchorText.Contains('\n')) throw new ArgumentException($"메모 {number}은(는) 여러 문단에 걸친 글에 붙어 있어 고칠 수 없습니다. delete_memo 뒤 add_memo로 다시 다세요.");

                dynamic doc2 = hwp.hwp.hwp;
                // The caret is saved so that the finally block can put it back when nothing
                // landed.
                int caretList = 0, caretPara = 0, caretPos = 0;
                doc2.GetPos(out caretList, out caretPara, out caretPos);
                (int list, int para, int pos)? landed = null;
                var done = 0;
                try
                {
                    (int list, int para, int pos) pos2 = MemoAt(doc2, before.Count, number, old);
                    var list = pos2.list;
                    var para = pos2.para;
                    var pos = pos2.pos;
                    // From here each step raises done: it is 1 after the delete, 2 after the
                    // insert and 3 after the text is written, and the catch block undoes that many
                    // steps.
                    if (!(bool)doc2.HAction.Run("DeleteFieldMemo")) throw new InvalidOperationException("한글이 메모 지우기(DeleteFieldMemo)를 거절했습니다.");
                    done = 1;
                    var anchor = old.AnchorText;
                    if (anchor.Length == 0)
                        doc2.SetPos(list, para, pos);
                    else
                    {
                        // Line breaks are stripped so that indexes into the text line up with the
                        // positions returned by CharacterPositions.
                        string text = ParagraphText(doc2, list, para, out int _, out int selfIndex).Replace("\r", "").Replace("\n", "");
                        List<int> posList = CharacterPositions(doc2, list, para, selfIndex, text);
                        if (posList.Count != text.Length)
                        {
                            string? stitched = ParagraphTextWithBreaks(doc2, list, para);
                            // The text with breaks kept replaces the stripped text only if its
                            // length matches the number of positions.
                            if (stitched != null && stitched.Length == posList.Count) text = stitched;
                        }
                        // The anchor is taken to start at the first character whose position is at
                        // or past the deleted memo's position. The index is -1 when the lengths
                        // still disagree, and the check below then throws.
                        var startIndex = posList.Count == text.Length ? posList.FindIndex(c => c >= pos) : -1;
                        if (startIndex < 0 || startIndex + anchor.Length > text.Length || !string.Equals(text.Substring(startIndex, anchor.Length), anchor, StringComparison.Ordinal))
                            throw new InvalidDataException($"메모 {number}을(를) 지운 뒤 붙어 있던 글을 다시 찾지 못했습니다.");
                        // For example, with posList [0,1,3,4,5], startIndex 1 and an anchor of
                        // length 3, this gives posList[3] + 1 = 5, one past the anchor's last
                        // character.
                        var endPos = posList[startIndex + anchor.Length - 1] + 1;
                        doc2.SetPos(list, para, pos);
                        if (!(bool)doc2.SelectText(para, pos, para, endPos))
                            throw new InvalidOperationException($"문단 {list}:{para}의 글을 고르지 못했습니다.");
                    }
                    if (!(bool)doc2.HAction.Run("InsertFieldMemo"))
                    {
                        // Cancel runs before the throw, and done stays 1, so only the delete is
                        // undone.
                        doc2.HAction.Run("Cancel");
                        throw new InvalidOperationException("한글이 메모 넣기(InsertFieldMemo)를 거절했습니다.");
                    }
                    done = 2;

                    doc2.GetPos(out int caretList2, out int caretPara2, out int caretPos2);
                    // After the insert the caret should be in the memo's own list; if it is still
                    // in the paragraph's list, the memo was not entered.
                    if (caretList2 == list) throw new InvalidOperationException("메모를 넣었지만 커서가 메모 안으로 가지 않았습니다.");
                    WriteMemoListAndLeave(doc2, memoText, list);
                    done = 3;
                    var after = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                    // The expected list is the before list with only the target memo's text
                    // swapped and every anchor unchanged, compared in order.
                    var expected = before.Select(m => (text: m.Number == number ? memoText : m.Text, anchor: m.AnchorText)).ToList();
                    var afterKeys = after.Select(m => (m.Text, m.AnchorText));
                    if (!afterKeys.SequenceEqual(expected))
                        throw new InvalidDataException($"메모 {number}을(를) 고쳤지만 사본의 메모가 예상과 달라 되돌렸습니다. get_memos로 다시 확인하세요.");
                    landed = (list, para, pos);
                    return new UpdateMemoResult(old, after[number - 1], after.Count, true);
                }
                catch (Exception ex)
                {
                    if (done > 0)
                    {
                        try
                        {
                            // If the caret is still inside a memo, the memo is closed first and
                            // all three steps are undone whatever done was.
                            if (IsInMemo(doc2)) { doc2.HAction.Run("CloseEx"); done = 3; }
                            for (int i = 0; i < done; i++) doc2.HAction.Run("Undo");
                            var now = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                            var nowKeys = now.Select(m => (m.Text, m.AnchorText));
                            if (!nowKeys.SequenceEqual(before.Select(m => (m.Text, m.AnchorText))))
                            {
                                throw new InvalidOperationException("메모 고치기를 되돌리려 했지만 원래대로 돌아오지 않았습니다. 한글에서 확인하세요(Ctrl+Z).");
                            }
                        }
                        catch (Exception undo)
                        {
                            // A failed undo or a mismatch after undoing is reported with the first
                            // error's message appended, and that first error is kept as the inner
                            // exception.
                            throw new InvalidOperationException($"{undo.Message} (처음 오류: {ex.Message})", ex);
                        }
                    }
                    // After a rollback that checks out, or when nothing had been changed yet, the
                    // original exception propagates unchanged.
                    throw;
                }
                finally { LeaveCaret(doc2, landed, (caretList, caretPara, caretPos)); }
            });
        }, ct);
    }
}
