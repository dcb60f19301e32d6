/*
 * MCP tool handlers for table cell borders and shading, placing pictures side by side on one line,
 * mapping printed page numbers, revealing a paragraph range, inserting headers or footers, listing
 * headings and pictures, and reading or writing a table cell. Each handler needs the service to be
 * an HwpComService and otherwise throws NotSupportedException. It reads and checks its JSON
 * arguments, then runs the COM call through RunOnSta with a timeout and serializes an anonymous
 * result object. The cell-text write also goes through edit-operation receipts, a tracked replace,
 * cell predictions and the journal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services;

namespace ValsaNix.Services;

/// <summary>MCP 도구: 표 테두리·그림 나란히 놓기·쪽 번호·보여 주기·머리말·제목·그림 목록·표 칸 읽기/쓰기.</summary>
public sealed partial class McpPipeServer
{
    /// <summary>{"type":"solid","widthMm":0.12,"color":"#000000"} 또는 글 "none"을 선 그림으로 바꿉니다.</summary>
    private static BorderLine LineArg(System.Text.Json.Nodes.JsonNode? node)
    {
        // A missing argument gives null, so callers can fall back with ?? to a group line such as
        // outer or inner.
        if (node is null) return null;
        // 글은 "none"만 받고, {…} 꾸러미는 선 그림으로.
        if (node is JsonValue v && v.TryGetValue<string>(out var style))
        {
            // The only string form accepted is "none"; any other string, such as "dotted", throws
            // instead of being read as a line type.
            if (style != "none")
                throw new ArgumentException(
                    $"선은 {{type, widthMm, color}} 또는 \"none\"입니다(받은 글 「{style}」).");
            // "none" gives a non-null BorderLine, so it still overrides the group fallback and
            // counts as a change: outer solid with left "none" removes only the left line.
            return new BorderLine("none", 0.1, "#000000");
        }
        // The type defaults to solid and is checked case-insensitively against LineTypeNames; the
        // lowercased name is what gets stored.
        var type = (string?)node["type"] ?? "solid";
        if (Array.IndexOf(HwpComService.LineTypeNames, type.ToLowerInvariant()) < 0)
            throw new ArgumentException(
                $"선 종류 「{type}」을(를) 모릅니다: " + string.Join("·", HwpComService.LineTypeNames));
        var col = (string?)node["color"] ?? "#000000";
        // ParseColor is called only for its check; its result is discarded and the original colour
        // string goes into the BorderLine.
        HwpComService.ParseColor(col);
        return new BorderLine(type.ToLowerInvariant(),
            (double?)node["widthMm"] ?? 0.12, col);
    }

    /// <summary>한 표의 칸 모양(테두리·음영)을 바꿉니다. 글·칸 크기·표 모양·돋을 속성은 안 건드림.</summary>
    private string ExecSetTableBorders(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 테두리를 지원하지 않는 COM 서비스입니다.");
        var table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("tableIndex를 주세요.");
        // outer로 바깥 테두리, inner로 속 선을 한꺼번에; 개별 자리 이름이 더 우선합니다.
        var outer = LineArg(arguments?["outer"]);
        var inner = LineArg(arguments?["inner"]);
        // A side given by name wins over its group: horizontal and vertical fall back to inner,
        // and top, bottom, left and right fall back to outer.
        var horizontal = LineArg(arguments?["horizontal"]) ?? inner;
        var vertical = LineArg(arguments?["vertical"]) ?? inner;
        var top = LineArg(arguments?["top"]) ?? outer;
        var bottom = LineArg(arguments?["bottom"]) ?? outer;
        var left = LineArg(arguments?["left"]) ?? outer;
        var right = LineArg(arguments?["right"]) ?? outer;
        // headerBottom has no group fallback; it applies only where a cell ends exactly on the
        // header boundary.
        var header = LineArg(arguments?["headerBottom"]);
        var headerRows = (int?)arguments?["headerRows"] ?? 1;
        var fillArg = (string?)arguments?["fill"];
        // A present "fill" key always sets SetFill; "none" leaves fill null, which clears the
        // shading, while an absent key leaves the shading untouched.
        var setFill = fillArg is not null;
        var fill = fillArg is null or "none" ? null : fillArg;
        if (fill is not null) HwpComService.ParseColor(fill);
        // At least one line or a fill must be given, otherwise nothing would change.
        if (top is null && bottom is null && left is null && right is null
            && horizontal is null && vertical is null && header is null && !setFill)
            throw new ArgumentException(
                "바꿀 것(outer·inner·horizontal·vertical·top·bottom·left·right·headerBottom·fill)을 하나 이상 주세요.");

        // 먼저 표를 읽어 칸의 차례·자리를 구하고, 고른/모든 칸만 추립니다.
        var all = RunOnSta(() => native.GetCellBorders(doc, table), FindReplaceTimeoutMs);
        // cells entries are matched against CellIndex, not against row or column positions.
        var wanted = (arguments?["cells"] as JsonArray)?.Select(x => (int)x!.AsValue()!).ToHashSet();
        var fromRow = (int?)arguments?["fromRow"];
        var toRow = (int?)arguments?["toRow"];
        var fromCol = (int?)arguments?["fromCol"];
        var toCol = (int?)arguments?["toCol"];
        // All filters must hold together; a filter that is left out selects everything, so with no
        // filters every cell is chosen.
        var cells = all.Where(c =>
            (wanted is null || wanted.Contains(c.CellIndex))
            && (fromRow is null || c.Row >= fromRow)
            && (toRow is null || c.Row <= toRow)
            && (fromCol is null || c.Col >= fromCol)
            && (toCol is null || c.Col <= toCol)).ToList();
        if (cells.Count == 0)
            throw new ArgumentException(
                $"표 {table}에서 고른 칸이 없습니다(cells·fromRow~toRow·fromCol~toCol을 확인하세요).");

        // The selection's bounding box takes spans into account: a cell at row 2 with RowSpan 2
        // covers rows 2 to 3, so maxRow becomes 3.
        var minRow = cells.Min(c => c.Row);
        var maxRow = cells.Max(c => c.Row + c.RowSpan - 1);
        var minCol = cells.Min(c => c.Col);
        var maxCol = cells.Max(c => c.Col + c.ColSpan - 1);
        // headerEnd is the first row after the header; with minRow 0 and headerRows 1 it is 1, so
        // a cell at row 0 with RowSpan 1 gets the header line as its bottom.
        var headerEnd = minRow + headerRows;

        // Bottom is tested for the outer edge first, so when the header rows reach the last
        // selected row they get the outer bottom line. Cells left with no side and no fill are
        // dropped; with only outer given, interior cells are skipped entirely.
        var changes = cells.Select(c => new CellBorderChange(
            c.CellIndex,
            // 바깥 쪽은 바깥 칸에만, 머리글 아래줄은 머리글 줄 아래에만 — 나머지는 속 선.
            Top: c.Row == minRow ? top : horizontal,
            Bottom: c.Row + c.RowSpan - 1 == maxRow ? bottom
                : c.Row + c.RowSpan == headerEnd ? (header ?? horizontal) : horizontal,
            Left: c.Col == minCol ? left : vertical,
            Right: c.Col + c.ColSpan - 1 == maxCol ? right : vertical,
            Fill: fill, SetFill: setFill))
            .Where(x => x.Top is not null || x.Bottom is not null || x.Left is not null
                || x.Right is not null || x.SetFill).ToList();
        // The reply reports the cells the service returns as updated, so count can differ from the
        // number of requested changes.
        var updated = RunOnSta(() => native.SetCellBorders(doc, table, changes), FindReplaceTimeoutMs);
        return JsonSerializer.Serialize(new { ok = true, table, count = updated.Count, cells = updated }, _jsonOptsNoNulls);
    }

    /// <summary>여러 그림을 한 줄에 나란히 붙입니다.</summary>
    private string ExecSetPictureRow(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("그림 나란히 놓기를 지원하지 않는 COM 서비스입니다.");
        // list and paragraph locate the paragraph that holds the pictures; both are required.
        var list = (int?)arguments?["list"] ?? throw new ArgumentException("list·paragraph(그림 문단)를 주세요.");
        var paragraph = (int?)arguments?["paragraph"] ?? throw new ArgumentException("list·paragraph(그림 문단)를 주세요.");
        // A missing paths array becomes an empty list, but a null entry inside it throws.
        var paths = (arguments?["paths"] as JsonArray)?.Select(x => (string?)x
            ?? throw new ArgumentException("paths는 파일 경로 목록입니다.")).ToList() ?? [];
        // gapSpaces defaults to 1; row width and height stay null when not given, leaving them for
        // PictureRow to choose.
        var r = RunOnSta(() => native.PictureRow(doc, list, paragraph, paths,
            (int?)arguments?["gapSpaces"] ?? 1, (double?)arguments?["rowWidthMm"],
            (double?)arguments?["heightMm"]), FindReplaceTimeoutMs);
        // ok is true only when the pictures ended up on at most one line; other measurements are
        // returned either way so the caller can adjust.
        return JsonSerializer.Serialize(new
        {
            ok = r.LineCount <= 1, r.List, r.Paragraph,
            pictures = r.Pictures.Select((p, i) => new { index = i, widthMm = p.Width, heightMm = p.Height }),
            r.AvailableMm, r.GapMm, r.LineCount, r.Page, r.DisplayPage, r.Warning
        }, _jsonOptsNoNulls);
    }

    /// <summary>인쇄 쪽 번호와 쪽 번호형식별 실제 번호를 대응해 줍니다(readOnly).</summary>
    private string ExecGetPageNumbers(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("쪽 번호 대응표를 지원하지 않는 COM 서비스입니다.");
        var map = RunOnSta(() => native.PageNumberMap(doc), FindReplaceTimeoutMs);
        // Without fromPage and toPage the whole map is returned, from page 1 to map.Count.
        var from = (int?)arguments?["fromPage"] ?? 1;
        var to = (int?)arguments?["toPage"] ?? map.Count;
        var hits = map.Where(m => m.Page >= from && m.Page <= to);
        var printed = (string?)arguments?["printed"];
        // When printed is given it replaces the fromPage to toPage filter entirely rather than
        // narrowing it.
        if (printed is not null) hits = HwpComService.MatchPrintedPage(map, printed);
        return JsonSerializer.Serialize(new
        {
            pageCount = map.Count,
            pages = hits.Select(m => new { m.Page, printed = m.Shown, m.Label, m.Number, m.Format, m.Section, m.NotShown })
        }, _jsonOptsNoNulls);
    }

    /// <summary>한 문단(start~end 범위)을 보여 주기로 살펴봅니다.</summary>
    private string ExecReveal(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("보여 주기를 지원하지 않는 COM 서비스입니다.");
        var list = (int?)arguments?["list"]
                   ?? throw new ArgumentException("'list' argument is required");
        var paragraph = (int?)arguments?["paragraph"]
                        ?? throw new ArgumentException("'paragraph' argument is required");
        // Reveal uses a fixed 20-second timeout instead of the shared tool timeouts.
        var (page, displayPage, text) = RunOnSta(() => native.Reveal(doc, list, paragraph,
            (int?)arguments?["start"], (int?)arguments?["end"]), 20000);
        return JsonSerializer.Serialize(new
        {
            list, paragraph, page, displayPage, text
        }, _jsonOptsNoNulls);
    }

    /// <summary>본문 문단 자리에서 새 머리말/꼬리말을 만들고 find→text로 글을 바꿉니다.</summary>
    private string ExecSetHeader(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("머리말 넣기를 지원하지 않는 COM 서비스입니다.");
        // An explicit list must be 0 (body text); leaving list out is allowed.
        if (args?["list"] is { } listNode && (int)listNode != 0)
            throw new ArgumentException("set_header는 본문(list 0) 문단만 됩니다.");
        var paragraph = (int?)args?["paragraph"]
                        ?? throw new ArgumentException("'paragraph' argument is required");
        // Every replace entry must carry both find and text; a missing find or text throws before
        // any editing starts.
        var replace = ((args?["replace"] as JsonArray)
            ?? throw new ArgumentException("'replace' argument is required"))
            .Select(n => (
                Find: (string?)n?["find"] ?? throw new ArgumentException("replace마다 find를 주세요"),
                Text: (string?)n?["text"] ?? throw new ArgumentException("replace마다 text를 주세요")))
            .ToList();
        // An empty find string is rejected.
        if (replace.Any(r => r.Find.Length == 0)) throw new ArgumentException("find가 비었습니다.");
        var pageType = (string?)args?["kind"];
        // footer defaults to false, so a header is made unless footer is true; kind is passed
        // through as the page type.
        var r1 = RunOnSta(() => native.SetHeader(doc, paragraph,
            footer: (bool?)args?["footer"] ?? false, pageType, replace), CellToolTimeoutMs);
        // This reply uses _jsonOpts, so null fields are kept, unlike most replies here.
        return JsonSerializer.Serialize(
            new { ok = true, r1.Kind, list = 0, paragraph = r1.Paragraph, page = r1.Page,
                  headers = r1.Headers,
                  note = $"{r1.Page}쪽부터 새 {(r1.Kind == "footer" ? "꼬리말" : "머리말")}입니다. render_page로 확인하세요." },
            _jsonOpts);
    }

    /// <summary>제목 문단 목록과 수준을 돌려줍니다(maxLevel 이하만).</summary>
    private string ExecGetOutline(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("제목 목록을 지원하지 않는 COM 서비스입니다.");
        // Without maxLevel every heading level is kept.
        var maxLevel = (int?)arguments?["maxLevel"] ?? int.MaxValue;
        var (all, levels) = RunOnSta(() => native.GetOutlineWithLevels(doc), FindReplaceTimeoutMs);
        var headings = all.Where(h => h.Level <= maxLevel).ToList();
        // Only a confidence below 0.7 counts as low; a heading whose Confidence is null does not
        // count.
        var lowConfidence = headings.Count(h => h.Confidence is < 0.7);
        return JsonSerializer.Serialize(new
        {
            count = headings.Count, taxonomyVersion = "0.3.0", levels, headings,
            note = lowConfidence > 0
                ? $"확신이 낮은 제목 {lowConfidence}개(confidence < 0.70 또는 flags): 수준을 사용자에게 확인하세요."
                : null
        }, _jsonOptsNoNulls);
    }

    /// <summary>그림 개체 목록을 돌려줍니다(complete는 다 읽었을 때만 true).</summary>
    private string ExecGetPictures(HwpDocumentInfo doc)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("그림 목록을 지원하지 않는 COM 서비스입니다.");
        var (pics, capped) = RunOnSta(() => native.GetPictures(doc), CellToolTimeoutMs);
        // complete is false when the list was cut at the cap.
        return JsonSerializer.Serialize(new { count = pics.Count, complete = !capped, pictures = pics }, _jsonOptsNoNulls);
    }

    // ── 표 칸 도구 ──────────────────

    private string ExecGetCellLines(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 칸 줄 읽기를 지원하지 않는 COM 서비스입니다.");
        var (table, cell) = CellArgs(arguments);
        return JsonSerializer.Serialize(
            RunOnSta(() => native.GetCellLines(doc, table, cell), CellToolTimeoutMs), _jsonOpts);
    }

    /// <summary>
    /// Writes one table cell: it checks the arguments, registers the edit operation, runs the write
    /// on the STA thread, then checks predictions, collects overflow and builds a journal entry.
    /// </summary>
    private string ExecSetCellText(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 칸 쓰기를 지원하지 않는 COM 서비스입니다.");
        var (table, cell) = CellArgs(arguments);
        var expected = (string?)arguments?["expectedText"]
                       ?? throw new ArgumentException("'expectedText' argument is required");
        var text = (string?)arguments?["text"]
                   ?? throw new ArgumentException("'text' argument is required");
        var colorArg = (string?)arguments?["color"];
        // color stays null when not given; otherwise ParseColor turns the string into an int.
        int? color = colorArg is null ? null : HwpComService.ParseColor(colorArg);
        var alignArg = (string?)arguments?["align"];
        var paraShape = ParagraphShapeRequest.FromAlign(alignArg);
        // The operation is keyed by operationId, the document and a NUL-joined fingerprint of
        // table, cell, expectedText, text, color, align and answerStyle; maxLines and the hanging
        // indent are not part of it.
        var (receipt, started) = _editOperations.Begin(
            (string?)arguments?["operationId"], doc.DocumentId, "set_cell_text",
            string.Join("\0", table, cell, expected, text, colorArg, alignArg,
                (string?)arguments?["answerStyle"]));
        // When Begin reports the operation as not started, the existing receipt is returned and
        // the cell is not written again.
        if (!started) return JsonSerializer.Serialize(receipt, _jsonOpts);
        CellTextResult? written = null;
        var answerStyle = AnswerStyleArg(arguments);
        var maxLines = (int?)arguments?["maxLines"];
        var hanging = HangingIndentArg(arguments, true);
        // written is assigned inside the STA delegate and read only after RunTrackedReplaceOnSta
        // returns, which is why the later uses carry the null-forgiving operator.
        RunTrackedReplaceOnSta(receipt.OperationId, () =>
        {
            written = native.SetCellText(doc, table, cell, expected, text, color, maxLines, hanging, paraShape, answerStyle);
            return true;
        }, CellToolTimeoutMs);
        // A case is queued only when the prediction check returns a result and MayKeepCase allows
        // one for this document.
        var applied = _cellPredictions.Check(doc.Key, written!);
        if (applied is not null && _cellPredictions.MayKeepCase(doc.Key))
            QueuePredictionCase(native, doc, written!, applied);
        var overflow = CellEditOverflow(doc, written);
        var journal = JournalBlock(doc, "set_cell_text", written!.Undo);
        // ParagraphShapes is cleared from the echoed result because the alignment is reported
        // separately through ReportAlign.
        return JsonSerializer.Serialize(new
        {
            operationId = receipt.OperationId,
            ok = true, written = written! with { ParagraphShapes = null },
            align = ReportAlign(alignArg, written!.ParagraphShapes),
            overflow, overflowCount = overflow?.Count, journal
        }, _jsonOpts);
    }
}
