/*
 * Checks the page layout of a report and returns a sorted list of issues. Check first turns each
 * page outline into an ordered list of Item records, leaving out footnotes and marking empty
 * paragraphs. It then makes four passes over them: empty pages and blank paragraphs at the top of
 * a page, heading placement, short last lines, and captions split from their figure or table
 * across a page. Each issue can carry a fix as an anonymous op object, such as delete_paragraph or
 * insert_page_break. Options decide which rules and pages are reported.
 */
namespace ValsaNix.Services;

using System.Text.RegularExpressions;
using ValsaNix.Services.Balance;

/// <summary>
/// 보고서의 쪽 배치를 검사합니다.
/// 판독(Layout 추출)은 변환기의 몫이고, 판정은 여기서 합니다.
///
/// 규칙은 구조적입니다. 빈 쪽·쪽 맨 위 빈 문단·쪽 하단 홀제목·짧은 마지막 줄·
/// 쪽을 사이에 두고 갈린 캡션·바로 위가 본문인 제목.
/// </summary>
public static class ReportLayoutLint
{
    public static readonly string[] Rules = ["blank-page", "page-top-blank", "heading-at-page-bottom",
        "short-last-line", "caption-split", "heading-no-blank-above"];
    /// <summary>빈 문단을 지워 고칠 수 있는 규칙.</summary>
    public static readonly string[] FixableRules = ["blank-page", "page-top-blank"];

    /// <summary>
    /// Looks for a LegacyRule entry whose value equals rule and whose key is one of Rules, and
    /// returns that key. When there is no such entry, the default pair has a null Key, so rule is
    /// returned unchanged.
    /// </summary>
    public static string RuleName(string rule) =>
        BalanceRules.LegacyRule.FirstOrDefault(p => p.Value == rule && Rules.Contains(p.Key)).Key ?? rule;

    /// <summary>
    /// Returns the given rules followed by the legacy name of each rule that has one.
    /// </summary>
    public static string[] RuleArgs(IEnumerable<string> rules) =>
        [.. rules, .. rules.Select(r => BalanceRules.LegacyRule.GetValueOrDefault(r)).OfType<string>()];

    internal static readonly Regex PictureCaption = new(
        @"^\s*[<\[(〈［]?\s*(그림|사진|도면|Figure|Fig\.?)\s*[0-9]", RegexOptions.IgnoreCase);
    /// <summary>
    /// After Replace, the class reads [0-9], so a table caption, like a picture caption, needs a
    /// digit after an optional opening bracket and the label.
    /// </summary>
    internal static readonly Regex TableCaption = new(
        @"^\s*[<\[(〈［]?\s*(표|Table)\s*[0-999]".Replace("999", "9"), RegexOptions.IgnoreCase);

    /// <summary>공백을 하나로 줄이고 40자가 넘으면 잘라 말줄임표를 붙입니다.</summary>
    internal static string Shorten(string s)
    {
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // For example, a 50-character string after collapsing becomes its first 40 characters plus
        // "…".
        return s.Length <= 40 ? s : s[..40] + "…";
    }

    /// <summary>
    /// Makes one delete_paragraph op per paragraph number, always in section 0, with empty text.
    /// </summary>
    internal static object DeleteOps(IEnumerable<int> paras) =>
        paras.Select(p => new { op = "delete_paragraph", args = new { section = 0, para = p, text = "" } }).ToList();

    public static List<ReportLayoutIssue> Check(IReadOnlyList<PageOutline> outline,
        IReadOnlyDictionary<string, string> pageBreaks, IReadOnlyList<OutlineHeading> headings, ReportLayoutOptions options,
        IReadOnlySet<int>? hostParagraphs = null)
    {
        var issues = new List<ReportLayoutIssue>();
        void Add(string rule, string severity, int page, int? para, string text, string message, object? fix = null,
            IReadOnlyList<int>? deletable = null)
        {
            // Rules switched off and pages not shown are dropped here, so every pass can call Add
            // freely.
            if (!options.On(rule) || !options.Shown(page)) return;
            // The id is temporary and is renumbered after the final sort.
            issues.Add(new($"i{issues.Count + 1}", rule, severity, page, para is null ? null : 0, para, Shorten(text), message)
            {
                Fix = fix, Deletable = deletable ?? [],
            });
        }

        // Only List 0 headings count. When several share a paragraph, the first one is kept.
        var headingAt = headings.Where(h => h.List == 0).GroupBy(h => h.Paragraph)
            .ToDictionary(g => g.Key, g => g.First());

        // 쪽 → 그 쪽의 블록들(각주 제외)을 위에서부터 차례로.
        var items = outline.Select(p =>
        {
            var ordered = p.Blocks.Where(b => b.Kind != "각주").OrderBy(b => b.Top).Select(b =>
            {
                var firstLine = b.LineBoxes.FirstOrDefault();
                // A paragraph number is taken only when the first line's List is null or 0.
                int? para = firstLine is { List: null or 0 } ? firstLine.Paragraph : null;
                // A block counts as Empty only if it is a paragraph with blank text and no
                // pictures or cells, and is neither a heading paragraph nor in hostParagraphs.
                return new Item(p.Page, b, para,
                    b.Kind == "문단" && b.Text.Trim().Length == 0 && b.Pictures.Count == 0 && b.Cells.Count == 0
                        && (para is not { } q || !headingAt.ContainsKey(q) && hostParagraphs?.Contains(q) != true),
                    firstLine?.StartsParagraph == true, firstLine?.ParagraphKey);
            }).ToList();
            return (p.Page, Items: ordered);
        }).ToList();
        // Is 0 when the outline is empty.
        int lastPage = outline.Count == 0 ? 0 : outline.Max(p => p.Page);

        // 이 문단이 쪽 나눔으로 새 쪽을 시작하는가.
        bool StartsPage(Item i) => i.StartsParagraph && i.Key is { } k && pageBreaks?.GetValueOrDefault(k) is not null;

        // 빈 쪽 — 쪽 나눔 뒤에 내용이 없는 쪽, 시작은 빈 문단인 쪽(앞 쪽 끝에서 밀려 온).
        var emptyPages = new HashSet<int>();
        foreach (var (page, raw) in items)
        {
            // A page with no blocks is neither a blank page nor a page-top case.
            if (raw.Count == 0) continue;
            if (raw.All(i => i.Empty))
            {
                var gaps = raw.Where(i => i.Paragraph is not null).Select(i => i.Paragraph!.Value).Distinct().ToList();
                emptyPages.Add(page);
                // Both branches report the gaps for deletion, but only the error case lists them
                // as Deletable, so an automatic fix removes only pushed-over blanks.
                if (StartsPage(raw[0]))
                    // 표지 뒤·부록 앞을 비우려고 일부러 둔 빈 쪽일 수 있습니다 — 자동 삭제는 적용하지 않습니다.
                    Add("blank-page", "info", page, gaps.FirstOrDefault(), "",
                        $"{page}쪽은 쪽 나눔으로 시작한 빈 쪽입니다(표지 뒷면 등 일부러 둔 것일 수 있어 fix로 지우지 않음). 필요 없으면 delete_paragraph로 지우세요.",
                        gaps.Count > 0 ? DeleteOps(gaps) : null);
                else
                    Add("blank-page", "error", page, gaps.FirstOrDefault(), "",
                        $"{page}쪽에 빈 문단 {raw.Count}개만 있습니다(빈 쪽 — 앞 쪽 끝에서 밀려 온 빈 문단).",
                        gaps.Count > 0 ? DeleteOps(gaps) : null, deletable: gaps);
                continue;
            }
            // Page 1 is never checked for leading blanks.
            if (page == 1) continue;
            var top = raw.TakeWhile(i => i.Empty).ToList();
            if (top.Count == 0 || StartsPage(top[0])) continue;
            var topGaps = top.Where(i => i.Paragraph is not null).Select(i => i.Paragraph!.Value).Distinct().ToList();
            // raw[top.Count] exists because the all-empty case has already continued.
            bool underHeading = raw[top.Count].Paragraph is { } q && headingAt.ContainsKey(q);
            Add("page-top-blank", "warning", page, topGaps.FirstOrDefault(), "",
                $"{page}쪽이 빈 문단 {top.Count}개로 시작합니다{(underHeading ? "(그 아래 제목 — 쪽 맨 위 제목 위에는 빈 문단을 두지 않음)" : "")}. 앞 쪽 끝에서 밀려 온 빈 문단이면 지우세요.",
                topGaps.Count > 0 ? DeleteOps(topGaps) : null, deletable: topGaps);
        }

        var all = items.SelectMany(p => p.Items).ToList();
        // Maps each paragraph to the lowest page it appears on.
        var firstOfPage = all.Where(i => i.Paragraph is not null).GroupBy(i => i.Paragraph!.Value)
            .ToDictionary(g => g.Key, g => g.Min(i => i.Page));
        // Maps each paragraph to whether the block that starts it is empty.
        var startsAt = all.Where(i => i.Paragraph is not null && i.StartsParagraph)
            .GroupBy(i => i.Paragraph!.Value).ToDictionary(g => g.Key, g => g.First().Empty);
        foreach (var h in headingAt.Values.OrderBy(h => h.Paragraph))
        {
            int k = h.Paragraph;
            // Falls back to the heading's own page. The heading is skipped when neither gives a
            // page.
            int? at = firstOfPage.TryGetValue(k, out var fp) ? fp : h.Page;
            if (at is not { } P) continue;
            var self = all.FirstOrDefault(i => i.Paragraph == k && i.Page == P);
            var next = all.Where(i => i.Paragraph > k && !i.Empty).OrderBy(i => i.Paragraph).FirstOrDefault();
            // A table or picture lower on the same page means the heading is not at the page
            // bottom.
            bool inlay = self is not null && all.Any(i => i.Page == P && i.Block.Kind != "문단" && i.Block.Top > self.Block.Top);
            // For example, if heading paragraph 12 sits on page 3, the next non-empty paragraph is
            // on page 4, and page 3 is neither the last page nor an empty page, a warning suggests
            // a break before 12.
            if (next is not null && next.Page > P && P < lastPage && !inlay && !emptyPages.Contains(P))
                Add("heading-at-page-bottom", "warning", P, h.Paragraph, h.Text,
                    $"제목 「{Shorten(h.Text)}」이(가) {P}쪽 끝에 홀로 남고 내용은 {next.Page}쪽에서 시작합니다. 제목 앞에서 쪽을 나누거나(insert_page_break) 앞 내용을 줄이세요.",
                    new { op = "insert_page_break", args = new { section = 0, para = h.Paragraph }, reason = "제목을 다음 쪽 맨 위로" });
            var rep = all.FirstOrDefault(i => i.Page == P);
            // Skips a heading that is the first item on its page. It reports one whose previous
            // paragraph starts with a non-empty block. For heading 12, an empty paragraph is
            // suggested after 11.
            if ((rep is null || rep.Paragraph != h.Paragraph) && h.Paragraph > 0 &&
                startsAt.TryGetValue(h.Paragraph - 1, out var above) && !above)
                Add("heading-no-blank-above", "info", P, h.Paragraph, h.Text,
                    $"제목 「{Shorten(h.Text)}」 바로 위가 본문입니다. 쪽 맨 위가 아닌 제목 위에는 빈 문단 하나를 둡니다.",
                    new { op = "insert_after", args = new { section = 0, before = h.Paragraph - 1, text = "" } });
        }

        // 두 줄 이상인 문단 중 마지막 줄이 기준(MinLastLineFill)에 못 미치게 찬 문단 — 마지막 줄이 조사나 어미
        // 몇 글자만으로 찬 문단입니다.
        foreach (var g in all.Where(i => i.Block.Kind == "문단" && i.Paragraph is not null && !i.Empty)
            .GroupBy(i => i.Paragraph!.Value))
        {
            // Gathers the paragraph's lines across every page fragment, keeping only lines tagged
            // with that paragraph.
            var lines = g.SelectMany(i => i.Block.LineBoxes).Where(l => l.Paragraph == g.Key).ToList();
            // A null EndsParagraph is treated as false, so a paragraph whose end is not known is
            // skipped.
            if (lines.Count < 2 || !(lines[^1].EndsParagraph ?? false)) continue;
            // For example, with MinLastLineFill 0.3, a last line at 0.12 is reported as 12%.
            double fill = lines[^1].Fill;
            if (fill >= options.MinLastLineFill) continue;
            // The issue goes on the page of the paragraph's final fragment.
            var last = g.Last();
            Add("short-last-line", "warning", last.Page, g.Key,
                string.Concat(g.Select(i => i.Block.Text)),
                $"{lines.Count}줄 문단의 마지막 줄이 {fill:P0}만 찹니다(기준 {options.MinLastLineFill:P0}). 조사·어미를 줄여 한 줄 줄이거나 내용을 보태세요.",
                new { op = "set_paragraph_text", reason = "글 뜻이 바뀌므로 자동으로 고치지 않습니다", fill = Math.Round(fill, 2) });
        }

        // 캡션과 본 것이 쪽을 사이에 두고 갈림.
        //   1) 그림이 쪽 끝이고 그림 캡션이 다음 쪽 맨 위.
        //   2) 캡션이 쪽 끝 문단(<80자)이고 그 표·그림이 다음 쪽 맨 위.
        for (int p = 0; p + 1 < items.Count; p++)
        {
            // The pairs are adjacent outline entries, not page numbers: the last non-empty item of
            // one entry and the first non-empty item of the next.
            var end = items[p].Items.LastOrDefault(i => !i.Empty);
            var cap = items[p + 1].Items.FirstOrDefault(i => !i.Empty);
            if (end is null || cap is null) continue;
            bool pictureLost = end.Block.Pictures.Count > 0 && cap.Block.Kind == "문단" && PictureCaption.IsMatch(cap.Block.Text);
            // The last non-empty item on the page before end, or null when end is the only one.
            var tail = items[p].Items.TakeWhile(i => i != end).LastOrDefault(i => !i.Empty);
            // A short table caption ends the page and a non-paragraph block opens the next. The
            // block before the caption must be a paragraph, or there must be none.
            bool tableLost = end.Block.Kind == "문단" && TableCaption.IsMatch(end.Block.Text)
                && end.Block.Text.Length < 80 && cap.Block.Kind != "문단" && (tail is null || tail.Block.Kind == "문단");
            // Same as above for pictures, but only when the block before the caption has no
            // pictures.
            bool pictureMoved = end.Block.Kind == "문단" && PictureCaption.IsMatch(end.Block.Text) && end.Block.Text.Length < 80
                && cap.Block.Pictures.Count > 0 && tail?.Block.Pictures.Count is not > 0;
            // A picture at a page end takes precedence and gets no fix op.
            if (pictureLost)
                Add("caption-split", "error", cap.Page, cap.Paragraph, cap.Block.Text,
                    $"그림은 {end.Page}쪽 끝, 캡션 「{Shorten(cap.Block.Text)}」은(는) {cap.Page}쪽 맨 위입니다. 그림 앞 빈 문단을 지우거나 그림을 줄이세요(set_picture_size).");
            else if (tableLost || pictureMoved)
                Add("caption-split", "error", end.Page, end.Paragraph, end.Block.Text,
                    $"캡션 「{Shorten(end.Block.Text)}」은(는) {end.Page}쪽 끝, {(tableLost ? "표" : "그림")}은(는) {cap.Page}쪽입니다. 캡션 앞에서 쪽을 나누세요.",
                    end.Paragraph is { } en ? new { op = "insert_page_break", args = new { section = 0, para = en } } : null);
        }
        // Sorts by page, then by paragraph with null paragraphs first, and renumbers ids i1, i2, …
        // in that order.
        return issues.OrderBy(i => i.Page).ThenBy(i => i.Paragraph ?? -1).Select((i, n) => i with { Id = $"i{n + 1}" }).ToList();
    }

    // 쪽에 놓인 블록 하나 — 쪽, 문단 번호, 빈 문단 여부, 문단 시작 여부, 쪽 나눔 열쇠.
    private sealed record Item(int Page, OutlineBlock Block, int? Paragraph, bool Empty, bool StartsParagraph, string? Key);
}
