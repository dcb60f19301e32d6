using System;
using Microsoft.CSharp;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 캐럿 위치 문단에 스타일(styleId)을 적용한다.
    /// 이미 같은 스타일이면 실행하지 않고 성공으로 처리한다.
    /// </summary>
    internal static bool ApplyStyleAtCaret(object hwp, int styleId)
    {
        dynamic app = hwp;
        dynamic action = app.CreateAction("Style");
        dynamic set = action.CreateSet();
        // GetDefault loads the caret paragraph's current style into the set, which the check below
        // compares against.
        action.GetDefault(set);

        if (Convert.ToInt32(set.Item("Apply")) == styleId)
            return true;

        set.SetItem("Apply", styleId);
        return (bool)action.Execute(set);
    }
}
