using System.Collections.Generic;

namespace ValsaNix.Services
{
    /// <summary>
    /// table 요소의 치수 속성들.
    /// </summary>
    public sealed record HwpxTable(
        int Index, int Section, int? AnchorBody, int? ParentTable, int? ParentCell,
        int Width, int Height, bool TreatAsChar, int HorzOffset, int VertOffset, int Rows, int Cols,
        IReadOnlyList<HwpxCell> Cells)
    {
        /// <summary>
        /// <c>hp:table</c>의 <c>repeatHeader</c>.
        /// </summary>
        public bool RepeatHeader { get; init; }

        /// <summary>
        /// <c>sz</c>의 <c>protect</c>.
        /// </summary>
        public bool SizeProtected { get; set; }

        /// <summary>
        /// 참조하는 문단의 번호.
        /// </summary>
        public int AnchorParagraph { get; set; }

        /// <summary>
        /// 캡션을 *달고 있는* 문단의 번호.
        /// </summary>
        public int? CaptionHost { get; set; }

        /// <summary>
        /// 캡션이 놓이는 줄의 번호.
        /// </summary>
        public int CaptionLine { get; set; }

        /// <summary>
        /// <c>noAdjust</c>.
        /// </summary>
        public bool NoAdjust { get; set; }

        /// <summary>
        /// <c>flowWithText</c> 원본값.
        /// </summary>
        public bool FlowWithText { get; set; } = true;

        /// <summary>
        /// 원본 <c>allowOverlap</c>.
        /// </summary>
        public bool AllowOverlap { get; set; }

        /// <summary>그리기글상자 host의 문단 번호. 읽을 곳이 없으면 <c>-1</c>.</summary>
        public int DrawTextHost { get; set; } = -1;

        /// <summary>host 문단 좌측 여백(px).</summary>
        public int DrawTextMarginLeft { get; set; }

        /// <summary>
        /// group shape cursor의 <c>x2</c>.
        /// </summary>
        public int DrawTextGroupX { get; set; }

        /// <summary>
        /// group shape cursor의 <c>y2</c> — <c>DrawTextGroupX</c>와 같은 부류.
        /// </summary>
        public int DrawTextGroupY { get; set; }

        /// <summary>
        /// <c>IsInGroupBox()==true</c>.
        /// </summary>
        public bool DrawTextInGroupBox { get; set; }

        /// <summary>
        /// 그룹 상자 안 위치 계산에 쓰는 하강값과 스케일 분자·분모.
        /// </summary>
        public (int Desc, int ScaleNum, int ScaleDen)? BoxInGroupBox { get; set; }

        /// <summary>host 문단의 <c>top_spacing</c>(<c>margin_top</c>).</summary>
        public int DrawTextMarginTop { get; set; }

        /// <summary>host 문단 첫 줄의 <c>DrawLineDown</c> 축소.</summary>
        public int DrawTextLineDown { get; set; }

        /// <summary>host의 <c>ftype == FT_TEXTBOX &amp;&amp; vparagap != 0</c> 추가 하강.</summary>
        public int DrawTextFloatDown { get; set; }

        /// <summary>host 문단 정렬 보정.</summary>
        public int DrawTextAlignX { get; set; }

        /// <summary>
        /// host 문단의 그림이 <b>인라인 글상자 개체에 앵커된 것인가</b>.
        /// </summary>
        public bool DrawTextBoxInline { get; set; }

        /// <summary>raw <c>vertRelTo</c> 토큰.</summary>
        public string VertRelTo { get; set; } = "PARA";

        /// <summary>raw <c>vertAlign</c> 토큰.</summary>
        public string VertAlign { get; set; } = "TOP";

        /// <summary>raw <c>horzRelTo</c> 토큰.</summary>
        public string HorzRelTo { get; set; } = "COLUMN";

        /// <summary>raw <c>horzAlign</c> 토큰.</summary>
        public string HorzAlign { get; set; } = "LEFT";

        /// <summary>raw <c>textWrap</c> 토큰.</summary>
        public string Wrap { get; set; } = "TOP_AND_BOTTOM";

        /// <summary>글자처럼 아니고 겹치는 배치.</summary>
        public bool OverText => !TreatAsChar && Wrap is "IN_FRONT_OF_TEXT" or "BEHIND_TEXT";

        /// <summary>raw <c>pageBreak</c> 토큰.</summary>
        public string PageBreak { get; set; } = "CELL";

        /// <summary><c>inMargin</c> 셀 간격.</summary>
        public int CellSpacing { get; set; }

        /// <summary><c>outMargin</c> 상.</summary>
        public int OutMarginTop { get; set; }

        /// <summary><c>outMargin</c> 좌.</summary>
        public int OutMarginLeft { get; set; }

        /// <summary><c>outMargin</c> 우.</summary>
        public int OutMarginRight { get; set; }

        /// <summary><c>outMargin</c> 하.</summary>
        public int OutMarginBottom { get; set; }

        /// <summary>개체 배치 위치.</summary>
        public int ControlPosition { get; set; } = -1;

        /// <summary>이 표에 달린 캡션.</summary>
        public HwpxCaption? Caption { get; set; }

        /// <summary>
        /// 위쪽에 붙은 캡션이 표 위에 차지하는 높이.
        /// </summary>
        public int CaptionAbove => Caption is { Side: "TOP" } u
            ? (((TreatAsChar ? InlineCaptionWithoutSpacing
                 : FloatingCaptionWithoutSpacing
                   && (u.Text.Length > 0 || BlankCaptionWithoutSpacing && u.Blank))
                ? u.TextHeight : u.Height) + u.Gap)
            : 0;

        /// <summary>옆(왼쪽) 캡션 — <c>SideCaptionRoom</c>이 켜져 있을 때만 자리를 준다.</summary>
        public int CaptionLeft => SideCaptionRoom && Caption is { Side: "LEFT" } l
            ? l.Width + l.Gap : 0;

        /// <summary>옆(오른쪽) 캡션 — 같은 조건.</summary>
        public int CaptionRight => SideCaptionRoom && Caption is { Side: "RIGHT" } r
            ? r.Width + r.Gap : 0;

        /// <summary>아래쪽 캡션 — 위와 같은 규칙, <c>BOTTOM</c> 쪽.</summary>
        public int CaptionBelow => Caption is { Side: "BOTTOM" } d
            ? (((TreatAsChar ? InlineCaptionWithoutSpacing
                 : FloatingCaptionWithoutSpacing
                   && (d.Text.Length > 0 || BlankCaptionWithoutSpacing && d.Blank))
                ? d.TextHeight : d.Height) + d.Gap)
            : 0;

        /// <summary>
        /// 옆 캡션에 자리를 줄 것인가. 기본 켬.
        /// </summary>
        public static bool SideCaptionRoom { get; set; } = true;

        /// <summary>
        /// 글자처럼 놓인 표의 캡션을 줄간격 없는 높이(<c>TextHeight</c>)로 잴 것인가.
        /// <c>false</c>면 캡션 전체 높이를 쓴다.
        /// </summary>
        public static bool InlineCaptionWithoutSpacing { get; set; } = true;

        /// <summary>떠있는 표의 캡션을 줄간격 없는 높이로 잴 것인가.</summary>
        public static bool FloatingCaptionWithoutSpacing { get; set; } = true;

        /// <summary>빈 캡션(<c>blank=true</c>)에 줄간격 없는 계량을 적용할 것인가.
        /// false면 일반 캡션으로 취급한다.</summary>
        public static bool BlankCaptionWithoutSpacing { get; set; } = true;
    }
}
