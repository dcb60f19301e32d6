/*
 * Gets int codes for character, paragraph-numbering, page and column options from their string
 * names. Each method passes its string straight to the same-named method of the hwp field and
 * returns that result unchanged. Nothing here checks, caches or converts the value, so null or
 * unknown names get whatever handling hwp gives them.
 */
namespace Melnotor.Automation.JalveRa;

/// <summary>
/// 속성값 지정에 사용되는 파라미터셋 열거형
/// </summary>
public partial class HwpObject
{
    public int HwpUnderlineType(string HwpUnderlineType)
    {
        return hwp.HwpUnderlineType(HwpUnderlineType);
    }

    public int HwpOutlineType(string HwpOutlineType)
    {
        return hwp.HwpOutlineType(HwpOutlineType);
    }

    public int CharShadowType(string ShadowType)
    {
        return hwp.CharShadowType(ShadowType);
    }

    public int StrikeOut(string StrikeOutType)
    {
        return hwp.StrikeOut(StrikeOutType);
    }

    public int DSMark(string DiacSymMark)
    {
        return hwp.DSMark(DiacSymMark);
    }

    public int ParaHeadAlign(string ParaHeadAlign)
    {
        return hwp.ParaHeadAlign(ParaHeadAlign);
    }

    public int NumberFormat(string NumFormat)
    {
        return hwp.NumberFormat(NumFormat);
    }

    public int PlacementType(string Restart)
    {
        // The parameter is named Restart, but it is forwarded unchanged like every other argument.
        return hwp.PlacementType(Restart);
    }

    public int GutterMethod(string GutterType)
    {
        return hwp.GutterMethod(GutterType);
    }

    public int TextDir(string TextDirection)
    {
        return hwp.TextDir(TextDirection);
    }

    public int PageType(string PageType)
    {
        return hwp.PageType(PageType);
    }

    public int ColDefType(string ColDefType)
    {
        return hwp.ColDefType(ColDefType);
    }

    public int ColLayoutType(string ColLayoutType)
    {
        return hwp.ColLayoutType(ColLayoutType);
    }

    public int Handler(string Handler)
    {
        return hwp.Handler(Handler);
    }

    public int CreateMode(string CreationMode)
    {
        // The CreationMode value reaches hwp.CreateMode unchanged, and that method's int is
        // returned as is.
        return hwp.CreateMode(CreationMode);
    }
}
