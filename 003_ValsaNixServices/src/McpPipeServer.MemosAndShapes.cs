/*
 * Tool handlers that delete and list memos, change paragraph shape and style, insert or remove
 * page breaks, and fill tables in an open HWP document. Each one reads its arguments from a
 * JsonNode, checks them, runs the COM work through RunOnSta with a timeout, and serializes a JSON
 * summary. Most handlers first require _hwpService to be an HwpComService. Changed paragraphs are
 * counted by their Status strings "applied", "already", "failed", "container" and "missing".
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// MCP 서버(Python)가 명령을 보내고 결과를 받는 이름있는 파이프 서버.
/// 한글 COM은 STA 전담 스레드에서만 호출하도록 위임한다.
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// 메모 지우기 — INT 번호(보이는 순서) + 지우려는 글. "memos"를 주면 여럿을
    /// 한 번에 지우고, 한 개가 실패해도 그 전에 지운 것은 남는다.
    /// </summary>
    private string ExecDeleteMemo(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // The service type is checked before any argument is read, so a non-native service fails
        // even when the arguments are bad.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("메모를 지원하지 않는 COM 서비스입니다.");

        // 여럿을 한 번에 — "memos": [{"number":6,"expectedText":"…"}, …]. 뒤에서 앞으로 지운다
        // (앞의 번호가 줄지 않게). 한 개가 실패하면 거기서 멈추고, 그때까지 지운 것과 실패한 번호를 돌려준다.
        if (arguments?["memos"] is JsonArray many)
        {
            // ToList runs every entry's checks before the first deletion, so one entry without
            // number or expectedText aborts the whole batch and nothing is deleted.
            var targets = many.Select(m =>
            {
                var n = (int?)m?["number"] ?? throw new ArgumentException("memos[].number가 필요합니다.");
                return (n, expected: (string?)m?["expectedText"] ?? throw new ArgumentException("memos[].expectedText가 필요합니다."));
            }).ToList();
            // A repeated number is rejected before anything is deleted, because after the first
            // deletion the second request would point at whichever memo then holds that number.
            if (targets.Select(t => t.n).Distinct().Count() != targets.Count)
                throw new ArgumentException("memos에 같은 number가 두 번 있습니다.");

            var deleted = new List<HwpMemo>();
            // -1 means no step has finished yet, and the failure response then sends memoCount as
            // null instead of a count.
            int memoCount = -1;
            // The numbers run from highest to lowest, so requests for 2, 6 and 4 delete 6, then 4,
            // then 2, and the lower numbers still point at the memos they did when the batch
            // began.
            foreach (var (number, expected) in targets.OrderByDescending(t => t.n))
            {
                try
                {
                    // Each deletion is its own STA call with its own timeout, and memoCount keeps
                    // the count reported by the last deletion that succeeded.
                    var step = RunOnSta(() => native.DeleteMemo(doc, number, expected), CellToolTimeoutMs);
                    deleted.Add(step.Deleted);
                    memoCount = step.MemoCount;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException)
                {
                    return JsonSerializer.Serialize(new
                    {
                        memosDeleted = deleted.Count,
                        deleted,
                        memoCount = memoCount < 0 ? (int?)null : memoCount,
                        failedAt = new { number, error = ex.Message },
                        hint = "여기서 멈췄습니다 — 이미 지운 메모(memos)는 지워진 채입니다. get_memos로 번호를 다시 읽으세요.",
                    }, _jsonOptsNoNulls);
                }
            }
            // The success shape lists the deleted memos under "memos", while the failure shape
            // above uses "deleted".
            return JsonSerializer.Serialize(new { memosDeleted = deleted.Count, memos = deleted, memoCount = memoCount }, _jsonOpts);
        }

        // The single-memo path is used whenever "memos" is absent or is not a JSON array.
        var number1 = (int?)arguments?["number"]
            ?? throw new ArgumentException("number·expectedText 또는 memos를 주세요.");
        var expected1 = (string?)arguments?["expectedText"] ?? throw new ArgumentException("'expectedText' argument is required");
        var r = RunOnSta(() => native.DeleteMemo(doc, number1, expected1), CellToolTimeoutMs);
        return JsonSerializer.Serialize(new { ok = true, deleted = r.Deleted, memoCount = r.MemoCount }, _jsonOpts);
    }

    /// <summary>
    /// 메모 목록. author로 그 사람이 쓴 메모만, grep로 본문/앵커에 맞는 메모만 모을 수 있다.
    /// </summary>
    private string ExecGetMemos(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // This handler casts directly, so a service that is not HwpComService raises
        // InvalidCastException here instead of NotSupportedException.
        var memos = RunOnSta(() => ((HwpComService)_hwpService).GetMemos(doc), CellToolTimeoutMs);
        var author = (string?)arguments?["author"];
        var grep = (string?)arguments?["grep"];
        if (author is null && grep is null)
            return JsonSerializer.Serialize(new { memos }, _jsonOpts);

        // grep is a case-insensitive regex with a two-second match timeout, so a pattern that runs
        // too long throws instead of blocking the pipe, and an invalid pattern throws when it is
        // built.
        var re = grep is null ? null
            : new System.Text.RegularExpressions.Regex(grep,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
        // The filters combine with AND: author is a case-insensitive substring test where a
        // missing author counts as empty, and grep may match either the memo text or its anchor
        // text.
        var filtered = memos
            .Where(m => (author is null || (m.Author ?? "").Contains(author, StringComparison.OrdinalIgnoreCase))
                        && (re is null || re.IsMatch(m.Text) || re.IsMatch(m.AnchorText)))
            .ToList();
        // total gives the unfiltered count, so the caller can see how many memos the filter left
        // out.
        return JsonSerializer.Serialize(new { total = memos.Count, matched = filtered.Count, memos = filtered }, _jsonOpts);
    }

    /// <summary>
    /// 문단 가로 정렬을 바꾼 결과를 요약한다 — applied·already는 갯수만,
    /// 실패한 것만 List/Paragraph + 못 맞춘 Align.
    /// </summary>
    private static object? ReportAlign(string? align, IReadOnlyList<ParagraphShapeChange>? shapes)
    {
        // For example, statuses applied, applied, failed give applied 2, already 0 and one failed
        // row; when nothing failed, failed becomes null instead of an empty array.
        if (align is null || shapes is null) return null;
        return new
        {
            include = align,
            applied = shapes.Count(s => s.Status == "applied"),
            already = shapes.Count(s => s.Status == "already"),
            failed = shapes.Where(s => s.Status == "failed")
                .Select(s => new { list = s.List, paragraph = s.Paragraph, align = s.After?.Align }).ToArray() is { Length: > 0 } failed
                ? failed : null,
        };
    }

    /// <summary>본문 문단 모양(정렬·들여쓰기·왼쪽여백) 바꾸기 — get_paragraph_shapes로 인덱스를 짚어 고친다.</summary>
    private string ExecSetParagraphShape(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("문단 모양 바꾸기를 지원하지 않는 COM 서비스입니다.");

        // AlignCode converts the align word to its numeric code only when one is given, so a
        // missing align leaves the alignment unchanged.
        var alignArg = (string?)arguments?["align"];
        int? align = alignArg is null ? null : ParagraphShapeRequest.AlignCode(alignArg);
        var shape = new ParagraphShapeRequest(
            align,
            (double?)arguments?["indent"],
            (double?)arguments?["leftMargin"],
            (int?)arguments?["lineSpacing"],
            (bool?)arguments?["pageBreakBefore"],
            (bool?)arguments?["keepWithNext"],
            (double?)arguments?["spaceBefore"],
            (double?)arguments?["spaceAfter"]);
        // At least one field must be set, otherwise there would be nothing to change.
        if (shape.IsEmpty)
            throw new ArgumentException("바꿀 항목 align·indent·leftMargin·lineSpacing·pageBreakBefore·keepWithNext·spaceBefore·spaceAfter 중 하나 이상을 주세요.");
        // lineSpacing is a percentage from 50 to 500 inclusive, so 40 or 600 is rejected before
        // any COM call.
        if (shape.LineSpacing is int ls && ls is < 50 or > 500)
            throw new ArgumentException("lineSpacing은 50~500(%)입니다.");
        // Both paragraph spacings are checked the same way, from 0 to 500 points inclusive.
        if (shape.SpaceBeforePt is double sb && (sb < 0 || sb > 500) ||
            shape.SpaceAfterPt is double sa && (sa < 0 || sa > 500))
            throw new ArgumentException("spaceBefore·spaceAfter는 0~500(pt)입니다.");

        // ShapeScopeWithStyle returns the paragraphs to change plus a note that is copied
        // unchanged into the response.
        var (scope, includeNote) = ShapeScopeWithStyle(native, doc, arguments);
        string? source = null;
        IReadOnlyList<ParagraphShapeChange> changed;
        // 한 목록 안의 200문단 미만 범위면 되돌리기 블록으로 묶어 기록한다.
        if (scope.Cells.Count == 0
            && scope.Column is null
            && scope.Paragraphs.Count > 0
            && scope.Paragraphs.Select(p => p.List).Distinct().Count() == 1
            && scope.Paragraphs.Max(p => p.Paragraph) - scope.Paragraphs.Min(p => p.Paragraph) < 200)
        {
            (changed, var undoBlock) = WithUndoBlock(native, doc,
                scope.Paragraphs[0].List, scope.Paragraphs.Min(p => p.Paragraph), scope.Paragraphs.Max(p => p.Paragraph),
                () => native.SetParagraphShape(doc, scope, shape),
                c => c.Any(x => x.Status == "applied"), FindReplaceTimeoutMs);
            // The undo block is journaled only on this path, for example paragraphs 10 to 209 (a
            // span of 199) in one list; 10 to 210 spans 200, takes the plain path below, and
            // journal stays null.
            source = JournalBlock(doc, "set_paragraph_shape", undoBlock);
        }
        else
        {
            // Cell or column scopes, several lists, or wide spans are applied directly with no
            // undo block.
            changed = RunOnSta(() => native.SetParagraphShape(doc, scope, shape), FindReplaceTimeoutMs);
        }
        // Only an explicit true turns on full detail; false, null or a non-boolean value keeps the
        // short form.
        bool detailOut = (bool?)arguments?["detail"] == true;
        int failedCount = changed.Count(x => x.Status == "failed");
        int insidePictureCount = changed.Count(x => x.Status == "container");
        int missingCount = changed.Count(x => x.Status == "missing");
        // detail:true는 applied/already/container도 적어 토큰 폭주 — 기본은 실패·누락만(+ 요약).
        IReadOnlyList<ParagraphShapeChange> detailRows = detailOut
            ? changed
            : changed.Where(x => x.Status is "failed" or "missing").ToList();
        // Zero counts for inPicture and missing become null, and undoSteps is sent only in the
        // short form, built from the applied rows.
        return JsonSerializer.Serialize(new
        {
            journal = source,
            applied = changed.Count(x => x.Status == "applied"),
            already = changed.Count(x => x.Status == "already"),
            failed = failedCount,
            inPicture = insidePictureCount <= 0 ? (int?)null : insidePictureCount,
            missing = missingCount <= 0 ? (int?)null : missingCount,
            undoSteps = detailOut ? null : ShapeLabels(changed.Where(x => x.Status == "applied").ToList(), null),
            shapes = detailRows.Count > 0 ? detailRows.Select(ShapeRow) : null,
            note = includeNote,
            stale = failedCount > 0 ? $"{failedCount}문단은 한글이 바꾼 값을 지키지 않았습니다(after 참고). 한글에서 확인하세요." : null,
            note2 = shape.PageBreakBefore.HasValue
                ? "문단 모양의 「문단 앞에서 항상 쪽 나눔」입니다. 같은 문단 모양을 쓰는 다른 문단과는 무관하고,"
                  + " get_page_layout 블록에 pageBreak:\"paraShape\"로 나옵니다. 한 번만 새 쪽에서 시작하려면"
                  + " insert_page_break(Ctrl+Enter)가 보통입니다."
                : null,
        }, _jsonOpts);
    }

    /// <summary>JSON의 문단 스타일 인자(id 숫자 또는 이름 문자열) → 이름·Id. 숫자가 아니면 이름 문자열로 해소한다.</summary>
    private static (string? Name, int? Id) StyleArg(JsonNode? node) => node switch
    {
        null => (null, null),
        JsonValue v when v.TryGetValue<int>(out var id) => (null, id),
        JsonValue v when v.TryGetValue<double>(out var d) && d == Math.Floor(d) => (null, (int)d),
        _ => ((string)node!, null),
    };

    /// <summary>스타일 인자(이름 또는 id)를 문서 스타일 표에 맞춘다. 숫자 같은 이름의 스타일한테 id로 져준다.</summary>
    private static HwpStyleInfo ResolveStyleArg(IReadOnlyList<HwpStyleInfo> styles, JsonNode? node)
    {
        // StyleArg returns an id for an integer or a whole-number double such as 3.0, and a name
        // for anything else.
        var (name, id) = StyleArg(node);
        // The name "3" is read as id 3 only when no style's trimmed name equals "3"; if a style is
        // actually named "3", the name is used.
        if (id is null && name is not null && int.TryParse(name.Trim(), out var numeric)
            && styles.All(s => s.Name.Trim() != name.Trim()))
            id = numeric;
        // Only one key is passed on: the name when there is no id, otherwise the id alone.
        return HwpComService.ResolveParagraphStyle(styles, id is null ? name : null, id);
    }

    /// <summary>본문 문단 스타일 바꾸기 — get_paragraph_shapes로 인덱스, style은 이름 또는 id(0=바탕글).</summary>
    private string ExecSetParagraphStyle(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("문단 스타일 바꾸기를 지원하지 않는 COM 서비스입니다.");
        // The style argument is required here, whereas the shape handler accepts any one of its
        // optional fields.
        if (arguments?["style"] is null)
            throw new ArgumentException("style(이름 또는 get_styles의 id)을 주세요.");

        var scope = ParagraphShapeScopeArgs(arguments, false);
        (HwpStyleInfo style, IReadOnlyList<ParagraphStyleChange> changed) = RunOnSta(() =>
        {
            // The style table is read and resolved inside the same STA call that applies the
            // style, so the id or name is matched against the same list used for the change.
            var styles = native.ParagraphStyles(doc);
            var chosen = ResolveStyleArg(styles, arguments?["style"]);
            return (chosen, native.SetParagraphStyle(doc, scope, chosen, styles));
        }, FindReplaceTimeoutMs);

        int failedCount = changed.Count(x => x.Status == "failed");
        // The shapes list stops at 200 rows, but the applied, already and failed counts cover
        // every changed paragraph.
        return JsonSerializer.Serialize(new
        {
            style = new { id = style.Id, name = style.Name },
            applied = changed.Count(x => x.Status == "applied"),
            already = changed.Count(x => x.Status == "already"),
            failed = failedCount,
            inPicture = changed.Count(x => x.Status == "container") is > 0 and var ic ? ic : (int?)null,
            missing = changed.Count(x => x.Status == "missing") is > 0 and var mc ? mc : (int?)null,
            shapes = changed.Take(200).Select(x => new
            {
                tableIndex = x.TableIndex,
                cellIndex = x.CellIndex,
                cell = x.Cell,
                list = x.List,
                paragraph = x.Paragraph,
                status = x.Status,
                before = x.Before is null ? null : new { id = x.Before.Id, name = x.Before.Name },
                after = x.After is null ? null : new { id = x.After.Id, name = x.After.Name },
                text = x.Text,
            }),
            stale = failedCount > 0
                ? $"{failedCount}문단은 한글이 스타일을 바꾸지 않았습니다(after 참고). 한글에서 확인하세요." : null,
        }, _jsonOpts);
    }

    /// <summary>본문 문단 앞/뒤에 쪽 나눔(Ctrl+Enter)을 넣거나, remove면 지운다.</summary>
    private string ExecInsertPageBreak(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("쪽 나누기를 지원하지 않는 COM 서비스입니다.");
        // list는 0(본문) 또는 생략 — 쪽 나눔은 본문 문단에만 놓는다.
        if ((int?)arguments?["list"] is { } listArg && listArg != 0)
            throw new ArgumentException("쪽 나눔은 본문(list 0) 문단에만 넣습니다.");
        // paragraph is required, and position defaults to "before" below.
        int paragraph = (int?)arguments?["paragraph"]
            ?? throw new ArgumentException("paragraph(본문 문단 번호)를 주세요.");
        var position = (string?)arguments?["position"] ?? "before";
        if (position is not ("before" or "after"))
            throw new ArgumentException("position은 before·after 중 하나입니다.");

        // remove and force are on only when the argument is exactly true, and expectedText is
        // passed through as given, even when it is null.
        var result = RunOnSta(() => native.InsertPageBreak(doc, paragraph, position == "after",
            remove: (bool?)arguments?["remove"] == true, expectedText: (string?)arguments?["expectedText"],
            force: (bool?)arguments?["force"] == true), FindReplaceTimeoutMs);

        return JsonSerializer.Serialize(new
        {
            status = result.Status,
            list = result.List,
            paragraph = result.Paragraph,
            text = result.Text,
            pageBefore = result.PageBefore,
            pageAfter = result.PageAfter,
            paragraphsBefore = result.ParagraphsBefore,
            paragraphsAfter = result.ParagraphsAfter,
            note = result.Note,
        }, _jsonOpts);
    }

    /// <summary>표를 값 행렬로 채운다 — 표는 tableIndex, 시작 칸은 startRow·startCol로 받는다.</summary>
    private string ExecSetTableData(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 채우기를 지원하지 않는 COM 서비스입니다.");
        // tableIndex and a rows array are required, and any other rows type is rejected.
        int table = (int?)arguments?["tableIndex"]
            ?? throw new ArgumentException("tableIndex를 주세요.");
        var rows = (arguments?["rows"] as JsonArray)
            ?? throw new ArgumentException("rows(2차원 배열)를 주세요.");
        // With no start given, filling begins at row 1, column 0.
        int startRow = (int?)arguments?["startRow"] ?? 1;
        int startCol = (int?)arguments?["startCol"] ?? 0;
        // color is parsed only when it is given, and otherwise stays null.
        int? color = (string?)arguments?["color"] is { } c ? HwpComService.ParseColor(c) : null;
        // Between 1 and 200 rows are accepted, so an empty or oversized matrix fails before the
        // STA call.
        if (rows.Count == 0 || rows.Count > 200)
            throw new ArgumentException("rows는 1~200행입니다.");

        // 큰 표는 오래 걸리므로 타임아웃은 최소 600초로 둔다.
        var results = RunOnSta(() => ((HwpComService)_hwpService).SetTableData(
            doc, table, rows, startRow, startCol, color), Math.Max(FindReplaceTimeoutMs, 600000));

        // Only results whose status is "written" or "failed" are counted, while every result is
        // still returned in results.
        return JsonSerializer.Serialize(new
        {
            tableIndex = table,
            written = results.Count(o => StatusOf(o) == "written"),
            failed = results.Count(o => StatusOf(o) == "failed"),
            results,
        }, _jsonOpts);
    }
}
