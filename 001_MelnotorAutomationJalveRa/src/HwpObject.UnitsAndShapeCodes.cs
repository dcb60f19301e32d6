namespace Melnotor.Automation.JalveRa;

/// <summary>
/// HWP 객체.
/// </summary>
public partial class HwpObject
{
    /// <Description>도형 객체 선택 상태를 선택되지 않은 상태로 전환한다.</Description>
    public void UnSelectCtrl() => hwp.UnSelectCtrl();
    
    /// <Description>단위 변환 : 밀리미터(mm)를 HWPUNIT으로 변환한다.</Description>
    ///<param name="mili">밀리미터(mm) 단위</param>
    /// <return>HWPUNIT의 값</return>
    public int MiliToHwpUnit(double mili)
    {
        // The millimetre value is forwarded without any local scaling or rounding. The automation
        // object alone decides how fractional millimetres become a whole HWPUNIT count. Negative
        // or zero input is not filtered here.
        return hwp.MiliToHwpUnit(mili);
    }

    /// <Description>단위 변환 : 포인트(pt)를 HWPUNIT으로 변환한다.</Description>
    ///<param name="Point">포인트(pt) 단위</param>
    /// <return>HWPUNIT의 값</return>
    public int PointToHwpUnit(double Point)
    {
        // Points are converted by the automation object, not by a fixed factor here. This keeps
        // the result consistent with the processor's own unit handling. As with millimetres, the
        // input value is passed through without any validation.
        return hwp.PointToHwpUnit(Point);
    }

    /// <Description>RGB색 상 값을 가져온다. R은 빨강, G 는 녹색, B 는 파랑을 나타낸다.</Description>
    ///<param name="red">빨간색</param>
    ///<param name="green">녹색</param>
    ///<param name="blue">파린생</param>
    /// <return>RGB 색상값</return>
    public int RGBColor(byte red, byte green, byte blue)
    {
        // The byte parameters keep each channel within 0 to 255 before the call, so no range check
        // is needed here. The channels are passed in red, green, blue order exactly as received,
        // and the packed colour value comes back from the automation object unchanged.
        return hwp.RGBColor(red,green,blue);
    }
    
    /// <Description>
    /// 도형 선 굵기 문자열. sztHeight에는 “0.1mm", "10pt", "1234hwp"의 형식으로. 값 
    /// 생략시 0.12 mm
    /// </Description>
    /// <param name="LineWidth">0.1mm, 10pt, 1234hwp</param>
    /// <return>0.1mm, 10pt, 1234hwp조합으로 알맞은 값을 리턴</return>
    public int HwpLineWidth(string LineWidth) => hwp.HwpLineWidth(LineWidth);

    /// <Description>
    /// 선의 종류 문자열. 값 생략시 실선 
    /// </Description>
    /// <param name="LineType">SOLD, DASH, DOT, DASHDOT, DASHDOTDOT, LONGDASH, CIRCLE, DOUBLESLIM,
    /// SLIMTHICK,THIKSLIM, SLIMTHICKSLIM</param>
    /// <return>LineType의 값을 리턴</return>
    public int HwpLineType(string LineType) => hwp.HwpLineType(LineType);

    /// <Description>그림 효과</Description>
    /// <param name="PicEffect">노효과, 그레이 스케일, 흑백</param>
    /// <return>PicEffect의 값을 리턴</return>
    public int PicEffect(string PicEffect) => hwp.PicEffect(PicEffect);

    /// <Description>
    /// 화살표 모양 문자열
    /// 값 생략시 화살표 모양을 바꾸지 않음
    /// </Description>
    /// <param name="EndStyle">(Normal, Arrow, Spear, ConcaveArrow, EmptyDiamond, EmptyCircle, EmptyBox,
    /// FilledDiamond, FilledCircle, FilledBox)</param>
    /// <return>EndStyle의 값을 리턴</return>
    public int EndStyle(string EndStyle) => hwp.EndStyle(EndStyle);
    
    /// <Description>화살표 크기 문자열</Description>
    /// <param name="EndSize">(VerySmall, SmallSmall, SmallMedium, SmallLarge, MediumSmall,
    /// MediumMedium, MediumLarge, LargeSmall, LargeMedium, LargeLarge)</param>
    /// <return> EndSize의 값을 리턴</return>
    public int EndSize(string EndSize) => hwp.EndSize(EndSize);
    
    ///<Description>개요 스타일</Description>
    /// <param name="HwpOutlineStyle">(Solid, Offset, Shadow)</param>
    /// <returns> hwp.Outline.Value의 값을 리턴</returns>
    public int HwpOutlineStyle(string HwpOutlineStyle) => hwp.HwpOutlineStyle(HwpOutlineStyle);
    
    /// <Description>도형 채우기를 할 이미지의 경로를 가져온다.</Description>
    /// <param name="fillimage">채우기 이미지의 경로</param>
    /// <return>도형 채우기 할 이미지의 경로를 리턴</return>
    public int DrawFillImage(string fillimage) => hwp.DrawFillImage(fillimage);

    /// <Description>도형 채우기할 그림 선택</Description>
    /// <param name="ShadowType">직접선택, 바둑판식으로 모두, 가운데로, 가운데 위로, 가운데 아래로,
    /// 왼쪽 가운데로, 왼쪽 위로, 왼쪽 아래로, 오른쪽 가운데로, 오른쪽 위로, 오른쪽 아래로, 크기에 맞추어 등으로
    /// 구성된 문자열. 직접설정, TileAll, Center, CenterTop, CenterBottom, LeftCenter, LeftTop,
    /// LeftBottom, RightCenter, RightTop, RightBottom, Resize</param>
    /// <returns>ShadayType을 리턴</returns>
    public int DrawShadowType(string ShadowType) => hwp.DrawShadowType(ShadowType);

    /// <Description>도형 채우기 그러데이션. 문자열. Value</Description>
    /// <param name="Gradation">기본값 : 2, Sorted(Value / 10)
    /// LINEAR_SORT(2)선형-단계적 
    ///LINEAR_XSORT(9)선형_가로축A,
    ///LINEAR_YSORT(10)선형_세로축B,
    ///LINEAR_XINVERSESORT(11)선형_가로축B,
    ///LINEAR_YINVERSESORT(12)선형_세로축A,
    ///RADIAL_SORT(20)방사형-단계적,
    ///CONICAL_SORT(30)원추형-단계적,
    ///SQUARE_SORT(40)사각형-단계적</param>
    /// <return>도형 채우기 그러데이션을 리턴</return>
    public int Gradation(string Gradation) => hwp.Gradation(Gradation);

    /// <Description>도형 채우기를 할 무늬 모양</Description>
    /// <param name="HatchStyle">가로줄, 세로줄, 역대각선, 하향대각선, 십자형, 취자형,
    /// 수평 직선, 수직 직선, 우하향 사선, 좌하향 사선, 격자 무늬, 바둑판 무늬, 직선 없음</param>
    /// <returns>도형 채우기할 무늬 모양을 리턴 HWP2023에 포함</returns>
    public int HatchStyle(string HatchStyle) => hwp.HatchStyle(HatchStyle);

    /// <Description>도형 채우기 영역 문자열</Description>
    /// <param name="FillArea">종이, 문단</param>
    /// <returns>도형 채우기 영역의 문자열 리턴</returns>
    public int FillAreaType(string FillArea) => hwp.FillAreaType(FillArea);

    /// <Description>글자 채우기 형태. 문자열</Description>
    /// <param name="FontType">솔리드, 그라데이션, 그림, 무늬</param>
    /// <returns>Value:도형 채우기 영역의 값,문자열 :fontype   의 리턴값</returns>
    public int FontType(string FontType)
    {
        // The string is handed to the automation object as given, and the integer code it returns
        // is passed straight back. The documented inputs are the solid, gradation, picture and
        // hatch fill forms. Callers should store the result rather than the name when setting fill
        // properties.
        return hwp.FontType(FontType);
    }
}
