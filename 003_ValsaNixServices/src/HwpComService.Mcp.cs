using ValsaNix.Models;

namespace ValsaNix.Services;

// MCP 도구의 진입점: 문단 ID 다시 찾기와 문단 글 바꾸기.
public partial class HwpComService
{
    /// <summary>
    /// 문단 ID(ref)가 가리키던 문단을 지금 문서에서 다시 찾는다: 그 자리면 verified, reach 안의 가까운 자리에서
    /// 글 지문(과 앞뒤 문단)이 맞으면 moved, 못 찾으면 stale(ParagraphLookup.Find).
    /// </summary>
    public ParagraphMatch MatchParagraph(HwpDocumentInfo doc, int list, int paragraph, string text,
        string? previous, string? next, int reach)
        => TraceCom($"MatchParagraph(doc={doc.DocumentId}, {list}:{paragraph})", () => new ParagraphLookup
        {
            service = this, doc = doc, list = list, paragraph = paragraph,
            text = text, previous = previous, next = next, reach = reach,
        }.Find());

    /// <summary>문단 글 바꾸기(set_paragraph_text): 열린 문서에서, 입력 잠금과 쓰기 보호 안에서 <see cref="FitParagraph"/>를 돌린다.</summary>
    public (ParagraphFit Fit, bool Applied, HangingIndentResult? HangingIndent, ParagraphShapeChange? ParaShape, List<StyleFix>? Styles)
        SetParagraphText(HwpDocumentInfo doc, int list, int paragraph, string text, int? color, bool colorHead,
            int? maxLines, bool answerStyle, bool keepCommon, bool hangingIndent, ParagraphShapeRequest? paraShape, string expectedText)
        => new ParagraphTextRequest
        {
            service = this, doc = doc, list = list, paragraph = paragraph, text = text, color = color, colorHead = colorHead,
            maxLines = maxLines, answerStyle = answerStyle, keepCommon = keepCommon, hangingIndent = hangingIndent,
            paraShape = paraShape!, expectedText = expectedText,
        }.Run();
}
