/*
 * Handles two jobs: changing automatic outline numbering, and reporting layout problems in a page
 * outline report. The layout problems are tables that run past the body or off the paper, and
 * headings left alone at the bottom of a page. ExecSetOutlineNumbering parses the levels with
 * OutlineNumberingChanges, applies them through the native COM service on the STA thread, then
 * re-reads the affected headings. OverflowWarnings walks the report's pages and blocks to build
 * one view per overflowing table, and CellEditOverflow estimates a newly caused overflow from the
 * cell height change reported by an edit. OrphanHeadings pairs each shown page's last body block
 * with the next page's first one, and the static OrphanExplicitStart and OrphanTitleTableOutline
 * switches change which regex and filters apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    // 개요 번호 모양 바꾸기 — 자동 개요 번호 문단이 있는 구역에만 적용하고, 바꾼 수준의 제목 번호를 다시 읽어 돌려준다
    private string ExecSetOutlineNumbering(HwpDocumentInfo doc, JsonNode arguments)
    {
        // Only the concrete HwpComService exposes the outline numbering calls, so any other
        // _hwpService is rejected before the arguments are even parsed.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("개요 번호 모양 바꾸기를 지원하지 않는 COM 서비스입니다.");
        // Parsing and validation run before any document call, so a bad levels array throws
        // without touching the document.
        var changes = OutlineNumberingChanges(arguments);
        // 대상은 문서의 모든 구역
        var sections = RunOnSta(() => native.SetOutlineNumbering(doc, changes), CellToolTimeoutMs);
        // The call fails only when no section reports "applied", so a mix of applied and skipped
        // sections returns normally; an empty section list also throws, because All is true on an
        // empty sequence.
        if (sections.All(s => s.Status != "applied"))
            throw new InvalidOperationException(
                "개요 문단(개요 1·개요 2 같은 자동 개요 번호 문단)이 없어 바꾸지 않았습니다. 한글은 번호 모양을 바꿀 때 커서 문단을 개요 문단으로 만들어서, 개요 문단이 있는 구역에서만 바꿉니다.");
        // 바꾼 문단들의 번호를 다시 읽어 돌려준다
        var changed = changes.Select(c => c.Level).ToHashSet();
        // The re-read below is best-effort: on success headings is set and headingsError stays
        // null, on failure the reverse, and the numbering change already made is still reported.
        object? headings = null;
        string? headingsError = null;
        try
        {
            // Item1 of the returned tuple is the heading list; only entries tagged OL010 in list 0
            // are kept.
            var shown = RunOnSta(() => native.GetOutlineWithLevels(doc), FindReplaceTimeoutMs).Item1
                .Where(h => h.Rule == "OL010" && h.List == 0).ToList();
            var changedOnly = shown.Where(h => changed.Contains(h.Level)).ToList();
            if (changedOnly.Count == 0) changedOnly = shown; // 바꾼 수준의 제목이 없으면 전체를 돌려준다
            // The cap applies after the fallback, so e.g. 200 matching headings are reported as
            // the first 80.
            changedOnly = changedOnly.Take(80).ToList();
            // Labels are looked up by paragraph index, and a paragraph missing from the returned
            // map gets a null Label.
            var labels = RunOnSta(() => native.OutlineHeadLabels(doc, [.. changedOnly.Select(h => h.Paragraph)]), CellToolTimeoutMs);
            // Text over 40 characters is cut to 40 plus an ellipsis, e.g. a 55-character heading
            // becomes 41 characters.
            headings = changedOnly.Select(h => new { h.List, h.Paragraph, h.Level, Label = labels.GetValueOrDefault(h.Paragraph), Text = h.Text.Length > 40 ? h.Text[..40] + "…" : h.Text, h.Page }).ToList();
        }
        catch (Exception ex) { headingsError = "제목 다시 읽기 실패: " + ex.Message; }
        // Each section's before and after lists are filtered to the requested levels, so the reply
        // compares only what the caller asked to change.
        return JsonSerializer.Serialize(new
        {
            changedLevels = changes.Select(c => c.Level).ToList(),
            sections = sections.Select(s => new
            {
                s.Section,
                s.Paragraph,
                s.Status,
                anchor = s.Anchor,
                anchorChanged = s.AnchorChanged,
                before = s.Before.Where(l => changed.Contains(l.Level)).ToList(),
                after = s.After.Where(l => changed.Contains(l.Level)).ToList()
            }).ToList(),
            headings,
            headingsError,
            note = "자동 번호만 바뀝니다. 본문·표에 손으로 친 참조(「가」「6-가」)는 find_replace로 고치세요."
        }, _jsonOptsNoNulls);
    }

    // set_outline_numbering의 levels 인자 해석
    internal static List<OutlineNumberingChange> OutlineNumberingChanges(JsonNode? arguments)
    {
        // A missing levels key, a value that is not an array, or an empty array all fail with the
        // usage example.
        var levels = arguments?["levels"] as JsonArray;
        if (levels == null || levels.Count <= 0)
            throw new ArgumentException("levels를 주세요: [{ level: 2, format: \"^1.^2\", numberType: \"digit\" }]");
        var changes = new List<OutlineNumberingChange>();
        foreach (var node in levels)
        {
            // Only level is required; format, numberType and start stay null when absent, and the
            // whole change is checked by ValidateOutlineNumberingChange before the duplicate test.
            var level = (int?)node?["level"] ?? throw new ArgumentException("levels의 항목마다 level(1~10)이 필요합니다.");
            var change = new OutlineNumberingChange(level, (string?)node?["format"], (string?)node?["numberType"], (int?)node?["start"]);
            HwpComService.ValidateOutlineNumberingChange(change);
            // Duplicates are rejected rather than merged, e.g. two items with level 2 throw on the
            // second one; otherwise the input order is kept.
            if (changes.Any(c => c.Level == level)) throw new ArgumentException($"수준 {level}이 두 번 있습니다.");
            changes.Add(change);
        }
        return changes;
    }

    // 쪽 윤곽의 표 넘침을 경고로 모은다
    public static List<object> OverflowWarnings(string document,
        LayoutAuditReport r, int? onlyPage = null, int? onlyTable = null, bool refs = true)
    {
        // Warnings come out in page order, then block order within a page.
        var list = new List<object>();
        foreach (var page in r.Outline)
        {
            // onlyPage and onlyTable narrow the scan; null means no filter.
            if (onlyPage is { } p && page.Page != p) continue;
            foreach (var b in page.Blocks)
            {
                var tp = b.TablePlacement;
                // Blocks with no table placement, or a placement with no overflow info, are
                // skipped.
                if (tp?.Overflow is not { } ov) continue;
                if (onlyTable is { } t && tp.TableIndex != t) continue;
                list.Add(OverflowWarning(document, r, page.Page, tp.TableIndex, ov, refs));
            }
        }
        return list;
    }

    /// <summary>
    /// Builds one warning; severity is "warning" when part of the table leaves the paper, and
    /// "info" when it only runs into the bottom margin.
    /// </summary>
    private static object OverflowWarning(string document, LayoutAuditReport r, int page, int table,
        TableOverflowInfo overflow, bool refs)
    {
        // The 0.05 mm threshold treats rounding noise as no paper overflow, e.g. BeyondPaperMm
        // 0.03 gives the margin message with IntoMarginMm.
        var paper = overflow.BeyondPaperMm > 0.05;
        var why = Why(overflow.Kind);
        var hidden = overflow.HiddenLines.Count;
        var message = paper
            ? $"{page}쪽 표 {table}는 {why} 쪽을 나눌 수 없어 아래 {overflow.BeyondPaperMm:0.0} mm"
              + (hidden > 0 ? $"(줄 {hidden}개)" : "")
              + "가 용지 밖으로 잘려 인쇄되지 않습니다."
            : $"{page}쪽 표 {table}는 {why} 쪽을 나눌 수 없어 본문 아래 여백으로 {overflow.IntoMarginMm:0.0} mm 넘칩니다. 인쇄는 되지만 꼬리말·쪽 번호와 겹칠 수 있습니다.";
        // At most HiddenLinesShown hidden lines are listed and the rest are given as a count,
        // which is null when nothing is left over; a line gets a saved reference only when refs is
        // true and it has a paragraph key.
        return new OverflowWarningView(
            paper ? "warning" : "info", page, table, overflow.Kind,
            overflow.IntoMarginMm, overflow.BeyondPaperMm, message,
            hidden == 0 ? null : [.. overflow.HiddenLines.Take(HiddenLinesShown).Select(h =>
                new HiddenLineView(
                    h.Cell,
                    h.Text,
                    refs && h.ParagraphKey is { } key ? Reference(document, page, key, r) : null))],
            hidden > HiddenLinesShown ? hidden - HiddenLinesShown : null);
    }

    // 넘침 사유 문구
    private static string Why(string kind) => kind switch
    {
        "inline-table-no-split" => "글자처럼 취급한 표라",
        _ => "쪽 경계에서 나누지 않는 표라",
    };

    /// <summary>
    /// Forwards unchanged to Reference.
    /// </summary>
    private static string? FootnoteReference(string document, int page, string paragraphKey, LayoutAuditReport r)
        => Reference(document, page, paragraphKey, r);

    // 문단 참조 저장 — 실패하면 참조 없이 둔다
    private static string? Reference(string document, int page, string paragraphKey, LayoutAuditReport r)
    {
        // Any exception from saving is swallowed, so one failed reference leaves that line without
        // one instead of failing the whole warning list.
        try { return LayoutParagraphReference.Save(document, page, paragraphKey, r); }
        catch (Exception) { return null; }
    }

    // 표 넘침을 풀 선택지
    internal static object[] OverflowOptions(string kind)
        => [
            new
            {
                // The label depends on the overflow kind: inline tables are told to drop character
                // treatment, other tables to split by cell.
                id = "allow_page_split",
                label = kind == "inline-table-no-split"
                    ? "글자처럼 취급을 끄고 쪽 나눔 허용"
                    : "쪽 경계에서 나눔을 「셀 단위로 나눔」으로",
                category = "서식",
                confirm = true
            },
            new { id = "shorten_text", label = "넘친 칸의 글 줄이기", category = "내용", confirm = true },
            new { id = "shrink_format", label = "행 높이·문단 간격·글자 크기 줄이기", category = "서식", confirm = true }];

    // 기준 쪽 윤곽의 표 넘침을 표 번호별로 모아 각 경고에 원래 상태를 붙인다
    internal static List<object> WithOrigins(List<object> warnings, LayoutAuditReport? baseline)
    {
        // Without a baseline the warnings are returned as they are.
        if (baseline == null) return warnings;
        var was = new Dictionary<int, TableOverflowInfo>();
        foreach (var page in baseline.Outline)
            foreach (var b in page.Blocks)
                if (b.TablePlacement is { Overflow: { } ov } tp)
                    was.TryAdd(tp.TableIndex, ov);
        return warnings.Select(w => WithOrigin(w, was)).ToList();
    }

    /// <summary>
    /// A single combined option set with one confirm flag, whose split label covers both overflow
    /// kinds; each read builds a new object.
    /// </summary>
    public static object OverflowOptionsOnce => new
    {
        options = new object[]
        {
            new { id = "allow_page_split", label = "쪽 나눔 허용: 글자처럼 취급한 표는 글자 취급을 끄고, 그 밖은 쪽 경계 나눔을 「셀 단위로 나눔」으로", category = "서식" },
            new { id = "shorten_text", label = "넘친 칸의 글 줄이기", category = "내용" },
            new { id = "shrink_format", label = "행 높이·문단 간격·글자 크기 줄이기", category = "서식" }
        },
        confirm = true,
        note = OverflowOptionsNote
    };

    // 칸 글 수정으로 표가 새로 넘치게 되면 경고를 돌려준다
    private List<object>? CellEditOverflow(HwpDocumentInfo doc, CellTextResult written)
    {
        // An estimate needs both heights reported and different; otherwise there is nothing to
        // warn about.
        if (written.HeightBefore is not int before || written.HeightAfter is not int after || before == after)
            return null;
        // The height change is in HWP units of 1/7200 inch, converted to mm, e.g. +720 units is
        // 2.54 mm; if Moved yields nothing, no warning is made.
        if (_overflowWatch.Moved(doc.Key, written.TableIndex, (after - before) * 25.4 / 7200.0) is not { } math)
            return null;
        var (old, current) = math;
        // Only a newly crossed limit counts: e.g. old bottom 250.0 and body end 250.0 is not over,
        // while a current bottom of 252.0 sets margin.
        var margin = current.Bottom > current.BodyEnd + 0.05 && old.Bottom <= old.BodyEnd + 0.05;
        // Paper overflow is tested the same way and takes precedence over margin in the message
        // and severity.
        var paper = current.Bottom > current.PaperEnd + 0.05 && old.Bottom <= old.PaperEnd + 0.05;
        if (!margin && !paper)
            return null;
        var why = Why(current.Kind);
        var message = paper
            ? $"이 편집으로 {current.Page}쪽 표 {written.TableIndex}의 아래 약 {current.Bottom - current.PaperEnd:0.0} mm가 용지 밖으로 잘려 인쇄되지 않게 됩니다({why} 쪽을 나눌 수 없음)."
            : $"이 편집으로 {current.Page}쪽 표 {written.TableIndex}가 본문 아래 여백으로 약 {current.Bottom - current.BodyEnd:0.0} mm 넘칩니다({why} 쪽을 나눌 수 없음, 인쇄는 됨).";

        // The single warning is marked estimated, because it adds a height delta to the last known
        // outline instead of re-reading the layout.
        return [new
        {
            severity = paper ? "warning" : "info",
            rule = "table-overflow",
            page = current.Page,
            table = written.TableIndex,
            kind = current.Kind,
            estimated = true,
            message,
            basis = "최근 쪽윤곽의 표 아래 끝에 한글이 알려 준 칸 높이 변화를 더한 추정입니다. get_page_layout으로 그 쪽을 다시 읽어 확인하세요.",
            options = OverflowOptions(current.Kind),
            optionsNote = OverflowOptionsNote
        }];
    }

    /// <summary>
    /// OrphanExplicitStart switches between the two heading-start patterns.
    /// </summary>
    private static Regex HeadingRegex => OrphanExplicitStart ? HeadingStart : HeadingStartOld;

    /// <summary>
    /// In the OrphanExplicitStart mode, text that looks like a year or a date is excluded even when
    /// the pattern matches.
    /// </summary>
    internal static bool HeadingStartMatches(string text)
        => HeadingRegex.IsMatch(text) && (!OrphanExplicitStart || !HeadingNumber.IsYearOrDate(text));

    public static bool OrphanExplicitStart { get; set; }

    public static bool OrphanTitleTableOutline { get; set; }

    /// <summary>
    /// Footnote blocks are left out, so a footnote cannot be taken as a page's last or first body
    /// block.
    /// </summary>
    private static IEnumerable<OutlineBlock> Body(PageOutline page) => page.Blocks.Where(b => b.Kind != "각주");

    // 문단 첫 줄에 개요 수준이 있으면 그 수준
    private static int? OutlineLevelOf(OutlineBlock b)
        => b.Kind == "문단" && b.LineBoxes.FirstOrDefault() is { StartsParagraph: true, OutlineLevel: { } level }
            ? level
            : null;

    // 제목으로 볼 글 — 개요 문단은 번호와 함께, 그 밖은 제목 모양으로 시작하는 80자 이하의 문단이나 한 행짜리 표
    private static string? HeadingText(OutlineBlock b)
    {
        // An outline paragraph counts as a heading whenever it has text, with its number text from
        // the first line box prefixed; no length or pattern check applies to it.
        if (b.Kind == "문단" && OutlineLevelOf(b).HasValue && b.Text.Trim() is { Length: > 0 } body)
        {
            var head = b.LineBoxes[0].HeadingText?.Trim();
            return string.IsNullOrEmpty(head) ? body : head + " " + body;
        }
        string text;
        // Apart from paragraphs, only a table whose cells all share one row from CellRow
        // qualifies, and cells with RepeatedFrom set are left out of its text.
        if (b.Kind == "문단")
            text = b.Text.Trim();
        else if (b.Cells.Count > 0 && b.Cells.Select(c => CellRow.Match(c.Address).Value).Distinct().Count() == 1)
            text = string.Join(" ", b.Cells.Where(c => !c.RepeatedFrom.HasValue).Select(c => c.Text.Trim()).Where(t => t.Length > 0));
        else
            return null;
        // Paragraphs and one-row tables must be 1 to 80 characters long and pass
        // HeadingStartMatches.
        return text.Length > 0 && text.Length <= 80 && HeadingStartMatches(text) ? text : null;
    }

    private static bool Blank(OutlineBlock b)
        => b.Kind == "문단" && b.Text.Trim().Length == 0 && b.Pictures.Count == 0 && b.Cells.Count == 0;

    private static (int? List, int? Paragraph) BlockPlace(OutlineBlock b)
    {
        // List and paragraph come from the first line box accepted by PlaceLine, and are both null
        // when none is.
        var line = b.LineBoxes.FirstOrDefault(PlaceLine);
        return line == null ? (null, null) : (line.List, line.Paragraph);
    }

    // 쪽 끝에 본문 없이 남은 제목(BL001) — 다음 쪽이 명시적 쪽 나눔으로 시작하면 거른다
    internal static List<object> OrphanHeadings(LayoutAuditReport r, Func<int, bool> shown, Func<int, bool>? titleTable = null)
    {
        var found = new List<object>();
        // Only pages accepted by ShownPage are checked, but the following page is looked up in the
        // full outline.
        foreach (var page in r.Outline.Where(p => ShownPage(p, shown)))
        {
            var last = Body(page).LastOrDefault(EndsPage);
            var next = r.Outline.FirstOrDefault(p => FollowingPage(p, page));
            // The check is skipped when there is no ending block, no following page, or the ending
            // block does not read as a heading.
            if (last == null || next == null || HeadingText(last) is not { } heading) continue;
            // With OrphanTitleTableOutline set, a table block counts only when titleTable confirms
            // its index; a missing index or a missing callback also skips it.
            if (OrphanTitleTableOutline && last.Kind != "문단"
                && (last.TablePlacement?.TableIndex is not { } table || titleTable == null || !titleTable(table)))
                continue;
            var first = Body(next).FirstOrDefault(LeadsPage);
            if (first == null) continue;
            // When the next page starts a paragraph listed in PageBreaks, the page ended by an
            // explicit break, so the heading is not reported.
            if (first.LineBoxes.FirstOrDefault() is { StartsParagraph: true, ParagraphKey: { } key }
                && r.PageBreaks?.GetValueOrDefault(key) != null)
                continue;
            // In OrphanExplicitStart mode, a section change between the two pages also suppresses
            // the warning.
            if (OrphanExplicitStart && next.Section != page.Section) continue;
            var (listNo, paragraph) = BlockPlace(last);
            var isTable = last.Kind != "문단";
            // The suggested fix differs for paragraphs, which get keep-with-next, and for title
            // tables, which get a page break or keep-with-next on the host paragraph.
            found.Add(new
            {
                rule = "BL001",
                page = page.Page,
                kind = last.Kind,
                list = listNo,
                paragraph,
                table = last.TablePlacement?.TableIndex,
                heading = heading.Length > 40 ? heading[..40] + "…" : heading,
                remaining = page.Remaining,
                next = new { kind = first.Kind, text = first.Text.Length > 30 ? first.Text[..30] + "…" : first.Text },
                fix = !isTable
                    ? $"set_paragraph_shape {{list:{listNo}, paragraph:{paragraph}, keepWithNext:true}} — 「다음 문단과 함께」 (사용자 확인 뒤)"
                    : "제목 표를 다음 쪽으로: 표 앞에 insert_page_break, 또는 표가 놓인 문단에 set_paragraph_shape {keepWithNext:true} (사용자 확인 뒤)"
            });
        }
        return found;
    }

    // 표에서 온 개요 제목이 놓인 문단의 표 번호 — 처음 물을 때 한 번만 읽는다
    private Func<int, bool> TitleTables(HwpComService native, HwpDocumentInfo doc)
    {
        // The set is built on the first call and cached in the closure, so later calls reuse it
        // without another STA round trip.
        HashSet<int>? found = null;
        return index =>
        {
            found ??= RunOnSta(() =>
            {
                // Host paragraphs are those of list-0 outline headings that come from tables.
                var hosts = native.GetOutline(doc).Where(h => h.From == "table" && h.List == 0).Select(h => h.Paragraph).ToHashSet();
                // Nested tables are ignored, and with no hosts the table summaries are never read.
                return hosts.Count != 0
                    ? native.TableSummaries(doc).Where(t => !t.Nested && t.Paragraph is { } p && hosts.Contains(p)).Select(t => t.Index).ToHashSet()
                    : new HashSet<int>();
            }, 60000);
            return found.Contains(index);
        };
    }

    // 제목 비교 키 — 개요 수준, 아니면 숫자·가나다를 한 모양으로 바꾼 번호 모양
    private static string? HeadingKey(OutlineBlock b)
    {
        // An outline level wins; otherwise whatever group 1 captures is normalized, e.g. "12 ."
        // becomes "0." and "다)" becomes "가)".
        if (OutlineLevelOf(b) is { } level) return $"개요 {level}";
        if (HeadingText(b) is { } t && HeadingRegex.Match(t) is { Success: true } m)
            return Regex.Replace(Regex.Replace(Regex.Replace(m.Groups[1].Value, @"\s+", ""), @"\d+", "0"), @"[가-하]", "가");
        return null;
    }

    // 쪽의 본문이 명시적 쪽 나눔으로 시작하는지
    private static bool StartsByBreak(LayoutAuditReport r, PageOutline page)
    {
        // Looks only at the first line box of the first body block, so a page starting
        // mid-paragraph never counts as started by a break.
        var first = Body(page).FirstOrDefault()?.LineBoxes.FirstOrDefault();
        return first is { StartsParagraph: true, ParagraphKey: { } key }
            && r.PageBreaks?.GetValueOrDefault(key) is not null;
    }
}
