/*
 * Deletes a memo in an open Hangul document and verifies the change against HWPX snapshots read
 * before and after. The memo list is read, the target is checked against its number and text, the
 * delete action is run, and the remaining memos are compared with what should remain. A mismatch
 * triggers undo and an exception, and the caret is put back in every case. Small helpers map text
 * matches to global paragraph indexes, look up sections and delegate outline numbering changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static DeleteMemoResult DeleteMemoInDocument(HwpDocumentInfo doc, int number, string expectedText)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument<DeleteMemoResult>(hwp, doc.DocumentId, () =>
        {
            IReadOnlyList<HwpMemo> before = ReadHwpxSnapshot<IReadOnlyList<HwpMemo>>(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
            HwpMemo target = MemoToChange(before, number, expectedText);
            object h = hwp.hwp.hwp;
            // Saves the caret position before the deletion moves it, so the finally block has
            // somewhere to return to.
            int section = 0, paragraph = 0, position = 0;
            ((dynamic)h).GetPos(out section, out paragraph, out position);
            (int, int, int)? caret = null;
            try
            {
                (int, int, int) memoPosition = MemoAt(h, before.Count, number, target);
                if (!(bool)((dynamic)h).HAction.Run("DeleteFieldMemo"))
                    throw new InvalidOperationException("한글이 메모 지우기(DeleteFieldMemo)를 거절했습니다.");
                IReadOnlyList<HwpMemo> after = ReadHwpxSnapshot<IReadOnlyList<HwpMemo>>(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
                // The expected survivors are the old memos minus the target, in their original
                // order. They are compared by text and anchor text only, so renumbering after the
                // deletion does not count as a difference.
                List<(string, string)> expected = before
                    .Where(m => m.Number != number)
                    .Select(m => (m.Text, m.AnchorText))
                    .ToList();
                if (!after.Select(m => (m.Text, m.AnchorText)).SequenceEqual(expected))
                {
                    // Undoes step by step, at most 8 times, until the memo control count matches
                    // the count before the deletion.
                    UndoUntil(h, () => MemoControls(h).Count == before.Count,
                        "메모 지우기를 되돌리려 했지만 메모 수가 원래대로 돌아오지 않았습니다. 한글에서 확인하세요(Ctrl+Z).", 8);
                    throw new InvalidDataException($"메모 {number}을(를) 지웠지만 남은 메모가 예상과 달라 되돌렸습니다. get_memos로 다시 확인하세요.");
                }
                // Set only on success; on any exception caret stays null when LeaveCaret runs.
                caret = memoPosition;
                return new DeleteMemoResult(target, after.Count);
            }
            finally
            {
                LeaveCaret(h, caret, (section, paragraph, position));
            }
        });
    }

    /// <summary>
    /// Example: with offsets [0, 12], a match in section 1, paragraph 3 maps to 15. Matches without
    /// a paragraph, or with a section beyond the offsets, are dropped.
    /// </summary>
    private static IEnumerable<int> BodyParagraphIndexes(IEnumerable<HwpTextMatch> matches, int[] bodyOffsets) =>
        matches
            .Where(m => m.Paragraph.HasValue && m.Section < bodyOffsets.Length)
            .Select(m => bodyOffsets[m.Section] + m.Paragraph.Value);

    private static (HwpTextMatches Counted, int[] Offsets) CountMatchesInPackage(string path, string find)
    {
        using (ZipArchive archive = ZipFile.OpenRead(path))
        {
            // Both values are read before the archive is disposed.
            return (CountMatches(archive, find), BodyParagraphOffsets(archive));
        }
    }

    private static Func<XElement, bool> HasNameAttribute(string name) =>
        e => (string?)e.Attribute("name") == name;

    private static int SectionOfParagraph(object h, int para)
    {
        dynamic hwp = h;
        // Moves the caret and does not restore it; callers must handle that.
        hwp.SetPos(0, para, 0);
        int sectionCount = 0, section = 0, page = 0, column = 0, line = 0, position = 0;
        short over = 0;
        string ctrlName = "";
        hwp.KeyIndicator(out sectionCount, out section, out page, out column, out line, out position, out over, out ctrlName);
        return section;
    }

    /// <summary>
    /// Example: starts [(a,0),(b,5)] with lastPara 9 gives (a,0,5) and (b,5,5).
    /// </summary>
    private static IEnumerable<(int, int, int)> ParagraphRuns(List<(int, int)> starts, int lastPara) =>
        starts.Select((s, i) => (s.Item1, s.Item2, (i + 1 < starts.Count ? starts[i + 1].Item2 : lastPara + 1) - s.Item2));

    private IReadOnlyList<OutlineNumberingSectionChange> ChangeOutlineNumberingInDocument(HwpDocumentInfo doc, IReadOnlyList<OutlineNumberingChange> changes)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument<IReadOnlyList<OutlineNumberingSectionChange>>(hwp, doc.DocumentId, () => ApplyOutlineNumberingChanges(hwp, doc, changes));
    }
}
