/*
 * Each method hands its one string argument unchanged to the same-named method on the hwp field
 * and returns that call's int result, with no checks, conversion or state of its own, so any call
 * order or validation is left to hwp.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpObject
    {
        #region 01) 기존 한/글의 오토메이션 COM 객체를 C# 에 맞게 변환
        public int CreateID(string CreationID) => hwp.CreateID(CreationID);
        public int HAlign(string HAlign) => hwp.HAlign(HAlign);
        public int LineWrapType(string LineWrap) => hwp.LineWrapType(LineWrap);
        public int VAlign(string VAlign) => hwp.VAlign(VAlign);
        public int VertRel(string VertRel) => hwp.VertRel(VertRel);
        public int HorzRel(string HorzRel) => hwp.HorzRel(HorzRel);
        public int WidthRel(string WidthRel) => hwp.WidthRel(WidthRel);
        public int HeightRel(string HeightRel) => hwp.HeightRel(HeightRel);
        public int TextWrapType(string TextWrap) => hwp.TextWrapType(TextWrap);
        public int TextFlowType(string TextFlow) => hwp.TextFlowType(TextFlow);
        public int TextArtAlign(string TextArtAlign) => hwp.TextArtAlign(TextArtAlign);
        public int SideType(string SideType) => hwp.SideType(SideType);
        /// <summary>
        /// The parameter is named BorderType, but the call still goes to hwp.BorderShape, following
        /// the method's name rather than the parameter's.
        /// </summary>
        public int BorderShape(string BorderType) => hwp.BorderShape(BorderType);
        public int TableBreak(string PageBreak) => hwp.TableBreak(PageBreak);
        public int HwpZoomType(string ZoomType) => hwp.HwpZoomType(ZoomType);

        #endregion
    }
}
