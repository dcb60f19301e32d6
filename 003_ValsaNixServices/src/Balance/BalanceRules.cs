/*
 * Runs a fixed series of page-balance checks over a laid-out document and returns the issues
 * found, each with a code, severity, page, anchor and message. `Check` first drops collapsed gaps
 * and indexes pages by number. It then runs the rules in a set order over blocks kept in reading
 * order. Later rules look up issues that earlier rules recorded (empty numbered paragraphs, blank
 * pages, split captions, moved or detached blocks) so that related findings share one group head;
 * the order of the rules therefore matters. Every finding goes through the local `Add`, and at the
 * end issues are sorted by page and code and given final ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services.Balance;

/// <summary>
/// 프로필 기준 판정(HW-008 §5.2). 발견(18개) + 묶음(빈 문단 → BL006)
/// + BL019(묶음 이동). 쪽 나눔 원시 규칙은 <c>UnneededBreakRule</c>.
///
/// <para><c>Check</c>는 줄 치수만 본다.</para>
/// </summary>
public static class BalanceRules
{
    /// <summary>판정하는 코드.</summary>
    public static readonly string[] Judged =
    {
        "BL001", "BL002", "BL003", "BL004", "BL005", "BL006", "BL007",
        "BL008", "BL009", "BL010", "BL011", "BL012", "BL013",
        "BL016", "BL017", "BL018", "BL019", "BL020", "BL021",
    };

    /// <summary>구 rule id → code 별칭(§5.0.2). 읽기 전용.</summary>
    public static readonly IReadOnlyDictionary<string, string> LegacyRule =
        new Dictionary<string, string>
        {
            ["heading-at-page-bottom"] = "BL001",
            ["short-last-line"] = "BL002",
            ["page-top-blank"] = "BL005",
            ["caption-split"] = "BL007",
            ["blank-page"] = "BL011",
            ["heading-no-blank-above"] = "BL018",
        };

    /// <summary>표 칸 안 문단 여부.</summary>
    internal static bool InCell(BalanceBlock b) => b.Flags?.InTableCell ?? false;


    /// <summary>
    /// Rules index `layout.Blocks` by position, so the blocks must be in reading order; `Page` is
    /// where a block starts and `LastPage` is where it ends.
    /// </summary>
    public static List<BalanceIssue> Check(BalanceCase layout, BalanceProfile? profile = null)
    {
        // When no profile is passed, a fixed default is built here; its positional values must
        // follow the `BalanceProfile` constructor order.
        profile ??= new BalanceProfile("report-altatia", 1, 0.3, null, null, null, 3, 0.15, 0.25, 30.0, 20.0,
            null, 0.7, null, 1, 0.25, 0.01);

        // Shared by every rule through `Add` and `Find`; `Find` and group lookups take the first
        // match in insertion order.
        var issues = new List<BalanceIssue>();

        // 높이 없이 접힌 틈은 판정에서 뺀다.
        if (layout.Blocks.Any(b => b.Flags?.CollapsedGap ?? false))
            layout = layout with { Blocks = layout.Blocks.Where(b => b.Flags?.CollapsedGap != true).ToList() };

        // Rules below use this `blocks` list, so blocks with `CollapsedGap` never reach any check.
        var blocks = layout.Blocks;
        // `lastPage` is 0 when there are no pages; `ToDictionary` throws if two pages share a
        // number.
        var pages = layout.Pages.OrderBy(p => p.No).ToList();
        var lastPage = pages.Count == 0 ? 0 : pages[pages.Count - 1].No;
        var pageOf = pages.ToDictionary(p => p.No);

        // 글 없이 번호·글머리만 보이는 문단
        var emptyNumbered = new Dictionary<BalanceBlock, BalanceIssue>();
        // A paragraph that is blank or flagged `Empty` but still numbered; a table-cell paragraph
        // is reported only if the profile does not allow it.
        foreach (var b in blocks.Where(b => (b.Blank || (b.Flags?.Empty ?? false)) && (b.Flags?.Numbered ?? false)))
            if (!InCell(b) || !profile.AllowEmptyNumberedInCell)
            {
                // `Add` returns null when the code is off or allowed for this anchor, and then
                // nothing is kept for grouping.
                var issue = Add("BL020", "error", b.Page, b, "글이 없는데 번호·글머리만 보이는 문단입니다(뒤 번호가 하나씩 밀림).");
                if (issue != null) emptyNumbered[b] = issue;
            }

        var blankPages = new HashSet<int>();
        var blankPageIssues = new Dictionary<int, BalanceIssue>();
        // Finds wholly blank pages (BL011) and pages that open with blank paragraphs (BL005).
        foreach (var page in pages)
        {
            // Includes blocks carried over from an earlier page, not just those starting on this
            // page.
            var on = blocks.Where(b => b.On(page.No)).ToList();
            if (on.Count == 0) continue;
            var starting = on.Where(b => b.Page == page.No).ToList();
            // True when some block on this page started on an earlier one, so the page can't be
            // blank or "start" with a blank.
            var carried = on.Count > starting.Count;
            var first = starting.FirstOrDefault();
            if (!carried && on.All(b => b.Blank)) // 글이 하나도 없는 쪽
            {
                // Recorded even when not reported, so the BL001 loop still skips this page.
                blankPages.Add(page.No);
                // 명시적 쪽 나눔·구역 시작으로 생긴 쪽과 본문이 아닌 쪽은 빈 쪽으로 알리지 않는다.
                if (ExplicitBreak(page.No, first) || page.Role != "body") continue;
                if (on.All(b => b.Flags?.IntentionalBlank ?? false)) continue;
                // Grouped under an empty-numbered issue among these blocks, if any.
                var blankIssue = Add("BL011", "error", page.No, on[0], $"{page.No}쪽에 빈 문단 {on.Count}개만 있습니다(빈 쪽).", EmptyNumberedIn(on));
                // Kept by page number so a BL006 run on this page can join this issue.
                if (blankIssue != null) blankPageIssues[page.No] = blankIssue;
            }
            else if (page.No > 1 && !carried && first != null && first.Blank && !ExplicitBreak(page.No, first))
            {
                // 빈 쪽은 더 크고 분명한 진단이다 — 같은 원인을 두 번 알리지 않는다.
                if (first.Flags?.IntentionalBlank != true)
                {
                    // Counts only the leading run of blanks: starting blocks [blank, blank, text]
                    // give 2.
                    var leading = starting.TakeWhile(b => b.Blank).Count();
                    Add("BL005", "warning", page.No, first, $"{page.No}쪽이 빈 문단 {leading}개로 시작합니다.", EmptyNumberedIn(starting.TakeWhile(b => b.Blank)));
                }
            }
        }
        // 제목이 쪽 끝에 홀로 남는다
        foreach (var page in pages)
        {
            // The last page has no following page to push content onto.
            if (page.No >= lastPage || blankPages.Contains(page.No)) continue;
            // Index of the last non-blank block touching the page.
            var lastIndex = -1;
            for (var i = 0; i < blocks.Count; i++)
                if (blocks[i].On(page.No) && !blocks[i].Blank) lastIndex = i;
            if (lastIndex < 0) continue;
            var heading = blocks[lastIndex];
            if (!heading.Heading) continue;
            if (heading.Flags?.Empty ?? false) continue;
            // The heading must end on this page, not continue onto the next.
            if (heading.LastPage != page.No) continue;
            var next = blocks.Skip(lastIndex + 1).FirstOrDefault(b => !b.Blank);
            // The next non-blank block must start on a later page, otherwise the heading isn't
            // alone at the bottom.
            if (next == null || next.Page <= page.No) continue;

            // A following heading of the same or an outer level (level 2 then 1 or 2) means no
            // content was cut off; a deeper level (2 then 3) is still reported.
            if (next.Heading)
                if (heading.Role?.HeadingLevel is int headingLevel && next.Role?.HeadingLevel is int nextLevel)
                    if (nextLevel <= headingLevel) continue;
            // A deliberate break before the content's page suppresses the finding.
            var top = blocks.FirstOrDefault(b => b.Page == next.Page);
            if (ExplicitBreak(next.Page, top)) continue;
            if (next.Flags?.PageBreakBefore ?? false) continue;
            Add("BL001", "warning", page.No, heading, $"제목이 {page.No}쪽 끝에 홀로 남고 내용은 {next.Page}쪽에서 시작합니다.");
        }
        // 마지막 줄이 거의 비었다
        foreach (var para in blocks.Where(b => b.Kind == "paragraph" && b.Lines is { Count: >= 2 }))
        {
            // Index just after the last forced line break, or 0 if there is none. With five lines
            // and a break on index 2 this gives 3, leaving two lines in the last segment.
            var afterBreak = para.Lines.Select((l, i) => l.ForcedBreak ? i + 1 : 0).Max();
            // The final segment needs at least two lines for a short last line to count.
            if (para.Lines.Count - afterBreak < 2) continue;
            var tail = para.Lines[para.Lines.Count - 1];
            // `AvailMm` must be positive because it is the divisor below.
            if (tail.ForcedBreak || tail.Excluded || tail.AvailMm <= 0) continue;
            // For example, 20 mm used of 160 mm available gives 0.125.
            var fill = tail.UsedMm / tail.AvailMm;
            if (fill < profile.MinLastLineFill)
                Add("BL002", "warning", tail.Page, para, $"{para.Lines.Count}줄 문단의 마지막 줄이 {fill:P0}만 찹니다(기준 {profile.MinLastLineFill:P0}).");
        }
        // When several blocks share an anchor id, the first one in order wins.
        var byId = blocks.Where(b => b.Anchor.Id != null).GroupBy(b => b.Anchor.Id).ToDictionary(g => g.Key, g => g.First());
        // Position of each block; `ToDictionary` throws if two blocks compare equal.
        var order = blocks.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => x.i);
        // Gives the bottom (mm from the page top) of the part of a block that would have to move
        // back, for BL019.
        double ShareBottom(BalanceBlock b) // 옮길 묶음의 끝 높이(BL019)
        {
            // 다음 쪽으로 이어지는 글 문단은 이 쪽 첫 두 줄까지만 본다. 그 밖의 것은 옮길 수 없다.
            if (b.LastPage > b.Page)
            {
                // A block running over pages that isn't a text paragraph or caption, or that holds
                // a picture, gets infinity as its size.
                if (!(b.Lines is { Count: > 0 } && b.Kind is "paragraph" or "caption") || b.Picture != null)
                    return double.PositiveInfinity;
                // Scales the block height by up to two of its lines on the first page: Y 10,
                // height 60, six lines there gives 10 + 60·2/6 = 30.
                return b.YMm + b.HeightMm * Math.Min(2, b.Lines.Count(l => l.Page == b.Page)) /
                       Math.Max(1, b.Lines.Count(l => l.Page == b.Page));
            }
            // 한 쪽 안의 글 문단도 첫 두 줄까지만 본다.
            if (b.Kind is "paragraph" or "caption" && b.Picture == null && b.Lines is { Count: > 2 })
                return b.YMm + b.HeightMm * 2 / b.Lines.Count;
            // Anything else counts with its full height.
            return b.YMm + b.HeightMm;
        }

        // Captions already reported as split from their target; BL003 and BL008 use them.
        var splitCaptions = new HashSet<BalanceBlock>();
        foreach (var caption in blocks.Where(b => b.Role?.CaptionOf != null))
        {
            // Target resolution tries the anchor id first, then a block whose fingerprint equals
            // the `CaptionOf` value.
            var target = byId.GetValueOrDefault(caption.Role!.CaptionOf!)
                         ?? blocks.FirstOrDefault(b => b.Anchor.Fingerprint != null && b.Anchor.Fingerprint == caption.Role!.CaptionOf);
            if (target == null) continue;
            // Compares reading-order positions, so `order` must hold both blocks.
            var before = order[caption] < order[target]; // 캡션이 앞이면 대상의 첫 쪽, 뒤면 대상의 끝 쪽과 같아야 한다
            var targetPage = before ? target.Page : target.LastPage;
            if (caption.Page == targetPage) continue;
            splitCaptions.Add(caption);
            var what = target.Kind == "table" ? "표" : "그림";
            Add("BL007", "error", caption.Page,
                caption, before ? $"캡션은 {caption.Page}쪽, {what}은(는) {targetPage}쪽에서 시작합니다(캡션과 {what}이 갈라짐)."
                                : $"{what}은(는) {targetPage}쪽에서 끝나고 캡션은 {caption.Page}쪽입니다(캡션과 {what}이 갈라짐).");
        }
        // 절 끝 몇 줄만 다음 쪽으로 넘어갔다
        for (var i = 0; i < blocks.Count; i++)
        {
            // BL003: the closing block of a section has its last lines spilled onto a new page.
            var closing = blocks[i];
            if (closing.Role?.SectionEnd != true || closing.Blank) continue;
            var page = closing.LastPage;
            // Walks back to the block just after the nearest preceding heading, or to index 0;
            // that heading is not part of the section.
            var start = i;
            while (start > 0 && !blocks[start - 1].Heading) start--;
            var section = blocks.Skip(start).Take(i - start + 1).Where(b => !b.Blank).ToList();
            // The section must start on an earlier page than the one the closing block ends on.
            if (section.Count == 0 || section.Min(b => b.Page) >= page) continue;
            if (ExplicitBreak(page, blocks.FirstOrDefault(b => b.Page == page))) continue;
            // If only split captions sit on that page, BL007 already covers it; an empty set also
            // passes `All`.
            if (section.Where(b => b.On(page)).All(splitCaptions.Contains)) continue;
            var lines = 0;
            var allText = true;
            var top = double.MaxValue;
            var bottom = 0.0;
            foreach (var b in section.Where(b => b.On(page)))
            {
                // Only text blocks count toward the line total; any other block forces the height
                // test.
                var text = b.Lines is { Count: > 0 } && b.Kind is "paragraph" or "heading" or "caption" && b.Picture == null;
                var count = b.Lines?.Count(l => l.Page == page) ?? 0;
                if (text) lines += count;
                else allText = false;
                // Blocks carried in from the previous page start at the top (0 mm).
                var y = b.Page == page ? b.YMm : 0;
                // For a block spanning pages, the height on this page is the sum of its lines
                // here.
                var height = b.Page != page || b.LastPage != page
                    ? b.Lines?.Where(l => l.Page == page).Sum(l => l.HeightMm) ?? b.HeightMm
                    : b.HeightMm;
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y + height);
            }
            // Vertical extent of the section's part on this page, from its highest top to its
            // lowest bottom.
            var spill = bottom > top ? bottom - top : 0;
            var pageHeight = pageOf.TryGetValue(page, out var spillPage) ? spillPage.ContentHeightMm : 0;
            // Either few enough lines (all text, 1 to `MaxTrailingLines`) or a height under
            // `MaxPageRatio` of the page.
            var byLines = allText && lines > 0 && lines <= profile.MaxTrailingLines;
            var byHeight = pageHeight > 0 && spill > 0 && spill < profile.MaxPageRatio * pageHeight;
            if (byLines || byHeight)
                Add("BL003", "warning", page, closing, byLines
                    ? $"절 끝 {lines}줄만 {page}쪽으로 넘어갔습니다(기준 {profile.MaxTrailingLines}줄 이하)."
                    : $"절 끝 {spill:0.#} mm만 {page}쪽으로 넘어갔습니다(쪽 높이의 {spill / pageHeight:P0}, 기준 {profile.MaxPageRatio:P0} 미만).");
        }
        // 문단의 첫 줄이나 마지막 줄 하나만 다른 쪽에 있다
        foreach (var para in blocks.Where(b => b.Kind == "paragraph" && !InCell(b) && b.Lines is { Count: >= 2 }))
        {
            // Page span is taken from the lines, not from `Page`/`LastPage`.
            var firstPage = para.Lines.Min(l => l.Page);
            var endPage = para.Lines.Max(l => l.Page);
            if (firstPage == endPage) continue;
            // A lone last line is checked first; it is grouped with a BL003 issue for the same
            // block and page, if there is one.
            if (para.Lines.Count(l => l.Page == endPage) == 1)
                Add("BL004", "info", endPage, para, $"문단의 마지막 한 줄만 {endPage}쪽으로 넘어갔습니다.", Find("BL003", para, endPage));
            else if (para.Lines.Count(l => l.Page == firstPage) == 1)
                Add("BL004", "info", firstPage, para, $"문단의 첫 한 줄만 {firstPage}쪽 끝에 남았습니다.", Find("BL003", para, firstPage));
        }
        // 쪽 나눔이 이어 들어가 쪽이 통째로 비었다
        var doubleBreakPages = new Dictionary<int, BalanceIssue>();
        // BL021: a page left empty because breaks sit both before it and before the next page.
        foreach (var page in pages)
        {
            // Needs a following page; section starts are excluded on either side.
            if (!pageOf.TryGetValue(page.No + 1, out var next) || page.StartsWith == "section" || next.StartsWith == "section")
                continue;
            if (page.Placeholder || page.Role is "cover" or "divider" or "chapterEnd") continue;
            // Both this page and the next must begin with a break.
            if (!BreakBefore(page) || !BreakBefore(next)) continue;
            var on = blocks.Where(b => b.On(page.No) && !InCell(b)).ToList();
            // No non-blank body block here; a page with no blocks at all also passes.
            if (on.Any(b => !b.Blank)) continue;
            if (on.Any(b => b.Flags?.IntentionalBlank ?? false)) continue;
            // The anchor prefers a blank block starting here, then the first non-blank body block
            // on the next page, then any block there.
            var at = on.FirstOrDefault(b => b.Page == page.No)
                     ?? blocks.FirstOrDefault(b => b.Page == next.No && !b.Blank && !InCell(b))
                     ?? blocks.FirstOrDefault(b => b.Page == next.No);
            if (at == null) continue;
            var issue = Add("BL021", "warning", page.No, at, $"{page.No}쪽이 통째로 비었습니다 — 쪽 나눔이 {page.No}쪽과 {next.No}쪽 앞에 이어 들어갔습니다.");
            // Used by BL006 to group blank runs on this page.
            if (issue != null) doubleBreakPages[page.No] = issue;
        }
        // 빈 문단이 이어진다 — 같은 자리의 더 분명한 진단으로 묶는다
        var runStart = 0;
        // BL006: finds each run of consecutive blank body paragraphs that aren't marked
        // intentional.
        while (runStart < blocks.Count)
        {
            var runEnd = runStart;
            while (runEnd < blocks.Count && blocks[runEnd].Blank && !InCell(blocks[runEnd]) && blocks[runEnd].Flags?.IntentionalBlank != true)
                runEnd++;
            // Only runs longer than `MaxBlankRun` are reported.
            if (runEnd - runStart > profile.MaxBlankRun)
            {
                var run = blocks.Skip(runStart).Take(runEnd - runStart).ToList();
                // Group order: an empty-numbered issue in the run, then the blank-page or
                // double-break issue of a run member's page, then BL005 at the run's first block.
                var group = EmptyNumberedIn(run)
                            ?? run.Select(BlankPageIssueOf).FirstOrDefault(x => x != null)
                            ?? Find("BL005", run[0]);
                Add("BL006", "warning", run[0].Page, run[0], $"빈 문단 {run.Count}개가 이어집니다.", group);
            }
            // Moves forward by at least one, so a non-blank block (empty run) still advances.
            runStart = Math.Max(runEnd, runStart + 1);
        }
        // 수준별 제목이 쪽 나눔 뒤 첫 묶음으로 오는지(관례 판정용)
        var conventions = blocks
            .Where(b => b.Heading && b.Flags?.Empty != true && b.Role?.HeadingLevel != null && !InCell(b))
            .GroupBy(b => b.Role!.HeadingLevel!.Value)
            .ToDictionary(g => g.Key, g => g.Select(HeadingAfterBreak).ToList());
        // 쪽 나눔 뒤 첫 묶음이 앞 쪽 아래 빈 공간에 들어간다
        var moved = new Dictionary<int, BalanceIssue>();
        // BL019: the first content after a break would fit in the space left at the bottom of the
        // previous page.
        foreach (var page in pages)
        {
            // The page must have a previous page and start with a break.
            if (!pageOf.TryGetValue(page.No - 1, out var prev) || !StartsWithBreak(page)) continue;
            if (prev.Role is "cover" or "divider" || page.Role is "cover" or "divider") continue;
            // The previous page needs a body block to measure its bottom.
            if (Bottom(prev.No) is not { } bottom) continue;
            var head = BodyBlocksOn(page.No);
            // Nothing non-blank may continue onto this page from before it.
            if (head.Count == 0 || blocks.Any(b => b.Page < page.No && b.LastPage >= page.No && !b.Blank)) continue;
            var first = head[0];
            // Skipped when headings of this level usually open a page after a break, judged by
            // `UnneededBreakRule.IsConvention` over the flags gathered in `conventions`.
            if (first.Heading && first.Role?.HeadingLevel is int level
                && conventions.GetValueOrDefault(level) is { } flags
                && UnneededBreakRule.IsConvention(flags, profile.ConventionRatio))
                continue;
            // Free space at the bottom of the previous page.
            var gap = prev.ContentHeightMm - bottom.Mm;
            // A heading with content after it moves together with the next block's share. A lone
            // heading uses its own bottom, and any other first block uses its share.
            var need = first.Heading && head.Count > 1 ? ShareBottom(head[1])
                     : first.Heading ? first.YMm + first.HeightMm
                     : ShareBottom(first);
            // `Fits` returns the moving size as a `double` when the content fits, or something
            // else when it does not.
            if (UnneededBreakRule.Fits(first.SpaceBeforeMm, first.YMm, need, gap) is double size)
            {
                var issue = Add("BL019", "warning", page.No, first, $"{page.No}쪽 첫 묶음({size:0.#} mm)이 {prev.No}쪽 아래 빈 공간({gap:0.#} mm)에 들어갑니다 — 내용을 줄인 뒤 남은 쪽 나눔일 수 있습니다.");
                // Keyed by the previous page so BL009 on that page groups with this issue.
                if (issue != null) moved[prev.No] = issue;
            }
        }
        // 쪽을 조금만 쓰고 다음 쪽으로 나눴다
        foreach (var page in pages)
        {
            // BL009: a page used only partly before an explicit break.
            if (page.No >= lastPage || page.Role is "cover" or "divider" or "chapterEnd") continue;
            // Only pages whose next page starts with an explicit break or section start.
            if (page.ContentHeightMm <= 0 || !pageOf.ContainsKey(page.No + 1) || !NextBreaks(page.No)) continue;
            if (Bottom(page.No) is not { } bottom) continue;
            // For example, a bottom of 60 mm on a 240 mm content area gives 0.25.
            var use = bottom.Mm / page.ContentHeightMm;
            if (use < profile.MinPageUse)
                Add("BL009", "info", page.No, bottom.Block, $"{page.No}쪽을 {use:P0}만 쓰고 다음 쪽으로 나눴습니다(기준 {profile.MinPageUse:P0}).", moved.GetValueOrDefault(page.No));
        }
        // 그림이 너무 작다
        foreach (var figure in blocks.Where(b => b.Kind == "figure" && !InCell(b)))
        {
            // The picture height is preferred over the block height.
            var height = figure.Picture?.HeightMm ?? figure.HeightMm;
            if (height <= 0 || height >= profile.MinFigureHeightMm) continue;
            // No report when the picture's `BaseHeightMm` is already under the minimum.
            if (figure.Picture?.BaseHeightMm is double baseHeight && baseHeight < profile.MinFigureHeightMm) continue;
            Add("BL010", "warning", figure.Page, figure, $"그림 높이 {height:0.#} mm(기준 {profile.MinFigureHeightMm:0.#} mm 이상).");
        }
        // 그림이 설명 문단과 떨어져 다음 쪽 맨 위로 갔다
        var detached = new Dictionary<int, BalanceIssue>();
        // BL008: a figure pushed to the top of a page away from its description, while the
        // previous page has room.
        foreach (var figure in blocks.Where(b => b.Kind == "figure" && !InCell(b) && b.Page > 1))
        {
            var pageNo = figure.Page;
            // Captions and descriptions are matched to the figure by its anchor id or fingerprint.
            bool IsCaption(BalanceBlock c) =>
                c.Role?.CaptionOf is { } of && (of == figure.Anchor.Id || of == figure.Anchor.Fingerprint);
            bool IsDescription(BalanceBlock d) =>
                d.Role?.Describes is { } of && (of == figure.Anchor.Id || of == figure.Anchor.Fingerprint);

            var on = blocks.Where(b => b.On(pageNo) && !b.Blank && !InCell(b)).ToList();
            if (on.Count == 0) continue;
            // The figure must be the page's first body block, or come right after its own caption.
            var atTop = on[0] == figure || on.Count > 1 && on[0].Page == pageNo && IsCaption(on[0]) && on[1] == figure;
            // That first block must start on this page, not be carried over.
            if (!atTop || on[0].Page != pageNo) continue;
            // Some description of the figure must end on the previous page.
            if (!blocks.Any(d => IsDescription(d) && d.LastPage == pageNo - 1)) continue;
            if (!pageOf.TryGetValue(pageNo - 1, out var prev)) continue;
            if (Bottom(pageNo - 1) is not { } bottom) continue;
            var gap = prev.ContentHeightMm - bottom.Mm;
            if (gap <= profile.MinPreviousPageGapMm) continue;
            var height = figure.Picture?.HeightMm ?? figure.HeightMm;
            // The smallest size the figure could shrink to. With height 80, base 100, scale 0.5
            // and a 30 mm minimum: max(50, min(80, 30)) = 50, and min(80, 50) = 50.
            var smallest = Math.Min(height, Math.Max((figure.Picture?.BaseHeightMm ?? height) * profile.MinPictureScale,
                Math.Min(height, profile.MinFigureHeightMm)));
            // Skipped when even the shrunk figure would not fit in the gap.
            if (smallest > gap) continue;
            // If the figure's caption was reported as split, this issue joins that BL007 group.
            var caption = blocks.FirstOrDefault(c => IsCaption(c) && splitCaptions.Contains(c));
            var issue = Add("BL008", "warning", pageNo, figure,
                $"그림이 설명 문단과 떨어져 {pageNo}쪽 맨 위로 갔고 {pageNo - 1}쪽 아래가 {gap:0.#} mm 비었습니다(기준 {profile.MinPreviousPageGapMm:0.#} mm).",
                caption != null ? Find("BL007", caption) : null);
            if (issue != null)
                detached.TryAdd(pageNo - 1, issue.Representative ? issue : issues.First(x => x.Id == issue.GroupId));
        }
        // 저절로 넘어간 쪽 아래가 많이 비었다
        if (profile.MaxBottomGapMm is double limit)
        {
            // BL016: large bottom gaps on pages that end without a forced break; it runs only when
            // `MaxBottomGapMm` is set.
            foreach (var page in pages)
            {
                // Pages followed by an explicit break are left to BL009.
                if (page.No >= lastPage || !pageOf.ContainsKey(page.No + 1) || NextBreaks(page.No))
                    continue;
                if (Bottom(page.No) is not { } bottom) continue;
                var gap = page.ContentHeightMm - bottom.Mm;
                if (gap <= limit) continue;
                // 같은 쪽의 더 분명한 진단(BL001·BL008)이 이미 있으면 그 쪽으로 묶는다.
                var group = issues.FirstOrDefault(x => x.Code == "BL001" && x.Page == page.No)
                            ?? detached.GetValueOrDefault(page.No);
                Add("BL016", "warning", page.No, bottom.Block, $"{page.No}쪽 아래가 {gap:0.#} mm 비었습니다(기준 {limit:0.#} mm).", group);
            }
        }
        // 표가 쪽 사이로 나뉘었는데 모자란 높이가 작다(자동 나눔)
        foreach (var table in blocks.Where(b => b.Table is { RowHeightsMm.Count: > 0 } t && !t.RowSplit
                                                && t.Pagination != "lines" && b.Kind is "table" or "heading"
                                                && b.LastPage > b.Page))
        {
            // BL017: a table split across pages that would have fit with a small extra height.
            if (!pageOf.TryGetValue(table.Page, out var page) || page.ContentHeightMm <= 0) continue;
            var whole = table.Table!.RowHeightsMm.Sum();
            // Shortfall on the first page: Y 200, rows 60 and content height 250 give 10 mm.
            var shortBy = table.YMm + whole - page.ContentHeightMm;
            // Only shortfalls greater than 0 and up to `MaxAvoidableGainRatio` of the content
            // height.
            if (shortBy <= 0 || shortBy > profile.MaxAvoidableGainRatio * page.ContentHeightMm) continue;
            Add("BL017", "info", table.Page, table, $"표가 {table.Page}쪽에서 {shortBy:0.#} mm 모자라 나뉘었습니다(통째 높이 {whole:0.#} mm).");
        }
        // 본문 아래를 넘친다 — 쪽마다 그 쪽 몫의 바닥을 본다
        foreach (var block in blocks.Where(b => !b.Blank && !InCell(b) && (b.Flags?.Floating != true)))
        {
            // BL012: each page the block touches is checked, with a 0.5 mm tolerance, and only the
            // first overflow per block is reported.
            for (var no = block.Page; no <= block.LastPage; no++)
            {
                if (!pageOf.TryGetValue(no, out var page) || page.ContentHeightMm <= 0) continue;
                // The block's share on each page is measured the same way as in `Bottom`.
                var start = no == block.Page ? block.YMm : 0;
                var end = (block.Page != no || block.LastPage != no)
                    ? block.Lines?.Where(l => l.Page == no).Sum(l => l.HeightMm) ?? block.HeightMm
                    : block.HeightMm;
                var ov = start + end - page.ContentHeightMm;
                if (ov > 0.5)
                {
                    Add("BL012", "error", no, block, $"{no}쪽 본문 아래를 {ov:0.#} mm 넘습니다(넘친 부분은 여백·종이 밖).");
                    break;
                }
            }
        }
        // 그림 종횡비가 기준에서 어긋났다
        foreach (var figure in blocks.Where(b => b.Kind == "figure" && !InCell(b)))
        {
            var pic = figure.Picture;
            // Needs positive base and shown sizes; cropped or rotated pictures are skipped.
            if (pic is not { BaseWidthMm: > 0, BaseHeightMm: > 0 } || pic.WidthMm is not > 0 || pic.HeightMm is not > 0 || pic.Cropped || pic.Rotated) continue;
            // Relative change of the width-to-height ratio: a shown 100×50 (2.0) against a base
            // 80×50 (1.6) gives 2.0/1.6 − 1 = 0.25.
            var r = pic.WidthMm!.Value / pic.HeightMm!.Value / (pic.BaseWidthMm!.Value / pic.BaseHeightMm!.Value) - 1;
            if (Math.Abs(r) > profile.AspectTolerance)
                Add("BL013", "error", figure.Page,
                    figure, $"그림 종횡비가 기준에서 {r:+0.0%;-0.0%} 달라졌습니다(허용 {profile.AspectTolerance:P0}).");
        }
        // 제목이 쪽 맨 위가 아닌데 바로 위가 본문이다 — 쪽 맨 위가 아닌 제목은 위에 빈 문단
        // 하나가 있어야 한다.
        for (var i = 1; i < blocks.Count; i++)
        {
            var heading = blocks[i];
            // Skips non-headings, and headings that are the first block starting on their page.
            if (!heading.Heading || blocks.FirstOrDefault(b => b.Page == heading.Page) == heading) continue;
            var above = blocks[i - 1];
            // Reported only when the block just above is non-blank and ends on the heading's page.
            if (above.Blank || above.LastPage != heading.Page) continue;
            Add("BL018", "info", heading.Page, heading, "제목 바로 위가 본문입니다(쪽 맨 위가 아닌 제목 위에는 빈 문단 하나).");
        }
        // `OrderBy` is stable, so issues on the same page with the same code keep their insertion
        // order.
        var ordered = issues.OrderBy(i => i.Page).ThenBy(i => i.Code, StringComparer.Ordinal).ToList();
        // Final ids follow the sorted order as "i01", "i02", and so on; the temporary "t" ids are
        // mapped here.
        var newId = ordered.Select((i, n) => (i.Id, $"i{n + 1:00}")).ToDictionary(x => x.Id, x => x.Item2);
        return ordered.Select(Renumber).ToList();

        // Checks whether the layout's allow list holds this code for the same anchor; a null list
        // allows nothing.
        bool Allowed(BalanceBlock b, string code) =>
            layout.Allows?.Any(a => a.Code == code && a.Anchor.SameAs(b.Anchor)) ?? false;

        // 명시적 쪽 나눔·구역 시작으로 생긴 쪽인가
        bool ExplicitBreak(int page, BalanceBlock? first)
        {
            // The page counts as explicit when its `StartsWith` is "explicit" or "section", or
            // when its first block has a page break before it.
            if (pageOf.TryGetValue(page, out var pg) && pg.StartsWith is "explicit" or "section")
                return true;
            return first?.Flags?.PageBreakBefore ?? false;
        }

        // The single entry point for findings; `groupWith` joins the new issue to an earlier one.
        BalanceIssue? Add(string code, string severity, int page, BalanceBlock b, string message, BalanceIssue? groupWith = null)
        {
            // Codes turned off in the profile, or allowed for this anchor, give null and are not
            // stored.
            if (!profile.On(code) || Allowed(b, code)) return null;
            // Temporary id from the list size; issues are never removed, so these ids stay unique.
            var issue = new BalanceIssue($"t{issues.Count + 1}", code, profile.SeverityOf(code, severity), page, b.Anchor, message, null, true, null);
            // If the given issue is itself a member, the new issue is redirected to that group's
            // head, so groups are one level deep.
            if (groupWith != null && !groupWith.Representative && groupWith.GroupId is { } rep)
                groupWith = issues.FirstOrDefault(x => x.Id == rep) ?? groupWith;
            if (groupWith != null)
            {
                var headId = groupWith.Id;
                // The new issue becomes a non-representative member of the head's group.
                issue = issue with { GroupId = headId, Representative = false };
                var at = issues.FindIndex(x => x.Id == headId);
                // The head marks itself with its own id as `GroupId` and stays representative.
                if (at >= 0 && issues[at].GroupId == null)
                    issues[at] = issues[at] with { GroupId = headId };
            }
            issues.Add(issue);
            return issue;
        }

        // First earlier issue with this code and anchor, optionally limited to one page.
        BalanceIssue? Find(string code, BalanceBlock b, int? page = null) =>
            issues.FirstOrDefault(i => i.Code == code && i.Anchor.SameAs(b.Anchor) && (!page.HasValue || i.Page == page.Value));

        // First empty-numbered issue among the given blocks, or null.
        BalanceIssue? EmptyNumberedIn(IEnumerable<BalanceBlock> run) =>
            run.Select(b => emptyNumbered.GetValueOrDefault(b)).FirstOrDefault(x => x != null);

        // Whether a page begins with a break: "explicit" is true and "section" is false; otherwise
        // the first block's `PageBreakBefore` flag decides.
        bool BreakBefore(BalancePage p)
        {
            if (p.StartsWith == "explicit") return true;
            if (p.StartsWith == "section") return false;
            return blocks.FirstOrDefault(b => b.Page == p.No)?.Flags?.PageBreakBefore ?? false;
        }

        // The blank-page issue is preferred over a double-break issue for the same page.
        BalanceIssue? BlankPageIssueOf(BalanceBlock b) =>
            blankPageIssues.GetValueOrDefault(b.Page) ?? doubleBreakPages.GetValueOrDefault(b.Page);

        // 쪽의 마지막 본문 묶음과 그 몫의 바닥 높이
        (BalanceBlock Block, double Mm)? Bottom(int page)
        {
            // The last non-blank, non-cell block touching the page, with its bottom worked out
            // from its share of lines on that page.
            var last = blocks.LastOrDefault(b => b.On(page) && !b.Blank && !InCell(b));
            if (last == null) return null;
            var top = last.Page == page ? last.YMm : 0;
            var height = last.Page != page || last.LastPage != page
                ? last.Lines?.Where(l => l.Page == page).Sum(l => l.HeightMm) ?? last.HeightMm
                : last.HeightMm;
            return (last, top + height);
        }

        // Whether the following page starts with an explicit break or section.
        bool NextBreaks(int page) => ExplicitBreak(page + 1, blocks.FirstOrDefault(b => b.Page == page + 1));

        bool StartsWithBreak(BalancePage q)
        {
            if (q.StartsWith == "explicit") return true;
            if (q.StartsWith == "section") return false;
            return blocks.FirstOrDefault(b => b.Page == q.No)?.Flags?.PageBreakBefore ?? false;
        }

        // Non-blank body blocks that start on the page, in reading order.
        List<BalanceBlock> BodyBlocksOn(int page) =>
            blocks.Where(b => b.Page == page && !b.Blank && !InCell(b)).ToList();

        // True when the heading is the first body block on a page that begins with a break;
        // `conventions` collects these per level.
        bool HeadingAfterBreak(BalanceBlock h) =>
            pageOf.TryGetValue(h.Page, out var pg) && StartsWithBreak(pg) && BodyBlocksOn(h.Page).FirstOrDefault() == h;

        // Group ids missing from `newId` are left as they are.
        BalanceIssue Renumber(BalanceIssue i) =>
            i with
            {
                Id = newId[i.Id],
                GroupId = i.GroupId is { } group ? newId.GetValueOrDefault(group, group) : null,
            };
    }
}
