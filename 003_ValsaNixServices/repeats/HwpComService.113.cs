// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.113.cs, lines 1-158: ReadParagraphs, the private body of the public one in HwpComService.PageNumberMap.cs (that one is kept; callers in McpPipeServer.ParagraphsAndCaptions need it public)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

/// <summary>
/// Production IHwpComService implementation. Projects Hwp COM objects into
/// ValsaNix.Models. COM access is via dynamic.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 문단 범위(from~to)의 텍스트, 스타일, 문단/글자 모양, 쪽 번호와 컨트롤 위치를 읽는다.
    /// 읽은 뒤 캐럿은 원래 위치로 되돌린다.
    /// </summary>
    private IReadOnlyList<ParagraphInfo> ReadParagraphs(HwpDocumentInfo doc, int list, int from, int to)
    {
        // Throws at once if no open Hwp instance is found for the document's key, so nothing below
        // runs without a live COM object.
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        // The style sheet is read once, outside the loop, so each paragraph's style name is a
        // lookup by id rather than another COM query.
        IReadOnlyList<HwpStyleInfo> styles = GetStyleSheet(doc);
        IReadOnlyList<ParagraphInfo> paragraphs = OnActiveDocument<IReadOnlyList<ParagraphInfo>>(hwp, doc.DocumentId, () =>
        {
            int savedList, savedPara, savedPos;
            object app = hwp.hwp.hwp;
            dynamic com = app;
            // The caret position is saved here and put back in the finally block, because every
            // read below moves the caret with SetPos.
            com.GetPos(out savedList, out savedPara, out savedPos);

            var result = new List<ParagraphInfo>();
            // Only memos whose first value equals list and whose second falls within from..to are
            // kept, giving the set of paragraph indexes that hold a memo.
            List<(int, int, int)> memos = MemoControls(app);
            HashSet<int> memoParagraphs = memos
                .Where(m => m.Item1 == list && m.Item2 >= from && m.Item2 <= to)
                .Select(m => m.Item2)
                .ToHashSet();

            try
            {
                int? prevPage = null;
                // Reads the page at the end of paragraph from-1, so the first paragraph read can
                // be flagged as starting a new page. When from is 0, or that paragraph can't be
                // read, prevPage stays null and the first paragraph is never flagged.
                if (from > 0)
                {
                    try
                    {
                        ParagraphText(app, list, from - 1, out int prevStart, out int prevEnd);
                        com.SetPos(list, from - 1, prevEnd);
                        prevPage = CurrentPage(app);
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                // The loop stops at the first paragraph ParagraphText rejects with
                // ArgumentException, so a to beyond the list's end returns fewer entries instead
                // of failing.
                for (int n = from; n <= to; n++)
                {
                    string text;
                    int start, end;
                    try
                    {
                        text = ParagraphText(app, list, n, out start, out end);
                    }
                    catch (ArgumentException)
                    {
                        break;
                    }

                    int styleId = ReadStyleId(app, list, n);
                    ParagraphShapeValues shape = ReadParagraphShape(app, list, n, start);
                    // Puts the caret one position past start, but never past end. For example,
                    // start=5, end=20 gives 6, while start=5, end=5 gives 5. The CharShape
                    // defaults below are read at this caret.
                    com.SetPos(list, n, Math.Min(start + 1, Math.Max(end, start)));

                    ParagraphCharLook? look = null;
                    try
                    {
                        dynamic action = com.CreateAction("CharShape");
                        dynamic set = action.CreateSet();
                        action.GetDefault(set);
                        // The colour is written low byte first. For example, 0x0000FF becomes
                        // "#FF0000".
                        int color = Convert.ToInt32(set.Item("TextColor"));
                        look = new ParagraphCharLook(
                            (string)set.Item("FaceNameHangul"),
                            Convert.ToInt32(set.Item("Height")) / 100d,
                            Convert.ToInt32(set.Item("Bold")) != 0,
                            Convert.ToInt32(set.Item("Italic")) != 0,
                            $"#{color & 255:X2}{color >> 8 & 255:X2}{color >> 16 & 255:X2}");
                    }
                    catch (Exception ex) when (ex is COMException || ex is InvalidCastException || ex is RuntimeBinderException)
                    {
                        // 글자 모양을 읽지 못하면 비워 둔다
                    }

                    // The page is taken at the paragraph's start, and prevPage at its end. A
                    // paragraph is flagged only when its start page is higher than the page where
                    // the previous paragraph ended.
                    com.SetPos(list, n, start);
                    int page = CurrentPage(app);
                    int? displayPage = HancomPage.Display(app);
                    bool startsNewPage = prevPage.HasValue && page > prevPage.Value;
                    com.SetPos(list, n, end);
                    prevPage = CurrentPage(app);

                    var controls = new List<ParagraphControl>();
                    var plain = new StringBuilder();
                    for (int i = 0; i < text.Length; i++)
                    {
                        // Each line break becomes a control marker at its offset in the plain
                        // text, and "\r\n" counts as one break. For example, "ab\r\ncd" gives
                        // "abcd" with one control at offset 2. In a memo paragraph, every break is
                        // typed "memo".
                        if (text[i] == '\r' || text[i] == '\n')
                        {
                            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                            {
                                i++;
                            }
                            controls.Add(new ParagraphControl(memoParagraphs.Contains(n) ? "memo" : "control", plain.Length, null, null, null));
                        }
                        else
                        {
                            plain.Append(text[i]);
                        }
                    }

                    // An unknown style id is named "?", and Controls is null rather than empty
                    // when there are no breaks.
                    result.Add(new ParagraphInfo(
                        list,
                        n,
                        plain.ToString(),
                        new ParagraphStyleRef(styleId, styles.FirstOrDefault(s => s.Id == styleId)?.Name ?? "?"),
                        shape,
                        look,
                        page,
                        startsNewPage,
                        displayPage,
                        controls.Count > 0 ? controls : null));
                }
            }
            finally
            {
                // Runs even when a read throws, so the caller's caret is restored either way.
                LeaveCaret(app, null, (savedList, savedPara, savedPos));
            }
            return result;
        });

        // Memo texts are fetched only when at least one "memo" control was found; otherwise the
        // list is returned as read.
        if (!paragraphs.Any(p => p.Controls != null && p.Controls.Any(c => c.Type == "memo")))
        {
            return paragraphs;
        }
        return WithMemoTexts(hwp, doc, paragraphs);
    }
}
