/*
 * Implements the table, paragraph-deletion and memo tools of the pipe server: each Exec method
 * reads its JSON arguments, checks that the COM service is the concrete HwpComService, runs the
 * document calls through RunOnSta with a millisecond timeout, and serializes the outcome as the
 * JSON reply. Paragraph deletion reads the text span before deleting and builds an undo journal
 * entry only when that span and a guard fingerprint can both be read. Row insertion first records
 * the group of rows that had equal heights, then inserts, then shifts that group past the new rows
 * and sets their heights together. Column fitting records applied changes in the edit journal and
 * adds the resulting editId to the reply.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services;
using Task = System.Threading.Tasks.Task;


namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// 문단을 지우고, 지운 글을 되돌릴 수 있으면 작성 이력 항목을 함께 돌려줍니다.
    /// </summary>
    private (DeleteParagraphResult Result, EditJournalEntry Entry) DeleteParagraphWithUndo(
        HwpComService native, HwpDocumentInfo doc, int list, int paragraph,
        string? expected, bool pictures, bool objects, string tool)
    {
        // 지운 구간은 지우기 직전에 읽는다 — 지운 뒤엔 그 글을 읽을 길이 없다.
        var (result, span, fingerprint) = RunOnSta(() =>
        {
            // The span is read first, inside the same RunOnSta call as the deletion, so nothing
            // else runs on the document between the read and the delete.
            var sp = native.ReadDeletedSpan(doc, list, paragraph);
            var r = native.DeleteParagraph(doc, list, paragraph, expected, pictures, objects);
            // The guard position is derived only from the paragraph number, and the fingerprint
            // below is taken at that position after the deletion.
            var at = HwpComService.DeletionGuard(paragraph);
            // 구간을 읽지 못했거나 표식을 읽을 수 없는 줄은 되돌리지 않는다.
            string? guard = null;
            // Without a span there is nothing to restore, so the fingerprint is skipped and the
            // guard stays null.
            if (sp is not null)
            {
                // A failed fingerprint read of these two exception types leaves guard null, which
                // suppresses the undo entry instead of failing a deletion that has already
                // happened; other exceptions propagate.
                try { guard = native.Fingerprint(doc, list, at, at); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { guard = null; }
            }
            return (r, sp, guard);
        }, CellToolTimeoutMs);
        // An entry is built only when the span, the fingerprint and a text-bearing line are all
        // present; any other case returns a null entry alongside the deletion result.
        var entry = span is null || fingerprint is null || result.ObjectsOnly
            // 개체만 있던 줄은 되돌릴 글이 없습니다.
            ? null
            : new EditJournalEntry(NewEditId(), tool, "paragraph-deleted",
                list, HwpComService.DeletionGuard(paragraph), HwpComService.DeletionGuard(paragraph),
                fingerprint, DateTime.Now)
            {
                Pos = paragraph,
                Span = span,
                Objects = pictures || objects,
            };
        return (result, entry);
    }

    /// <summary>
    /// 표의 행을 지웁니다. 지운 행의 글은 응답에 실어 보냅니다.
    /// </summary>
    private string ExecDeleteTableRow(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // _hwpService is held as the interface, and only the concrete HwpComService exposes the
        // table calls, so any other implementation is rejected before arguments are read.
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("표 행 지우기를 지원하지 않는 COM 서비스입니다.");

        // If arguments is null, this lookup throws for the missing tableIndex, so the later
        // lookups can index arguments directly.
        int table = arguments?["tableIndex"]?.GetValue<int?>()
            ?? throw new ArgumentException("'tableIndex' argument is required");
        int row = arguments["row"]?.GetValue<int?>()
            ?? throw new ArgumentException("'row' argument is required");
        // count defaults to 1 when absent; expectedText has no default and must be sent, even as
        // an empty string.
        int count = arguments["count"]?.GetValue<int?>() ?? 1;
        // 지울 행의 글 — 빈 행이면 ""
        string expected = arguments["expectedText"]?.GetValue<string?>()
            ?? throw new ArgumentException("'expectedText' argument is required (빈 행이면 \"\")");

        // The deletion and its text check run as one call on the STA thread, bounded by
        // CellToolTimeoutMs.
        var result = RunOnSta(() => native.DeleteTableRow(doc, table, row, count, expected), CellToolTimeoutMs);
        // driverNote reports a change in the table count ahead of the row-number note, because an
        // inner table removed with the rows shifts the numbers of later tables.
        return JsonSerializer.Serialize(new
        {
            success = true,
            tableIndex = result.TableIndex,
            row = result.Row,
            count = result.Count,
            rowsBefore = result.RowsBefore,
            rowsAfter = result.RowsAfter,
            tablesBefore = result.TablesBefore,
            tablesAfter = result.TablesAfter,
            deleted = result.Deleted,
            note = result.Note,
            driverNote = result.TablesAfter != result.TablesBefore ? "지운 행에 안쪽 표가 있어 뒤 표 번호가 바뀌었습니다. get_tables로 다시 읽으세요." : "행 번호·cellIndex가 바뀌었습니다. get_tables로 다시 읽으세요.",
        }, _jsonOpts);
    }

    /// <summary>
    /// 표의 행·열을 넣거나 열을 지웁니다. 행을 넣을 때는 넣기 전에 같은 높이였던 행을
    /// 새 행과 함께 다시 같은 높이로 맞춥니다(<c>keepEqualHeights</c>, 기본 켜짐).
    /// </summary>
    private string ExecTableLines(HwpDocumentInfo doc, string tool, JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("표 행·열 편집을 지원하지 않는 COM 서비스입니다.");

        int table = arguments?["tableIndex"]?.GetValue<int?>()
            ?? throw new ArgumentException("'tableIndex' argument is required");
        int count = arguments["count"]?.GetValue<int?>() ?? 1;
        // position may be null; it is passed on as is, and later only the value "above" is tested.
        string? position = arguments!["position"]?.GetValue<string?>();

        // Index is evaluated lazily, so row is required only when the height restore step actually
        // needs it.
        int Index(string name) => arguments?[name]?.GetValue<int?>()
            ?? throw new ArgumentException($"'{name}' argument is required");

        // 넣기 전의 행 높이를 먼저 적어 둔다.
        var lines = new TableLinesState { arguments = arguments!, native = native, doc = doc, table = table, count = count, position = position! };
        // The equal-height group must be read before the insertion changes the rows;
        // keepEqualHeights defaults to on, and only an explicit false skips this read.
        var restore = tool == "insert_table_row"
            && arguments?["keepEqualHeights"]?.GetValue<bool?>() != false
            ? RunOnSta(lines.EqualRowGroup, CellToolTimeoutMs) : null;

        // Any tool name other than the three listed falls through to the DeleteTable call.
        TableLinesResult result = tool switch
        {
            "insert_table_row" => RunOnSta(lines.InsertRows, CellToolTimeoutMs),
            "insert_table_column" => RunOnSta(lines.InsertColumns, CellToolTimeoutMs),
            "delete_table_column" => RunOnSta(lines.DeleteColumns, CellToolTimeoutMs),
            _ => RunOnSta(lines.DeleteTable, CellToolTimeoutMs),
        };

        // 같은 높이였던 행과 새 행을 다시 같은 높이로 맞춤
        object? rowHeights = null;
        // Heights are restored only when a group was recorded and the operation actually reported
        // kind "row".
        if (restore is not null && result.Kind == "row")
        {
            var (old, oldMm, pagesBefore) = restore.Value;
            // at is the index of the first new row: the given row for "above", otherwise the row
            // after it, including when position is absent.
            int at = position == "above" ? Index("row") : Index("row") + 1;
            // Example: old group [2,3,4], row 3 below, count 2 gives at 4; rows at or after 4
            // shift by 2, giving [2,3,6].
            var after = old.Select(r => r >= at ? r + count : r).ToList();
            // New rows join the group only if they land inside it or right after its last row; in
            // the example 4 lies within 2..5, so 4 and 5 are added and the sorted list becomes
            // [2,3,4,5,6].
            if (at >= old.Min() && at <= old.Max() + 1) after.AddRange(Enumerable.Range(at, count));
            after.Sort();
            try
            {
                // The recorded group is handed to the shared state object before the height step
                // reads it.
                lines.g = restore.Value;
                var heights = new RowHeightsState { at = at, rowsAfter = after, lines = lines };
                // Setting heights can reflow the document, so this call gets four times the normal
                // timeout.
                var fit = RunOnSta(heights.SetFixed, CellToolTimeoutMs * 4);
                // 쪽 수가 늘면 다시 맞춥니다.
                if (arguments?["keepPage"]?.GetValue<bool?>() is true && fit.PageCountAfter > pagesBefore)
                    fit = RunOnSta(heights.SetEqual, CellToolTimeoutMs * 4);
                // averageAfterMm is null when the fit reports no rows, because Average would throw
                // on an empty sequence.
                rowHeights = new { rowsNormalized = after, heightMm = oldMm,
                    averageAfterMm = fit.Rows.Count > 0 ? Math.Round(fit.Rows.Average(r => r.AfterMm), 1) : (double?)null,
                    spreadMm = fit.SpreadMm, blockedBy = fit.BlockedBy,
                    method = fit.Method, pageCount = pagesBefore, pageCountAfter = fit.PageCountAfter,
                    note = fit.Note };
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
            {
                // On these three exception types the inserted rows stay in place and the failure
                // is reported inside rowHeights instead of failing the whole reply.
                rowHeights = new { rowsNormalized = after, heightMm = oldMm, error = ex.Message,
                    note = "행은 넣었습니다. set_row_heights로 다시 맞추세요." };
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            tableIndex = result.TableIndex,
            kind = result.Kind,                  // "row" 또는 "column"
            at = result.At,
            count = result.Count,
            rowsBefore = result.RowsBefore, rowsAfter = result.RowsAfter,
            colsBefore = result.ColsBefore, colsAfter = result.ColsAfter,
            tablesBefore = result.TablesBefore,
            tablesAfter = result.TablesAfter,
            deleted = result.Deleted,
            widthBeforeMm = result.WidthBeforeMm,
            widthAfterMm = result.WidthAfterMm,
            note = result.Note,
            driverNote = (result.TablesAfter != result.TablesBefore ? "표 번호가 바뀌었습니다. get_tables로 다시 읽으세요." : result.Kind == "row" ? "행 번호·cellIndex가 바뀌었습니다. get_tables로 다시 읽은 뒤 set_cell_text로 채우세요." : "열 번호·cellIndex가 바뀌었습니다. get_tables로 다시 읽으세요."),
            rowHeights,
       }, _jsonOpts);
    }

    /// <summary>
    /// 표의 열 너비를 맞춥니다. <c>widthMm</c>은 열 합의 목표, <c>keepColumns</c>는 그대로 둘 열(0-based),
    /// <c>strategy</c>는 <c>optimize</c> 또는 <c>estimate</c>, <c>rowHeights</c>는 <c>report</c> 또는 <c>keep</c>
    /// (생략하면 <c>shrinkHeader</c>가 <c>false</c>일 때 <c>keep</c>). 적용한 것은 작성 이력에 남깁니다.
    /// </summary>
    private string ExecFitTableColumns(HwpDocumentInfo doc, JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("표 열 너비 맞추기를 지원하지 않는 COM 서비스입니다.");

        int table = arguments?["tableIndex"]?.GetValue<int?>()
            ?? throw new ArgumentException("'tableIndex' argument is required");
        double? width = arguments["widthMm"]?.GetValue<double?>();
        // A missing widthMm stays null and passes this check; only an explicit zero or negative
        // value is rejected.
        if (width is <= 0) throw new ArgumentException("widthMm은 0보다 커야 합니다.");
        var keepArr = arguments["keepColumns"] as JsonArray;
        // Each keepColumns entry is cast to int, so a non-numeric entry throws during parsing.
        List<int>? keep = keepArr?.Select(n => (int)n!).ToList();
        bool dryRun = arguments["dryRun"]?.GetValue<bool?>() ?? false;
        string mode = arguments["strategy"]?.GetValue<string?>() ?? "optimize";
        // Only the two named strategies are accepted; the default "optimize" is later sent to the
        // COM call as true.
        if (mode is not ("optimize" or "estimate"))
            throw new ArgumentException("strategy는 optimize·estimate 중 하나입니다.");
        // An explicit rowHeights wins. Otherwise shrinkHeader false means "keep", and anything else,
        // including absent, means "report".
        string rows = arguments["rowHeights"]?.GetValue<string?>()
            ?? (arguments["shrinkHeader"]?.GetValue<bool?>() is false ? "keep" : "report");

        // equalColumnGroups — 같은 폭으로 맞출 열 묶음. [[3,4],[5,6]] 또는 "auto".
        List<IReadOnlyList<int>>? Parse()
        {
            // An array must contain only arrays of column numbers; a string other than "auto"
            // throws; "auto", a missing value or any other node type returns null.
            var node = arguments?["equalColumnGroups"];
            if (node is JsonArray arr) return arr.Select(g => (IReadOnlyList<int>)(g as JsonArray
                ?? throw new ArgumentException("equalColumnGroups는 [[열, 열], …] 또는 \"auto\"입니다."))
                .Select(n => (int)n!).ToList()).ToList();
            if (node is JsonValue v) { var s = v.GetValue<string?>(); if (s is not null and not "auto") throw new ArgumentException("equalColumnGroups는 [[열, 열], …] 또는 \"auto\"입니다."); }
            return null;
        }
        // An empty group array leaves Groups null with AutoGroups off, while "auto" or an absent
        // value turns AutoGroups on.
        var options = new FitOptions
        {
            AllowHeaderWrap = arguments["keepHeaderWidth"]?.GetValue<bool?>() ?? false,
            Groups = Parse() is { Count: > 0 } g ? g : null,
            AutoGroups = Parse() is null,
        };

        // 기본 20초·3회.
        double budget = arguments["budgetSec"]?.GetValue<double?>() ?? 20;
        // Both limits are inclusive, so a budget of 0 seconds and 0 rounds are accepted.
        int rounds = arguments["rounds"]?.GetValue<int?>() ?? 3;
        if (budget is < 0 or > 120 || rounds is < 0 or > 10)
            throw new ArgumentException("budgetSec는 0~120, rounds는 0~10입니다.");

        // The timeout grows with the search budget: for the default 20 seconds it is
        // CellToolTimeoutMs plus 20000 ms.
        var result = RunOnSta(() => native.FitTableColumns(doc, table, width, keep, dryRun, rows, options, mode == "optimize", budget, rounds), CellToolTimeoutMs + (int)(budget * 1000));
        // 적용한 것은 작성 이력에 남깁니다.
        var editId = result.Applied ? JournalBlock(doc, "fit_table_columns", result.Undo) : null;
        // The result is serialized to a node first so that editId can be added only when something
        // was journaled.
        var json = JsonSerializer.SerializeToNode(result, _jsonOpts)!.AsObject();
        if (editId is not null) json["editId"] = editId;
        return json.ToJsonString(_jsonOpts);
    }

    /// <summary>
    /// <c>fit_table_rows</c>의 인수를 풀어 행 높이를 맞춥니다. <c>mode</c>가 <c>equal</c>이면
    /// 행을 같은 높이로 맞춥니다.
    /// </summary>
    private string ExecFitTableRows(HwpDocumentInfo doc, JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("행 높이 맞추기를 지원하지 않는 COM 서비스입니다.");

        // Parsing and range checks are shared with ParseFitRows, which is public and static and
        // can run without a document.
        var (table, rows, padding, target, pages) = ParseFitRows(arguments);
        // Null, empty and "none" select no distribution; any other unknown mode throws with the
        // received value quoted.
        var distribute = arguments?["mode"]?.GetValue<string?>() switch
        {
            null or "" or "none" => null, "even" => "even", "equal" => "equal",
            var v => throw new ArgumentException($"mode는 \"even\" 또는 \"equal\"입니다(받은 값 \"{v}\")."),
        };
        // The equal mode goes to SetRowHeights instead of FitTableRows and accepts only a height
        // target, not a page count.
        if (distribute == "equal")
        {
            if (pages is not null) throw new ArgumentException(
                "mode equal은 targetPages 대신 targetHeightMm을 쓰거나, 생략하면 표가 지금 쪽 안에 들어가게 맞춥니다.");
            // When no target height is given, fitPage is on (the table fits its current page).
            var eq = RunOnSta(() => native.SetRowHeights(doc, table, rows!, "equal", null, target is null, target), CellToolTimeoutMs * 4);
            return JsonSerializer.Serialize(eq, _jsonOpts);
        }
        // The default path passes distribute as null or "even" along with the page target.
        var result = RunOnSta(() => native.FitTableRows(doc, table, rows, padding, target, pages, distribute), CellToolTimeoutMs * 4);
        return JsonSerializer.Serialize(result, _jsonOpts);
    }

    /// <summary>
    /// <c>fit_table_rows</c>의 표 번호·행·여백 단계·<c>targetHeightMm</c>·<c>targetPages</c>를 뽑습니다.
    /// <c>rows</c>는 배열, <c>"[1,2]"</c>나 <c>"1,2"</c> 같은 글, 또는 <c>"all"</c>을 받습니다.
    /// </summary>
    public static (int Table, List<int> Rows, int Padding, double? TargetMm, int? Pages) ParseFitRows(JsonNode? arguments)
    {
        // Int accepts only whole numbers: 2.0 becomes 2, while 2.5 throws; a missing value stays
        // null.
        int? Int(string name) => Num(arguments?[name], name) is { } n
            ? (n == Math.Floor(n) ? (int)n : throw new ArgumentException($"{name}은(는) 정수입니다."))
            : null;
        int table = Int("tableIndex") ?? throw new ArgumentException("'tableIndex' argument is required (작성 이력 방식은 attachmentId·operationId)");
        var rowsArg = arguments?["rows"];
        // A string form of rows is turned into a JSON array first, so the array branch below
        // handles both forms.
        var rowsStr = AsString(rowsArg);
        // "[1,2]" is parsed as JSON, while "1, 2" is split on commas into the string values "1"
        // and "2", which Num then reads.
        if (rowsStr is not null and not "all")
            rowsArg = rowsStr.StartsWith('[') ? JsonNode.Parse(rowsStr) : new JsonArray(
                rowsStr.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                       .Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        // A null result means no row list was given, either because rows was absent or because it
        // was "all".
        var rows = rowsArg switch
        {
            null => null,
            JsonValue v when AsString(v) == "all" => null,
            JsonArray arr => arr.Select(n => Num(n, "rows") ?? throw new ArgumentException("rows에 빈 값이 있습니다.")).Select(n => (int)n).ToList(),
            _ => throw new ArgumentException("rows는 행 번호 배열 또는 \"all\"입니다."),
        };
        // paddingSteps defaults to 1.
        int padding = Int("paddingSteps") ?? 1;
        double? target = Num(arguments?["targetHeightMm"], "targetHeightMm");
        int? pages = Int("targetPages");
        // Missing targets pass; only a height of zero or less, or a page count below 1, is
        // rejected.
        if ((target is <= 0 || pages is < 1))
            throw new ArgumentException("targetHeightMm·targetPages는 0보다 커야 합니다.");
        return (table, rows, padding, target, pages);
    }

    /// <summary>
    /// Adds one memo or, when a memos array is given, a batch, and reports where each memo landed.
    /// </summary>
    private string ExecAddMemo(HwpDocumentInfo doc, JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("메모를 지원하지 않는 COM 서비스입니다.");

        // 여러 메모를 한 번에 넣을 수 있습니다.
        if (arguments?["memos"] is JsonArray items)
        {
            // Each request gets an index prefix, so a parse error names the item it came from.
            var requests = items.Select((item, i) => ParseMemoRequest(item, $"memos[{i}].")).ToList();
            // The timeout grows with the batch size by MaxScopedMatches milliseconds per request.
            var added = RunOnSta(() => native.AddMemos(doc, requests), CellToolTimeoutMs + MaxScopedMatches * requests.Count);
            return JsonSerializer.Serialize(new
            {
                count = added.Count,
                memoCount = added[0].MemoCount,
                memos = added.Select(r => new { memo = r.Memo, list = r.List, paragraph = r.Paragraph, start = r.Start, end = r.End }),
                note = $"저장하지 않았습니다. 한글에서 Ctrl+Z {2 * added.Count}번으로 되돌릴 수 있습니다.",
            }, _jsonOpts);
        }

        // Without a memos array, the top-level arguments are parsed as one request with no prefix.
        var request = ParseMemoRequest(arguments, "");
        var result = RunOnSta(() =>
            native.AddMemo(doc,
                request.TableIndex,
                request.CellIndex,
                request.List,
                request.Paragraph,
                request.Find,
                request.Occurrence,
                request.Text),
            CellToolTimeoutMs);

        return JsonSerializer.Serialize(new
        {
            success = true,
            memo = result.Memo,
            list = result.List,
            paragraph = result.Paragraph,
            start = result.Start,
            end = result.End,
            memoCount = result.MemoCount,
            note = "저장하지 않았습니다. 한글에서 Ctrl+Z 두 번으로 되돌릴 수 있습니다."
        }, _jsonOpts);
    }

    /// <summary>
    /// Replaces the text of the numbered memo after checking expectedText, and reports the old
    /// values when the text changed.
    /// </summary>
    private string ExecUpdateMemo(HwpDocumentInfo doc, JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native)
            throw new NotSupportedException("메모를 지원하지 않는 COM 서비스입니다.");

        int number = arguments?["number"]?.GetValue<int?>()
            ?? throw new ArgumentException("'number' argument is required");
        string expected = arguments["expectedText"]?.GetValue<string?>()
            ?? throw new ArgumentException("'expectedText' argument is required");
        string text = arguments["text"]?.GetValue<string?>()
            ?? throw new ArgumentException("'text' argument is required");

        // The expectedText check and the update run in one STA call.
        var result = RunOnSta(() => native.UpdateMemo(doc, number, expected, text), CellToolTimeoutMs);
        // When the memo already held the new text, changed is false and the previous-value fields
        // are null.
        return JsonSerializer.Serialize(new
        {
            changed = result.Changed,
            before = result.Before.Text,
            memo = result.After,
            memoCount = result.MemoCount,
            // 고치기 전의 작성 시각·작성자는 응답에 실어 보냅니다.
            previousCreatedAt = result.Changed ? result.Before.CreatedAt : null,
            previousAuthor = result.Changed && result.Before.Author != result.After.Author
                ? result.Before.Author : null,
            note = result.Changed
                ? "저장하지 않았습니다. 한글에서 Ctrl+Z 두 번으로 되돌릴 수 있습니다."
                : "이미 그 내용이라 고치지 않았습니다.",
        }, _jsonOpts);
    }
}
