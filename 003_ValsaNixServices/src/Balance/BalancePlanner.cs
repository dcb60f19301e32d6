/*
 * Proposes fixes for layout-balance diagnoses and judges those fixes after they have been
 * simulated. Candidates takes each representative issue and chooses a strategy by its code. It
 * turns the strategy into actions that delete blank paragraphs, resize a picture, or set
 * keep-with-next, and gives each action a grade and a cost. Its local helpers share a few derived
 * values: the layout indexes, a median line spacing, the set of blank paragraphs already flagged
 * for deletion, and each block's position. Evaluate compares the issues before and after,
 * translating paragraph ids through deletions with MapId, and Order ranks the reports it produces.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Balance;

/// <summary>구조 진단 → 해결 후보. 판단은 기계에, 최종 선택은 사람에게(ROADMAP §6).</summary>
public static class BalancePlanner
{
    public static readonly string[] Levers = ["blank.delete", "picture.size", "keepWithNext"];
    /// <summary>The codes whose fix is a text edit (BalanceTextTargets), reported even when no candidate covers them.</summary>
    public static readonly string[] TextTargetIssueCodes = ["BL002", "BL003", "BL004"];
    /// <summary>
    /// Only anchors made of "p" and digits count as body paragraphs; any other id makes Para return
    /// null, which keeps that block out of every lever that needs a paragraph number.
    /// </summary>
    private static readonly Regex BodyParagraph = new(@"^p(\d+)$");

    /// <summary>
    /// Returns the paragraph number of an anchor, for example 7 for "p7", or null when the id is
    /// missing or has another form.
    /// </summary>
    static int? Para(BalanceAnchor a)
    {
        var m = a.Id is { } id ? BodyParagraph.Match(id) : null;
        return m is { Success: true } ? int.Parse(m.Groups[1].Value) : null;
    }
    /// <summary>
    /// Blank deletion and picture resizing are always graded machine; keep-with-next is machine
    /// only for BL001, and every other lever or code is review.
    /// </summary>
    public static string Grade(string lever, string? code = null) => lever switch
    {
        "blank.delete" or "picture.size" => "machine",
        "keepWithNext" when code == "BL001" => "machine",
        _ => "review"
    };

    /// <summary>
    /// Each candidate answers one issue; issueIds limits which issues are tried and levers limits
    /// which actions may appear.
    /// </summary>
    public static List<BalanceCandidate> Candidates(BalanceCase layout,
        IReadOnlyList<BalanceIssue> issues, BalanceProfile profile,
        IReadOnlySet<string>? issueIds = null, IReadOnlySet<string>? levers = null)
    {
        // A null lever set allows every lever.
        bool on(string lever) => levers == null || levers.Contains(lever);
        // When several blocks share an anchor id, the first one wins; blocks without an id cannot
        // be looked up.
        var byId = layout.Blocks.Where(b => b.Anchor.Id is not null)
            .GroupBy(b => b.Anchor.Id!).ToDictionary(g => g.Key, g => g.First());
        // Page numbers must be unique, because ToDictionary throws on a duplicate key.
        var pageOf = layout.Pages.ToDictionary(p => p.No);
        var list = new List<BalanceCandidate>();
        // 줄 간격 — 한 쪽에 든 여러 줄 블록에서 줄 높이 합을 뺀 나머지를 줄 사이 수로 나눈 값의 중앙값.
        var gaps = layout.Blocks
            .Where(x => x.Lines is { Count: >= 2 } && x.LastPage == x.Page && !x.Blank)
            .Select(x => (x.HeightMm - x.Lines!.Sum(l => l.HeightMm)) / (x.Lines!.Count - 1))
            .Where(g => g >= 0).Order().ToList();
        // Takes the upper middle value for an even count, so gaps [1, 2, 3, 4] give 3; with no
        // qualifying block the spacing is 0.
        var spacing = gaps.Count == 0 ? 0d : gaps[gaps.Count / 2];
        var blankCodes = new HashSet<string> { "BL005", "BL006", "BL011" };
        // Paragraph numbers of blanks that the blank checks would remove anyway; these are exempt
        // from mustKeep and do not force review when they are combined.
        var flagged = BalanceCheck.Deletable(layout, issues.Where(i => blankCodes.Contains(i.Code)), blankCodes, profile).ToHashSet();
        // Indexes blocks by reference rather than by value, so two equal-looking blocks still get
        // their own position for the neighbour scan in mustKeep.
        var order = layout.Blocks.Select((x, i) => (x, i)).ToDictionary(t => t.x, t => t.i, ReferenceEqualityComparer.Instance);

        void add(BalanceIssue issue, string note, string? grade = null, params BalanceAction[] actions)
        {
            // 허용되지 않은 레버가 껴 있거나 그림 크기를 엇나가게 바꾸는 동작이 있으면 아예 내지 않는다.
            if (actions.Length == 0 || actions.Any(a => !on(a.Lever)) || actions.Any(Broken)) return;
            // 검토가 필요한 동작이 하나라도 섞이면 그 후보는 검토다 — 싼값으로 등급이 가려지지 않게.
            grade ??= actions.Select(a => Grade(a.Lever, issue.Code)).Contains("review") ? "review" : "machine";
            // Ids follow list order with two digits, so the third accepted candidate is "c03"; its
            // cost is the sum of Cost over its actions.
            list.Add(new BalanceCandidate($"c{list.Count + 1:00}", [issue.Id], actions, grade,
                actions.Sum(a => Cost(a, byId)), note));
        }

        // Example: balanced height 40 and current height 35, which is below 39.5; asking for 30
        // moves further away, so the action is rejected unless the figure has a BL012 or BL013
        // issue.
        bool Broken(BalanceAction a)
        {
            // 균형 크기에서 더 멀어지는 그림 크기 변경 — 본문 밖으로 넘친 그림은 예외
            if (a.Lever == "picture.size" && a.Anchor.Id is { } id && byId.GetValueOrDefault(id)?.Picture is { Balanced: { } bal, HeightMm: { } h }
                && (double?)a.Value["heightMm"] is { } want
                && (h < bal.HeightMm - 0.5 && want < h || h > bal.HeightMm + 0.5 && want > h)
                && !issues.Any(i => i.Code is "BL012" or "BL013" && i.Anchor.Id == id))
                return true;
            // 원래 크기보다 크게 키우는 변경
            return a.Lever == "picture.size" && a.Anchor.Id is { } fid && byId.GetValueOrDefault(fid)?.Picture is { BaseHeightMm: { } baseH, HeightMm: { } cur }
                && (double?)a.Value["heightMm"] is { } grow && grow > cur && grow > baseH + 0.5;
        }

        /// <summary>그 쪽에서 마지막 본문 블록이 끝나는 높이.</summary>
        double Used(int page)
        {
            // A block that starts on an earlier page counts from the top of this page (0) and adds
            // only its lines that fall on this page.
            var last = layout.Blocks.LastOrDefault(b => b.On(page) && !b.Blank && !Flowing(b));
            return last is null ? 0 : (last.Page == page ? last.YMm : 0) + LineBottom(last, page);
        }
        // An unknown page reports 0 free space; the result turns negative when the content runs
        // past the content height.
        double PageFree(int page) => pageOf.TryGetValue(page, out var pg) ? pg.ContentHeightMm - Used(page) : 0;

        /// <summary>그림을 줄일 수 있는 한도 — 원래 높이의 최소 배율과 최소 그림 높이 가운데 큰 쪽.</summary>
        double Floor(BalanceBlock f)
        {
            var h = HeightOf(f);
            // Example: base height 50, scale 0.6, minimum 20, current 40 gives max(30, 20) = 30.
            // The floor never exceeds the current height, so a figure already below its floor
            // cannot shrink any further.
            return Math.Min(h, Math.Max((f.Picture?.BaseHeightMm ?? h) * profile.MinPictureScale, Math.Min(h, profile.MinFigureHeightMm)));
        }

        // 그림·소제목 앞, 캡션 뒤에 남겨야 하는 빈 문단 — 따로 지우라고 걸린 것은 제외.
        bool mustKeep(BalanceBlock x)
        {
            // A blank already flagged for deletion never has to be kept.
            if (Para(x.Anchor) is { } p && flagged.Contains(p)) return false;
            // The two scans skip runs of blanks in both directions. Example: for [caption, blank,
            // blank, figure] with x at index 1, before = 2 and after = 1.
            var blocks = layout.Blocks; int i = order[x], beforeGap = i, afterGap = i;
            while (++afterGap < blocks.Count && blocks[afterGap].Blank) { }
            while (--beforeGap >= 0 && blocks[beforeGap].Blank) { }
            int before = afterGap - i, after = i - beforeGap;
            var next = afterGap < blocks.Count ? blocks[afterGap] : null;
            var prev = beforeGap >= 0 ? blocks[beforeGap] : null;
            // The blank stays when the run it belongs to is no longer than the profile's count for
            // the neighbour that needs it.
            return next is { Kind: "figure" } && before <= profile.BlankBeforeFigure
                || next is { Heading: true } && before <= profile.BlankBeforeHeading
                || prev is { Kind: "caption" } && after <= profile.BlankAfterCaption;
        }

        /// <summary>앞 쪽 첫 줄을 이 쪽으로 넘겨 받으려면 덜어내야 하는 양 — 닿는 줄이 없으면 null.</summary>
        double? LineNeed(int page, double need)
        {
            // Collects the heights of this page's lines from top to bottom; a block without line
            // data counts as one line of its on-page height.
            List<double> flow = [];
            foreach (var b in layout.Blocks.Where(x => x.On(page) && !Flowing(x)))
            {
                var lines = b.Lines;
                if (lines is { Count: > 0 }) flow.AddRange(lines.Where(l => l.Page == page).Select(l => l.HeightMm));
                else flow.Add(LineBottom(b, page));
            }
            double top = 0;
            for (int i = 0; i < flow.Count; i++)
            {
                top += (i > 0 ? spacing : 0) + flow[i];
                if (top + spacing >= need) return top + spacing - PageFree(page - 1) + 1;
            }
            return null;
        }

        // Lists what can be removed on a page, with the millimetres each item frees. Only blocks
        // that start and end on that page qualify, and they must be body paragraphs that are
        // neither floating nor in a table cell.
        List<(BalanceBlock x, double height)> Cands(int page, BalanceBlock? above)
        {
            // Only blocks above the anchoring block, when it sits on this page, may be shrunk.
            var limit = above is not null && above.Page == page ? above.YMm : double.MaxValue;
            var last = layout.Blocks.LastOrDefault(b => b.On(page) && !b.Blank && !Flowing(b));
            // Blanks at or below the top of the last content block are ignored, so trailing blanks
            // free nothing.
            double bottom = last is null ? 0 : last.Page == page ? last.YMm : 0;
            List<(BalanceBlock x, double height)> found = [];
            foreach (var x in layout.Blocks.Where(b => b.Page == page && b.LastPage == page && !Flowing(b)
                && b.Flags?.Floating != true && Para(b.Anchor) is not null && b.YMm < limit))
            {
                if (x.Kind == "figure" && x != above)
                {
                    var h = HeightOf(x) - Floor(x);
                    if (h >= 0.5) found.Add((x, h));
                }
                else if (x.Blank && x.Flags?.IntentionalBlank != true && x.Flags?.CollapsedGap != true
                    && x.YMm > 0 && x.YMm < bottom && !mustKeep(x))
                {
                    // 빈 문단을 지우면 줄어드는 높이 — 다음 블록까지, 없으면 제 높이에 줄 간격 한 몫
                    var next = layout.Blocks.FirstOrDefault(y => y.Page == page && y.YMm > x.YMm && !Flowing(y));
                    // Example: a blank at 100 mm followed by a block at 106 mm frees 6 mm.
                    found.Add((x, next is not null ? next.YMm - x.YMm : x.HeightMm + spacing));
                }
            }
            return found;
        }

        // Tries to free need millimetres on the target page. First it looks for a single figure
        // that can do it, then for a combination of up to three items; each success adds its own
        // candidate.
        void Take(BalanceIssue issue, int target, double need, BalanceBlock? above, string what, bool line = true)
        {
            if (line) need += spacing;
            // A need of zero or less means the content already fits, so nothing is proposed.
            if (need <= 0 || !pageOf.ContainsKey(target)) return;
            // Adds a 1 mm safety margin.
            need += 1;
            var xs = Cands(target, above);
            var where = $"{target}쪽";
            // 이 쪽에서 덜어낼 양이 모자라고 이 쪽이 '자동'으로 시작하면, 앞 쪽 첫 줄을 넘겨 받을 양으로 다시 센다.
            if (xs.Sum(t => t.height) < need && pageOf.ContainsKey(target - 1) && pageOf[target].StartsWith == "auto"
                && LineNeed(target, need) is { } r)
            {
                // Falls back to shrinking the previous page, so that the first line of the target
                // page can move up.
                xs = Cands(target - 1, above); need = r; where = $"{target - 1}쪽(→{target}쪽)";
            }
            if (xs.Sum(t => t.height) < need) return;          // 줄일 수 있는 것을 다 줄여도 모자라다
            // Picks the figure that needs the smallest relative cut; the default tuple has a null
            // block, so no pick is made when nothing qualifies.
            var pick = xs.Where(t => !t.x.Blank && t.height >= need).OrderBy(t => need / HeightOf(t.x)).FirstOrDefault().x;
            if (pick is not null) add(issue, $"{where} 줄이기({what} {need:0.#} mm): {LeverList(pick, need)}", null, LeverAt(pick, need));
            // 한 곳으로 안 되면 합쳐서 — 지우라고 걸리지 않은 빈 문단이 끼면 검토.
            List<(BalanceBlock x, double height)> chunk = [];
            double left = need;
            // Figures come first, largest first, and then blanks. A blank gives its whole height
            // while a figure gives only what is still missing. Example: need 12 with figures 8 and
            // 3 plus a blank of 6 gives 8, then 3, then 6, and stops.
            foreach (var v in xs.OrderBy(t => t.x.Blank).ThenByDescending(t => t.height))
            {
                if (left <= 0 || chunk.Count == 3) break;
                var h = v.x.Blank ? v.height : Math.Min(v.height, left);
                chunk.Add((v.x, h));
                left -= h;
            }
            // A chunk that is still short is dropped, and so is a lone figure, because it would
            // repeat the single pick.
            if (left > 0 || chunk.Count == 1 && !chunk[0].x.Blank) return;
            add(issue, $"{where} 줄이기({what} {need:0.#} mm): " + string.Join(", ", chunk.Select(c => LeverList(c.x, c.height))),
                chunk.Any(c => c.x.Blank && !flagged.Contains(Para(c.x.Anchor)!.Value)) ? "review" : null,
                chunk.Select(c => LeverAt(c.x, c.height)).ToArray());
        }

        // Only representative issues are considered, further limited by issueIds when it is given.
        foreach (var issue in issues.Where(i => i.Representative && (issueIds is null || issueIds.Contains(i.Id))))
        {
            var x = issue.Anchor.Id is { } id ? byId.GetValueOrDefault(id) : null;
            switch (issue.Code)
            {
                case "BL005" or "BL006" or "BL011":
                {
                    // Deletable runs with only this issue's code, so each blank issue yields its
                    // own deletion.
                    var rm = BalanceCheck.Deletable(layout, [issue], new HashSet<string> { issue.Code }, profile);
                    if (rm.Count > 0) add(issue, $"빈 문단 {rm.Count}개 지우기", null, LeverBlankDelete(rm));
                    break;
                }
                // Turns on keep-with-next for the heading. If the following content starts on a
                // later page, it also tries to free room for that content's first line on the
                // heading's last page.
                case "BL001" when x is not null:
                {
                    if (Para(x.Anchor) is null) break;
                    add(issue, "제목에 「다음 문단과 함께」 — 제목을 다음 쪽으로", null,
                        new BalanceAction("keepWithNext", x.Anchor, new JsonObject { ["on"] = true },
                            new JsonObject { ["name"] = "set_paragraph_shape",
                                ["args"] = new JsonObject { ["list"] = 0, ["paragraph"] = Para(x.Anchor), ["keepWithNext"] = true } }));
                    var blocks = layout.Blocks.ToList();
                    var next = blocks.Skip(blocks.IndexOf(x) + 1).FirstOrDefault(b => !b.Blank && !Flowing(b));
                    if (next is null || next.Page <= x.LastPage) break;
                    // The need is the first line of the next block on its page, plus that block's
                    // space before, minus the free space left on the heading's page.
                    double okNeed = (next.Lines?.FirstOrDefault(l => l.Page == next.Page)?.HeightMm ?? next.HeightMm)
                        + next.SpaceBeforeMm - PageFree(x.LastPage);
                    Take(issue, x.LastPage, okNeed, x, "다음 내용 첫 줄");
                    break;
                }
                // Measures the part of the section that spilled onto the issue page, from the
                // block after the nearest earlier heading down to x. It then tries to free that
                // much on the previous page.
                case "BL003" when x is not null && pageOf.ContainsKey(issue.Page - 1):
                {
                    var all = layout.Blocks.ToList();
                    var i = all.IndexOf(x); int s = i;
                    while (s > 0 && !all[s - 1].Heading) s--;      // 소제목부터 같이 넘긴다
                    var ends = all.Skip(s).Take(i - s + 1).Where(b => !b.Blank && b.On(issue.Page)).ToList();
                    if (ends.Count == 0) break;
                    var topP = ends.Min(b => b.Page == issue.Page ? b.YMm : 0);
                    var botP = ends.Max(b => (b.Page == issue.Page ? b.YMm : 0) + LineBottom(b, issue.Page));
                    Take(issue, issue.Page - 1, botP - topP - PageFree(issue.Page - 1), null, "넘어간 절 끝");
                    break;
                }
                case "BL004" when x is { Lines: { Count: >= 2 } lines }:   // 한 줄 비집기
                    // Applies only when the block ends on the issue page with exactly one line
                    // there.
                    if (issue.Page != lines.Max(l => l.Page) || lines.Count(l => l.Page == issue.Page) != 1) break;
                    Take(issue, issue.Page - 1, lines.Last().HeightMm - PageFree(issue.Page - 1), null, "넘어간 한 줄");
                    break;
                case "BL016" when x is not null:                       // 다음 쪽 첫 내용(소제목이면 그 다음 줄까지)을 이 쪽으로
                {
                    // Needs the first content of the next page to start on that page; a block
                    // carried over from this page is skipped.
                    var tops = layout.Blocks.Where(b => b.On(issue.Page + 1) && !b.Blank && !Flowing(b)).Take(2).ToList();
                    if (tops.Count == 0 || tops[0].Page != issue.Page + 1) break;
                    double okTop = LineBottom(tops[0], issue.Page + 1);
                    // When that first block is a heading, the line after it is pulled up together
                    // with it.
                    if (tops[0].Heading && tops.Count > 1) okTop += spacing + (tops[1].Lines?.FirstOrDefault(l => l.Page == issue.Page + 1)?.HeightMm ?? LineBottom(tops[1], issue.Page + 1));
                    Take(issue, issue.Page, okTop - PageFree(issue.Page), null, "다음 쪽 첫 내용");
                    break;
                }
                case "BL017" when x is not null:                       // 표 전체를 한 쪽에 담는다
                {
                    // The need is how far the table's bottom, its top plus all row heights, passes
                    // the content height; no line spacing is added.
                    if (x.Table is not { RowHeightsMm.Count: > 0 } t || !pageOf.TryGetValue(x.Page, out var xpage)) break;
                    Take(issue, x.Page, x.YMm + t.RowHeightsMm.Sum() - xpage.ContentHeightMm, x, "표를 한 쪽에", false);
                    break;
                }
                case "BL008" when x is { Kind: "figure" } f && Para(f.Anchor) is not null && pageOf.TryGetValue(f.Page - 1, out var prev):
                {
                    // 앞 쪽 남은 자리에 맞춰 그림을 줄인다 — 줄일 수 있는 한도 아래로는 내지 않는다
                    var room = prev.ContentHeightMm - Used(f.Page - 1) - 1;
                    var pheight = f.Picture?.HeightMm ?? f.HeightMm;
                    // Proposed only when the room left is at least the floor and smaller than the
                    // current picture height.
                    if (room >= Floor(f) && room < pheight)
                        add(issue, $"그림을 {room:0.#} mm로 줄여 앞 쪽에", null, LeverFigure(f, room));
                    break;
                }
                case "BL007" when x is { Role.CaptionOf: { } fid } cap && byId.GetValueOrDefault(fid) is { Kind: "figure" } fig
                    && Para(fig.Anchor) is not null && cap.Page > fig.Page:   // 그림이 끝나는 쪽(LastPage)의 남은 자리로 잰다
                {
                    var capRoom = (pageOf.TryGetValue(fig.LastPage, out var fp) ? fp.ContentHeightMm : 0) - Used(fig.LastPage);
                    var figHeight = fig.Picture?.HeightMm ?? fig.HeightMm;
                    // Example: figure 60 mm, caption 8 mm plus 2 mm space before plus a 2 mm
                    // margin, room 5 mm gives 60 - (12 - 5) = 53 mm.
                    var shrink = figHeight - (cap.HeightMm + cap.SpaceBeforeMm + 2 - Math.Max(0, capRoom));
                    if (shrink >= Floor(fig) && shrink < figHeight)
                        add(issue, $"그림을 {shrink:0.#} mm로 줄여 캡션과 같은 쪽에", null, LeverFigure(fig, shrink));
                    break;
                }
                case "BL010" when x is { Kind: "figure" } f && Para(f.Anchor) is not null:
                    // Grows the picture straight to the profile's minimum figure height.
                    add(issue, $"그림을 {profile.MinFigureHeightMm:0.#} mm로 키우기", null, LeverFigure(f, profile.MinFigureHeightMm));
                    break;
                case "BL012" when x is { Kind: "figure" } f && Para(f.Anchor) is not null && pageOf.TryGetValue(issue.Page, out var pg):
                {
                    // 이 쪽 안에 들게 줄인다 — 최소 높이도 못 담으면 쪽 맨 위에서부터 잰다
                    var top = f.Page == issue.Page ? f.YMm : 0;
                    var fit = pg.ContentHeightMm - top - 1;
                    // When the space below the figure is smaller than the minimum height, the
                    // whole page height minus a 1 mm margin is used instead.
                    if (fit < profile.MinFigureHeightMm && top > 0) fit = pg.ContentHeightMm - 1;
                    if (fit > 0)
                        add(issue, $"그림을 {fit:0.#} mm로 줄여 본문 안에", null, LeverFigure(f, fit));
                    break;
                }
                case "BL013" when x is { Kind: "figure", Picture: { BaseWidthMm: > 0d, BaseHeightMm: > 0d, HeightMm: > 0d } p } f
                    && Para(f.Anchor) is not null:
                    add(issue, "그림 종횡비를 기준대로", null,
                        LeverFigure(f, p.HeightMm!.Value, p.HeightMm!.Value * p.BaseWidthMm!.Value / p.BaseHeightMm!.Value));
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Blank deletion costs 0.1 per paragraph, at least 0.1. A picture resize costs 0.05 per
    /// percent of height change, so 50 to 40 mm costs 1.0. Anything else costs 0.1.
    /// </summary>
    static double Cost(BalanceAction a, IReadOnlyDictionary<string, BalanceBlock> byId)
    {
        switch (a.Lever)
        {
            case "blank.delete":
                return 0.1 * Math.Max(1, a.Paragraphs.Count);
            case "picture.size":
                // 바뀌는 높이의 비율(%)에 비례
                if (a.Anchor.Id is { } id && byId.GetValueOrDefault(id)?.Picture?.HeightMm is { } h && h > 0
                    && (double?)a.Value["heightMm"] is { } want)
                    return Math.Abs(want - h) / h * 100 * 0.05;
                break;
        }
        return 0.1;
    }

    /// <summary>
    /// Builds a resize action whose value and command arguments carry the same rounded sizes.
    /// </summary>
    internal static BalanceAction LeverFigure(BalanceBlock f, double height, double? width = null)
    {
        // 높이·폭은 0.1 mm로 반올림한다
        height = Math.Round(height, 1, MidpointRounding.AwayFromZero);
        // The sizes are deep-cloned into the arguments because a JsonNode can belong to only one
        // parent.
        var value = new JsonObject { ["heightMm"] = height, };
        JsonObject arg = new()
        {
            ["list"] = 0, ["paragraph"] = Para(f.Anchor), ["height_mm"] = value["heightMm"]!.DeepClone(),
        };
        if (width is { } w)
        {
            w = Math.Round(w, 1, MidpointRounding.AwayFromZero);
            value["widthMm"] = w;
            arg["width_mm"] = value["widthMm"]!.DeepClone();
        }
        return new BalanceAction("picture.size", f.Anchor, value,
            new JsonObject { ["name"] = "set_picture_size", ["args"] = arg });
    }

    /// <summary>
    /// Blocks inside table cells are left out of page measurements and candidates.
    /// </summary>
    internal static bool Flowing(BalanceBlock x) => x.Flags?.InTableCell == true;

    /// <summary>
    /// Needs at least one paragraph, since Min throws on an empty sequence; the action is anchored
    /// at the lowest paragraph number.
    /// </summary>
    internal static BalanceAction LeverBlankDelete(IReadOnlyList<int> paragraphs)
    {
        // The commands run from the highest paragraph number down, so each deletion leaves the
        // numbers of the paragraphs still to be deleted unchanged.
        var paras = paragraphs.Order().ToArray();
        return new BalanceAction("blank.delete", new BalanceAnchor($"p{paras.Min()}"),
            new JsonObject { ["anchors"] = new JsonArray(paras.Select(p => (JsonNode)new JsonObject { ["id"] = $"p{p}" }).ToArray()) },
            new JsonObject
            {
                ["name"] = "delete_paragraph",
                ["args"] = new JsonArray(paras.OrderDescending()
                    .Select(p => (JsonNode)new JsonObject { ["list"] = 0, ["paragraph"] = p, ["expectedText"] = "" }).ToArray()),
            });
    }

    /// <summary>
    /// A block that lies wholly on the page gives its full height; otherwise only its lines on that
    /// page count, and a block without line data falls back to its full height.
    /// </summary>
    internal static double LineBottom(BalanceBlock x, int page) =>
        x.Page == page && x.LastPage == page ? x.HeightMm : x.Lines?.Where(l => l.Page == page).Sum(l => l.HeightMm) ?? x.HeightMm;

    /// <summary>블록 x를 mm만큼 덜어내는 동작 하나 — 빈 문단이면 지우기, 그림이면 크기 줄이기.</summary>
    internal static BalanceAction LeverAt(BalanceBlock x, double mm) =>
        x.Blank ? LeverBlankDelete([Para(x.Anchor)!.Value]) : LeverFigure(x, HeightOf(x) - mm);
    /// <summary>
    /// Uses the picture height when there is one, otherwise the block height.
    /// </summary>
    internal static double HeightOf(BalanceBlock x) => x.Picture?.HeightMm is { } h ? h : x.HeightMm;

    /// <summary>
    /// Text for candidate notes: the blank's id, or the figure's height before and after the cut.
    /// </summary>
    internal static string LeverList(BalanceBlock x, double mm) => x.Blank
        ? "빈 문단 " + x.Anchor.Id
        : $"그림 {x.Anchor.Id} {HeightOf(x):0.#}→{HeightOf(x) - mm:0.#} mm";

    /// <summary>
    /// Returns a report only when every issue the candidate targets is resolved and nothing new
    /// appears; otherwise it returns a verdict and the new issues.
    /// </summary>
    public static (JsonObject? report, string? verdict, IReadOnlyList<BalanceIssue> introduced) Evaluate(
        BalanceCandidate c, BalanceCase before, IReadOnlyList<BalanceIssue> beforeIssues,
        BalanceCase after, IReadOnlyList<BalanceIssue> afterIssues, BalanceProfile profile)
    {
        // 대표 진단만 견준다 — 고친 뒤 문서의 id는 `MapId`로 옮겨 맞춘다
        var shownBefore = beforeIssues.Where(i => i.Representative).ToList();
        var shownAfter = afterIssues.Where(i => i.Representative).ToList();
        // Keys of the earlier issues, translated into the ids of the edited document.
        var mapped = shownBefore.Select(i => (i, key: (i.Code, Id: MapId(i.Anchor.Id, c)))).ToList();
        // An issue remains when the after-list holds the same code at its translated id; an issue
        // on a deleted paragraph translates to null.
        bool remains(BalanceIssue i) => shownAfter.Any(a => a.Code == i.Code && a.Anchor.Id == MapId(i.Anchor.Id, c));
        var resolved = shownBefore.Where(i => !remains(i)).Select(i => i.Id).ToList();
        var remaining = shownBefore.Where(remains).Select(i => i.Id).ToList();
        // 고치기 전에 없던 진단
        var introduced = shownAfter.Where(a => !mapped.Any(m => m.key.Code == a.Code && m.key.Id == a.Anchor.Id)).ToList();
        // Failing to resolve a targeted issue takes precedence over any new issues.
        if (!c.IssueIds.All(resolved.Contains)) return (null, "not_resolved", introduced);
        // New picture overflow or aspect problems are reported as a constraint, and anything else
        // as new issues.
        if (introduced.Count > 0) return (null, introduced.Any(i => i.Code is "BL012" or "BL013") ? "constraint" : "new_issues", introduced);
        // The edit cost adds one point for each page gained or lost.
        var report = new JsonObject
        {
            ["id"] = c.Id,
            ["issueIds"] = new JsonArray(c.IssueIds.Select(i => (JsonNode)i).ToArray()),
            ["actions"] = new JsonArray(c.Actions.Select(a => a.ToJson()).ToArray()),
            ["applicability"] = c.Applicability,
            ["penaltyBefore"] = BalanceCheck.Penalty(beforeIssues, profile),
            ["penaltyAfter"] = BalanceCheck.Penalty(afterIssues, profile),
            ["editCost"] = Math.Round(c.EditCost + Math.Abs(after.Pages.Count - before.Pages.Count), 2, MidpointRounding.AwayFromZero),
            ["resolvedIssues"] = new JsonArray(resolved.Select(i => (JsonNode)i).ToArray()),
            ["remainingIssues"] = new JsonArray(remaining.Select(i => (JsonNode)i).ToArray()),
            ["newIssues"] = 0,
            ["pagesBefore"] = before.Pages.Count, ["pagesAfter"] = after.Pages.Count,
            ["verification"] = "simulated",
            ["note"] = c.Note,
        };
        return (report, null, []);
    }

    /// <summary>고친 뒤 문서의 id로 옮긴다 — 지운 빈 문단만큼 문단 번호를 당기고, 지운 문단이면 null.</summary>
    public static string? MapId(string? id, BalanceCandidate candidate)
    {
        if (id is null) return null;
        var deleted = candidate.Actions.Where(a => a.Lever == "blank.delete").SelectMany(a => a.Paragraphs).ToHashSet();
        // Ids that are not body paragraphs, and any candidate with no deletions, pass through
        // unchanged.
        if (deleted.Count == 0 || BodyParagraph.Match(id) is not { Success: true } m) return id;
        int p = int.Parse(m.Groups[1].Value);
        // Example: with p3 and p5 deleted, p7 becomes p5, p4 becomes p3, and p5 becomes null.
        return deleted.Contains(p) ? null : $"p{p - deleted.Count(d => d < p)}";
    }

    /// <summary>
    /// Sorts ascending by remaining penalty, then edit cost, then number of actions.
    /// </summary>
    public static List<JsonObject> Order(IEnumerable<JsonObject> plans) =>
        plans.OrderBy(p => (double)p["penaltyAfter"]!).ThenBy(p => (double)p["editCost"]!)
            .ThenBy(p => p["actions"]!.AsArray().Count).ToList();
}
