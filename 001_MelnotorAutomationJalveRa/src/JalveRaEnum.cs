/*
 * Named constants and enums used by the automation code: parameter IDs, alignment and page-number
 * positions, outline numbering shapes, object types, find-result codes and numeric control IDs,
 * with EnumUtil turning ints or chars into enum values.
 */
using static Melnotor.Automation.JalveRa.JalveRa;

namespace Melnotor.Automation.JalveRa
{
#pragma warning disable IDE1006 

    public class MelnotorConst
    {
        public const int MAXCHINESE = 65536;
    }

    #region 파라미터 & 데이터 에넘 Parameter, Data types

    /// <summary>
    /// FindReplaceLetterCase is a constant, but AlignMode and OutlineNumLevel are mutable statics
    /// shared across the whole process.
    /// </summary>
    public class HWPParameterSetID
    {
        public const int FindReplaceLetterCase = 253;
        public static int AlignMode = 0;
        public static int OutlineNumLevel = 0;

    }

    public enum HwpBreakLatinWordMode
    { keepWord, hyphenation }

    public enum HwpLetterCase
    {
        AllLowerCase,
        AllUpperCase,
        FirstUpperCase,
        WordFirstUpperCase,
        HalfPitch,
        FullPitch
    }

    /// <summary>
    /// 2비트를 한 단위로 도형 마감의 앞 상자가 조합됨 Outline shape head box
    /// </summary>
    internal enum HwpHeadBoxMode
    { 원, 사각, 역삼각, 마름모, 하트, 별 }
    /// <summary>
    /// A scan state is one of these codes.
    /// </summary>
    public enum HwpScanState
    { stspNone = 0, stspDocument = 0x01, stspBody = 0x02, stspSubList = 0x03, stspCell = 0x04, stspParagraph = 0x05, stspControl = 0x06, stspSpecialCharacter = 0x07 }
    public enum HwpFindDirection
    { forward = 0, backward = 1, allDoc = 2 }
    /// <summary>
    /// unknown uses 0xffff so it cannot clash with the numbered formats 0 to 3.
    /// </summary>
    public enum HwpImgFormat { BMP = 0x0000, GIF = 0x0001, JPG = 0x0002, PNG = 0x0003, unknown = 0xffff };
    public enum HwpTextAlignment
    {
        hwpAlignJustify,    // 0, "양쪽"
        hwpAlignLeft,       // 1, "왼쪽"
        hwpAlignRight,      // 2, "오른쪽"
        hwpAlignCenter,     // 3, "가운데"
        hwpAlignDistribute, // 4, "배분"
        hwpAlignDivision    // 5, "나눔"
    };
    public enum HwpPageNumPos
    {
        hwpPageNumPosNone, // 없음
        hwpPageNumPosTopLeft, // 왼쪽 위
        hwpPageNumPosTopCenter, // 가운데 위
        hwpPageNumPosTopRight, // 오른쪽 위
        hwpPageNumPosBottomLeft, // 왼쪽 아래
        hwpPageNumPosBottomCenter, // 가운데 아래
        hwpPageNumPosBottomRight, // 오른쪽 아래
        hwpPageNumPosOutsideTop, // 바깥쪽 위
        hwpPageNumPosOutsideBottom, // 바깥쪽 아래
        hwpPageNumPosInsideTop, // 안쪽 위
        hwpPageNumPosInsideBottom // 안쪽 아래
    };

    public enum TableBreak
    {
        Cell, Table, None
    }

    /// <summary>
    /// 제목, 그림, 표 등.
    /// </summary>
    public enum ParaditType
    {
        notSet,     //미결정
        heading,    //꼬리표: Paragraph with outline number
        title,      //꼬리표: 그림41.  표35. 등
        text,       //보디 텍스트
        unknown     //없어도 되나 일단 잡아 둠
    }

    public enum HwpObjType
    {
        none = -1,
        table,
        gso,    // OCX, Shape_Object and so on
        equation,	// Shape_Object or OLE
        container,	// type:28
        autoNum,
        newNum,
        pageNumCtrl,
        pageHiding,
        hiddenComment,
        header,
        footer,
        footnote,
        endnote,
        autoNumFigure,
        autoNumTable,
        pageNumPos,
        idxMark,
        bookmark,	// 책갈피
        overlappingLetter,
        crossReference
        , field_unknown
        , form_objectCheckbutton
              , form_objectComboBox
              , form_objectUserEdit
              , form_objectListBox
    };

    public enum HwpUnicode
    { halfwidth = 173, fullwidth = 936, hangul = 987, }

    /// <summary>
    /// 없음 is 0 and numberTextText is 1; the following members count up to 16, so 숫자없음 is 17, while
    /// 다수준번호 and 사용자정의 are fixed at 40 and 99.
    /// </summary>
    public enum HwpOutlineShape
    {
        없음,
        numberTextText = 1,             //①②③
        number1DotTextDotText23phase,   //1.1.1.            :1089-1119
        number1DotTextDotText4phase,    //1.1.1.1.          :4353-4403
        numberRightTextText,            //1)2)3) or ①②③
        romanCapTextText,               //I.II.III.IV.      :4713-4785
        romanSmallTextText,             //i.ii.iii.iv.      :7017-7137
        UpperA_TextText,                //A.B.C.            :7497-7521
        LowerA_TextText,                //a.b.c.            :8337-8361
        UpperA_RightTextText,           //A)B)C)
        LowerA_RightTextText,           //a)b)c)
        gananaRightTextText,            //가나다
        kanaRightTextText,              //i)ii)iii)iv)
        integerComplexTextText,        //(①②③)
        romanComplexTextText,          //(i)(ii)(iii)    :8833-8905
        ganaComplexTextText,           //(가)(나)(다)
        kanaComplexTextText,           //(i)(ii)(iii)
        숫자없음,
        다수준번호 = 40,               // 1.1.a.1.1.a
        사용자정의 = 99,
    };

    public enum HeadingType
    {
        none,
        outlineNum,
        note,
        bullet
    };

    /// <summary>
    /// Several names share a value (backward and success are 1, absoluteBackward and gotoBackward
    /// -3, absoluteForward and gotoForward -4, keepGo and gotoSof 0), so ToString of such a value
    /// may give either name and a switch cannot tell them apart.
    /// </summary>
    public enum HwpFindCode
    {
        absoluteBackward = -3,
        absoluteForward = -4,
        backward = 1,
        forward = 2,
        keepGo = 0,
        success = 1,
        fail = -1,
        gotoBackward = -3,
        gotoEof = -2,
        gotoForward = -4,
        gotoSof = 0,
        merge = -999,
        resumeBackward = -5,
        resumeForward = -6
    };

    /// <summary>
    /// Numeric control IDs for comparison with values read from the document; members map one to
    /// one onto the names in HwpObjType, except that ole has no counterpart there.
    /// </summary>
    public enum HwpCtrlID
    {
        // 표, 그림 등을 표현하는 오브젝트 자체: 줄단위 배치를 하지 않은 경우에만 컨트롤로 확인됨. 글자처럼 취급시 CHAR으로 취급됨.
        table = 28015,
        gso = 25193,
        ole = 25199,
        container = 28013,

        //objectCtrlID
        autoNum = 28001,
        newNum = 28002,
        pageNumCtrl = 28003,
        pageHiding = 30325,
        hiddenComment = 29285,
        header = 28520,
        footer = 24936,
        footnote = 32366,
        endnote = 29742,
        autoNumFigure = 25964,
        autoNumTable = 29554,
        pageNumPos = 28784,
        idxMark = 28781,
        bookmark = 30306,
        overlappingLetter = 25708,
        crossReference = 30488,
        field_unknown = 29541,
        form_objectCheckbutton = 24947,
        form_objectComboBox = 24931,
        form_objectUserEdit = 24949,
        form_objectListBox = 24940,
    };

    public static class EnumUtil
    {
        #region Safe cast from int to enum type
        /// <summary>
        /// Parses the number's decimal string with Enum.Parse; a number with no named member gives
        /// an unnamed enum value instead of an exception.
        /// </summary>
        public static T ConvertFromInt<T>(int index) => (T)System.Enum.Parse(typeof(T), index.ToString());
        #endregion

        #region Safe cast from char to enum type
        /// <summary>
        /// Uses the char's UTF-16 code unit as the number, so 'A' is read as 65.
        /// </summary>
        public static T ConvertFromChar<T>(char ch)
        {
            uint number = ch;
            return EnumUtil.ConvertFromInt<T>((int)number);
        }
        #endregion
    }
    #endregion
}
