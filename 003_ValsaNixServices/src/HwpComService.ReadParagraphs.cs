using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private IReadOnlyList<ParagraphInfo> ReadParagraphsOnActiveDocument(Melnotor.Automation.JalveRa.JalveRa state, int list, int from, int to)
        => WithHwpState(state, (hwp, styles) =>
        {
            hwp.GetPos(out int initialList, out int initialPara, out int initialPos);

            var result = new List<ParagraphInfo>();
            List<(int list, int para, int pos)> memos = MemoControls(hwp);
            // Memo positions are looked up once, restricted to the requested list and paragraph
            // range, so each paragraph check is a set lookup.
            var memoParas = memos.Where(m => m.list == list && m.para >= from && m.para <= to).Select(m => m.para).ToHashSet();
            try
            {
                // 앞 문단 끝의 쪽 번호를 읽어 첫 문단에서 쪽이 넘어가는지 판정한다.
                int? prevDisplay = null;
                if (from > 0)
                {
                    try
                    {
                        HwpComService.ParagraphText(hwp, list, from - 1, out int _, out int endPos);
                        // The page of the previous paragraph's end position is the baseline for
                        // deciding whether the first requested paragraph starts a new page.
                        hwp.SetPos(list, from - 1, endPos);
                        prevDisplay = HwpComService.CurrentPage(hwp);
                    }
                    catch (ArgumentException) { /* 앞 문단이 삭제 등으로 조회 불가(B-04) — 없는 것으로 처리 */ }
                }

                for (var p = from; p <= to; p++)
                {
                    string text;
                    int posStart, posEnd;
                    // The loop stops at the first unreadable paragraph, and the paragraphs read
                    // before it are still returned.
                    try { text = ParagraphText(hwp, list, p, out posStart, out posEnd); }
                    catch (ArgumentException) { break; }  // 문단을 읽을 수 없으면 이후 문단은 읽지 않는다

                    var styleId = ReadStyleId(hwp, list, p);
                    var shape = ReadParagraphShape(hwp, list, p, posStart);

                    // 목록 0의 현재 캐럿으로 CharShape를 읽으면 다른 목록의 글자
                    // 모양이 같은 값으로 보인다. SetPos 후 CreateAction("CharShape")의
                    // 방금 생성한 세트에서 읽어 실제 문단 위치의 값을 보여 준다.
                    hwp.SetPos(list, p, Math.Min(posStart + 1, Math.Max(posEnd, posStart)));
                    ParagraphCharLook charLook = null;
                    try
                    {
                        dynamic charShape = hwp.CreateAction("CharShape");
                        dynamic charSet = charShape.CreateSet();
                        charShape.GetDefault(charSet);
                        // The colour value holds red in the low byte, so 0x0000FF becomes
                        // "#FF0000".
                        int color = Convert.ToInt32(charSet.Item("TextColor"));
                        charLook = new ParagraphCharLook(
                            (string)charSet.Item("FaceNameHangul"),
                            Convert.ToInt32(charSet.Item("Height")) / 100.0,
                            Convert.ToInt32(charSet.Item("Bold")) != 0,
                            Convert.ToInt32(charSet.Item("Italic")) != 0,
                            $"#{color & 0xFF:X2}{(color >> 8) & 0xFF:X2}{(color >> 16) & 0xFF:X2}");
                    }
                    catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { /* CharShape 조회 불가는 넘어갑니다. [B-05] */ }

                    // 문단 시작의 쪽 번호를 읽는다.
                    hwp.SetPos(list, p, posStart);

                    // 앞 문단 끝보다 쪽 번호가 크면 이 문단에서 쪽이 넘어간 것으로 본다.
                    var page = HwpComService.CurrentPage(hwp);
                    var display = HancomPage.Display(hwp);
                    // The first paragraph never counts as a page jump when there is no readable
                    // previous paragraph, because prevDisplay stays null.
                    var jumped = prevDisplay is int pd && page > pd;
                    hwp.SetPos(list, p, posEnd);
                    // The page at this paragraph's end becomes the baseline for the next
                    // paragraph.
                    prevDisplay = HwpComService.CurrentPage(hwp);

                    // GetText의 '\r'/'\n'은 글자 컨트롤 자리로 보고 텍스트에서 빼고
                    // 그 위치만 기록한다.
                    var controls = new List<ParagraphControl>();
                    var cleaned = new StringBuilder();
                    for (var i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '\r' || text[i] == '\n')
                        {
                            // A CR immediately followed by LF counts as one control, so a CRLF
                            // pair yields a single position entry rather than two.
                            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;  // CRLF는 컨트롤 하나로 취급
                            // The recorded offset is the length of the cleaned text so far, so for
                            // "ab\rc" the control sits at offset 2, between "b" and "c".
                            controls.Add(new ParagraphControl(memoParas.Contains(p) ? "memo" : "control", cleaned.Length));
                        }
                        else cleaned.Append(text[i]);
                    }

                    result.Add(new ParagraphInfo(list, p, cleaned.ToString(),
                        new ParagraphStyleRef(styleId, styles.FirstOrDefault(s => s.Id == styleId)?.Name ?? "?"),
                        shape, charLook, page, jumped, display,
                        controls.Count > 0 ? controls : null));
                }
            }
            finally
            {
                // The caret is restored even when a read throws, so the user's position survives
                // partial failures.
                HwpComService.LeaveCaret(hwp, null, (initialList, initialPara, initialPos));
            }
            return (IReadOnlyList<ParagraphInfo>)result;
        });
}
