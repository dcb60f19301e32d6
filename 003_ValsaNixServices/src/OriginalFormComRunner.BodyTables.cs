using System;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// HWP 자동화(COM) 객체를 dynamic 으로 호출해 본문 문단에 놓인 표를 찾는다.
/// </summary>
public sealed partial class OriginalFormComRunner
{
    /// <summary>
    /// 문단 paragraph 의 글자 위치를 하나씩 훑어 표 컨트롤을 찾고, 앵커가 그 문단(리스트 0)에 있는 표 가운데
    /// nth 번째(0부터, 직전과 같은 앵커는 건너뜀)를 돌려준다. 찾지 못하거나 COM/바인딩 예외가 나면 null.
    /// </summary>
    private static object TableInBodyParagraph(
        dynamic hwp,             // HWP 자동화 객체
        int paragraph,           // 찾아낼 문단의 위치 값
        int nth                   // 찾을 표의 순번 (0=맨 앞)
    )
    {
        object ctrl;
        try
        {
            // ① 문단의 시작으로 캐럿을 이동시킨다. 성공하지 못하면 null을 돌려준다.
            if (!(hwp.SetPos(0, paragraph, 0)))
            {
                return null;
            }
            // ② 문단의 끝으로 이동시킨 뒤 캐럿의 자리값을 읽는다.
            hwp.HAction.Run("MoveParaEnd");
            int col;               // 캐럿의 자리값 (리스트)
            int para;              // 캐럿의 자리값 (문단)
            int pos;               // 캐럿의 자리값 (글자)
            // pos is the paragraph's last character position and becomes the scan's upper bound.
            hwp.GetPos(out col, out para, out pos);
            // 메서드로 전달된 문단의 끝에 캐럿이 있어야 한다. 아니면 포기한다.
            if (para != paragraph)
            {
                return null;
            }
            int index = 0;                        // 찾은 표의 번호
            (int, int, int)? prevAnchor = null;   // 최근 앵커 저장 (중복 방지)
            // The scan runs through pos inclusive, so a control sitting at the paragraph-end caret
            // position is also checked; an empty paragraph still tries position 0.
            for (int cell = 0; cell <= pos; cell++)
            {
                hwp.SetPos(0, paragraph, cell);   // 해당 글자 위치로 캐럿 이동
                string ctrlid = Convert.ToString((object)hwp.FindCtrl());
                if (ctrlid != null && ctrlid.Length > 0)                      // 컨트롤이 있는지 판정
                {
                    ctrl = hwp.CurSelectedCtrl;   // 선택된 컨트롤
                    // The selection made by FindCtrl is cancelled before the next SetPos, and ctrl
                    // is captured first because the cancel clears CurSelectedCtrl.
                    hwp.HAction.Run("Cancel");    // 컨트롤 선택 해제
                    if (ctrl != null)
                    {
                        string ctrl_id = ((dynamic)ctrl).CtrlID;   // 컨트롤의 아이디
                        if (ctrl_id == "tbl")
                        {
                            // 표 개체이면 앵커의 위치를 읽는다.
                            (int list, int para2, int pos2) = Anchor((object)((dynamic)ctrl).GetAnchorPos(0));
                            // Tables whose anchor lies in another list or paragraph are passed
                            // over and do not count toward nth.
                            if (list == 0 && para2 == paragraph)       // 앵커가 문단 안에 있으면
                            {
                                (int, int, int) anchor = (list, para2, pos2);
                                // A table can be found at more than one character position; only a
                                // change from the last counted anchor advances the count, so
                                // repeats are skipped only when consecutive.
                                if (!prevAnchor.HasValue || !(anchor.Item1 == prevAnchor.Value.Item1 && anchor.Item2 == prevAnchor.Value.Item2 && anchor.Item3 == prevAnchor.Value.Item3))   // 최근에 저장한 것과 다르면
                                {
                                    prevAnchor = anchor;               // 최근에 저장한 것으로 보관
                                    // The post-increment compares the count before this table, so
                                    // nth 0 returns the first distinct table anchored here.
                                    if (index++ == nth)                // 요구한 순번의 표이면
                                    {
                                        return ctrl;                   // 해당 표 개체를 돌려 보낸다
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                              || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                              || ex is InvalidCastException)
        {
            // 예외가 발생하면 넘어간다.
        }
        // Reached when fewer than nth+1 distinct tables are anchored here, or after a COM, binding
        // or cast failure.
        return null;                          // 찾지 못했으면 null
    }

    /// <summary>앵커 위치 (리스트·문단·글자) 를 Item("List"/"Para"/"Pos") 에서 Convert.ToInt32 로 읽는다.</summary>
    internal static (int col, int para, int pos) Anchor(dynamic set)
    {
        int col = (int)System.Convert.ToInt32(set.Item("List"));
        int para = (int)System.Convert.ToInt32(set.Item("Para"));
        int pos = (int)System.Convert.ToInt32(set.Item("Pos"));
        return (col, para, pos);
    }
}
