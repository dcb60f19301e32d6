/*
 * Grades a document's page outlines against its PDF and returns the verdicts, reusing cached
 * per-page results where a page's layout is unchanged. Grade analyses the PDF, hashes each outline
 * page and sends only pages without a matching cache entry to GradeCore. It then stores the fresh
 * page entries and joins them with the cached ones and with page-0, full-page and ink-clash
 * verdicts. The joined list goes through a fixed chain of switch-gated passes that retag or
 * reclassify verdicts by asking the grade scope or page judge. Later passes test verdict names and
 * tags written by earlier ones, so their order matters. Table lines are graded last when rules
 * exist, and a trailing blank print page may be taken off the page count.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Globalization;

using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    /// <summary>
    /// With useCache false nothing is read from or written to the grade cache, so every page goes
    /// to GradeCore; xCounted is passed to GradeCore and also changes the cache key.
    /// </summary>
    public static GradeResult Grade(IReadOnlyList<PageOutline> outline, string pdf, bool xCounted = false, bool useCache = true)
    {
        var sw = Stopwatch.StartNew();
        // stable gates every cache read and write below; when it is false the document is graded
        // in full even with useCache on.
        var (data, rawPath, stable) = RegradeCache.Analysis(pdf, outline, useCache);
        // The document key covers the raw path, the analysis digest (only when caching a stable
        // analysis), the grader version, the class's switches, xCounted and the current culture
        // name, so changing any switch or the culture misses the whole cached document.
        var docKey = RegradeCache.Hash((rawPath, useCache && stable ? RegradeCache.DataDigest(data) : null, GraderVersion,
            RegradeCache.Switches(typeof(OutlineGrader)), xCounted, CultureInfo.CurrentCulture.Name));
        CachedDocument? cached = null;
        // cached stays null when the cache is off, the analysis is unstable or nothing is stored
        // under the key.
        if (useCache && stable) RegradeCache.TryRead<CachedDocument>("grades", docKey, out cached);
        var pages = new Dictionary<int, CachedPage>();
        // The scope holds this same dictionary instance, so page entries added after this line,
        // including the fresh ones written for stale pages, are what its TextVerdicts and
        // PictureVerdicts see later.
        var scope = new GradeScope { pages = pages, data = data, outline = outline, pdf = pdf };
        var judge = new PageJudge { pdf = pdf, outline = outline, data = data, grade = scope };
        var stale = new List<PageOutline>();
        var keys = new Dictionary<int, string>();
        foreach (var p in outline)
        {
            // The layout hash is kept per page number so the fresh entry for a stale page carries
            // the key a later run will compare against.
            var key = RegradeCache.HashLayout(p); keys[p.Page] = key;
            // A null cached document makes the comparison null rather than true, so every page
            // counts as stale.
            if (useCache && stable && cached?.Pages.TryGetValue(p.Page, out var hit) == true && hit.Key == key) pages[p.Page] = hit;
            else stale.Add(p);
        }
        var mt = Stopwatch.StartNew();
        // GradeCore is skipped only when every page was reused and the analysis reports no band
        // error; the empty result then yields no page-0 verdicts.
        var result = stale.Count == 0 && data.BandError == null
            ? new GradeResult(data.Pages, 0, Array.Empty<GradeVerdict>())
            : GradeCore(stale, data, xCounted);
        foreach (var page in stale)
        {
            // Each stale page's verdicts are split by prefix: those starting with "pic" go into
            // the picture list, all others into the text list.
            var vs = result.Verdicts.Where(v => v.Page == page.Page).ToList();
            pages[page.Page] = new CachedPage(keys[page.Page], vs.Where(v => !v.Verdict.StartsWith("pic")).ToList(),
                vs.Where(v => v.Verdict.StartsWith("pic")).ToList());
        }
        // For example, 12 outline pages with 3 stale report reused=9; graded=3.
        RegradeDiagnostics.Report("matching", mt, $"reused={outline.Count - stale.Count}; graded={stale.Count}");
        // A fully reused document is not written back; a partly stale one is rewritten with all
        // pages, reused entries included.
        if (useCache && stable && stale.Count > 0)
        {
            RegradeCache.Write("grades", docKey, new CachedDocument(pages));
            // The new entry is noted against the PDF recorded for this raw path, if there is one.
            if (RegradeCache.PdfOf.TryGetValue(rawPath, out var own)) NewEntries.Note("grades", docKey, own);
        }
        // Page-0 verdicts come from GradeCore alone and each page's text and picture verdicts from
        // its cached or regraded entry, while full-page and ink-clash verdicts are rebuilt for every
        // page, cached or not, since they are not stored per page.
        var all = result.Verdicts.Where(v => v.Page == 0).Concat(outline.SelectMany(scope.TextVerdicts)).Concat(outline.SelectMany(p => PageGrader.FullPageVerdicts(p, data.Rules))).Concat(outline.SelectMany(scope.PictureVerdicts)).Concat(outline.SelectMany(p => PageGrader.InkClashVerdicts(p, data.Rules))).ToList();
        // The judges of the grade scope and the page judge that the band rules below do not name.
        all = all.Select(scope.JudgeEquation).Select(judge.LetterFootRule).Select(judge.TitleInkRule)
            .Select(judge.CentreInkRule).Select(judge.OutBandRule).Select(scope.JudgeTallInk).ToList();
        // Every verdict on a page listed in the paper mismatches gets rule=G3 put in front of its
        // Other tags.
        if (PaperMismatchApart)
        {
            var paper = PaperMismatches(pdf, outline);
            if (paper is { Count: > 0 })
                all = all.Select(v => paper.Contains(v.Page) ? v with { Other = "rule=G3 · " + v.Other } : v).ToList();
        }
        // Only failing verdicts are tagged G6a, and only on pages that the call with false lists
        // but the default call does not.
        if (PaperMismatchApart && PaperLargerJudged)
        {
            var provisional = PaperMismatches(pdf, outline, false);
            var settled = PaperMismatches(pdf, outline);
            all = all.Select(v => v.Fails && provisional.Contains(v.Page) && !settled.Contains(v.Page)
                ? v with { Other = "rule=G6a · " + v.Other } : v).ToList();
        }
        if (TextlessPageApart)
        {
            var post = TextlessPages(pdf, outline);
            if (post is { Count: > 0 })
            {
                // A textless page is tagged only when its own outline page has some non-whitespace
                // extracted text.
                var textless = post.Where(p => ExtractedText(data.Pages, outline, p).Any(ch => !char.IsWhiteSpace(ch)))
                    .ToHashSet();
                if (textless.Count > 0) all = all.Select(v => textless.Contains(v.Page) ? v with { Other = "rule=G10 · " + v.Other } : v).ToList();
            }
        }
        if (TablesDrawnTwice)
        {
            var doubled = new HashSet<GradeVerdict>();
            // Candidates are passing verdicts other than "ok-v" with at least two characters of
            // text and a slot; grouping rounds Left and Top to half units, so 10.2 and 10.1 both
            // give 20.
            foreach (var g in all.Where(v => v.Verdict.StartsWith("ok") && v.Verdict != "ok-v" && v.Text.Length >= 2 && Slot(v.Where) != null)
                .GroupBy(v => (v.Page, v.Text, Math.Round(v.Left * 2), Math.Round(v.Top * 2)))
                .Where(g => g.Select(v => Slot(v.Where)).Distinct().Count() > 1))
            {
                // The slot whose name parses smallest after its first two characters wins, with
                // unparseable suffixes counting as 0; every verdict of the group placed in another
                // slot goes into the doubled set.
                var winner = g.Select(v => Slot(v.Where)).Distinct().OrderBy(t => int.TryParse(t[2..], out var i) ? i : 0).First();
                foreach (var v in g) if (Slot(v.Where) != winner) doubled.Add(v);
            }
            // placed maps each non-picture verdict's page, text and rounded position to the set of
            // slots it was seen in.
            var usable = all.Where(v => !v.Verdict.StartsWith("pic") && v.Text.Length >= 2 && Slot(v.Where) != null).ToList();
            var placed = usable.GroupBy(v => (v.Page, v.Text, Math.Round(v.Left * 2), Math.Round(v.Top * 2))).ToDictionary(g => g.Key, g => g.Select(v => Slot(v.Where)).ToHashSet());
            // A doubled group, keyed by page and slot, is kept when some name t1 to t99 other than
            // its slot, looked up in placed as the text at the group's average rounded position,
            // has at most four slots, and those slots match, in sequence, "t" plus the number
            // ending each verdict's Where (0 if it does not parse).
            var pairs = doubled.GroupBy(v => (v.Page, slot: Slot(v.Where))).Where(g => Enumerable.Range(1, 99).Select(i => $"t{i}").Any(n => n != g.Key.slot && Enumerable.Range(2, 3).Any(s => placed.TryGetValue((g.Key.Page, g.Key.slot, Math.Round((double)g.Average(v => v.Left) * 2), Math.Round((double)g.Average(v => v.Top) * 2)) with { slot = n }, out var h) && h.Count <= s && Enumerable.SequenceEqual(h, g.Select(v => $"t{(int.TryParse(v.Where.Split(' ').Last(), out var i) ? i : 0)}")))))
                .SelectMany(g => g).ToHashSet();
            if (pairs.Count > 0) all = all.Select(v => pairs.Contains(v) ? v with { Other = "rule=TBLU · " + v.Other } : v).ToList();
        }
        if (EquationInkTag)
        {
            // Only "pic-skip" verdicts whose text is exactly "수식" are tagged.
            if (all.Any(v => v.Verdict == "pic-skip" && v.Text == "수식"))
                all = all.Select(v => v.Verdict == "pic-skip" && v.Text == "수식"
                    ? v with { Other = "rule=OLE-E · " + v.Other }
                    : v).ToList();
        }
        if (BandPictureOverText)
        {
            // As with the passes below, the Any check only decides whether the pass runs; once it
            // runs, the helper tests every verdict, whatever its name.
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("band ink")))
                all = all.Select(v => BandPictureOver(v) ? v with
                {
                    Verdict = "band-img",
                    Text = v.Text == "not-used" ? string.Concat(v.Text, ";",
                        string.Concat("a+p"[VisibleLetters([.. v.Text])], VisibleLetters([.. v.Other]).ToString())) : "",
                    Other = "rule=(BAND) · " + v.Other,
                } : v).ToList();
        }
        // Renaming happens after the table pass, which did not treat "rev-ok" as passing, and
        // before the band passes that follow.
        if (all.Any(v => v.Verdict == "rev-ok")) all = all.Select(v => v.Verdict == "rev-ok" ? v with { Verdict = "ok" } : v).ToList();
        // Here the scope's result replaces each verdict outright rather than being tested through
        // Passed.
        if (BandFillText)
        {
            if (all.Any(v => v.Verdict == "y" && v.Other.Contains("band ink")))
                all = all.Select(v => BandFillTextVerdict(v)).ToList();
        }
        if (BandGreyCell)
        {
            // GreyCellBand uses the X judge for "x" verdicts and the other judge for all others,
            // so this pass can also convert "x" verdicts once any qualifying "y" verdict exists.
            if (all.Any(v => v.Verdict == "y" && v.Other.Contains("band ink")))
                all = all.Select(v => GreyCellBand(v) is { } band ? v with { Verdict = "text", Other = "rule=(BANDGREY" + band + ") " + v.Other } : v).ToList();
        }
        if (BandGreyCellX)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("band ink")))
                all = all.Select(v => GreyCellBand(v) is { } band ? v with { Verdict = "text", Other = "rule=(BANDGREY" + band + ") " + v.Other } : v).ToList();
        // These two grey-fill passes have no switch and run whenever any verdict passes them.
        if (all.Any(BandGreyFill))
            all = all.Select(v => BandGreyFill(v) ? v with { Verdict = "text", Other = "rule=(BANDGREY) " + v.Other } : v).ToList();
        if (all.Any(BandGreyFillX))
            all = all.Select(v => BandGreyFillX(v) ? v with { Verdict = "text", Other = "rule=(BANDGREY) " + v.Other } : v).ToList();
        if (BandNarrowInkRows)
        {
            // The gate asks for an "x" verdict under 6 units high, but the narrow-band judge is
            // then asked about every verdict.
            if (all.Any(v => v.Verdict == "x" && v.Height < 6 && v.Other.Contains("band ink")))
                all = all.Select(v => BandNarrowInk(v) ? v with { Verdict = "text", Other = "rule=(BANDNI) " + v.Other } : v).ToList();
        }
        if (BandFragmentInk)
        {
            if (all.Any(v => v.Verdict == "x" && v.Height < 6 && v.Other.Contains("band ink")))
                all = all.Select(v => BandFragmentInkVerdict(v)).ToList();
        }
        // Everything before and including the first "centre-img · " is cut from the Other text of
        // "x" verdicts, so "a · centre-img · b" becomes "b".
        if (all.Any(v => v.Verdict == "x" && v.Other.Contains("centre-img · ")))
            all = all.Select(v => v.Verdict == "x" && v.Other.Contains("centre-img · ")
                ? v with { Other = v.Other[(v.Other.IndexOf("centre-img · ") + "centre-img · ".Length)..] } : v).ToList();
        if (HiddenTextInk)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("pdf x ") && !v.Other.Contains("band ink")))
                all = all.Select(v => HiddenInk(v) is { } h ? v with { Verdict = "text", Other = "rule=HIDDENINK] " + v.Other } : v).ToList();
        if (NeighbourTextOwnInk)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("pdf x ") && !v.Other.Contains("band ink")))
                all = all.Select(v => NeighbourTextInk(v) is { } h ? v with { Verdict = "text", Other = "rule=NEIGHBOURINK] " + v.Other } : v).ToList();
        if (HiddenTextInkY)
            if (all.Any(v => v.Verdict == "y" && v.Other.Contains("pdf y ") && !v.Other.Contains("band ink")))
                all = all.Select(v => HiddenInkY(v) is { } h ? v with { Verdict = "text", Other = "rule=HIDDENINKY] " + v.Other } : v).ToList();
        if (BandSharedInkY)
            if (all.Any(v => v.Verdict == "y" && v.Other.Contains("band ink")))
            {
                // The passing band verdicts are taken from the list before this pass, so verdicts
                // converted here cannot vouch for others.
                var passed = all.Where(v => v.Verdict == "ok-band" && BandSharedInk(v) != null).ToList();
                // A "y" verdict becomes text when a passing verdict on the same page shares its
                // band ink key, sits within 2 units horizontally and more than 2 units away
                // vertically.
                all = all.Select(v => v.Verdict == "y" && BandSharedInk(v) is { } band
                    && passed.Any(o => o.Page == v.Page && !ReferenceEquals(o, v) && BandSharedInk(o) == band && Math.Abs(o.Left - v.Left) <= 2 && Math.Abs(o.Top - v.Top) > 2)
                    ? v with { Verdict = "text", Other = "rule=SHAREDINK · " + v.Other } : v).ToList();
            }
        if (BandTallRowOwn)
            if (all.Any(v => (v.Verdict is "x" or "y") && v.Other.Contains("band ink")))
            {
                var passed = all.Where(v => v.Verdict == "ok-band" && TallRowBand(v) != null).ToList();
                // Here the passing verdict must lie above (smaller Top) and share the band ink
                // text; the partial-band check chooses between the partial tag and "text".
                all = all.Select(v => (v.Verdict is "x" or "y") && TallRowBand(v) is { } o
                    && passed.Any(p => p.Page == v.Page && !ReferenceEquals(p, v) && TallRowBand(p) == o && Math.Abs(p.Left - v.Left) <= 2 && v.Top > p.Top)
                    ? v with { Verdict = PartialBandOwn(v) ? PartialBandTag : "text", Other = "rule=(BANDTALL) " + v.Other } : v).ToList();
            }
        if (BandStackedOwn)
            if (all.Any(v => v.Verdict == "y" && v.Other.Contains("band ink")))
                all = all.Select(v => StackedBand(v) is { } band ? v with { Verdict = "text", Other = "rule=(BANDSTACK" + band + ") " + v.Other } : v).ToList();
        if (PictureTextSide)
        {
            // This pass only adds a PICSIDE tag; the verdict name and text stay as they were.
            if (all.Any(v => v.Verdict == "pic"))
                all = all.Select(v => PictureSide(v) is { } h ? v with { Other = "rule=PICSIDE" + h + "] " + v.Other } : v).ToList();
        }
        if (OwnInkPiecesRows)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains(" pieces ")))
                all = all.Select(v => InkPieces(v) is { } h ? v with { Verdict = "ok-obj", Text = "subobj", Other = "rule=PIECES" + h + "] " + v.Other } : v).ToList();
        if (InklessTextOwnInk)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("pdf x ") && !v.Other.Contains(" pieces ")))
                all = all.Select(v => InklessText(v) is { } h ? v with { Verdict = "text", Other = "rule=INKLESS" + h + "] " + v.Other } : v).ToList();
        if (BandLeadInk)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("band ink")))
                all = all.Select(v => LeadInk(v) is { } h ? v with { Verdict = "ok-lead", Other = "rule=(LEAD) · " + v.Other } : v).ToList();
        // Like the grey-fill passes, the indent pass runs without a switch.
        if (all.Any(v => BandIndentInk(v)))
            all = all.Select(v => BandIndentInk(v) ? v with { Verdict = "ok-band", Other = "rule=(BANDIND) " + v.Other } : v).ToList();
        if (OwnInkTrimmed)
        {
            if (all.Any(v => (v.Verdict == "y" || v.Verdict == "x") && v.Other.Contains(" pieces ")))
                all = all.Select(v => TrimmedInk(v) is { } b ? v with { Verdict = "ok-band", Other = "rule=TRIM" + b + "] " + v.Other } : v).ToList();
        }
        if (RuleLineInk)
            if (all.Any(v => v.Verdict == "x" && v.Other.Contains("band ink")))
                all = all.Select(v => RuleLine(v) is { } h ? v with { Verdict = "ok-band", Other = "rule=(RULE) · " + v.Other } : v).ToList();
        if (BlankEnd)
            if (all.Any(v => v.Verdict == "x"))
                all = all.Select(v => IsBlankEnd(v) ? v with { Verdict = "ok-end", Text = "" } : v).ToList();
        if (GroupClipPaths)
            if (all.Any(v => v.Verdict == "pic" && v.Text == "묶음"))
                all = all.Select(v => GroupClip(v) is { } b ? v with { Verdict = "ok-grp", Text = "묶음", Other = "rule=GRPCLIP" + b + " " + v.Other } : v).ToList();
        if (LeadSpeckInk)
            if (all.Any(v => (v.Verdict is "x" or "x-spaces") && v.Other.Contains("band ink")))
                all = all.Select(v => LeadSpeck(v) is { } g ? v with { Verdict = "ok-spl", Other = "rule=(LG" + g + ") " + v.Other } : v).ToList();
        if (AfterInlineObjectInk)
            if (all.Any(v => (v.Verdict is "y" or "x") && v.Other.Contains("band ink") && v.Other.Contains(" base ")))
                all = all.Select(v => AfterInlineObject(v) ? v with { Verdict = "ok-spl", Other = "rule=(OBG) " + v.Other } : v).ToList();
        if (GroupOwnWindow)
            if (all.Any(v => v.Verdict == "pic" && v.Text == "묶음"))
                all = all.Select(v => GroupWindow(v) is { } gw ? v with { Verdict = "x", Text = "그룹", Other = "rule=GW" + gw + "] " + v.Other } : v).ToList();
        if (OleRasterTrimmed)
            if (all.Any(v => v.Verdict == "pic" && v.Text == "OLE"))
                all = all.Select(v => OleTrim(v) is { Length: > 0 } o ? v with { Other = "rule=" + o + " " + v.Other } : v).ToList();
        if (PrintRebreakApart)
            if (all.Any(v => v.Verdict == "lines"))
                all = all.Select(v => PrintRebreak(v) is { Length: > 0 } w ? v with { Verdict = w[0] is 'c' ? "contains" : "extra", Other = "rule=(" + w + ") " + v.Other } : v).ToList();
        if (OverlapText)
            if (all.Any(v => v.Verdict is "page" or "lines"))
                all = all.Select(v => TextOverlap(v) is { Length: > 0 } o ? v with { Other = o + " · " + v.Other } : v).ToList();
        if (OverlapTextY)
            if (all.Any(v => v.Verdict == "y"))
                all = all.Select(v => TextOverlap(v) is { Length: > 0 } o ? v with { Other = o + " · " + v.Other } : v).ToList();
        if (GraderSuspect)
        {
            // A "candidate seen" prefix and the two characters after it are cut off, and the
            // verdict is renamed "fail-grader".
            all = all.Select(v => v.Other.StartsWith("candidate seen") ? v with { Verdict = "fail-grader", Other = v.Other[("candidate seen".Length + 2)..] } : v).ToList();
            // The failures left get the likely cause named in front of their tags.
            all = all.Select(judge.SuspectRule).ToList();
        }
        var tableT = Stopwatch.StartNew();
        // Without rules no table lines are graded and the result carries an empty list and null
        // counts.
        var tableLines = data.Rules == null ? null : OutlineTableLineGrader.Grade(outline, data.Rules);
        RegradeDiagnostics.Report("table-lines", tableT, tableLines == null ? "no rules" : $"lines={tableLines.Count}");
        // The total time runs from the start of Grade, so it includes the cache work, every pass
        // and the table lines.
        RegradeDiagnostics.Report("grade-total", sw);
        var pageCount = data.Pages;
        // The tail is checked only when the print has exactly one page more than a non-empty
        // outline, using the last outline page's height.
        if (BlankPrintTailApart && data.Pages == outline.Count + 1 && outline.Count > 0
            && BlankTail(data, data.Pages, outline[^1].Height))
        {
            // For example, a 10-page outline with an 11-page print reports 10 pages and adds one
            // passing verdict on page 11.
            pageCount--;
            all.Add(new GradeVerdict("ok-blank-tail", data.Pages, "", 0, 0, "", "rule=TBP print-only blank page (header/footer objects only)", 0, 0, 0, 0));
        }
        // Only table-line verdicts that the table grader lists as failing are kept; the counts
        // cover all graded lines.
        var graded = new GradeResult(pageCount, outline.Count, all)
        { TableLines = tableLines?.Where(l => OutlineTableLineGrader.Failing.Contains(l.Verdict)).ToList() ?? [],
          TableLineCounts = tableLines == null ? null : OutlineTableLineGrader.Counts(tableLines) };
        return graded;

        // ---- the band and ink verdict helpers: each asks the page judge or the grade scope, and
        // names the rule that passed the verdict (":RULE"), or gives null when none did.
        static string? Passed(GradeVerdict v, GradeVerdict judged) =>
            ReferenceEquals(judged, v) || judged == v || judged.Fails ? null
            : ":" + System.Text.RegularExpressions.Regex.Match(judged.Other, @"rule=\(?([^ ·)]+)").Groups[1].Value;
        bool BandPictureOver(GradeVerdict v) => Passed(v, scope.JudgePictureOverText(v)) != null;
        GradeVerdict BandFillTextVerdict(GradeVerdict v) => scope.JudgeFillText(v);
        string? GreyCellBand(GradeVerdict v) => Passed(v, v.Verdict == "x" ? scope.JudgeGreyCellX(v) : scope.JudgeGreyCell(v));
        bool BandGreyFill(GradeVerdict v) => Passed(v, scope.JudgeDarkInk(v)) != null;
        bool BandGreyFillX(GradeVerdict v) => Passed(v, scope.JudgeColourInk(v)) != null;
        bool BandNarrowInk(GradeVerdict v) => Passed(v, judge.NarrowBandRule(v)) != null;
        GradeVerdict BandFragmentInkVerdict(GradeVerdict v) => judge.FragmentInkRule(v);
        string? HiddenInk(GradeVerdict v) => Passed(v, judge.HiddenTextRule(v));
        string? NeighbourTextInk(GradeVerdict v) => Passed(v, judge.NeighbourTextRule(v));
        string? HiddenInkY(GradeVerdict v) => Passed(v, judge.HiddenTextYRule(v));
        // These two return a band ink key or text straight from the verdict without asking any
        // judge; the passes above compare those values between verdicts.
        string? BandSharedInk(GradeVerdict v) => BandInkKey(v);
        string? TallRowBand(GradeVerdict v) => BandInkText(v);
        string? StackedBand(GradeVerdict v) => Passed(v, judge.StackBandRule(v));
        string? PictureSide(GradeVerdict v) => Passed(v, judge.PicTextSideRule(v));
        string? InkPieces(GradeVerdict v) => Passed(v, judge.PieceRowsRule(v));
        string? InklessText(GradeVerdict v) => Passed(v, judge.InklessRule(v));
        string? LeadInk(GradeVerdict v) => Passed(v, judge.LeadInkRule(v));
        bool BandIndentInk(GradeVerdict v) => Passed(v, scope.JudgeFarDarkInk(v)) != null;
        string? TrimmedInk(GradeVerdict v) => Passed(v, judge.OwnInkTrimRule(v));
        string? RuleLine(GradeVerdict v) => Passed(v, judge.RuleInkRule(v));
        bool IsBlankEnd(GradeVerdict v) => Passed(v, judge.BlankEndRule(v)) != null;
        string? GroupClip(GradeVerdict v) => Passed(v, judge.GroupClipRule(v));
        string? LeadSpeck(GradeVerdict v) => Passed(v, judge.LeadSpeckRule(v));
        bool AfterInlineObject(GradeVerdict v) => Passed(v, judge.AfterObjectRule(v)) != null;
        string? GroupWindow(GradeVerdict v) => Passed(v, judge.GroupWindowRule(v));
        string? OleTrim(GradeVerdict v) => Passed(v, judge.OleTrimRule(v))?[1..];
        // The print spells the paragraph out again: its rows contain the paragraph's letters.
        string? PrintRebreak(GradeVerdict v) => Passed(v, judge.PrintRebreakRule(v)) is { } rule ? "contains" + rule : null;
        // The "y" verdicts go to the Y overlap judge and all others to the plain one; when the
        // judge's tags lack " · letters", the cut gives an empty string and the caller leaves the
        // verdict unchanged.
        string? TextOverlap(GradeVerdict v) =>
            (v.Verdict == "y" ? judge.OverlapYRule(v) : judge.OverlapRule(v)) is var j && Passed(v, j) != null
                ? j.Other[..Math.Max(0, j.Other.IndexOf(" · letters", StringComparison.Ordinal))] : null;
    }
}
