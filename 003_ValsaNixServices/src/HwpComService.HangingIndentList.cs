/*
 * Moves the document caret through one list's paragraphs, up to 500 of them, and collects a result
 * from HangingIndentAt for each paragraph except those with status "noPrefix"; IndentPt moves the
 * caret too and reads one paragraph's indentation.
 */
using System.Windows;
using ValsaNix;

namespace ValsaNix.Services;

/// <summary>
/// 한글 COM(HWPFrame.HwpObject)을 제어하는 서비스.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static double IndentPt(object hwp, int list, int paragraph, int start)
    {
        dynamic com = hwp;
        com.SetPos(list, paragraph, start);
        dynamic act = com.CreateAction("ParagraphShape");
        dynamic ps = act.CreateSet();
        act.GetDefault(ps);
        // Raw indentation is divided by 200 and rounded to two decimals, e.g. -2000 gives -10.
        return Math.Round(Convert.ToInt32(ps.Item("Indentation")) / 200d, 2);
    }

    /// <summary>
    /// 지정한 리스트의 단락마다 내어쓰기 결과를 수집합니다(최대 500단락).
    /// 접두어가 없는 단락은 제외합니다.
    /// </summary>
    internal static List<HangingIndentResult> HangingIndentList(object hwp, int list, string? headSpace = null)
    {
        dynamic com = hwp;
        var results = new List<HangingIndentResult>();
        for (var startParen = 0; startParen < 500; startParen++)
        {
            if (!(bool)com.SetPos(list, startParen, 0))
                break;
            int pl, pp, ps;
            com.GetPos(out pl, out pp, out ps);
            // Stops when the caret ends up somewhere other than the requested paragraph.
            if (pl != list || pp != startParen)
                break;
            var r = HangingIndentAt(hwp, list, startParen, null, headSpace: headSpace);
            if (r.Status != "noPrefix")
                results.Add(r);
        }
        return results;
    }
}
