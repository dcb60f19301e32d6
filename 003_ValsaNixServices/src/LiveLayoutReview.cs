/*
 * Immutable records carry paragraph layout data and the findings and warnings reported on it; each
 * finding builds its own display title.
 */
namespace ValsaNix.Services;

public sealed record LiveParagraph(int? TableIndex, int? CellIndex, int Paragraph, string Text, int[] LineStarts, string[] Lines, int SectionIndex, int? SectionTableIndex, int BodyIndex);

public sealed record LiveLayoutFinding(
    string Id,
    string Kind,
    string Severity,
    int? TableIndex,
    int? CellIndex,
    int Paragraph,
    int? Page,
    string Text,
    string Evidence,
    bool Authored,
    string? ImagePath = null)
{
    /// <summary>
    /// An unrecognized Kind gets the default title, and the page suffix is added only when Page has
    /// a value, so Page 3 appends " · 3쪽" while null appends nothing.
    /// </summary>
    public string DisplayTitle =>
        Kind switch
        {
            "short-last-line" => "짧게 남은 마지막 줄",
            "split-short-label" => "단어 중간에서 나뉜 항목명",
            "paragraph-tail-on-next-page" => "마지막 줄만 다음 쪽으로 넘어감",
            "isolated-last-page-line" => "마지막 쪽에 한 줄만 남음",
            _ => "배치 확인",
        } + (Page is { } page ? $" · {page}쪽" : "");
}

public sealed record LiveLayoutReport(string Basis, int? Pages, LiveLayoutFinding[] Findings, string[] Warnings);
