/*
 * Replaces the caption text of a numbered table or picture in an open Hangul document over COM. It
 * reads the captions, checks that the requested one exists and, if asked, that it matches the
 * expected text. Inside OnActiveDocument it then finds the caption's list, selects either the
 * whole paragraph text or only the title after the number, and deletes it and inserts the new
 * title as one action. It records undo state when it can, returns the before and after text, and
 * always restores the caret.
 */
using System.Net;

using Melnotor.Automation.JalveRa;

using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 열린 한컴한글 인스턴스에 COM으로 붙는 <see cref="IHwpComService"/>.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 표나 그림의 캡션 글을 <paramref name="title"/>로 바꾼다. <paramref name="keepNumber"/>면
    /// 번호 뒤 제목만 골라 바꾸고, 아니면 캡션 문단의 글 전체를 바꾼다.
    /// </summary>
    private CaptionChange ChangeCaptionOnDocument(
        HwpDocumentInfo doc, string kind, int index, string title, bool keepNumber, string? expectedText)
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        IReadOnlyList<CaptionInfo> captions = ReadHwpxSnapshot<IReadOnlyList<CaptionInfo>>(hwp, doc.DocumentId, "jalvera_caption", ReadCaptions);
        // Kind plus index identify a caption, and the first match wins.
        var info = captions.FirstOrDefault(c => c.Kind == kind && c.Index == index);
        if (info is null)
        {
            // The hint lists at most MatchContextChars captions.
            throw new ArgumentException(
                $"{(kind == "table" ? "표" : "그림")} {index}에 캡션이 없습니다. get_captions로 확인하세요"
                + (captions.Count > 0
                    ? "(캡션 있는 것: " + string.Join(", ", captions.Take(MatchContextChars).Select(c => $"{(c.Kind == "table" ? "표" : "그림")} {c.Index}")) + ")."
                    : "."));
        }
        // Both sides are normalized and '#' is stripped from the caption, so expectedText only
        // needs to appear somewhere inside the caption text.
        if (expectedText != null && !OriginalFormJob.Normalize(info.Text.Replace("#", "")).Contains(OriginalFormJob.Normalize(expectedText)))
            throw new ArgumentException("캡션 글이 expectedText와 다릅니다(지금 「" + info.Text + "」).");
        // With keepNumber, old is the title that the selection must equal. Otherwise it is
        // replaced below by the full paragraph text.
        string? old = keepNumber ? info.Title : null;

        return OnActiveDocument<CaptionChange>(hwp, doc.DocumentId, () =>
        {
            int? tableList = null;
            if (kind == "table")
            {
                var binding = BindCells(hwp, doc.Key, null, null);
                // The smallest list id among the cells of table index locates the table.
                // DefaultIfEmpty gives -1 when no cell matches.
                tableList = binding.Positions
                    .Where(p => p.Key.Item1 == index)
                    .Select(p => p.Value.List)
                    .DefaultIfEmpty(-1)
                    .Min();
                if (tableList < 0)
                    throw new ArgumentException($"표 {index}의 칸을 찾지 못했습니다.");
            }

            object com = hwp.hwp.hwp;
            dynamic h = com;
            int startList = 0, startPara = 0, startPos = 0;
            // The caret is saved here so the finally block can put it back.
            h.GetPos(out startList, out startPara, out startPos);
            (int List, int Para, int Pos)? leaveAt = null;
            try
            {
                // Pictures are found by a text search: the trimmed title if it has at least two
                // characters, otherwise the whole caption without '#'.
                int list = tableList.HasValue
                    ? TableCaptionList(com, tableList.Value)
                    : FindCaptionList(com, info.Title.Trim().Length >= 2 ? info.Title.Trim() : info.Text.Replace("#", "").Trim());
                // Undo state must be captured before any edit.
                var undoBefore = UndoBlockBefore(com, list, 0, null);
                string before = ParagraphText(com, list, 0, out int textStart, out int textEnd);
                if (!keepNumber)
                {
                    old = before;
                    h.SetPos(list, 0, textStart);
                    // An empty caption leaves the caret at textStart with nothing selected.
                    if (textEnd > textStart)
                    {
                        if (!(bool)h.SelectText(0, textStart, 0, textEnd))
                            throw new InvalidOperationException("캡션 글을 고르지 못했습니다.");
                    }
                }
                else
                {
                    if (old!.Length == 0)
                        throw new InvalidOperationException("캡션 「" + before + "」에서 번호 뒤 제목을 찾지 못했습니다. keepNumber:false로 캡션 전체를 바꾸세요.");
                    // Moving left old.Length times from the paragraph end selects the trailing
                    // title. For a three-character title, that means three MoveSelLeft steps.
                    h.SetPos(list, 0, textEnd);
                    for (int i = 0; i < old.Length; i++)
                        h.HAction.Run("MoveSelLeft");
                    string selected = WebUtility.HtmlDecode(OriginalFormComRunner.BlockText(com) ?? "").TrimEnd('\r', '\n');
                    // A mismatch means the title is not at the end, so the selection is cancelled
                    // before the throw.
                    if (selected != old)
                    {
                        h.HAction.Run("Cancel");
                        throw new InvalidOperationException($"캡션 제목 「{old}」을(를) 고르지 못했습니다(고른 글 「{selected}」). keepNumber:false로 캡션 전체를 바꾸세요.");
                    }
                }

                // The delete and the insert are grouped as one action. Failures of BeginAction and
                // EndAction are ignored.
                try { h.BeginAction("SetCaption"); } catch { }
                try
                {
                    h.HAction.Run("Delete");
                    if (title.Length > 0)
                        OriginalFormComRunner.InsertText(com, title);
                }
                finally
                {
                    try { h.EndAction(); } catch { }
                }

                string after = ParagraphText(com, list, 0, out _, out _);
                UndoBlockState? undo = null;
                // The undo block covers paragraphs 0 through last of the list. An
                // UndoRefusedException leaves undo null.
                if (undoBefore.HasValue)
                {
                    var (undoName, beforeLast) = undoBefore.Value;
                    int last = LastParagraph(com, list);
                    try
                    {
                        undo = new UndoBlockState(list, 0, last, undoName, BlockFingerprint(com, list, 0, last)) { BeforeLast = beforeLast };
                    }
                    catch (UndoRefusedException)
                    {
                    }
                }
                // leaveAt is set only on the success path, so after an exception LeaveCaret
                // receives null.
                leaveAt = (list, 0, -1);
                // The result is "applied" when the paragraph ends with the title by ordinal
                // comparison. An empty title always counts as applied.
                return new CaptionChange(kind, index, list, keepNumber ? old : before, after,
                    after.EndsWith(title, StringComparison.Ordinal) ? "applied" : "failed") { Undo = undo };
            }
            finally
            {
                LeaveCaret(com, leaveAt, (startList, startPara, startPos));
            }
        });
    }
}
