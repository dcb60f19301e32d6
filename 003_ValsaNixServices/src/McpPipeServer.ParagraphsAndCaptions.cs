/*
 * Serves the MCP tools that read paragraphs, their line layout, styled runs and paragraph shapes,
 * read and change table or picture captions, and render a page to SVG, PDF or PNG. Each Exec
 * method takes its values from the JSON arguments and runs the HwpComService call through RunOnSta
 * with a timeout. It then turns the returned rows into anonymous objects and serializes them to
 * JSON. The static helpers (RunsJson, HeadingParts, ShapeFieldKey, ShapeLabels, ShapeRow,
 * ShapeValues) are shared by these methods. They turn off-flags into null and group paragraphs for
 * output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>로컬 MCP 브릿지용 Named Pipe 서버.</summary>
public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>문단 하나의 줄 배치(MeasureParagraph). `includeRuns:true`면 그 문단의 런 경계·글자 모양을 runs로 덧붙인다.</summary>
    private string ExecGetParagraphLines(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        // This is a direct cast, so a service of another type raises InvalidCastException here
        // rather than the NotSupportedException the other methods throw.
        HwpComService svc = (HwpComService)_hwpService;
        // Both values may be absent and are passed on as null.
        int? list = arguments?["list"]?.GetValue<int>(), paragraph = arguments?["paragraph"]?.GetValue<int>();
        var fit = RunOnSta(() => svc.MeasureParagraph(doc, list, paragraph), CellToolTimeoutMs);
        // A missing includeRuns counts the same as false, and only the measured layout is
        // returned.
        if (arguments?["includeRuns"]?.GetValue<bool>() != true) return JsonSerializer.Serialize(fit, _jsonOpts);
        // The runs read uses the list and paragraph that MeasureParagraph returned, not the raw
        // arguments, which may be null. Passing the same paragraph as start and end asks for
        // exactly one paragraph.
        var runs = RunOnSta(() => svc.ReadParagraphRuns(doc, fit.List, fit.Paragraph, fit.Paragraph), CellToolTimeoutMs);
        var node = JsonSerializer.SerializeToNode(fit, _jsonOpts)!.AsObject();
        // FirstOrDefault takes that paragraph's run list. An empty result gives null runs.
        node["runs"] = JsonSerializer.SerializeToNode(RunsJson(runs.FirstOrDefault()), _jsonOptsNoNulls);
        return node.ToJsonString(_jsonOpts);
    }

    /// <summary>런 배열(start/end/text/font/sizePt/color/bold/…). 꺼진 굵게·기울임·밑줄 등은 null로 둔다.</summary>
    internal static object? RunsJson(IReadOnlyList<StyledRun>? runs)
        => runs is null ? null : runs.Select(r => (object?)new
        {
            // Each run keeps its start and end offsets as StyledRun reports them. Each style flag
            // is true or null, never false.
            start = r.Start, end = r.End,
            text = r.Text, font = r.Font, sizePt = r.SizePt, color = r.Color,
            bold = r.Bold ? true : (bool?)null, italic = r.Italic ? true : (bool?)null,
            underline = r.Underline ? true : (bool?)null, strikeout = r.Strikeout ? true : (bool?)null,
            superscript = r.Superscript ? true : (bool?)null, subscript = r.Subscript ? true : (bool?)null,
        }).ToList();

    /// <summary>문단 목록 — list(본문 0)의 from..to 문단.
    /// page=쪽, displayPage=쪽에 적힌 번호(page와 다를 때만), startsPage=쪽의 첫 문단이면 true.
    /// style=문단 스타일(id/name), shape=문단 모양, look=대표 글자 모양(font/sizePt/bold/italic/color).
    /// 개체가 붙은 문단이면 번호와 개체 뒤 조각(HeadingParts)·controls를 싣고, runs:true면 구간별 글자 모양까지.</summary>
    private string ExecGetParagraphs(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        // Only the native COM service can read paragraphs. Any other implementation is refused
        // before any argument is read.
        if (svc is not HwpComService native) throw new NotSupportedException("문단 읽기를 지원하지 않는 COM 서비스입니다.");
        // A missing list or from throws ArgumentException. A non-integer value fails inside
        // GetValue.
        int list = arguments?["list"]?.GetValue<int>() ?? throw new ArgumentException("list를 주세요(본문 0).");
        int from = arguments?["from"]?.GetValue<int>() ?? throw new ArgumentException("from(첫 문단 번호)을 주세요.");
        // Without to, exactly one paragraph (from) is read.
        int to = arguments?["to"]?.GetValue<int>() ?? from;
        var rows = RunOnSta(() => native.ReadParagraphs(doc, list, from, to), FindReplaceTimeoutMs);
        // Runs are read only on request and only when rows came back. They span the first to the
        // last returned paragraph, not from..to.
        var runs = arguments?["runs"]?.GetValue<bool>() == true && rows.Count > 0
            ? RunOnSta(() => native.ReadParagraphRuns(doc, list, rows[0].Paragraph, rows[^1].Paragraph), FindReplaceTimeoutMs)
            : null;
        // When fewer rows than requested come back, warning names the first missing paragraph. For
        // example, from 3 to 7 with 3 rows gives "3 of 5", so the message points at list:6.
        return JsonSerializer.Serialize(new
        {
            count = rows.Count,
            paragraphs = rows.Select(p => (object?)new
            {
                // displayPage is null when it matches page, and startsPage is null unless true.
                // The runs entry is indexed by offset from the first row: rows 5..7 put paragraph
                // 6 at runs[1]. An index past the list gives null.
                list = p.List, paragraph = p.Paragraph, page = p.Page, displayPage = p.DisplayPage == p.Page ? null : p.DisplayPage, startsPage = p.StartsPage ? true : (bool?)null,
                style = p.Style is { } st ? new { id = st.Id, name = st.Name } : null,
                shape = ShapeValues(p.Shape),
                look = p.Look is { } lk ? new { font = lk.Font, sizePt = lk.SizePt, bold = lk.Bold ? true : (bool?)null, italic = lk.Italic ? true : (bool?)null, color = lk.Color } : null,
                text = p.Text, consonantBefore = HeadingParts(p.Text, p.Controls),
                controls = p.Controls?.Select(c => new { type = c.Type, at = c.At, number = c.Number, text = c.Text, clipped = c.Clipped }),
                runs = runs == null ? null : RunsJson(p.Paragraph - rows[0].Paragraph < runs.Count ? runs[p.Paragraph - rows[0].Paragraph] : null),
            }).ToList(),
            warning = rows.Count < to - from + 1 ? $"문단 {list}:{from + rows.Count}부터는 없습니다." : null,
        }, _jsonOpts);
    }

    /// <summary>개체 문자가 있는 문단에서 첫 개체 앞 텍스트의 번호(NumberLabel)와, 개체 문자마다 나눈 뒤쪽 조각을 이어 붙인 after.
    /// 개체가 없거나 번호가 없거나 뒤쪽 조각이 비면 null.</summary>
    internal static object? HeadingParts(string text, IReadOnlyList<ParagraphControl>? controls)
    {
        // Only "control" entries lying strictly inside the text count. A control at 0 leaves no
        // text for a number. Positions are deduplicated and sorted so the slices below run in
        // order.
        var starts = controls?.Where(c => c.Type == "control" && c.At > 0 && c.At < text.Length).Select(c => c.At).Distinct().Order().ToList();
        if (starts is not { Count: > 0 })
            return null;
        // Only the text before the first control is checked for a number label. No label means no
        // heading parts.
        var label = OutlineHeadings.NumberLabel(text[..starts[0]]);
        if (label is null) return null;
        var parts = new List<string>();
        // Each piece runs from one control position to the next, or to the end, and is trimmed.
        // For starts [5,12] in a 20-character text, the pieces are text[5..12] and text[12..20].
        for (int i = 0; i < starts.Count; i++) parts.Add(text[starts[i]..(i + 1 < starts.Count ? starts[i + 1] : text.Length)].Trim());
        // Empty pieces are dropped before joining with spaces, so an all-blank tail yields null
        // below.
        var after = string.Join(" ", parts.Where(s => s.Length > 0));
        return after.Length > 0 ? new { number = label, after } : null;
    }

    /// <summary>문서의 캡션 전부(kind/index/text/label/auto/title/side).</summary>
    private string ExecGetCaptions(HwpDocumentInfo doc)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native) throw new NotSupportedException("캡션 읽기를 지원하지 않는 COM 서비스입니다.");
        // Every caption row is returned as is, with its count.
        var rows = RunOnSta(() => native.GetCaptions(doc), FindReplaceTimeoutMs);
        return JsonSerializer.Serialize(new
        {
            count = rows.Count,
            captions = rows.Select(c => new { kind = c.Kind, index = c.Index, text = c.Text, label = c.Label, auto = c.AutoNumber, title = c.Title, side = c.Side }),
        }, _jsonOpts);
    }

    /// <summary>표(tableIndex) 또는 그림(pictureIndex) 하나의 캡션을 text로 바꾼다. keepNumber는 기본 true, expectedText는 그대로 넘긴다.
    /// 적용되면 되돌리기 기록(backup)을 함께 낸다.</summary>
    private string ExecSetCaption(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native) throw new NotSupportedException("캡션 바꾸기를 지원하지 않는 COM 서비스입니다.");
        int? table = arguments?["tableIndex"]?.GetValue<int>(), picture = arguments?["pictureIndex"]?.GetValue<int>();
        // Exactly one index is allowed. Giving both or neither throws.
        if ((table is null) == (picture is null)) throw new ArgumentException("tableIndex와 pictureIndex 중 하나를 주세요.");
        string text = arguments?["text"]?.GetValue<string>() ?? throw new ArgumentException("text(새 캡션 제목)를 주세요.");
        // keepNumber defaults to true when absent. expectedText is passed through unchanged and
        // may be null.
        var c = RunOnSta(() => native.SetCaption(doc, table is not null ? "table" : "picture", table ?? picture!.Value, text, keepNumber: arguments?["keepNumber"]?.GetValue<bool>() ?? true, expectedText: arguments?["expectedText"]?.GetValue<string>()), FindReplaceTimeoutMs);
        // A backup journal entry is written only for the "applied" status. Every other status
        // returns backup as null.
        var journal = c.Status == "applied" ? JournalBlock(doc, "set_caption", c.Undo) : null;
        return JsonSerializer.Serialize(new { status = c.Status, kind = c.Kind, index = c.Index, list = c.List, before = c.Before, after = c.After, backup = journal }, _jsonOpts);
    }

    /// <summary>문단 모양 읽기 — fields(align·indent·leftMargin·lineSpacing·spaceBefore·spaceAfter·pageBreakBefore·keepWithNext, 기본 align)마다
    /// 값별로 문단 위치를 묶어 낸다. detail:true면 문단별 행을 그대로 낸다.</summary>
    private string ExecGetParagraphShape(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        IHwpComService svc = _hwpService;
        if (svc is not HwpComService native) throw new NotSupportedException("문단 모양 읽기를 지원하지 않는 COM 서비스입니다.");
        var (scope, container) = ShapeScopeWithStyle(native, doc, arguments);
        // A missing or empty fields array falls back to align alone. Null entries become "" and
        // are rejected on the next line.
        List<string> fields = (arguments?["fields"] as JsonArray)?.Select(f => (string?)f ?? "").ToList() is { Count: > 0 } given ? given : ["align"];
        if (fields.FirstOrDefault(f => f is not ("align" or "indent" or "leftMargin" or "spaceAfter" or "lineSpacing" or "spaceBefore" or "pageBreakBefore" or "keepWithNext")) is { } unknown) throw new ArgumentException($"fields에 모르는 항목 '{unknown}'이(가) 있습니다. align·indent·leftMargin·lineSpacing·pageBreakBefore·keepWithNext·spaceBefore·spaceAfter만 됩니다.");
        var rows = RunOnSta(() => native.ReadParagraphShapes(doc, scope), FindReplaceTimeoutMs);
        // Only rows with status "read" take part in grouping. The "container" and "missing" rows
        // are reported separately below.
        var read = rows.Where(r => r.Status == "read").ToList();
        // detail:true면 문단별 행을 그대로 낸다.
        if (arguments?["detail"]?.GetValue<bool>() == true) return JsonSerializer.Serialize(new { container, items = rows.Select(ShapeRow) }, _jsonOpts);
        // For each requested field, the map goes from value key to paragraph labels, so paragraphs
        // sharing a value are listed together.
        var groups = new Dictionary<string, object>();
        foreach (var field in fields)
            groups[field] = read.GroupBy(x => ShapeFieldKey(x, field)).ToDictionary(g => g.Key, g => ShapeLabels(g.ToList(), read));
        // sharedStyle is the count of "container" rows, or null when zero. missing lists
        // "list:paragraph" positions, or null when none.
        return JsonSerializer.Serialize(new
        {
            container,
            read = read.Count, sharedStyle = rows.Count(x => x.Status == "container") is > 0 and var shared ? shared : (int?)null,
            missing = rows.Where(x => x.Status == "missing").Select(x => $"{x.List}:{x.Paragraph}").ToArray() is { Length: > 0 } miss ? miss : null,
            fields = groups,
        }, _jsonOpts);
    }

    /// <summary>읽은 문단 모양에서 한 항목의 값을 묶음 열쇠 문자열로.</summary>
    private static string ShapeFieldKey(ParagraphShapeChange x, string field)
    {
        // A row with no Before value gets the empty key, so all such rows fall into one group.
        var v = x.Before;
        // Numbers use the invariant culture so keys do not change with the locale: 1.5 stays
        // "1.5", not "1,5".
        if (v is null) return "";
        return field switch
        {
            "align" => v.Align ?? "",
            "indent" => v.IndentPt.ToString(CultureInfo.InvariantCulture),
            "leftMargin" => v.LeftMarginPt.ToString(CultureInfo.InvariantCulture),
            "lineSpacing" => v.LineSpacing?.ToString(CultureInfo.InvariantCulture) ?? "",
            "spaceBefore" => v.SpaceBeforePt.ToString(CultureInfo.InvariantCulture),
            "spaceAfter" => v.SpaceAfterPt.ToString(CultureInfo.InvariantCulture),
            "pageBreakBefore" => v.PageBreakBefore ? "true" : "false",
            "keepWithNext" => v.KeepWithNext ? "true" : "false",
            _ => "",
        };
    }

    /// <summary>
    /// Non-cell rows get one "list:paragraph" label each. Cell rows get one label for the whole
    /// cell when this group holds every read paragraph of that cell. Otherwise each paragraph gets
    /// a "/paragraph" suffix.
    /// </summary>
    private static List<string> ShapeLabels(List<ParagraphShapeChange> items, List<ParagraphShapeChange>? all = null)
    {
        // Without a separate full list, items itself is the reference, so every cell group counts
        // as whole.
        all ??= items;
        var labels = new List<string>();
        // Grouping by table, cell index, cell and list keeps paragraphs of different cells apart
        // even when their cell names match.
        foreach (var group in items.GroupBy(x => (x.TableIndex, x.CellIndex, x.Cell, x.List)))
        {
            if (group.Key.Cell is null) { labels.AddRange(group.Select(x => $"{x.List}:{x.Paragraph}")); continue; }
            var cell = $"표{group.Key.TableIndex} {group.Key.Cell}";
            // This counts across all read rows, not just this value group. For a cell with
            // paragraphs 0, 1 and 2 where only 0 and 2 share a value, the labels become ".../0"
            // and ".../2".
            int inCell = all.Count(x => x.TableIndex == group.Key.TableIndex && x.CellIndex == group.Key.CellIndex);
            if (group.Count() == inCell) labels.Add(cell);
            else labels.AddRange(group.Select(x => $"{cell}/{x.Paragraph}"));
        }
        return labels;
    }

    /// <summary>문단 하나의 모양값(before/after). container/missing이면 before가, applied/failed가 아니면 after가 null.</summary>
    private static object ShapeRow(ParagraphShapeChange x) => new
    {
        tableIndex = x.TableIndex, cellIndex = x.CellIndex, cell = x.Cell, list = x.List, paragraph = x.Paragraph, status = x.Status,
        before = x.Status is "container" or "missing" ? null : ShapeValues(x.Before),
        after = x.Status is "applied" or "failed" ? ShapeValues(x.After) : null,
        lineCount = x.LineCount, text = x.Text,
    };

    /// <summary>
    /// Flags that are off become null, and the other values are copied as they are.
    /// </summary>
    private static object? ShapeValues(ParagraphShapeValues? v) => v is null ? null : new
    {
        align = v.Align, indentPt = v.IndentPt, leftMarginPt = v.LeftMarginPt, lineSpacing = v.LineSpacing, pageBreakBefore = v.PageBreakBefore ? true : (bool?)null, keepWithNext = v.KeepWithNext ? true : (bool?)null, spaceBeforePt = v.SpaceBeforePt, spaceAfterPt = v.SpaceAfterPt,
    };

    /// <summary>쪽 그리기 — format은 png·svg·pdf(기본 svg). png는 한컴 렌더로, svg·pdf는 RenderPage로 만든다(page·표/셀·문단 위치·crop·dpi).
    /// pdf는 embed:true면 파일을 리소스로 싣고, 레이아웃 평가를 예약한다.</summary>
    private string ExecRenderPage(int id, HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native) throw new NotSupportedException("쪽 그리기를 지원하지 않는 COM 서비스입니다.");
        string format = arguments?["format"]?.GetValue<string>() ?? "svg";
        // PNG goes entirely to RenderHancomPng and its result is returned as is.
        if (format == "png") return RenderHancomPng(id, native, doc, arguments);
        // Any format other than svg or pdf is rejected here.
        if (format is not ("svg" or "pdf")) throw new ArgumentException("format은 png·svg·pdf 중 하나입니다.");
        // crop defaults to "page" and dpi to 96. The render waits up to 180000 ms, not one of the
        // named timeouts.
        var r = RunOnSta(() => native.RenderPage(doc, format, page: arguments?["page"]?.GetValue<int>(),
            table: arguments?["tableIndex"]?.GetValue<int>(), cell: arguments?["cellIndex"]?.GetValue<int>(),
            list: arguments?["list"]?.GetValue<int>(), paragraph: arguments?["paragraph"]?.GetValue<int>(),
            crop: arguments?["crop"]?.GetValue<string>() ?? "page", dpi: arguments?["dpi"]?.GetValue<int>() ?? 96), 180000);
        // For pdf the crop box is omitted. Otherwise each edge is rounded to one decimal, for
        // example 12.34 becomes 12.3.
        var text = System.Text.Json.JsonSerializer.Serialize(new
        {
            page = r.Page,
            pageCount = r.PageCount,
            format = r.Format,
            path = r.Path,
            crop = r.Format == "pdf" ? null : new { left = Math.Round(r.Left, 1), top = Math.Round(r.Top, 1), width = Math.Round(r.Width, 1), height = Math.Round(r.Height, 1) },
            viewboxMm = new { width = r.PaperWidthMm, height = r.PaperHeightMm },
            coordinateSpace = r.Format == "pdf" ? "Microsoft Print to PDF · 문서 용지 크기 · 물리적 쪽 추출" : "JalveRa 쪽 레이아웃(get_page_layout과 같은 좌표, mm)",
        }, _jsonOpts);
        // The first content item is always the JSON summary as text.
        var content = new List<object> { new { type = "text", text } };
        // SVG markup is added as a second text item. A PDF is attached only when embed is true, as
        // a base64 blob under its file URI.
        if (r.Format == "png")
            content.Add(new { type = "image", mimeType = "image/png", data = Convert.ToBase64String(File.ReadAllBytes(r.Path)) });
        else if (r.Format == "svg")
            content.Add(new { type = "text", text = r.Svg });
        else if (arguments?["embed"]?.GetValue<bool>() == true)
            // embed:true면 PDF를 base64 blob 리소스로 싣는다.
            content.Add(new { type = "resource", resource = new { uri = new Uri(r.Path).AbsoluteUri, mimeType = "application/pdf", blob = Convert.ToBase64String(File.ReadAllBytes(r.Path)) } });
        // Layout evaluation is queued for every PDF render, whether or not it was embedded.
        if (r.Format == "pdf")
            QueueLayoutEvaluation(native, doc, r);
        // The content list is wrapped in an RPC result with isError false.
        return RpcResult(id, new { content, isError = false });
    }
}
