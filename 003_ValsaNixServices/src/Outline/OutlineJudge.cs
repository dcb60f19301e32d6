/*
 * Decides which blocks of a document are outline headings and at what depth, working from a list
 * of per-block features. Judge runs fixed passes in order: context filters and marker detection, a
 * stack walk that assigns provisional levels, per-kind level voting, the RestartChild, FillGap and
 * BelowParent corrections, grouping of numbering runs, confidence scoring with exclusions, then
 * user overrides and structural flag checks. Each block's state lives in a private Item, and later
 * passes read the levels, parents and groups that earlier passes wrote into it. Levels summarises
 * each heading depth, and MarkerText renders a marker for a kind and number.
 */
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Outline;

/// <summary>문단·개체 특징표에서 개요를 판정한다.</summary>
public static class OutlineJudge
{
    /// <summary>
    /// Copied into each OutlineResult that Judge returns.
    /// </summary>
    public const string RulesVersion = "0.3.0";

    public const double High = 0.7;
    /// <summary>
    /// Every candidate starts its confidence at Low, and a candidate whose final score is still
    /// below Low is excluded with OL033.
    /// </summary>
    public const double Low = 0.4;

    // 절대형(장·로마·점 쌓기)은 스스로 깊이를 정한다.
    private static readonly HashSet<string> Absolute = ["chapter", "roman", "dotted"];

    // 수준별 번호 형태를 고를 때 차례로 쓰는 형태 목록.
    public static readonly string[] Ladder =
        ["decimal-dot", "decimal-paren", "paren-decimal", "hangul-dot", "circled", "hangul-paren", "paren-hangul", "circled-hangul", "latin-dot"];

    // 한글 숫자 순서.
    private const string Hangul = "가나다라마바사아자차카타파하";

    /// <summary>
    /// Ordered from 1 to 20, so a circled marker's value is its index plus one, and MarkerText
    /// returns null past 20.
    /// </summary>
    private const string Circled = "①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳";
    private const string CircledHangul = "㉮㉯㉰㉱㉲㉳㉴㉵㉶㉷㉸㉹㉺㉻";

    /// <summary>
    /// Read only when a roman marker is a single character, where index plus one gives its value (1
    /// to 12); multi-letter ASCII forms are summed instead.
    /// </summary>
    private const string RomanChars = "ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ";

    private const string HangulMarks = Hangul;
    private const string CircledMarks = Circled;
    private const string CircledHangulMarks = CircledHangul;

    /// <summary>
    /// MarkerOf takes the first pattern that matches, so order matters: chapter, roman and dotted
    /// are tried before the plain decimal forms. For "1.2 Scope" with dotted detection off,
    /// decimal-dot rejects "1." because a digit follows the dot, and no other pattern matches.
    /// </summary>
    private static readonly (string Kind, Regex Rx)[] Markers =
    [
        ("chapter", new(@"^제\s*([0-9]+)\s*[장편절]")),
        ("roman", new(@"^([ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ]|[IVX]+)\.")),
        ("dotted", new(@"^([0-9]+(?:\.[0-9]+)+)\.?")),
        ("decimal-dot", new(@"^([0-9]{1,3})\.(?![0-9])")),
        ("decimal-paren", new(@"^([0-9]+)\)")),
        ("paren-decimal", new(@"^\(([0-9]+)\)")),
        ("hangul-dot", new("^([" + Hangul + @"])\.")),
        ("hangul-paren", new("^([" + Hangul + @"])\)")),
        ("paren-hangul", new("^\\(([" + Hangul + @"])\)")),
        ("circled", new("^([" + Circled + "])")),
        ("circled-hangul", new("^([" + CircledHangul + "])")),
        ("latin-dot", new(@"^([A-Z])\."))
    ];

    /// <summary>
    /// Returns the first marker whose pattern matches the start of the trimmed text, with its
    /// numeric value and matched text, or null. The dotted flag turns the multi-level pattern on.
    /// shapeExcluded is set only when the text is rejected as a year or date and starts with a
    /// digit.
    /// </summary>
    public static OutlineMarker? MarkerOf(string text, bool dotted, out bool shapeExcluded)
    {
        shapeExcluded = false;
        string t = text.TrimStart();
        if (t.Length == 0) return null;
        // Text that HeadingNumber classes as a year or date never yields a marker, even if a
        // pattern would match it.
        if (HeadingNumber.IsYearOrDate(t)) { shapeExcluded = char.IsDigit(t[0]); return null; }
        foreach (var (kind, rx) in Markers)
        {
            // The dotted pattern is tried only when Judge found at least two paragraphs that start
            // with a multi-part number.
            if (kind == "dotted" && !dotted) continue;
            var m = rx.Match(t);
            if (!m.Success) continue;
            string rest = t[m.Length..].Trim();
            // A marker with nothing after it is not a heading, and returning here also stops later
            // patterns from being tried.
            if (rest.Length == 0) return null;
            // Values come from the captured text: dotted keeps the last component ("2.3.4" gives
            // 4), the Hangul and circled kinds use their 1-based position in their character list,
            // and latin-dot maps 'C' to 3. An unparsable decimal gives 0.
            int value = kind switch
            {
                "chapter" or "decimal-dot" or "decimal-paren" or "paren-decimal" =>
                    int.TryParse(m.Groups[1].Value, out var n) ? n : 0,
                "dotted" => int.Parse(m.Groups[1].Value.Split('.')[^1]),
                "roman" => Roman(m.Groups[1].Value),
                "hangul-dot" or "hangul-paren" or "paren-hangul" => HangulMarks.IndexOf(m.Groups[1].Value[0]) + 1,
                "circled" => CircledMarks.IndexOf(m.Groups[1].Value[0]) + 1,
                "circled-hangul" => CircledHangulMarks.IndexOf(m.Groups[1].Value[0]) + 1,
                "latin-dot" => m.Groups[1].Value[0] - 'A' + 1,
                _ => 0
            };
            // m.Value includes the punctuation, for example "(3)", and AbsoluteLevel later counts
            // dots in it.
            return new OutlineMarker(kind, value, m.Value);
        }
        return null;
    }

    /// <summary>
    /// Handles a single table character by lookup, or otherwise sums ASCII I, V and X from right to
    /// left, subtracting any digit smaller than the largest seen so far. "XIV" reversed is V=5,
    /// then I&lt;5 gives 4, then X gives 14. Other characters count as 0.
    /// </summary>
    private static int Roman(string s)
    {
        if (s.Length == 1) { int one = RomanChars.IndexOf(s[0]); if (one >= 0) return one + 1; }
        int total = 0, prev = 0;
        foreach (char c in s.Reverse())
        {
            int v = c == 'I' ? 1 : c == 'V' ? 5 : c == 'X' ? 10 : 0;
            total += v < prev ? -v : v;
            prev = Math.Max(prev, v);
        }
        return total;
    }

    /// <summary>
    /// Chapter and roman markers always sit at level 1, while a dotted marker's level is its number
    /// of components, so "2.3." trims to "2.3" and gives level 2.
    /// </summary>
    private static int AbsoluteLevel(OutlineMarker m) =>
        m.Kind != "dotted" ? 1 : m.Text.TrimEnd('.').Split('.').Length;

    public static OutlineResult Judge(IReadOnlyList<OutlineFeature> blocks, IReadOnlyList<OutlineOverride>? overrides = null)
    {
        // Dotted numbering counts only when at least two paragraphs begin with something like
        // "1.2" followed by non-space text, so a single stray "3.5" is not read as a dotted
        // heading.
        bool dotted = blocks.Count(b => b.Kind == "paragraph" && Regex.IsMatch(b.Text.TrimStart(), @"^[0-9]+(?:\.[0-9]+)+\.?\s*\S")) >= 2;
        // Index equals the item's position in items, which later passes rely on for items[j]
        // lookups.
        var items = blocks.Select((f, i) => new Item { Index = i, F = f }).ToList();

        // 1) 컨텍스트 필터(목차·표)와 형태 판정
        foreach (var it in items)
        {
            var f = it.F;
            // Any block outside the body gets OL001 whatever its kind, and the next line repeats
            // that rule for non-paragraphs.
            if (f.Kind == "paragraph" && f.Place != "body") { it.Rule = "OL001"; continue; }
            if (f.Kind != "paragraph" && f.Place != "body") { it.Rule = "OL001"; continue; }
            if (f.TocLine) { it.Rule = "OL002"; continue; }
            // Non-paragraph blocks and blank paragraphs never become candidates.
            if (f.Kind != "paragraph" || f.Text.Trim().Length == 0) { it.Rule = "OL003"; continue; }
            // Editor outline paragraphs become headings at once with confidence 1.0, at HeadLevel
            // plus one clamped to 1..9 (HeadLevel 0 gives level 1). They are not candidates, so
            // scoring and exclusion skip them.
            if (f.HeadType == "OUTLINE") { it.Rule = "OL010"; it.Outline = true; it.Heading = true; it.Level = Math.Clamp(f.HeadLevel + 1, 1, 9); it.Confidence = 1.0; continue; }
            // Paragraphs already numbered or bulleted by the editor are skipped without a marker
            // check.
            if (f.HeadType is "NUMBER" or "BULLET") { it.Rule = "OL011"; continue; }
            it.Marker = MarkerOf(f.Text, dotted, out bool shapeExcluded);
            if (it.Marker is null)
            {
                // Without a marker, the paragraph is labelled OL012 when its style name is an
                // outline style with a number, OL032 when a digit-led date was rejected, and OL009
                // otherwise. None of these becomes a heading.
                it.Rule = f.StyleName is not null && Regex.IsMatch(f.StyleName, @"^(개요|Outline)\s*[0-9]+$", RegexOptions.IgnoreCase) ? "OL012"
                    : shapeExcluded ? "OL032"
                    : "OL009";
                continue;
            }
            // A marked paragraph longer than 100 characters is taken as body text, not a heading.
            if (f.TextLength > 100) { it.Rule = "OL030"; continue; }
            it.Candidate = true;
            it.Rule = it.Marker.Kind switch
            {
                "dotted" => "OL021",
                "chapter" or "roman" => "OL022",
                _ => "OL020"
            };
        }

        // 2) 단계 판정: 절대형은 제 깊이로, 그 밖의 형태는 계열을 추적하는 스택으로 쌓는다.
        var stack = new List<(string Kind, int Level, Item Item)>();
        // The stack holds open (kind, level, item) entries from outermost to innermost. A block
        // marked FormBoundary empties it, so nesting never carries across that boundary.
        foreach (var it in items)
        {
            if (it.F.FormBoundary) stack.Clear();
            if (it.Outline)
            {
                // An outline heading closes every entry at its level or deeper and opens its own,
                // so markers after it nest below it.
                stack.RemoveAll(s => s.Level >= it.Level);
                stack.Add(("#outline", it.Level, it));
                continue;
            }
            if (!it.Candidate) continue;
            var m = it.Marker!;
            if (Absolute.Contains(m.Kind))
            {
                int level = AbsoluteLevel(m);
                it.TempLevel = it.Level = level;
                stack.RemoveAll(s => s.Level >= level);
                // The parent is the innermost entry left after deeper and equal entries are
                // removed.
                it.Parent = stack.Count > 0 ? stack[^1].Item : null;
                stack.Add((m.Kind, level, it));
                continue;
            }
            // If the same kind is already open, this item is its sibling. For example, with
            // [decimal-dot L1, hangul-dot L2] open, a new decimal-dot drops hangul-dot, takes
            // level 1, and replaces the decimal-dot entry.
            int d = stack.FindLastIndex(s => s.Kind == m.Kind);
            if (d >= 0)
            {
                stack.RemoveRange(d + 1, stack.Count - d - 1);
                it.TempLevel = stack[d].Level;
                it.Parent = d > 0 ? stack[d - 1].Item : null;
                stack[d] = (stack[d].Kind, stack[d].Level, it);
            }
            else
            {
                // A kind not yet open nests one level below the innermost entry, capped at 9, so
                // the first marker on an empty stack gets level 1.
                it.TempLevel = Math.Min(9, (stack.Count > 0 ? stack[^1].Level : 0) + 1);
                it.Parent = stack.Count > 0 ? stack[^1].Item : null;
                stack.Add((m.Kind, it.TempLevel, it));
            }
        }

        // 3) 단계 부여: 계열마다 가장 많이 나온 임시 단계로 맞춘다.
        foreach (var grp in items.Where(i => i.Candidate && !Absolute.Contains(i.Marker!.Kind)).GroupBy(i => i.Marker!.Kind))
        {
            // Each relative kind takes its most frequent provisional level, with ties going to the
            // shallower level. TempLevels 2, 2, 3 give 2 to every item of that kind until the
            // correction passes run.
            int pivot = grp.GroupBy(i => i.TempLevel).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            foreach (var it in grp) it.Level = pivot;
        }
        // These three passes read the Level set just above, and BelowParent also reads the Parent
        // links from the stack pass, so the order cannot change.
        RestartChild(items);
        FillGap(items);
        BelowParent(items);

        // 4) 번호 묶음
        var active = new Dictionary<(string Kind, int Level), int>();
        var groups = new List<List<Item>>();
        // A group is a run of one kind at one level. active maps (kind, level) to the group that
        // is currently open.
        foreach (var it in items)
        {
            if (it.F.FormBoundary) active.Clear();
            if (!it.Candidate && !it.Outline) continue;
            // A shallower item closes deeper groups. In "1. 가. 나. 2. 가.", the second "가." starts a
            // new group rather than continuing at value 3.
            foreach (var k in active.Keys.Where(k => k.Level > it.Level).ToList()) active.Remove(k);
            // Outline headings only close groups; they never join one.
            if (!it.Candidate) continue;
            var key = (it.Marker!.Kind, it.Level);
            if (!active.TryGetValue(key, out int gi)) { gi = groups.Count; groups.Add([]); active[key] = gi; }
            groups[gi].Add(it);
            it.Group = gi;
        }

        // 5) 후보별 점수와 제외 판정
        var candidates = items.Where(i => i.Candidate).ToList();
        // Both tables count over all candidates of a kind across the whole document, not per
        // group. A kind is "open" when any of its items has value 1.
        var kindCount = candidates.GroupBy(i => i.Marker!.Kind).ToDictionary(g => g.Key, g => g.Count());
        var kindCarries = candidates.GroupBy(i => i.Marker!.Kind).ToDictionary(g => g.Key,
            g => g.Any(i => i.Marker!.Value == 1) ? "open" : "tail");
        // For each level, the style signature most common among its candidates, with ties going to
        // the earliest item.
        var sig = candidates.GroupBy(i => i.Level).ToDictionary(g => g.Key, g =>
            g.GroupBy(i => (St: i.F.StyleName, Sz: i.F.SizePt, B: i.F.Bold)).OrderByDescending(s => s.Count()).ThenBy(s => s.First().Index).First().Key);
        // Worked score: 0.4 base, +0.25 in sequence, +0.20 for a kind seen at least twice, +0.10
        // for an open kind, and +0.10 for matching style gives 1.05, which clamps to 1. A lone
        // value-3 item with mismatched style and long text scores 0.4-0.1-0.1-0.15 = 0.05.
        foreach (var it in candidates)
        {
            double conf = Low;
            var g = groups[it.Group];
            int idx = g.IndexOf(it);
            // The first item of a group must be 1, and each later item must be the previous value
            // plus one. Otherwise the flag is numbering-restart when the value does not rise, and
            // numbering-gap in all other cases, including a first item that is not 1.
            if (idx == 0 ? it.Marker!.Value == 1 : it.Marker!.Value == g[idx - 1].Marker!.Value + 1) conf += 0.25;
            else { conf -= 0.10; it.Flags.Add(idx > 0 && it.Marker!.Value <= g[idx - 1].Marker!.Value ? "numbering-restart" : "numbering-gap"); }
            if (kindCount[it.Marker!.Kind] >= 2) conf += 0.20;
            if (kindCarries[it.Marker!.Kind] == "open") conf += 0.10;
            var s = sig[it.Level];
            if (s.St == it.F.StyleName && s.Sz == it.F.SizePt && s.B == it.F.Bold) conf += 0.10;
            else { conf -= 0.10; it.Flags.Add("style-mismatch"); }
            if (it.F.TextLength > 80) { conf -= 0.15; it.Flags.Add("long-text"); }
            // Rounded to two decimals, with midpoints rounded away from zero.
            it.Confidence = Math.Round(Math.Clamp(conf, 0, 1), 2, MidpointRounding.AwayFromZero);
            it.Heading = true;
        }
        // Collects the indices of groups that have at least two items, no bold item, and more than
        // half of their items either 30 or more characters long or ending as a sentence. Every
        // member of such a group is excluded with OL031.
        var bold = groups.Select((g, i) => (g, i)).Where(x => x.g.Count >= 2 && !x.g.Any(i => i.F.Bold == true)
            && x.g.Count(i => i.F.TextLength >= 30 || i.F.EndsAsSentence) * 2 > x.g.Count).Select(x => x.i).ToHashSet();
        foreach (var it in candidates)
        {
            if (bold.Contains(it.Group)) { Exclude(it, "OL031"); continue; }
            // A value-1 item that leads straight into a table is treated as a table caption rather
            // than a heading.
            if (it.Marker!.Value == 1 && TableLead(it, groups[it.Group], items)) { Exclude(it, "OL050"); continue; }
            // Scans back over candidate and outline items for the nearest item one level up,
            // stopping at anything shallower. Because this loop runs in document order, excluding
            // a parent earlier makes its children fail this check too.
            if (it.Level > 1)
            {
                Item? parent = null;
                for (int j = it.Index - 1; j >= 0; j--)
                {
                    var b = items[j];
                    if (!b.Candidate && !b.Outline) continue;
                    if (b.Level < it.Level - 1) break;
                    if (b.Level == it.Level - 1) { parent = b; break; }
                }
                if (parent is not null && !parent.Heading) Exclude(it, "OL051");
            }
        }
        // Runs after the structural exclusions, so already excluded items are not relabelled.
        foreach (var mem in candidates.Where(i => i.Heading && i.Confidence < Low)) Exclude(mem, "OL033");

        // 사용자 지정 덮어쓰기
        var ruleLevels = items.Where(i => i.F.Kind is "paragraph" or "blank")
            .ToDictionary(i => i.F.Id, i => i.Heading ? (int?)i.Level : null);
        // ruleLevels, built just above, records each paragraph's or blank block's level before any
        // override is applied.
        var unresolved = new List<OutlineOverride>();
        var warnings = new List<OutlineWarning>();
        // Overrides are applied in ordinal order of At, keeping the original order for ties. A
        // null list is treated as empty.
        foreach (var o in (overrides ?? Array.Empty<OutlineOverride>()).Select((o, n) => (o, n)).OrderBy(x => x.o.At, StringComparer.Ordinal).ThenBy(x => x.n).Select(x => x.o))
        {
            var it = Find(items, o);
            if (it is null) { unresolved.Add(o); continue; }
            // A non-heading counts as level 0 here, which matters for the subtree loop's stopping
            // test.
            int oldLevel = it.Heading ? it.Level : 0;
            int delta = 0;
            bool applied;
            switch (o.Op)
            {
                // Promote and demote apply only to current headings and are clamped to 1..9. On a
                // non-heading they fall through to default and are reported as unresolved.
                case "promote" when it.Heading:
                    it.Level = Math.Max(1, it.Level - 1);
                    delta = it.Level - oldLevel;
                    applied = true;
                    break;
                case "demote" when it.Heading:
                    it.Level = Math.Min(9, it.Level + 1);
                    delta = it.Level - oldLevel;
                    applied = true;
                    break;
                // Heading and setLevel need a Level value. They leave delta at 0, so no subtree
                // shift follows.
                case "heading" or "setLevel" when o.Level is int n:
                    it.Heading = true;
                    it.Level = Math.Clamp(n, 1, 9);
                    applied = true;
                    break;
                case "notHeading":
                    it.Heading = false;
                    applied = true;
                    break;
                default:
                    applied = false;
                    break;
            }
            if (!applied) { unresolved.Add(o); continue; }
            it.Rule = o.Source == "llm-suggestion" ? "OL061" : "OL060";
            it.Confidence = 1.0;
            it.Flags.Clear();
            // 하위 제목도 같은 만큼 옮긴다.
            if (o.Subtree && delta != 0 && o.Op is "promote" or "demote")
                for (int j = it.Index + 1; j < items.Count; j++)
                {
                    // Later headings deeper than the old level shift by the same delta until the
                    // first heading at or above the old level. Promoting a level 3 heading to 2
                    // moves the level 4 headings under it to 3.
                    var b = items[j];
                    if (!b.Heading) continue;
                    if (b.Level <= oldLevel) break;
                    b.Level = Math.Clamp(b.Level + delta, 1, 9);
                }
            // After a demote, a jump of two or more levels from the previous heading is reported
            // as a warning but kept.
            if (o.Op == "demote" && it.Heading)
            {
                var prev = items.Take(it.Index).LastOrDefault(i => i.Heading);
                if (prev is not null && it.Level - prev.Level >= 2) warnings.Add(new OutlineWarning("level-skip", it.F.Id));
            }
        }

        var headings = items.Where(i => i.Heading).ToList();
        foreach (var it in headings)
        {
            // Clears any earlier orphan-level or size-inversion flags, so they reflect only the
            // final levels.
            it.Flags.RemoveAll(f => f is "orphan-level" or "size-inversion");
        }
        // A heading is an orphan when the nearest earlier heading at or above level-1 is shallower
        // than level-1. Size inversion flags a child whose point size is larger than its parent's.
        foreach (var it in headings)
        {
            if (it.Level > 1)
            {
                Item? parent = null;
                for (int j = headings.IndexOf(it) - 1; j >= 0; j--)
                    if (headings[j].Level <= it.Level - 1) { parent = headings[j].Level == it.Level - 1 ? headings[j] : null; break; }
                if (parent is null) it.Flags.Add("orphan-level");
                else if (it.F.SizePt is double a && parent.F.SizePt is double b && a > b) it.Flags.Add("size-inversion");
            }
        }

        // 6) 결과
        var decisions = items.Where(i => i.F.Kind is "paragraph" or "blank")
            .Select(i => new OutlineDecision(i.F.Id, i.Heading, i.Heading ? i.Level : null, i.Marker, i.Rule, i.Heading ? i.Confidence : null,
                i.Heading ? i.Flags.Distinct().ToList() : []))
            .ToList();
        // Decisions cover only paragraph and blank blocks. Level, confidence and de-duplicated
        // flags are filled only for headings.
        var levels = Levels(headings);
        return new OutlineResult(RulesVersion, decisions, levels) { UnresolvedOverrides = unresolved, Warnings = warnings, RuleLevels = ruleLevels };

        // Keeps the item's Level, so later parent scans in the exclusion loop still see it at its
        // depth.
        void Exclude(Item it, string rule) { it.Heading = false; it.Rule = rule; it.Flags.Clear(); }
    }

    public static bool IsAbsolute(string kind) => Absolute.Contains(kind);

    /// <summary>
    /// Only relative-kind candidates qualify; outline headings and absolute markers are never moved
    /// by the correction passes.
    /// </summary>
    private static bool Stacking(Item? i) => i is { Candidate: true } && !Absolute.Contains(i.Marker!.Kind);

    private static (string? StyleName, double? SizePt, bool? Bold) Signature(Item i) => (i.F.StyleName, i.F.SizePt, i.F.Bold);

    // 같은 단계에서 1로 다시 시작한 번호가 앞 번호의 다음 값으로 끊기면, 그 사이 항목을 한 단계 내린다.
    private static void RestartChild(List<Item> items)
    {
        // Works on candidates and outline headings in document order. firstIdx records where each
        // kind first appears.
        var seq = items.Where(i => i.Candidate || i.Outline).ToList();
        var firstIdx = items.Where(i => i.Candidate).GroupBy(i => i.Marker!.Kind).ToDictionary(g => g.Key, g => g.First().Index);
        for (int i = 1; i < seq.Count; i++)
        {
            var cu = seq[i];
            var prev = seq[i - 1];
            // Triggers when a relative marker restarts at 1 right after a same-kind candidate at
            // the same level, inside the same form region.
            if (!Stacking(cu) || cu.Marker!.Value != 1 || !prev.Candidate || prev.Marker!.Kind != cu.Marker.Kind || prev.Level != cu.Level || cu.F.FormBoundary) continue;
            int lvl = prev.Level;
            int expect = 2;
            var spine = new List<Item> { cu };
            Item? back = null;
            // Collects the 1, 2, 3... run that follows. In "1. 2. 1. 2. 3.", the second 2 joins
            // the run, and the 3 continues the earlier numbering. It ends the run when its style
            // matches the first "2." and differs from the restarted "1.", or whenever it breaks
            // the run's sequence.
            for (int k = i + 1; k < seq.Count; k++)
            {
                var f = seq[k];
                if (f.F.FormBoundary || f.Level < lvl) break;
                if (!f.Candidate || f.Marker!.Kind != cu.Marker.Kind) continue;
                bool inSequence = f.Marker.Value == expect;
                if (f.Marker.Value == prev.Marker!.Value + 1
                    && (!inSequence || Signature(f) == Signature(prev) && Signature(f) != Signature(cu)))
                {
                    back = f;
                    break;
                }
                if (!inSequence) break;
                spine.Add(f);
                expect++;
            }
            if (back is null) continue;
            foreach (var mid in seq.Where(c => c.Index >= cu.Index && c.Index < back.Index && c.Candidate))
            {
                // Run items move one level below the restart level. Other relative kinds that
                // first appear at or after the restart move down one as well. Everything else in
                // between is left alone.
                if (spine.Contains(mid)) mid.Level = Math.Min(9, lvl + 1);
                else if (Stacking(mid) && firstIdx[mid.Marker!.Kind] >= cu.Index) mid.Level = Math.Min(9, mid.Level + 1);
                else continue;
                mid.Rule = "OL024";
            }
        }
    }

    // 상위 단계와 두 단계 이상 벌어진 항목을 상위 바로 아래로 당긴다.
    private static void FillGap(List<Item> items)
    {
        var seq = items.Where(i => i.Candidate || i.Outline).ToList();
        for (int i = 0; i < seq.Count; i++)
        {
            var cu = seq[i];
            if (!Stacking(cu)) continue;
            int lvl = cu.Level;
            int parent = 0;
            // The parent level is the nearest earlier item with a lower level, or 0 if there is
            // none.
            for (int j = i - 1; j >= 0; j--) if (seq[j].Level < lvl) { parent = seq[j].Level; break; }
            if (lvl < parent + 2) continue;
            // A level 4 item whose nearest shallower item is level 1 gets shift 2 and lands at
            // level 2.
            int shift = lvl - (parent + 1);
            // The same shift applies to following relative items until one is shallower than the
            // original level. Outline items in that span keep their level.
            for (int k = i; k < seq.Count; k++)
            {
                var c = seq[k];
                if (k > i && c.Level < lvl) break;
                if (!Stacking(c)) continue;
                c.Level -= shift;
                c.Rule = "OL025";
            }
        }
    }

    // 부모와 같은 단계에 놓인 항목을 부모 아래로 내린다.
    private static void BelowParent(List<Item> items)
    {
        // Parent comes from the stack pass. If voting or the earlier fixes left a child at its
        // parent's level, it is pushed one deeper and flagged.
        foreach (var b in items)
        {
            if (!Stacking(b)) continue;
            var p = b.Parent;
            if (p is not null && b.Level == p.Level)
            {
                b.Level = Math.Min(9, p.Level + 1);
                b.Rule = "OL026";
                b.Flags.Add("level-collision");
            }
        }
    }

    /// <summary>
    /// Looks up by Id first, then by Fingerprint among paragraphs. When several paragraphs share
    /// the fingerprint, it tries Hint as an Id, then the paragraph whose trailing slot number is
    /// closest to the hint's, and finally the first. For hint "p12", slots 10 and 13 pick 13. Ids
    /// without a slot count as slot 0.
    /// </summary>
    private static Item? Find(List<Item> items, OutlineOverride o)
    {
        if (o.Id is string id)
        {
            var byId = items.FirstOrDefault(i => i.F.Id == id);
            if (byId is not null) return byId;
        }
        if (o.Fingerprint is not string fp) return null;
        var docs = items.Where(i => i.F.Fingerprint == fp && i.F.Kind == "paragraph").ToList();
        if (docs.Count <= 1) return docs.FirstOrDefault();
        if (o.Hint is string hint)
        {
            var byHint = docs.FirstOrDefault(i => i.F.Id == hint);
            if (byHint is not null) return byHint;
        }
        if (SlotOf(o.Hint) is not int want) return docs[0];
        return docs.OrderBy(i => Math.Abs((SlotOf(i.F.Id) ?? 0) - want)).First();
    }

    // 번호 1 항목 뒤에 (단위 줄을 건너) 바로 표가 오면 표 머리로 본다.
    private static bool TableLead(Item it, List<Item> group, List<Item> items)
    {
        // If the group's next item is 2, the 1 starts a real sequence and is not a caption.
        int gi = group.IndexOf(it);
        if (gi + 1 < group.Count && group[gi + 1].Marker!.Value == 2) return false;
        bool unit = false;
        for (int j = it.Index + 1; j < items.Count; j++)
        {
            var f = items[j].F;
            if (f.Kind == "blank") continue;
            if (f.Kind == "paragraph" && f.Text.Trim().Length == 0) continue;
            // Skips blanks, empty paragraphs and at most one unit line; the next block must then
            // be a table.
            if (!unit && f.Kind == "paragraph" && f.Text.TrimStart().StartsWith("(단위:")) { unit = true; continue; }
            return f.Kind == "table";
        }
        return false;
    }

    /// <summary>
    /// Processes levels from shallow to deep, and once one level is manual every deeper level is
    /// manual too. A manual relative level takes its most common kind not already taken by a
    /// shallower level, or else the next untaken Ladder kind after the latest taken one, wrapping
    /// around.
    /// </summary>
    private static List<OutlineLevel> Levels(List<Item> headings)
    {
        var result = new List<OutlineLevel>();
        bool manualLocked = false;
        var taken = new List<string>();
        foreach (var g in headings.GroupBy(h => h.Level).OrderBy(g => g.Key))
        {
            var counts = g.Where(h => h.Marker is not null).GroupBy(h => h.Marker!.Kind).OrderByDescending(k => k.Count()).ThenBy(k => k.First().Index).Select(k => k.Key).ToList();
            string? detected = counts.FirstOrDefault();
            string mode = g.Count(h => h.Outline) * 2 > g.Count() ? "auto" : "manual";
            if (manualLocked) mode = "manual";
            if (mode == "manual") manualLocked = true;
            string? abs = detected;
            string? source = null;
            if (mode == "manual" && detected is not null)
            {
                if (Absolute.Contains(detected)) source = "mode";
                else
                {
                    var candidate = counts.Where(k => !Absolute.Contains(k)).FirstOrDefault(k => !taken.Contains(k));
                    if (candidate is not null) { abs = candidate; source = candidate == detected ? "mode" : "unique"; }
                    else
                    {
                        // With decimal-dot and hangul-dot taken, the highest Ladder index is 3, so
                        // the search starts at circled.
                        int last = taken.Select(k => Array.IndexOf(Ladder, k)).DefaultIfEmpty(-1).Max();
                        abs = Ladder.Skip(last + 1).Concat(Ladder.Take(last + 1)).FirstOrDefault(k => !taken.Contains(k)) ?? detected;
                        source = "ladder";
                    }
                }
                if (abs is not null && !Absolute.Contains(abs)) taken.Add(abs);
            }
            // The level's style is its most common (style, size, bold) triple, with ties going to
            // the earliest heading.
            var kind = g.GroupBy(h => new { h.F.StyleName, Size = h.F.SizePt, h.F.Bold }).OrderByDescending(s => s.Count()).ThenBy(s => s.First().Index).First().Key;
            result.Add(new OutlineLevel(g.Key, abs, mode, new OutlineLevelStyle(kind.StyleName, kind.Size, kind.Bold), g.Count())
                { MarkerKindMode = detected, MarkerKindSource = source });
        }
        return result;
    }

    // 형태와 순번으로 번호 표지 글자를 만든다.
    public static string? MarkerText(string? kind, int n)
    {
        // Absolute kinds fall to the default arm and get null, as do Hangul numbers past 14 and
        // latin letters past 26.
        if (n < 1 || kind is null) return null;
        return kind switch
        {
            "decimal-dot" => $"{n}.",
            "decimal-paren" => $"{n})",
            "paren-decimal" => $"({n})",
            "hangul-dot" => HangulNumber(n) is { } h1 ? $"{h1}." : null,
            "hangul-paren" => HangulNumber(n) is { } h2 ? $"{h2})" : null,
            "paren-hangul" => HangulNumber(n) is { } h3 ? $"({h3})" : null,
            "circled" => n <= Circled.Length ? Circled[n - 1].ToString() : null,
            "circled-hangul" => n <= CircledHangul.Length ? CircledHangul[n - 1].ToString() : null,
            "latin-dot" => n <= 26 ? $"{(char)('A' + n - 1)}." : null,
            _ => null
        };
    }

    /// <summary>
    /// Reads a trailing "p" followed by digits, so an id ending in "p12" gives 12. Anything else
    /// gives null.
    /// </summary>
    internal static int? SlotOf(string? h) => h is null ? null : Regex.Match(h, @"p([0-9]+)$") is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;
    /// <summary>
    /// Expects i of 1 or more; MarkerText checks that before calling.
    /// </summary>
    internal static string? HangulNumber(int i) => i <= Hangul.Length ? Hangul[i - 1].ToString() : null;

    /// <summary>
    /// Per-block mutable state shared by every pass of Judge.
    /// </summary>
    private sealed class Item
    {
        public required int Index;
        public required OutlineFeature F;
        public OutlineMarker? Marker;
        public bool Candidate, Outline;
        public int Level, TempLevel;
        public double Confidence;
        public bool Heading;
        public Item? Parent;
        /// <summary>
        /// Items that no rule touches keep OL009.
        /// </summary>
        public string Rule = "OL009";
        public readonly List<string> Flags = [];
        /// <summary>
        /// Stays -1 unless the item is a candidate placed in a numbering group.
        /// </summary>
        public int Group = -1;
    }
}
