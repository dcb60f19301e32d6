/*
 * Checks memo add, update and delete requests against an HWP document, runs the COM work inside
 * TraceCom, and afterwards drops the cell bindings cached for that document. AddMemos checks every
 * request before touching the document and normalizes each text into an array indexed like the
 * requests, then passes both to an AddMemoState, which does the insertion. Update and delete
 * identify a memo by its 1-based number and the text the caller last read; MemoToChange refuses to
 * act if that text no longer matches. The static helpers place the cursor at a memo, type memo
 * text and return to the body, check whether the cursor is in a memo, and build messages for a
 * failed batch.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Docnet.Core.Models;
using Docnet.Core;
using ValsaNix.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;


namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public IReadOnlyList<AddMemoResult> AddMemos(
        HwpDocumentInfo doc, IReadOnlyList<MemoRequest> requests)
    {
        // Empty batches and batches over 50 are rejected before any request is inspected.
        if (requests.Count == 0)
            throw new ArgumentException("넣을 메모가 없습니다.");
        if (requests.Count > 50)
            throw new ArgumentException($"한 번에 메모 {50}개까지입니다.");

        // 보내진 것만 검사한다: 하나가 잘못돼 멈춰도 어디가 틀렸는지 말해 준다.
        var texts = new string[requests.Count];
        for (int i = 0; i < requests.Count; i++)
        {
            var (tableIndex, cellIndex, list, paragraph, find, occ, text) = requests[i];
            string? item = Item(requests, i);
            // find is searched for inside one paragraph, so it must be non-empty and contain no
            // line breaks.
            if (string.IsNullOrEmpty(find))
                throw new ArgumentException(item + "find(메모를 붙일 글)를 주세요.");
            if (find.Contains('\n') || find.Contains('\r'))
                throw new ArgumentException(item + "find는 한 문단 안의 글입니다(줄바꿈 없이).");
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException(item + "text(메모 내용)를 주세요.");
            // Any surrogate code unit is refused, paired or lone, so characters outside the Basic
            // Multilingual Plane never reach COM.
            if (text.Any(char.IsSurrogate) || find.Any(char.IsSurrogate))
                throw new ArgumentException(item + "text has characters Hancom COM cannot insert");
            if (occ < 1)
                throw new ArgumentException(item + "occurrence는 1부터입니다.");
            // A target is either a table cell, which needs both indexes, or a paragraph list,
            // never both and never neither.
            if ((tableIndex is null) != (cellIndex is null))
                throw new ArgumentException(item + "tableIndex와 cellIndex는 함께 주세요.");
            if (tableIndex is null && list is null)
                throw new ArgumentException(
                    item + "메모를 붙일 곳을 주세요: 표 칸이면 tableIndex·cellIndex, "
                         + "문단이면 list(·paragraph).");
            if (tableIndex is not null && list is not null)
                throw new ArgumentException(item + "tableIndex·cellIndex와 list 중 하나만 주세요.");

            // texts[i] stays aligned with requests[i] for the state object.
            texts[i] = MemoText(text);
        }

        var state = new AddMemoState { doc = doc, requests = requests, service = this, texts = texts };
        // The selector points at the state's own ParagraphAt, so it can only be assigned once the
        // state exists.
        state.paragraphSelector = state.ParagraphAt;
        var results = TraceCom($"AddMemos(doc={doc.DocumentId}, {requests.Count})",
            state.AddMemos);

        // 저장한 문서 페이지 화상은 메모가 붙기 전의 것이다(GUI).
        InvalidateCellBindings(doc.Key);
        return results;
    }

    public UpdateMemoResult UpdateMemo(HwpDocumentInfo doc, int number, string expectedText, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("text(새 메모 내용)를 주세요.");
        if (text.Any(char.IsSurrogate))
            throw new ArgumentException("text has characters Hancom COM cannot insert");
        string memoText = MemoText(text);

        var res = TraceCom($"UpdateMemo(doc={doc.DocumentId}, #{number})",
            () => UpdateMemoAsync(doc, number, expectedText, memoText, CancellationToken.None).GetAwaiter().GetResult());

        // 저장한 문서 페이지 화상은 바꾸기 전의 메모를 담고 있다(GUI).
        InvalidateCellBindings(doc.Key);
        return res;
    }

    /// <summary>한 건 단위("memos[0]: ")로, 짝 없이 단수로만 읽혀도 될 만큼 짧게.</summary>
    static string Item(IReadOnlyList<MemoRequest> requests, int i)
        => requests.Count > 1 ? $"memos[{i}]: " : "";

    /// <summary>
    /// 전부 되돌린 뒤라, 내 잘못인지(failed 가 그 index) 배치 탓인지를 구분해 실패 문구를 만든다.
    /// </summary>
    static string BatchFailure(IReadOnlyList<MemoRequest> requests, int[] lists,
        int failed, int inserted, string reason)
    {
        // Removes the first "memos[i]: " prefix from the reason, since the message names the
        // failing item itself. The closing "]: " keeps memos[1] from matching memos[10].
        foreach (string prefix in
            Enumerable.Range(0, requests.Count).Select(i => $"memos[{i}]: "))
        {
            if (reason.StartsWith(prefix, StringComparison.Ordinal))
            {
                reason = reason[prefix.Length..];
                break;
            }
        }

        string undone = inserted > 0 ? $"(그 전에 넣은 {inserted}개는 되돌림)" : "";
        // A negative index means every insert went in, but the later check failed.
        if (failed < 0)
            return $"메모 {requests.Count}개를 넣었지만 확인에서 어긋나 모두 되돌렸습니다: {reason} 문서는 그대로입니다.";

        var req = requests[failed];
        // Table targets print table and cell. Paragraph targets print the resolved list and the
        // paragraph, or "*" when none was given.
        string where = req.TableIndex is { } t
            ? $"표 {t} 칸 {req.CellIndex}" : $"문단 {lists[failed]}:{req.Paragraph?.ToString() ?? "*"}";
        // With four requests and failed=1, the resend hint reads memos[0,2,3].
        var rest = Enumerable.Range(0, requests.Count).Where(i => i != failed).ToList();
        return $"memos[{failed}]({where}, \"{Clip(req.Find)}\")에서 멈춰 메모 {requests.Count}개를 하나도 넣지 않았습니다{undone}. 이유: {reason} "
             + $"memos[{failed}]를 고치거나 빼고 나머지(memos[{string.Join(",", rest)}])를 다시 보내세요.";
    }

    /// <summary>
    /// "\r\nA\r\nB\r" becomes "\nA\nB\n" after both replacements, then "A\nB" after trimming; only
    /// newlines are trimmed, not spaces.
    /// </summary>
    static string MemoText(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');

    /// <param name="memoText">\n 을 문단 나눔으로 넣는다(본문 명령 InsertText 가 그렇게 다룬다).</param>
    static void WriteMemoListAndLeave(object hwp, string memoText, int bodyList)
    {
        dynamic com = hwp;
        // CloseEx must leave the memo. If GetPos then reports a list other than bodyList, the
        // method throws instead of leaving the cursor inside the memo.
        OriginalFormComRunner.InsertText(hwp, memoText.Replace("\n", "\r\n"));
        com.HAction.Run("CloseEx");
        com.GetPos(out int now, out int troffset, out int pos);
        if (now != bodyList)
            throw new InvalidOperationException("메모를 쓰고 나서 본문으로 돌아오지 못했습니다.");
    }

    /// <summary>커서가 메모 안인지 hwp.COM 으로 확인한다.</summary>
    static bool IsInMemo(object hwp)
    {
        dynamic com = hwp;
        try
        {
            // A null ParentCtrl yields a null CtrlID, which compares false; any COM exception also
            // counts as not in a memo.
            return (string)((dynamic?)com.ParentCtrl)?.CtrlID == MemoCtrlId;
        }
        catch
        {
            return false;
        }
    }

    static HwpMemo MemoToChange(IReadOnlyList<HwpMemo> memos, int number, string expectedText)
    {
        // Numbers are 1-based. The error text differs when the document has no memos.
        if (number < 1 || number > memos.Count)
            throw new ArgumentException(memos.Count == 0
                ? "문서에 메모가 없습니다." : $"메모는 1~{memos.Count}번입니다(get_memos).");
        var memo = memos[number - 1];
        // Both sides are normalized before comparing, so a stale expectedText throws instead of
        // changing the wrong memo.
        if (OriginalFormJob.Normalize(memo.Text) != OriginalFormJob.Normalize(expectedText))
            throw new InvalidDataException($"메모 {number}은(는) \"{Clip(memo.Text)}\"입니다. expectedText와 다르니 다시 읽으세요(get_memos).");
        return memo;
    }

    /// <summary>
    /// number번째 메모의 자리로 커서를 두고, 확인한 지점을 돌려준다. 읽을 때와 같은 방식으로
    /// 세므로 number도 0이 아니라 1부터다.
    /// </summary>
    static (int list, int para, int pos) MemoAt(object hwp, int copyCount, int number, HwpMemo memo)
    {
        dynamic com = hwp;
        var positions = MemoControls(hwp);
        // If the live control count and the copy's count differ, numbering cannot be trusted, so
        // nothing is changed.
        if (positions.Count != copyCount)
            throw new InvalidDataException(
                $"한글이 보는 메모({positions.Count}개)와 사본의 메모({copyCount}개) 수가 달라 바꾸지 않습니다.");
        var (list, para, pos) = positions[number - 1];
        int end = pos + 8;
        // The end is recomputed only when another memo control sits exactly at pos+8 and the
        // anchor text is a single non-empty line.
        if (positions.Contains((list, para, end)) && memo.AnchorText.Length > 0
            && !memo.AnchorText.Contains('\n'))
        {
            var chars = ParagraphText(hwp, list, para, out int memoCpos, out int paraCtrlMask)
                .Replace("\r", "").Replace("\n", "");
            var offsets = CharacterPositions(hwp, list, para, paraCtrlMask, chars);
            // If the offsets and characters differ in count, the text read with breaks is used,
            // but only when its length matches.
            if (offsets.Count != chars.Length)
            {
                var reordered = ParagraphTextWithBreaks(hwp, list, para);
                if (reordered is not null && reordered.Length == offsets.Count)
                    chars = reordered;
            }
            // Finds the first character after the memo. With offsets [10,12,14,16], pos=11 and an
            // anchor of length 2, start=1 and end=offsets[2]=14.
            int start = offsets.Count == chars.Length ? offsets.FindIndex(c => c > pos) : -1;
            if (start >= 0 && start + memo.AnchorText.Length <= offsets.Count)
                end = offsets[start + memo.AnchorText.Length - 1];
        }
        // The cursor goes to end, but the memo's own position is what the method returns.
        if (!(bool)com.SetPos(list, para, end))
            throw new InvalidOperationException($"메모 {number}의 자리로 가지 못했습니다.");
        return (list, para, pos);
    }

    public DeleteMemoResult DeleteMemo(HwpDocumentInfo doc, int number, string expectedText)
    {
        // The cached bindings are cleared after the delete, as in the other two operations.
        var res = TraceCom($"DeleteMemo(doc={doc.DocumentId}, #{number})",
            () => DeleteMemoInDocument(doc, number, expectedText));

        // 저장한 문서 페이지 화상은 메모가 있던 채로다(GUI).
        InvalidateCellBindings(doc.Key);
        return res;
    }
}
