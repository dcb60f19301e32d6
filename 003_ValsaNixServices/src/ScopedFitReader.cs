using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>
/// 한글 인스턴스에서 문단 하나의 화면 줄을 읽되(<see cref="ParagraphFitReader.ReadLines"/>), 읽는 동안 옮긴
/// 캐럿은 읽기가 끝나면 원래 자리로 돌린다.
/// </summary>
public static class ScopedFitReader
{
    public static List<LayoutAuditLine> ReadLines(JalveRa hwp, int list, int para)
    {
        object native = hwp.hwp.hwp;
        LayoutCom.GetPos(native, out int l0, out int p0, out int c0);
        try { return ParagraphFitReader.ReadLines(native, list, para); }
        finally { LayoutCom.SetPos(native, l0, p0, c0); }
    }
}
