namespace ValsaNix.Services;

public sealed record ParagraphControl(
    string Type, int At,
    string? Text = null, bool? Clipped = null, int? Number = null);

public sealed record NeighbourParagraph(
    int Paragraph,
    string Text);

/// <summary>
/// Result of deleting a paragraph, with its neighbours and a note.
/// </summary>
public sealed record DeleteParagraphResult(
    int List, int Paragraph,
    NeighbourParagraph Previous,
    NeighbourParagraph Next,
    string Note)
{
    public bool ObjectsOnly { get; init; }
    public IReadOnlyList<EmptyNumberedParagraph>? EmptyNumbered { get; init; }
}

/// <summary>
/// Code has the form "N-&gt;M": N is the empty paragraph's original number, M its final position
/// after batch processing, e.g. "9-&gt;18"; List and Paragraph point at the merged target.
/// </summary>
public sealed record EmptyNumberedParagraph(
    string Code,	// "N->M" 형식. N = 원래 empty 번호, M = 일괄 처리 후 최종 위치 (예: "9->18")
    int List,	// 최종 list_idx (앞 리스트에 합쳐졌으면 합쳐진 리스트의 idx)
    int Paragraph,	// 최종 para_idx (앞 단락에 합쳐졌으면 앞 단락의 para)
    string Head,	// 확장 앵커 prefix ("#N##" 또는 "#N#")
    string Fix);	// 번호 호스트 셀 컨텍스트 ("<table@ppara/x,y> <셀 텍스트>")
