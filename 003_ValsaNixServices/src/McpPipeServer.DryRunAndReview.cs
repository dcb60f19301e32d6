/*
 * Turns tool arguments into calls on the Hancom COM service and returns the results as JSON, with
 * null fields dropped. Each call runs through RunOnSta with a timeout. DryRunPlaces previews a
 * find/replace without changing anything, and HancomLocations gives match positions in
 * list/paragraph numbers. WithSheetPages rewrites page aliases in a tool's arguments into sheet
 * numbers before the tool runs. The remaining methods read the selection, the review findings with
 * overflow warnings, a comparison of .hwpx documents, and table borders. Methods that need the COM
 * service check that _hwpService is an HwpComService and throw NotSupportedException if it is not;
 * HancomLocations returns null instead.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>dryRun — reports where find_replace would change the text, changing nothing.</summary>
    private string DryRunPlaces(HwpDocumentInfo doc, string find, JsonNode? arguments)
    {
        // The preview needs the concrete HwpComService, so any other service type is rejected
        // before arguments are read.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("dryRun 범위를 지원하지 않는 COM 서비스입니다.");

        // The limit only trims the returned changes list, not the counts. A missing limit falls
        // back to MaxReportedMatches, and every value is clamped to 1..500: 0 becomes 1 and 900
        // becomes 500.
        var limit = Math.Clamp((int?)arguments?["limit"] ?? MaxReportedMatches, 1, 500);
        var where = (string?)arguments?["where"];
        // A missing where means both kinds are kept. Any value other than body or cell is rejected
        // before any COM call.
        if (where is not (null or "body" or "cell"))
            throw new ArgumentException("where는 body(본문 문단)나 cell(표 칸)입니다.");
        var from = (int?)arguments?["fromParagraph"];
        var to = (int?)arguments?["toParagraph"];
        var expectedCount = (int?)arguments?["expectedCount"];
        // The preview state carries the filters. found is assigned on the next line before
        // ListChanges runs, because the positions read there are capped at the number FindMatches
        // counted.
        var preview = new ReplacePreviewState { server = this, doc = doc, find = find, native = native, where = where, from = from, to = to };
        var found = preview.found = RunOnSta(preview.FindMatches, FindReplaceTimeoutMs);
        // Positions come from ReplaceStyled with a null replacement, capped at the number FindMatches
        // counted. When nothing is found, the second COM round trip is skipped and an empty report
        // is used instead.
        var report = found.Count == 0
            ? new StyledReplaceResult(Array.Empty<StyledChange>(), 0, null, null, 0)
            : RunOnSta(preview.ListChanges, FindReplaceTimeoutMs);

        var body = preview.body = RunOnSta(preview.Structure, 20000)
            .SelectMany(sec => sec.Children).Where(n => n.Body).Select(n => n.OwnText).ToList();
        // Cell matches are grouped per (table, cell) into a queue of their contexts in match
        // order. For example, two matches in table 1, cell 3 give key (1, 3) with a queue of two
        // contexts, first match first.
        var cellContexts = preview.cellContexts = found.Matches
            .Where(m => m.Where == "cell")
            .GroupBy(m => (m.Table, m.Cell))
            .ToDictionary(g => g.Key, g => new Queue<string>(g.Select(m => m.Context)));
        // Matches is applied after WithContext, so the where and from/to filters decide reported
        // and validated. validated is true only when the filtered count equals expectedCount, and
        // it is omitted when no expectedCount is given.
        var changes = report.Changes.Select(preview.WithContext).Where(preview.Matches).ToList();
        // found is the count FindMatches gives, while reported and changes come from the ReplaceStyled
        // pass. The two can differ, and the warning covers that gap.
        return JsonSerializer.Serialize(new
        {
            dryRun = true,
            find,
            found = found.Count,
            reported = changes.Count,
            changes = changes.Take(limit),
            truncated = changes.Count > limit ? true : (bool?)null,
            validated = expectedCount.HasValue ? changes.Count == expectedCount : (bool?)null,
            warning = found.Count != report.Changes.Count
                ? $"사본에서 센 곳 {found.Count}곳 중 한글에서 위치를 읽은 곳은 {report.Changes.Count}곳입니다(캡션·글상자·메모 안 글은 빠질 수 있음)."
                : null
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// Where the matches of <paramref name="find"/> sit, in Hancom list/paragraph numbers
    /// (at most <see cref="MaxReportedMatches"/>). Null when they cannot be read; <paramref name="error"/>
    /// then says why, if reading failed.
    /// </summary>
    private object? HancomLocations(HwpDocumentInfo doc, string find, int maxMatches,
        int? table, int? cell, out string? error)
    {
        // error is cleared first so that a null return for maxMatches <= 0 or a non-HwpComService
        // carries no error. Callers can then tell "cannot read" apart from "reading failed".
        error = null;
        if (maxMatches <= 0 || _hwpService is not HwpComService native) return null;
        try
        {
            // ReplaceStyled is called with a null replacement and used only to locate matches. It
            // is limited to maxMatches and, when given, to one table and cell.
            var report = RunOnSta(() => native.ReplaceStyled(doc, find, null, null, table, cell,
                maxMatches, false, null, null, true),
                FindReplaceTimeoutMs);
            // The output is capped at MaxReportedMatches even when maxMatches is larger. For
            // example, with maxMatches 1000 up to 1000 positions are read, but at most
            // MaxReportedMatches are returned.
            return report.Changes.Take(MaxReportedMatches).Select(c => new
            {
                list = c.List,
                paragraph = c.Paragraph,
                start = c.Start,
                end = c.End,
                table = c.Table,
                cell = c.Cell,
                hostList = c.HostList,
                hostParagraph = c.HostParagraph
            }).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or System.Runtime.InteropServices.COMException or InvalidDataException)
        {
            // Only the four listed exception types become error text; any other exception
            // propagates to the caller.
            error = "한글 문단 번호를 읽지 못했습니다: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The shape depends on where: a cell match carries table, cell, row and col; a body match
    /// carries section and paragraph; any other value carries only section. The first arm is cast
    /// to object so that all arms share one type.
    /// </summary>
    private static object ReportMatch(HwpTextMatch m) => m.Where switch
    {
        "cell" => (object)new { where = m.Where, table = m.Table, cell = m.Cell, row = m.Row, col = m.Col, context = m.Context },
        "body" => new { where = m.Where, section = m.Section, paragraph = m.Paragraph, context = m.Context },
        _ => new { where = m.Where, section = m.Section, context = m.Context }
    };

    /// <summary>
    /// A missing or JSON-null tableIndex or cellIndex becomes an ArgumentException naming the
    /// argument.
    /// </summary>
    private static (int Table, int Cell) CellArgs(JsonNode arguments)
    {
        var table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("'tableIndex' argument is required");
        var cell = (int?)arguments?["cellIndex"] ?? throw new ArgumentException("'cellIndex' argument is required");
        return (table, cell);
    }

    /// <summary>
    /// Turns page arguments given as displayPage/printedPage/printedLabel (and their from/to forms) into sheet numbers
    /// under page/fromPage/toPage. For get_paragraphs and reveal a page also becomes body paragraph coordinates.
    /// </summary>
    private JsonNode? WithSheetPages(HwpDocumentInfo doc, string toolName, JsonNode? arguments)
    {
        // Null or non-object arguments are passed through unchanged.
        if (arguments is not JsonObject given) return arguments;
        // In each pair, Item1 is the argument the tool reads and Item2 is the alias that is
        // converted into it. Printed labels fill the same targets as printed pages.
        var candidates = new[] { ("page", "displayPage"), ("fromPage", "fromDisplayPage"), ("toPage", "toDisplayPage") };
        var printedCandidates = new[] { ("page", "printedPage"), ("fromPage", "fromPrintedPage"), ("toPage", "toPrintedPage"), ("page", "printedLabel"), ("fromPage", "fromPrintedLabel"), ("toPage", "toPrintedLabel") };
        // If no alias is present and this is not get_paragraphs or reveal with a page, the
        // original node is returned without any COM call.
        if (!candidates.Any(p => given.ContainsKey(p.Item2))
            && !printedCandidates.Any(p => given.ContainsKey(p.Item2))
            && !(toolName is "get_paragraphs" or "reveal" && given.ContainsKey("page")))
            return arguments;
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("쪽 번호 바꾸기를 지원하지 않는 COM 서비스입니다.");
        // The work is done on a deep copy, so the caller's object is never changed, even when a
        // conflict throws partway through.
        var args = (JsonObject)given.DeepClone();
        // A page named by its printed number is converted to a sheet first. A display page that
        // points to several sheets is resolved against the printed numbering when that reads
        // this page unambiguously.
        if (printedCandidates.Any(p => args.ContainsKey(p.Item2)))
        {
            // The page-number map is read once and shared by all printed aliases.
            var pageMap = RunOnSta(() => native.PageNumberMap(doc), FindReplaceTimeoutMs);
            foreach (var (basic, printed) in printedCandidates)
            {
                if (args[printed] is not { } printedValue) continue;
                // Each target may be filled only once. Giving printedPage and printedLabel
                // together throws: the first fills page, and the second then finds page already
                // set.
                if (args.ContainsKey(basic))
                    throw new ArgumentException(basic + "와 " + printed + " 중 하나만 주세요.");
                args[basic] = HwpComService.SheetForPrintedPage(pageMap, printedValue.ToString());
                args.Remove(printed);
            }
        }
        // Display aliases are handled after printed ones, so a displayPage next to a printedPage
        // also throws a conflict on page.
        foreach (var (basic, display) in candidates)
        {
            if (args[display] is not { } displayVal) continue;
            if (args.ContainsKey(basic))
                throw new ArgumentException(basic + "와 " + display + " 중 하나만 주세요.");
            int dp = (int)displayVal;
            // When several sheets are listed for dp, the printed-number map is consulted. The
            // result narrows to a single sheet only if exactly one printed page matches.
            var frontiers = RunOnSta(() => native.SheetsForDisplayPage(doc, dp), FindReplaceTimeoutMs);
            if (frontiers.Count > 1)
            {
                var map = RunOnSta(() => native.PageNumberMap(doc), FindReplaceTimeoutMs);
                var matched = HwpComService.MatchPrintedPage(map, dp.ToString());
                if (matched is { Count: 1 })
                    frontiers = new[] { matched[0].Page };
            }
            // With no candidate, or with several that could not be narrowed, SheetForDisplayPage
            // decides in a further COM call.
            args[basic] = frontiers.Count == 1
                ? frontiers[0]   // common case: the answer is already known, no further COM round trip
                : RunOnSta(() => native.SheetForDisplayPage(doc, dp), FindReplaceTimeoutMs);
            args.Remove(display);
        }
        // get_paragraphs reads a page as the body paragraphs (list 0) on that sheet, at most 80 of them.
        if (toolName == "get_paragraphs" && args["page"] is { } p2)
        {
            // from and page would both set the range, so giving both is rejected rather than
            // letting one override the other.
            if (args.ContainsKey("from"))
                throw new ArgumentException("get_paragraphs는 list·from·to 또는 page(displayPage) 중 하나로 주세요.");
            int page = (int)p2;
            var (start, end) = RunOnSta(() => native.BodyParagraphsOnSheet(doc, page), FindReplaceTimeoutMs);
            // The window is limited to 80 paragraphs. For example, start 120 and end 250 give to =
            // min(250, 199) = 199.
            args["list"] = 0;   args["from"] = start;   args["to"] = Math.Min(end, start + 80 - 1);
            args.Remove("page");
        }
        // reveal given only a page goes to the first body paragraph on that sheet.
        if (toolName == "reveal" && args["page"] is { } p3 && args["paragraph"] is null)
        {
            int page = (int)p3;
            int first = RunOnSta(() => native.BodyParagraphsOnSheet(doc, page), FindReplaceTimeoutMs).Item1;
            args["list"] = 0;   args["paragraph"] = first;
            args.Remove("page");
        }
        return args;
    }

    /// <summary>Read the selection in the open document through the running host.</summary>
    private string ExecGetSelection(HwpDocumentInfo doc)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("선택 읽기를 지원하지 않는 COM 서비스입니다.");
        var report = RunOnSta(() => native.GetSelection(doc), CellToolTimeoutMs);
        return JsonSerializer.Serialize(report, _jsonOptsNoNulls);
    }

    /// <summary>
    /// 결재검토 지적 목록과 쪽 넘침 경고를 함께 돌려준다.
    /// </summary>
    private string ExecGetReviewItems(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("점검 목록을 지원하지 않는 COM 서비스입니다.");
        // 점검 기준(ReviewOptions) — 인자가 없으면 기본.
        var defaults = ReviewOptions.Default;
        var placeholderPattern = (string?)arguments?["emptyPattern"] ?? defaults.PlaceholderPattern;
        var figureCaptionPattern = (string?)arguments?["captionPattern"] ?? defaults.FigureCaptionPattern;
        var guidesArr = arguments?["guideColors"] as JsonArray;
        // Defaults are used only when guideColors is absent or not an array. An empty array, or
        // one that holds only empty strings, gives an empty list.
        IReadOnlyList<string> guideColors = guidesArr == null
            ? defaults.GuideColors
            : guidesArr.Select(c => (string?)c ?? "").Where(c => c.Length > 0).ToList();
        var options = new ReviewOptions(placeholderPattern, figureCaptionPattern, guideColors);
        // Both patterns are compiled once here, so a bad expression fails as an ArgumentException
        // naming the pattern, before the COM call.
        foreach (var pattern in new[] { options.PlaceholderPattern, options.FigureCaptionPattern })
        {
            try { _ = new System.Text.RegularExpressions.Regex(pattern); }
            catch (ArgumentException argEx) { throw new ArgumentException($"정규식이 잘못되었습니다: {pattern} ({argEx.Message})"); }
        }

        // total may exceed items.Count; the difference is reported as warningsTruncated.
        var (items, total, basis) = RunOnSta(() => native.GetReviewItems(doc, options, false), FindReplaceTimeoutMs);
        var all = items.Cast<object>().ToList();

        // 쪽의 넘침 경고를 점검 목록에 합쳐 준다. 결재 통과(error 0) 판정은
        // 넘침 경고와 상관없이 점검 항목만으로 내려진다.
        string? overflowNote = null;
        // A missing layout argument means the overflow audit runs; only an explicit false skips
        // it.
        var layout = (bool?)arguments?["layout"];
        if (layout ?? true)
        {
            try
            {
                // The layout audit has its own 180-second timeout. Its outline also updates
                // _overflowWatch for this document before the baseline is fetched, and WithOrigins
                // marks each warning against that baseline.
                var diags = RunOnSta(() => native.AuditLayout(doc, false, false, null), 180000);
                _overflowWatch.FromOutline(doc.Key, diags.Outline);
                var baseline = _layoutBaseline.Get(doc.Key);
                // Overflow views are reshaped with millimetre values rounded to one decimal, for
                // example 3.14159 to 3.1. Other warnings are added as they are.
                all.AddRange(WithOrigins(OverflowWarnings(doc.FullName, diags, null, null, false), baseline).Select(w => (object)(w is OverflowWarningView ow
                    ? new { type = "overflow", ow.Page, ow.TableIndex, ow.Level,
                        intoMarginMm = Math.Round(ow.IntoMarginMm, 1), beyondPaperMm = Math.Round(ow.BeyondPaperMm, 1),
                        ow.Origin, ow.Message }
                    : w)));
                // all.Count > items.Count means at least one overflow warning was added. The note
                // is set only when there was also no baseline to compare against.
                if (baseline == null && all.Count > items.Count)
                    overflowNote = "기준 쪽윤곽이 없어 넘침의 origin(new/existing)은 모릅니다 — 편집 전에 get_page_layout을 한 번 부르면 기준이 잡힙니다.";
            }
            catch (Exception ovEx) when (ovEx is InvalidOperationException or System.Runtime.InteropServices.COMException or IOException or InvalidDataException)
            {
                // A failed audit does not fail the review; its message is returned as
                // overflowError.
                overflowNote = "넘침 경고를 읽지 못했습니다: " + ovEx.Message;
            }
        }
        // Counts are per Kind of review item. Overflow warnings get their own entry, and the
        // dictionary is emitted under skipped.
        var counts = items.GroupBy(i => i.Kind)
            .ToDictionary(g => g.Key, g => g.Count());
        if (all.Count > items.Count) counts["overflow"] = all.Count - items.Count;
        // observedComplete below is true only when the basis is active and there are no errors.
        // When the basis is not active, it is omitted.
        var errors = items.Count(i => i.Severity == "error");
        var warnings = items.Count(i => i.Severity == "warning");
        var infos = items.Count(i => i.Severity == "info");
        return JsonSerializer.Serialize(new
        {
            review = new
            {
                observed = basis.Active,
                basis = basis.Basis,
                observedComplete = basis.Active ? errors == 0 : (bool?)null,
                counts = new { error = errors, warning = warnings, info = infos, other = 0 },
                off = basis.OffReason != null ? true : (bool?)null,
                offReason = basis.OffReason is { Length: > 0 } reason ? reason : null,
                message = basis.Active
                    ? errors > 0
                        ? "결재 불가 — error를 고치세요: fix.mode auto는 그 도구로 바로, ask는 값을 지어내지 말고 사용자에게 모아 물으세요."
                        : "결재 통과(error 0)."
                    : "공문서로 보지 않아 결재검토 지적은 참고용입니다(근거: 강한 근거 1 또는 약한 근거 2 — basis)."
            },
            overflowCount = all.Count - items.Count,
            skipped = counts,
            warningsTruncated = total > items.Count ? total - items.Count : (int?)null,
            items = all,
            overflowError = overflowNote
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// 두 .hwpx 문서의 차이 목록. path 하나면 열린 문서와 비교하고,
    /// path + otherPath 둘이면 두 파일끼리 비교한다.
    /// </summary>
    private string ExecCompareDocuments(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // path is required and is resolved to a full path, so a relative path is taken from the
        // current directory.
        var oldPath = Path.GetFullPath(((string?)arguments?["path"])
            ?? throw new ArgumentException("'path' argument is required"));
        // An empty otherPath counts as absent and selects comparison with the open document.
        var otherPath = ((string?)arguments?["otherPath"]) is { Length: > 0 } o ? Path.GetFullPath(o) : null;
        // OfType drops a null otherPath, so only the paths actually given are checked. Each must
        // exist and end in .hwpx, ignoring case.
        foreach (var f in new[] { oldPath, otherPath }.OfType<string>())
        {
            if (!File.Exists(f)) throw new FileNotFoundException("파일이 없습니다: " + f);
            if (!f.EndsWith(".hwpx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("비교는 .hwpx 파일만 됩니다: " + Path.GetFileName(f) + " — 한글에서 hwpx로 저장한 뒤 비교하세요.");
        }
        (List<VersionChange>, int, VersionSummary, VersionSummary) compared;
        if (otherPath != null)
        {
            // Both archives are opened read-only and disposed when this block ends, after Compare
            // has returned.
            using var oldZip = ZipFile.OpenRead(oldPath);
            using var otherZip = ZipFile.OpenRead(otherPath);
            compared = HwpxCompare.Compare(oldZip, otherZip);
        }
        else
        {
            if (_hwpService is not HwpComService native)
                throw new NotSupportedException("열린 문서와 비교를 지원하지 않는 COM 서비스입니다.");
            compared = RunOnSta(() => native.CompareWithOpen(doc, oldPath), FindReplaceTimeoutMs);
        }
        // total counts every difference found, while changes may hold fewer; truncated is set when
        // they differ.
        var (changes, total, oldSum, newSum) = compared;
        return JsonSerializer.Serialize(new
        {
            oldLabel = Path.GetFileName(oldPath),
            newLabel = otherPath != null ? Path.GetFileName(otherPath) : "(열린 문서)",
            old = oldSum,
            @new = newSum,
            count = total,
            truncated = total > changes.Count ? true : (bool?)null,
            changes
        }, _jsonOptsNoNulls);
    }

    /// <summary>Border lines of a table's cells, or of one cell when cellIndex is given.</summary>
    private string ExecGetTableBorders(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 테두리를 지원하지 않는 COM 서비스입니다.");
        var table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("tableIndex를 주세요.");
        var cell = (int?)arguments?["cellIndex"];
        // A null list means all cells of the table; a given cellIndex limits the read to that one
        // cell.
        var only = cell.HasValue ? new[] { cell.Value } : null;
        var result = RunOnSta(() => native.GetCellBorders(doc, table, only), FindReplaceTimeoutMs);
        return JsonSerializer.Serialize(new { table, cells = result }, _jsonOptsNoNulls);
    }
}
