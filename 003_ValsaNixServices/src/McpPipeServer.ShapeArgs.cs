/*
 * Turns tool-call JSON arguments into paragraph-shape scopes and character-shape requests, and
 * runs the hanging-indent and styled find-replace commands on the native COM service. Argument
 * checks throw ArgumentException before any document work starts. Document reads and edits go
 * through RunOnSta or RunTrackedReplaceOnSta with a timeout. Layout audits are queued on _staQueue
 * and run later. Styled replace first registers with _editOperations.Begin and edits only when
 * Begin reports it started.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Best-effort background audit of the rendered page; failures are logged and never reach the
    /// caller.
    /// </summary>
    void QueueLayoutEvaluation(HwpComService native, HwpDocumentInfo doc, PageRenderResult pdf)
    {
        // Skips documents over 40 pages (PageCount 41 returns at once) and a queue that is missing
        // or already closed to new work.
        if (pdf.PageCount > 40 || _staQueue == null || _staQueue.IsAddingCompleted) return;
        try
        {
            // The outer catch covers the queue closing between the check above and this Add.
            _staQueue.Add(Tracked(() =>
            {
                // Any audit error is logged by exception type name only, so one bad document does
                // not stop the queued work.
                try
                {
                    var stopwatch = Stopwatch.StartNew();
                    var audit = native.AuditLayout(doc);
                    // Only the outline entry for the page that was rendered is saved; if the audit
                    // has no entry for pdf.Page, nothing is stored.
                    var page = audit.Outline.FirstOrDefault(p => p.Page == pdf.Page);
                    // The key falls back to FileName when FullName is null; the stored time covers
                    // only the audit call.
                    if (page is not null) LayoutEvalStore.Save(
                        doc.FullName ?? doc.FileName, page, audit.Outline.Count, pdf.Path, stopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex) { ComLog.Trace($"layout evaluation skipped: {ex.GetType().Name}"); }
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>문단 모양을 건드리는 명령의 공통 범위(표 칸·열·문단 목록)와 style을 읽습니다.</summary>
    (ParagraphShapeScope Scope, object? Style) ShapeScopeWithStyle(HwpComService native,
        HwpDocumentInfo doc, JsonNode? arguments)
    {
        // Without style, the scope must name a target; with style, an empty scope is allowed and
        // the resolved style id is added to it.
        var styleArg = arguments?["style"];
        if (styleArg == null) return (ParagraphShapeScopeArgs(arguments), null);
        // Style lookup reads the document through COM, so it runs on the STA thread under the
        // find-replace timeout.
        var style = RunOnSta(() => ResolveStyleArg(native.ParagraphStyles(doc), styleArg), FindReplaceTimeoutMs);
        var scope = ParagraphShapeScopeArgs(arguments, allowEmpty: true) with { StyleId = style.Id };
        return (scope, new { id = style.Id, name = style.Name });
    }

    /// <summary>
    /// Merges the single-target arguments into the list forms and checks which combinations are
    /// allowed; col mode keeps its table separately.
    /// </summary>
    static ParagraphShapeScope ParagraphShapeScopeArgs(JsonNode? arguments, bool allowEmpty = false)
    {
        var cells = new List<(int Table, int Cell)>();
        // A missing or non-array cells value counts as empty; each entry needs both indices or the
        // call throws.
        foreach (var node in arguments?["cells"] as JsonArray ?? new JsonArray())
            cells.Add((
                (int?)node?["tableIndex"] ?? throw new ArgumentException("cells[].tableIndex가 필요합니다."),
                (int?)node?["cellIndex"] ?? throw new ArgumentException("cells[].cellIndex가 필요합니다.")));
        var table = (int?)arguments?["tableIndex"];
        var cell = (int?)arguments?["cellIndex"];
        var col = (int?)arguments?["col"];
        // tableIndex alone is rejected because it would name a whole table.
        if (table.HasValue && !cell.HasValue && !col.HasValue)
            throw new ArgumentException("tableIndex에는 cellIndex(칸 하나)나 col(한 열)을 함께 주세요.");
        if (!table.HasValue && (cell.HasValue || col.HasValue))
            throw new ArgumentException("cellIndex·col은 tableIndex와 함께 주세요.");
        // A row range only narrows a column, so fromRow or toRow without col is an error.
        if (!col.HasValue && (arguments?["fromRow"] != null || arguments?["toRow"] != null))
            throw new ArgumentException("fromRow·toRow는 col과 함께 씁니다.");
        // With tableIndex 2 and cellIndex 5, the pair (2,5) joins the cells list; with col
        // instead, nothing is added here.
        if (table is int t && cell is int c) cells.Add((t, c));

        var paragraphs = new List<(int List, int Para)>();
        foreach (var node in arguments?["paragraphs"] as JsonArray ?? new JsonArray())
            paragraphs.Add((
                (int?)node?["list"] ?? throw new ArgumentException("paragraphs[].list가 필요합니다."),
                (int?)node?["paragraph"] ?? throw new ArgumentException("paragraphs[].paragraph가 필요합니다.")));
        var list = (int?)arguments?["list"];
        var para = (int?)arguments?["paragraph"];
        // Exactly one of list and paragraph throws; both absent is fine.
        if ((list == null) != (para == null))
            throw new ArgumentException("list와 paragraph는 함께 주세요(문단 하나).");
        if (list is int l && para is int p) paragraphs.Add((l, p));

        // A column on its own counts as a scope even though cells and paragraphs are empty.
        if (cells.Count == 0 && col is null && paragraphs.Count == 0 && !allowEmpty)
            throw new ArgumentException("범위를 주세요: tableIndex·cellIndex, cells, tableIndex·col, list·paragraph 또는 paragraphs.");
        // The limit is checked before duplicates are removed, so repeated pairs count toward the
        // 300.
        if (cells.Count > 300)
            throw new ArgumentException("한 번에 300칸까지입니다.");
        // Distinct drops repeated pairs; the table is kept only in col mode, fromRow defaults to
        // 0, and the last argument (style id) stays null here.
        return new ParagraphShapeScope(cells.Distinct().ToList(), paragraphs.Distinct().ToList(), col.HasValue ? table : null, col,
            (int?)arguments?["fromRow"] ?? 0, (int?)arguments?["toRow"], null);
    }

    /// <summary>내어쓰기(apply_hanging_indent): 문단 머리 글 뒤로 내어씁니다.</summary>
    string ExecApplyHangingIndent(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // Hanging indent needs the native COM service; other services throw.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("내어쓰기를 지원하지 않는 COM 서비스입니다.");
        var targets = new List<(int List, int Para, int? Offset)>();
        // offset is optional per paragraph and passed through as null when absent.
        foreach (var node in arguments?["paragraphs"] as JsonArray ?? [])
            targets.Add((
                (int?)node?["list"] ?? throw new ArgumentException("paragraphs[].list가 필요합니다."),
                (int?)node?["paragraph"] ?? throw new ArgumentException("paragraphs[].paragraph가 필요합니다."),
                (int?)node?["offset"]));
        var table = (int?)arguments?["tableIndex"];
        var cell = (int?)arguments?["cellIndex"];
        // tableIndex and cellIndex must come together, naming one cell.
        if ((table == null) != (cell == null)) throw new ArgumentException("tableIndex와 cellIndex는 함께 주세요.");
        if (targets.Count == 0 && table is null) throw new ArgumentException("paragraphs 또는 tableIndex·cellIndex가 필요합니다.");
        // The 200 limit counts only paragraphs entries; the single cell is not counted.
        if (targets.Count > 200) throw new ArgumentException("한 번에 200문단까지입니다.");
        // The headSpaces value picks the special space that replaces the head spacing; null, empty
        // or "keep" leaves the spacing as it is.
        var headSpace = (string?)arguments?["headSpaces"] switch
        {
            null or "" or "keep" => null,
            "nonBreaking" => "NBSPACE",
            "fixed" => "FWSPACE",
            var other => throw new ArgumentException($"headSpaces '{other}'은(는) 모릅니다: nonBreaking(묶음 빈칸, 보통 빈칸 너비) · fixed(고정폭 빈칸, 더 좁음) · keep.")
        };
        // The cell is processed before the paragraph list, so results keep that order.
        var results = RunOnSta(() =>
        {
            var list = new List<HangingIndentResult>();
            if (table is int t && cell is int c) list.AddRange(native.ApplyHangingIndentInCell(doc, t, c, headSpace));
            if (targets.Count > 0) list.AddRange(native.ApplyHangingIndent(doc, targets, headSpace));
            return (IReadOnlyList<HangingIndentResult>)list;
        }, CellToolTimeoutMs);
        // Only "applied" and "already" are counted; any other status appears only in the paragraph
        // list.
        var applied = results.Count(r => r.Status == "applied");
        var already = results.Count(r => r.Status == "already");
        // headSpaces is totalled only when a replacement space was requested, with a null count
        // treated as 0; note is set only when nothing matched.
        return JsonSerializer.Serialize(new
        {
            applied,
            alreadyNested = already,
            headSpaces = headSpace == null ? (int?)null : results.Sum(r => r.HeadSpaces ?? 0),
            paragraphs = results,
            note = results.Count == 0
                ? "머리 글(「   - 」 등)로 시작하는 문단이 없습니다. offset을 주면 그 위치에 겁니다."
                : (string?)null,
        }, _jsonOpts);
    }

    /// <summary>answerStyle 인자: 없거나 auto면 true, keep이면 false.</summary>
    static bool AnswerStyleArg(JsonNode? arguments) =>
        (string?)arguments?["answerStyle"] switch
        {
            null or "auto" => true,
            "keep" => false,
            var other => throw new ArgumentException($"answerStyle '{other}'은(는) 모릅니다. auto 또는 keep입니다.")
        };

    /// <summary>charShape JSON을 검사합니다. 없으면 null(모양을 바꾸지 않음). 값이 나쁘면 예외.</summary>
    static CharShapeRequest? ParseCharShape(JsonNode? node)
    {
        // A missing charShape means the character shape is left unchanged.
        if (node == null) return null;
        if (node is not JsonObject o0)
            throw new ArgumentException("charShape는 { color, bold, italic, underline, strikeout, strikeoutShape, " +
                "strikeoutColor, size, fontName, superscript, subscript } 개체입니다.");
        // 읽기 결과의 sizePt·font도 받습니다. 값이 다르면 어느 쪽이 맞는지 몰라 막습니다.
        string[] known = ["color", "bold", "italic", "underline", "strikeout", "strikeoutShape", "strikeoutColor", "size", "fontName", "superscript", "subscript"];
        // Works on a clone so the aliasing below does not alter the caller's arguments node.
        var o = (JsonObject)o0.DeepClone();
        // Read-result names are moved onto write names: {"sizePt":12} becomes {"size":12}. Equal
        // JSON text on both is accepted, while 12 against 11 throws; 12 and 12.0 compare as
        // different text.
        foreach (var (read, write) in new[] { ("sizePt", "size"), ("font", "fontName") })
        {
            if (o[read] is not { } r) continue;
            if (o[write] is { } w && w.ToJsonString() != r.ToJsonString())
                throw new ArgumentException($"charShape의 {read}와 {write}가 다릅니다. 하나만 주세요.");
            o.Remove(read);
            o[write] = r.DeepClone();
        }
        // GetValue<bool> throws if either flag is not a boolean.
        if (o["superscript"]?.GetValue<bool>() == true && o["subscript"]?.GetValue<bool>() == true)
            throw new ArgumentException("superscript와 subscript를 함께 true로 줄 수 없습니다.");
        // Checked after aliasing, so sizePt and font never count as unknown.
        var unknown = o.Select(kv => kv.Key).FirstOrDefault(k => !known.Contains(k));
        if (unknown != null)
            throw new ArgumentException($"charShape에 모르는 항목 '{unknown}'이(가) 있습니다. {string.Join("·", known)}만 됩니다" +
                "(읽기 결과의 sizePt·font도 받음).");
        var color = (string?)o["color"];
        var bold = (bool?)o["bold"];
        var italic = (bool?)o["italic"];
        var underline = (bool?)o["underline"];
        var strikeout = (bool?)o["strikeout"];
        // The shape name is turned into its code by CharShapeRequest.
        var strikeoutShape = (string?)o["strikeoutShape"] is { } ss ? CharShapeRequest.StrikeoutShapeCode(ss) : (int?)null;
        var strikeoutColor = (string?)o["strikeoutColor"];
        var sizeNode = o["size"];
        double? size = null;
        // Size must lie in (0, 200]: 200 passes, while 0 or 250 throws.
        if (sizeNode != null) { var pt = (double)sizeNode; if (pt is not (> 0 and <= 200)) throw new ArgumentException("charShape.size는 0보다 크고 200 이하(pt)입니다."); size = pt; }
        var fontName = (string?)o["fontName"];
        // Colors are parsed into the COM color form; an empty fontName becomes null, meaning no
        // font change.
        var shape = new CharShapeRequest(
            color is null ? null : HwpComService.ParseColor(color), bold, italic, underline, strikeout,
            strikeoutShape, strikeoutColor is null ? null : HwpComService.ParseColor(strikeoutColor), size,
            fontName is { Length: > 0 } ? fontName : null, (bool?)o["superscript"], (bool?)o["subscript"]);
        // A request that sets nothing returns null, the same as no charShape.
        return shape.IsEmpty ? null : shape;
    }

    /// <summary>바꾼 글자 모양을 보고합니다. 취소선 모양·색만 주면 strikeout은 true로 실립니다.</summary>
    static object ReportCharShape(CharShapeRequest shape, JsonNode? node) => new
    {
        color = (string?)node?["color"],
        bold = shape.Bold,
        italic = shape.Italic,
        underline = shape.Underline,
        strikeout = shape.Strikeout ?? (shape.StrikeoutShape is not null || shape.StrikeoutColor is not null ? true : null),
        strikeoutShape = CharShapeRequest.StrikeoutShapeName(shape.StrikeoutShape),
        strikeoutColor = (string?)node?["strikeoutColor"],
        sizePt = shape.SizePt,
        fontName = shape.FontName,
        superscript = shape.Superscript,
        subscript = shape.Subscript,
    };

    // 모양을 입힌 찾아 바꾸기. 표 칸 안의 글자도 바꿉니다.
    string ExecFindReplaceStyled(HwpDocumentInfo doc, JsonNode? arguments, string find, string? replacement,
        CharShapeRequest shape, int? table, int? cell, int? expectedCount, int? scopeList = null, int? scopePara = null)
    {
        // Styled replace needs the native COM service; other services throw.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("charShape·tableIndex·reapply를 지원하지 않는 COM 서비스입니다.");
        // A dry run limited to one list or paragraph uses StyledReplaceState.Preview, which also
        // counts matches outside that scope.
        if ((arguments?["dryRun"]?.GetValue<bool>() ?? false) && scopeList.HasValue)
        {
            var preview = RunOnSta(new StyledReplaceState { native = native, doc = doc, find = find, scopeList = scopeList, scopePara = scopePara }.Preview, FindReplaceTimeoutMs);
            return JsonSerializer.Serialize(new
            {
                dryRun = true, find, replacement, counted = preview.Changes.Count, outsideScope = preview.OutsideScope,
                hint = preview.Changes.Count == 0 ? NearMiss(doc, find, table, cell) : null,
                located = preview.Changes.Take(MaxReportedMatches).Select(c => new { c.List, c.Paragraph, c.Start, c.End, c.Table, c.Cell, c.HostList, c.HostParagraph }),
                countMatches = expectedCount.HasValue ? expectedCount.Value == preview.Changes.Count : (bool?)null
            }, _jsonOpts);
        }
        // Any other dry run finds all matches, then keeps those inside the given table and cell.
        if (arguments?["dryRun"]?.GetValue<bool>() ?? false)
        {
            var preview = RunOnSta(() => native.FindMatches(doc, find), FindReplaceTimeoutMs);
            var matches = preview.Matches.Where(new StyledReplaceState { table = table, cell = cell }.InScope).ToList();
            string? memoLocations = null;
            // Locations are looked up only when matches exist; without a table, the lookup is
            // capped at MaxReportedMatches.
            var lookAt = matches.Count == 0 ? null
                : HancomLocations(doc, find, table is null ? Math.Min(preview.Count, MaxReportedMatches) : preview.Count, table, cell, out memoLocations);
            return JsonSerializer.Serialize(new
            {
                dryRun = true, find, replacement, counted = matches.Count,
                hint = matches.Count == 0 ? NearMiss(doc, find, table, cell) : null,
                skippedIn = table is null ? (int?)null : preview.Count - matches.Count - (MemoMatchCount(preview) ?? 0),
                skippedInMakings = MemoMatchCount(preview),
                located = matches.Take(MaxReportedMatches).Select(ReportMatch),
                countTruncated = matches.Count > MaxReportedMatches ? true : (bool?)null,
                countMatches = expectedCount.HasValue ? expectedCount.Value == matches.Count : (bool?)null,
                lookAt,
                inMemos = memoLocations,
            }, _jsonOpts);
        }
        // The request text joins find, the replacement ("(keep)" when null), the count, the scope,
        // the shape and the hanging-indent flag with NUL separators, and goes to Begin with the
        // operationId and document id.
        var (receipt, started) = _editOperations.Begin(
            (string?)arguments?["operationId"], doc.DocumentId, "find_replace",
            string.Join("\0", find, replacement ?? "(keep)", expectedCount, table, cell, shape,
                HangingIndentArg(arguments, false), scopeList, scopePara));
        // When Begin does not start a new operation, its receipt is returned and nothing is
        // replaced.
        if (!started)
            return JsonSerializer.Serialize(receipt, _jsonOpts);
        StyledReplaceResult? result = null;
        int counted = 0, skippedOther = 0;
        int? inMemos = null;
        // The lambda fills the captured locals and returns true only when at least one change was
        // made.
        RunTrackedReplaceOnSta(receipt.OperationId, () =>
        {
            (result, counted, skippedOther, inMemos) = ExecFindReplaceStyledCore(
                native, doc, find, replacement, shape, table, cell, expectedCount,
                arguments, scopeList, scopePara);
            return result!.Changes.Count > 0;
        }, FindReplaceTimeoutMs);
        // Depends on the lambda above having set result.
        var count = result!.Changes.Count;
        // The hint is chosen in order: matches skipped because of memos first, then no match, then
        // a count different from the copy's count.
        return JsonSerializer.Serialize(new
        {
            operationId = receipt.OperationId,
            find, replacement,
            changed = count > 0,
            replaced = count,
            charShape = shape is not null ? ReportCharShape(shape, arguments?["charShape"]) : null,
            answerStyled = result.AnswerStyled,
            specialSpaces = result.SpecialSpaces,
            outsideScope = table is not null || scopeList is not null ? result.OutsideScope : (int?)null,
            skippedInMakings = inMemos,
            skippedParagraphs = result.SkippedParagraphs > 0 ? result.SkippedParagraphs : (int?)null, // 메모가 있어 위치를 셀 수 없는 문단
            hangingIndents = result.HangingIndents,
            paragraphs = result.Paragraphs,
            located = result.Changes.Take(MaxReportedMatches).Select(c =>
                c.Where == "cell"
                    ? (object)new { c.Where, c.Table, c.Cell, c.Row, c.Col, c.List, c.Paragraph, c.EndParagraph, c.Start, c.End }
                    : new { c.Where, c.List, c.Paragraph, c.EndParagraph, c.Start, c.End, c.HostList, c.HostParagraph }),
            skippedIn = skippedOther > 0 ? skippedOther : (int?)null,
            hint = skippedOther > 0 && count < counted
                ? $"찾는 글이 메모에도 있어 본문·표 칸만 훑었습니다. 캡션·각주·글상자의 {skippedOther}곳은 바꾸지 않았습니다" +
                  "(캡션은 set_caption, 또는 메모에 없는 더 긴 find로)."
                : count == 0 ? "맞는 곳이 없어 바꾸지 않았습니다."
                : count != counted ? $"사본에서 센 곳은 {counted}곳인데 {count}곳을 바꿨습니다." +
                    (result.SkippedParagraphs > 0
                        ? $" 메모가 있는 문서라 글자 위치를 셀 수 없는 문단 {result.SkippedParagraphs}개(개체가 든 문단)는 건너뛰었습니다."
                        : "") +
                    " get_cell_lines·get_text로 결과를 확인하세요." : null,
            hintNext = count == 0 ? NearMiss(doc, find, table, cell) : null,
        }, _jsonOpts);
    }
}
