using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ValsaNix.Services
{
    // 한글(hwp)을 COM 늦은 바인딩으로 직접 구동하는 서비스.
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        // 문서의 메모(주석) 전부를 문서 순서로 { list, para, pos } 로 모은다.
        // 반환 형식은 SetPos(list, para, pos) 에 그대로 넘길 수 있다.
        private static List<(int list, int para, int pos)> MemoControls(dynamic hwp)
        {
            var memos = new List<(int, int, int)>();
            dynamic ctrl = hwp.HeadCtrl;
            while (ctrl != null)
            {
                if ((string)ctrl.CtrlID == MemoCtrlId)
                {
                    dynamic anchor = ctrl.GetAnchorPos(0);
                    memos.Add(((int)anchor.Item("List"), (int)anchor.Item("Para"), (int)anchor.Item("Pos")));
                }
                ctrl = ctrl.Next;
            }
            return memos;
        }

        // 찾는 글자가 나타나는 (문단, 시작, 끝, 앞에서 센 번째)를 돌려준다 — 검수용 메모를 달 곳.
        // 같은 글자가 여러 번 나오면 occurrence 번째를 돌려주고, 못 찾으면 문단은 -1 이다.
        private static (int para, int start, int end, int count) LocateText(dynamic hwp, int list, int? paragraph, string find, int occurrence)
        {
            int m = 0, p = paragraph ?? 0, start = 0, lastPos = 0;
            while (hwp.SetPos(list, p, 0))
            {
                int l, c;
                hwp.GetPos(out l, out c, out lastPos);
                // SetPos can succeed yet leave the cursor in another list or paragraph past the
                // end, which ends the scan.
                if (l != list || c != p) break;                 // 다른 문단으로 넘었다 — 끝
                string t = ParagraphText(hwp, list, p, out lastPos, out start)
                    .Replace("\r", "").Replace("\n", "");
                if (t.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    List<int> cells = CharacterPositions(hwp, list, p, start, t);
                    // Cursor cells and characters must pair one to one; otherwise cells[at] would
                    // point at the wrong spot, so the text is refetched with line breaks before
                    // giving up.
                    if (cells.Count != t.Length)
                    {
                        string viaBreaks = ParagraphTextWithBreaks(hwp, list, p);
                        if (viaBreaks != null && viaBreaks.Length == cells.Count)
                            t = viaBreaks;
                    }
                    // Throwing here keeps a memo from landing on a wrong position when the counts
                    // still differ.
                    if (cells.Count != t.Length)
                        throw new InvalidDataException($"문단 {list}:{p}의 글자 위치를 셀 수 없습니다(글 {t.Length}자, 커서 {cells.Count}칸). 메모를 넣지 않았습니다.");
                    int at = t.IndexOf(find, StringComparison.OrdinalIgnoreCase);
                    while (at >= 0)
                    {
                        // The count carries across paragraphs, so occurrence is counted from the
                        // first paragraph scanned.
                        if (++m == occurrence)
                            return (p, cells[at], cells[at + find.Length - 1] + 1, m);
                        // Searching resumes after the whole match, so overlapping hits are not
                        // counted.
                        at = t.IndexOf(find, at + find.Length, StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (paragraph != null) break;                   // 지정한 문단만 찾는다
                p++;
            }
            return (-1, 0, 0, m);
        }
    }
}
