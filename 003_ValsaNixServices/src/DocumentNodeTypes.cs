namespace ValsaNix.Services;

/// <summary>마크다운 문서의 한 덩어리(문단 또는 표).</summary>
public interface IDocumentNode
{
}

/// <summary>
/// 문단 종류. Outline1~Outline9는 1부터 이어지고(개요 수준 = 값), Heading1~Heading9는 같은 개요 문단의 다른 이름이다.
/// </summary>
public enum ParagraphType
{
    Body,
    Outline1, Outline2, Outline3, Outline4, Outline5, Outline6, Outline7, Outline8, Outline9,
    BlankLine,
    Quote,
    ListDot,
    ListDash,
    ListCircle,
    ListSquare,
    ListCircledNum,
    Heading1 = Outline1, Heading2 = Outline2, Heading3 = Outline3, Heading4 = Outline4, Heading5 = Outline5,
    Heading6 = Outline6, Heading7 = Outline7, Heading8 = Outline8, Heading9 = Outline9,
}

/// <summary>글자 꾸밈. Plain은 꾸밈 없는 Normal의 다른 이름이다.</summary>
public enum InlineType
{
    Normal,
    Bold,
    Italic,
    BoldItalic,
    Code,
    Plain = Normal,
}
