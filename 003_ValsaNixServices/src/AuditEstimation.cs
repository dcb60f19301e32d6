using System.Text;

namespace ValsaNix.Services;

/// <summary>
/// 저장된 줄로 추정한 쪽 배치(<see cref="DocumentLayoutAudit.Estimate"/>)를 한글이 내준 쪽 글과, 캐럿으로 읽은
/// 줄에 대 본다. 결과는 레이아웃 사례(<see cref="LayoutCaseStore"/>)에 추정과 실제로 함께 남는다.
/// </summary>
public static class AuditEstimation
{
    /// <summary>순서를 볼 만큼 긴 글만 본다: 짧은 글(번호·기호)은 여러 쪽에 되풀이된다.</summary>
    const int OrderText = 6;

    /// <summary>
    /// 쪽마다 추정을 쪽 글에 맞춘다: 줄의 글이 추정한 쪽의 글에 없고 바로 앞이나 뒤 쪽의 글에 있으면 그 쪽으로
    /// 옮긴다. 그다음 같은 문단의 읽은 줄과 대 보아 다른 곳(줄 수, 줄의 쪽, 줄 바뀜 자리)을 Note에 적는다.
    /// 두 목록은 같은 모델의 문단마다 하나씩이라 같은 자리끼리 대 본다.
    /// </summary>
    public static List<LayoutAuditParagraph> PerPage(IReadOnlyList<LayoutAuditParagraph> estimate,
        IReadOnlyList<LayoutAuditParagraph> audited, IReadOnlyList<string> pageTexts)
    {
        var pages = pageTexts.Select(Clean).ToList();
        bool On(int page, string text) => page >= 1 && page <= pages.Count && pages[page - 1].Contains(text, StringComparison.Ordinal);
        LayoutAuditLine Placed(LayoutAuditLine line)
        {
            string text = Clean(line.Text);
            if (text.Length == 0 || On(line.Page, text)) return line;
            foreach (int near in new[] { line.Page + 1, line.Page - 1 })
                if (On(near, text)) return line with { Page = near };
            return line;
        }
        var result = new List<LayoutAuditParagraph>(estimate.Count);
        for (int i = 0; i < estimate.Count; i++)
        {
            var lines = estimate[i].Lines.Select(Placed).ToList();
            var actual = i < audited.Count ? audited[i].Lines : null;
            result.Add(estimate[i] with { Lines = lines, Note = actual is null ? estimate[i].Note : Difference(lines, actual) });
        }
        return result;
    }

    /// <summary>
    /// 본문 순서의 글이 쪽 글에서 같은 순서로 나오지 않는가: 글마다 앞 글을 찾은 자리 뒤에서 찾고, 거기 없는데
    /// 더 앞에 있으면 순서가 다르다. 쪽 글에 아예 없는 글(숨은 글 등)은 건너뛴다.
    /// </summary>
    public static bool TextOrderMiss(IReadOnlyList<string> order, IReadOnlyList<string> pageTexts)
    {
        string all = Clean(string.Concat(pageTexts));
        int at = 0;
        foreach (string text in order.Select(Clean).Where(t => t.Length >= OrderText))
        {
            int found = all.IndexOf(text, at, StringComparison.Ordinal);
            if (found >= 0) { at = found + text.Length; continue; }
            if (all.Contains(text, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>추정한 줄과 읽은 줄이 다른 첫 곳. 같으면 null.</summary>
    static string? Difference(IReadOnlyList<LayoutAuditLine> estimated, IReadOnlyList<LayoutAuditLine> actual)
    {
        if (estimated.Count != actual.Count) return $"줄 수: 추정 {estimated.Count} · 한글 {actual.Count}";
        for (int k = 0; k < estimated.Count; k++)
        {
            if (estimated[k].Page != actual[k].Page) return $"{k + 1}째 줄 쪽: 추정 {estimated[k].Page} · 한글 {actual[k].Page}";
            if (estimated[k].Start != actual[k].Start) return $"{k + 1}째 줄 시작: 추정 {estimated[k].Start} · 한글 {actual[k].Start}";
        }
        return null;
    }

    /// <summary>빈칸과 BOM을 뺀 글: 쪽 글의 줄 나눔·띄어쓰기가 찾기를 막지 않게.</summary>
    static string Clean(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
            if (!char.IsWhiteSpace(c) && c != '\uFEFF') builder.Append(c);
        return builder.ToString();
    }
}
