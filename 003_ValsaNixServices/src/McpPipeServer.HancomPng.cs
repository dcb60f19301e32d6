/*
 * Handles several tool calls against a Hancom Hwp document through the native COM service, running
 * each COM call on an STA thread via RunOnSta with a timeout. RenderHancomPng checks its
 * arguments, prints a copy of the document to PDF, and reads the page layout outline when it needs
 * one. It then picks a crop area in millimetres, can number the visible paragraphs, renders the
 * PNG, and returns a JSON summary along with the image. The review-color methods share the
 * ReviewColors map, keyed per document by ReviewKey, and WithReviewColor adds the stored color to
 * later tool arguments. The row, column and section tools parse arguments and hand the work to the
 * native service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using ValsaNix.Models;
using System.IO.Compression;

namespace ValsaNix.Services
{
    public sealed partial class McpPipeServer : IDisposable
    {
        /// <summary>
        /// 한글 인쇄본의 한 쪽을 그림(png)으로 그린다.
        /// </summary>
        /// <param name="id">되비치는 요청 번호.</param>
        /// <param name="native">문서를 그림으로 내받는 native Hwp 접속</param>
        /// <param name="doc">그릴 문서.</param>
        /// <param name="arguments">page·crop·cropMm·trim·textToBlack·overlay·dpi·saveTo·overwrite.</param>
        private string RenderHancomPng(int id, HwpComService native, HwpDocumentInfo doc, JsonNode arguments)
        {
            // All arguments are checked before any COM work starts, so bad input fails at once.
            string overlay = (string)arguments?["overlay"] ?? "none";
            if (overlay != "none" && overlay != "ids") throw new ArgumentException("overlay는 none·ids 중 하나입니다.");
            string crop = (string)arguments?["crop"] ?? "page";
            if (crop != "page" && crop != "table" && crop != "cell" && crop != "paragraph") throw new ArgumentException("png의 crop은 page·table·cell·paragraph 중 하나입니다.");
            // A missing dpi becomes 110, and any value is clamped to 48..200; for example, 300
            // becomes 200 and 20 becomes 48.
            int dpi = Math.Clamp((int?)arguments?["dpi"] ?? 110, 48, 200);
            // These stay null when absent and are passed through to RenderPage unchanged.
            int? page = (int?)arguments?["page"], tableIndex = (int?)arguments?["tableIndex"], cellIndex = (int?)arguments?["cellIndex"], list = (int?)arguments?["list"], paragraph = (int?)arguments?["paragraph"];
            (double x, double y, double width, double height)? cropMm = null;
            // cropMm is only read when it is a JSON array; any other type leaves it null.
            if (arguments?["cropMm"] is JsonArray box)
            {
                if (box.Count != 4) throw new ArgumentException("cropMm은 [x, y, 너비, 높이](mm, 쪽 왼쪽 위부터)입니다.");
                // Each element is cast to double, so a non-numeric element throws here.
                var c = box.Select(n => (double)n).ToArray();
                // Only width and height are checked, so x and y may be zero or negative.
                if (c[2] <= 0 || c[3] <= 0) throw new ArgumentException("cropMm의 너비·높이는 0보다 커야 합니다.");
                cropMm = (c[0], c[1], c[2], c[3]);
            }
            // A table or cell crop requires tableIndex, but cellIndex is not enforced at this
            // point.
            if ((crop == "table" || crop == "cell") && tableIndex == null) throw new ArgumentException("crop table·cell에는 tableIndex(와 cellIndex)를 주세요.");
            if (crop == "paragraph" && (list == null || paragraph == null))
                throw new ArgumentException("crop paragraph에는 list·paragraph(또는 ref)를 주세요.");
            string trim = (string)arguments?["trim"] ?? "none";
            if (trim != "none" && trim != "body" && trim != "ink") throw new ArgumentException("trim은 none·body·ink 중 하나입니다.");
            // Trim replaces the area with the body box, so it only works on a plain whole-page
            // request.
            if (trim != "none" && (cropMm != null || crop != "page")) throw new ArgumentException("trim은 쪽 전체에서 자릅니다. crop·cropMm와 함께 줄 수 없습니다.");
            // A null value or false means no blackening, true accepts every color, and an array
            // becomes a membership test on the set returned by BlackColorSet.
            Func<string, bool> blackText = arguments?["textToBlack"] switch
            {
                null => null,
                JsonValue v when v.TryGetValue<bool>(out bool all) => all ? _ => true : null,
                JsonArray list2 => BlackColorSet(list2).Contains,
                _ => throw new ArgumentException("textToBlack은 true(파랑 안내 글) 또는 [\"#RRGGBB\", …]입니다.")
            };
            string saveTo = (string)arguments?["saveTo"];
            if (saveTo != null)
            {
                // The path must be rooted and end in .png (case-insensitive); it is then
                // normalized so the existence checks see the resolved path.
                if (!Path.IsPathRooted(saveTo) || !saveTo.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("saveTo는 .png로 끝나는 절대 경로입니다.");
                saveTo = Path.GetFullPath(saveTo);
                // An existing file is only replaced when overwrite is exactly true.
                if (File.Exists(saveTo) && (bool?)arguments?["overwrite"] != true) throw new ArgumentException("파일이 이미 있습니다: " + saveTo + " — 덮어쓰려면 overwrite:true.");
                string saveDir = Path.GetDirectoryName(saveTo);
                if (saveDir != null && !Directory.Exists(saveDir)) throw new ArgumentException("폴더가 없습니다: " + saveDir);
            }
            // The outline is needed for overlay, the table, cell and paragraph crops, and trim;
            // whole-page and cropMm renders skip the second COM call to AuditLayout.
            bool needsOutline = overlay == "ids" || crop == "table" || crop == "cell" || crop == "paragraph" || trim != "none";
            var sw = Stopwatch.StartNew();
            // The print to PDF runs on the STA thread with a 180000 ms (3 minute) timeout; pdf
            // supplies the rendered page number, the file path and the paper size.
            var pdf = RunOnSta(() => native.RenderPage(doc, "pdf", page, tableIndex, cellIndex, list, paragraph, blackText: blackText), 180000);
            bool? formattingMarks = null; // 인쇄는 사본에서 하므로 화면의 조판 부호와 상관없다
            LayoutAuditReport layout = needsOutline ? RunOnSta(() => native.AuditLayout(doc), 180000) : null;
            // The outline is matched on pdf.Page, not on the page argument, and only entries
            // passing HasAnchors count.
            PageOutline outline = layout?.Outline.FirstOrDefault(p => p.Page == pdf.Page && HasAnchors(p));
            if (needsOutline && outline == null) throw new InvalidOperationException($"{pdf.Page}쪽의 쪽윤곽을 읽지 못했습니다. overlay·crop 없이 다시 부르세요.");
            // Without an outline there are no paragraph boxes, which leaves the overlay empty.
            var paragraphs = outline == null ? [] : HancomPageImage.Paragraphs(outline);
            // cropMm overrides crop. For a paragraph crop, the paragraph's box is widened by 3 mm
            // on each side of the body and by 8 mm above and below, with the top floored at 0. For
            // example, a body left of 20 and width of 170 with a paragraph at top 50 and height 10
            // gives (17, 42, 176, 26). A missing paragraph falls through to the default tuple,
            // whose Item3 is null, and throws.
            var area = cropMm ?? crop switch
            {
                "table" or "cell" => PageRender.Area(outline, crop, tableIndex, cellIndex),
                "paragraph" => paragraphs.FirstOrDefault(p => p.Item1 == list && p.Item2 == paragraph) is var hit && hit.Item3 != null && hit.Item6 > 0
                    ? (outline.BodyLeft - 3, Math.Max(0, hit.Item5 - 8), outline.BodyWidth + 6, hit.Item7 + 16)
                    : throw new ArgumentException($"문단 {list}:{paragraph}이(가) {pdf.Page}쪽 쪽윤곽에 없습니다."),
                _ => (0, 0, pdf.PaperWidthMm, pdf.PaperHeightMm)
            };
            // trim — 몸글 영역으로 자르고, ink면 그 안에서 실제로 인쇄되는 곳으로 더 줄인다.
            if (trim != "none")
            {
                // The body box comes from the outline, which needsOutline guaranteed for any trim.
                area = (outline.BodyLeft, outline.BodyTop, outline.BodyWidth, outline.BodyHeight);
                // InkBox scans at no less than 96 dpi (a dpi of 72 scans at 96); a null result
                // means the body prints nothing.
                if (trim == "ink")
                    area = PageImageTools.InkBox(pdf.Path, pdf.PaperWidthMm, Math.Max(dpi, 96), area, 1) is { } ink ? ink : throw new InvalidOperationException($"{pdf.Page}쪽 본문에 인쇄되는 것이 없습니다(빈 쪽). trim:body로 다시 부르세요.");
            }
            // marks goes into the JSON reply and legend is drawn onto the image; both stay empty
            // without an ids overlay.
            var marks = new List<object>();
            var legend = new List<HancomPageImage.Mark>();
            if (overlay == "ids" && outline != null)
            {
                // Only paragraphs whose box overlaps the final area get a number, so crops label
                // only what is visible.
                var shown = paragraphs.Where(p => Overlaps(p.Item4, p.Item5, p.Item6, p.Item7, area.x, area.y, area.x + area.width, area.y + area.height)).ToList();
                // The ref ids are keyed by (list, paragraph) for use in the marks below.
                var refIds = IssueRefs(doc, layout, shown.Select(p => (pdf.Page, p.Key, p.List, p.Paragraph)));
                // Layout items carrying a COM list and paragraph are grouped on that pair, and a
                // duplicated pair keeps the first item's text.
                var cellIds = layout.Items.Where(p => p.ComList is not null && p.ComParagraph is not null).GroupBy(p => (p.ComList!.Value, p.ComParagraph!.Value)).ToDictionary(g => g.Key, g => g.First().Text);
                int n = 0;
                foreach (var row in shown)
                {
                    // Labels run 1, 2, 3 in the order of shown and are formatted
                    // culture-independently, so they match the numbers drawn by the legend.
                    string label = (++n).ToString(CultureInfo.InvariantCulture);
                    legend.Add(new(label, row.Item4, row.Item5, row.Item6, row.Item7, row.Meta.InCell, row.Meta.MinX));
                    string cellText = cellIds.GetValueOrDefault((row.Item1, row.Item2)) ?? "";
                    // The preview keeps the first 30 characters plus an ellipsis, and the bbox is
                    // rounded to 0.1 mm.
                    marks.Add(new { id = label, refId = refIds.GetValueOrDefault((row.Item1, row.Item2)), list = row.Item1, paragraph = row.Item2, tableIndex = row.Meta.Table, cellIndex = row.Meta.Cell, pi = row.Meta.Lines, preview = cellText.Length > 30 ? cellText[..30] + "…" : cellText, bbox = new[] { Math.Round(row.Item4, 1), Math.Round(row.Item5, 1), Math.Round(row.Item6, 1), Math.Round(row.Item7, 1) } });
                }
            }
            // The name uses "page" whenever crop is page and cropMm is absent, which includes
            // trimmed renders; everything else uses "crop".
            string file = Path.Combine(PageRender.OutputDirectory(), PageRender.FileName(doc.FileName, pdf.Page, crop == "page" && cropMm == null ? "page" : "crop", "png"));
            // Render returns the pixel width and height of the written PNG.
            var (w, h) = HancomPageImage.Render(pdf.Path, pdf.PaperWidthMm, dpi, area, legend, file);
            // Overwriting is safe here because the existing-file rule was already enforced above.
            if (saveTo != null) File.Copy(file, saveTo, overwrite: true);
            // _jsonOptsNoNulls drops null fields, so marks, note, sizeMm, cropTrim and the like
            // only appear when they apply.
            string summary = JsonSerializer.Serialize(new {
                page = pdf.Page,
                pageCount = pdf.PageCount,
                format = "png",
                file,
                dpi,
                imageSize = new[] { w, h },
                sheetMm = new[] { Math.Round(area.x, 1), Math.Round(area.y, 1), Math.Round(area.width, 1), Math.Round(area.height, 1) },
                paperMm = new { width = pdf.PaperWidthMm, height = pdf.PaperHeightMm },
                method = "한글 인쇄(Microsoft Print to PDF)를 그림으로 — 저장하지 않은 편집까지 반영한 사본",
                live = true,
                formattingMarks,
                revision = Revision(doc),
                cropTrim = trim != "none" ? trim : null,
                blackenedText = blackText == null ? (int?)null : pdf.BlackenedShapes,
                saveTo = saveTo,
                sizeMm = trim != "none" ? new[] { Math.Round(area.width, 1), Math.Round(area.height, 1) } : null,
                note = saveTo != null ? "이 그림을 칸에 넣으려면 get_cell_lines {tableIndex, cellIndex}의 list로 insert_image {path: savedTo, list, paragraph: 0, fit:\"column\"} — 칸 폭에 맞춰 줄임" : null,
                overlay,
                marks = overlay == "ids" ? marks : null,
                legendNote = overlay == "ids" ? "그림의 번호 = legend.label. 고칠 때는 refId를 편집 도구의 ref에 넣으세요(지금 문서에서 다시 확인해 씀). 파란 상자 본문, 주황 상자 표 칸." : null,
                elapsedMs = sw.ElapsedMilliseconds
            }, _jsonOptsNoNulls);
            // The reply pairs the text summary with the PNG read back from disk as base64.
            var content = new List<object> { new { type = "text", text = summary }, new { type = "image", mimeType = "image/png", data = Convert.ToBase64String(File.ReadAllBytes(file)) } };
            return RpcResult(id, new { content, isError = false });
        }
        /// <summary>
        /// A document with a full path is keyed by that path; one without it is keyed by "doc:"
        /// plus its Key.
        /// </summary>
        private static string ReviewKey(HwpDocumentInfo doc) => !string.IsNullOrEmpty(doc.FullName) ? doc.FullName : $"doc:{doc.Key}";
        /// <summary>
        /// 이 문서의 검토 표시 색을 정한다. 색이 없거나 "", "off", "none"이면 끈다.
        /// </summary>
        private string ExecSetReviewColor(HwpDocumentInfo doc, JsonNode arguments)
        {
            string color = (string)arguments?["color"];
            // Turning the color off removes the entry and reports the color it held, if there was
            // one.
            if (color is null or "" or "off" or "none") return JsonSerializer.Serialize(new { reviewColor = (string)null, previous = ReviewColors.TryRemove(ReviewKey(doc), out var prev) ? prev : null }, _jsonOptsNoNulls);
            // This is called only as a check before storing; its result is unused.
            HwpComService.ParseColor(color);
            ReviewColors[ReviewKey(doc)] = color;
            return JsonSerializer.Serialize(new { reviewColor = color, boundDocument = doc.FileName, note = "이 문서에 쓰는 set_cell_text·set_paragraph_text·insert_after(color 없을 때)와 바꿀 글이 있는 find_replace(charShape.color 없을 때)가 이 색을 씁니다. 한 번만 다르게 쓰려면 그 호출에 color를 주세요. 끄기: set_review_color {color:\"off\"}." }, _jsonOptsNoNulls);
        }
        /// <summary>
        /// 이 문서의 검토 표시 색을 도구 인수에 넣는다. 인수에 색이 이미 있으면 그대로 둔다.
        /// </summary>
        private static JsonNode WithReviewColor(HwpDocumentInfo doc, string tool, JsonNode arguments)
        {
            // When no color is stored for the document, the arguments are returned untouched.
            if (!ReviewColors.TryGetValue(ReviewKey(doc), out string hex)) return arguments;
            if (ColorArgTools.Contains(tool))
            {
                // A color given explicitly in the call always wins over the stored one.
                if (arguments is JsonObject o0 && o0["color"] != null) return arguments;
                // The arguments are cloned so the caller's node is not changed; non-object
                // arguments are replaced by an object holding only the color.
                var o = (arguments as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                o["color"] = hex;
                return o;
            }
            // find_replace only gets the color when it actually replaces text, is not a dry run,
            // and has no charShape.color of its own.
            if (tool == "find_replace" && arguments is JsonObject obj && obj["replace"] != null && (bool?)obj["dryRun"] != true && obj["charShape"]?["color"] == null)
            {
                var o = (JsonObject)obj.DeepClone();
                // Any existing charShape settings are kept and only the color is added.
                var shape = o["charShape"] as JsonObject ?? new JsonObject();
                shape["color"] = hex;
                o["charShape"] = shape;
                return o;
            }
            return arguments;
        }
        /// <summary>
        /// 이 문서의 검토 표시 색. 정해 두지 않았으면 null.
        /// </summary>
        private static string ReviewColorOf(HwpDocumentInfo doc)
            => ReviewColors.TryGetValue(ReviewKey(doc), out var hex) ? hex : null;
        /// <summary>
        /// 표의 행 높이를 한 번에 맞춘다(set_row_heights).
        /// </summary>
        /// <param name="doc">대상 문서.</param>
        /// <param name="arguments">tableIndex·rows·mode·heightMm·fitPage·targetHeightMm.</param>
        private string ExecSetRowHeights(HwpDocumentInfo doc, JsonNode arguments)
        {
            // Only the native COM service supports this tool; any other service throws.
            if (_hwpService is not HwpComService native) throw new NotSupportedException("행 높이 맞추기를 지원하지 않는 COM 서비스입니다.");
            int table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("'tableIndex' argument is required");
            // A missing value, "data" or "" becomes null. A string such as "[1, 3,5]" becomes [1,
            // 3, 5], and a non-numeric piece makes int.Parse throw.
            List<int> rows = arguments?["rows"] switch
            {
                null => null,
                JsonValue v when v.TryGetValue<string>(out var s) && s is "data" or "" => null,
                JsonValue v when v.TryGetValue<string>(out string s) => [.. s.Trim().TrimStart('[').TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse)],
                JsonArray arr => [.. arr.Select(n => (int)n)],
                _ => throw new ArgumentException("rows는 행 번호 배열 또는 \"data\"입니다.")
            };
            // Without an explicit mode, a given heightMm selects "fixed"; otherwise the mode is
            // "equal".
            string mode = (string)arguments?["mode"] ?? ((double?)arguments?["heightMm"] != null ? "fixed" : "equal");
            double? height = (double?)arguments?["heightMm"];
            bool fitPage = (bool?)arguments?["fitPage"] == true;
            double? target = (double?)arguments?["targetHeightMm"];
            // The timeout is four times the cell tool timeout.
            return JsonSerializer.Serialize(RunOnSta(() => native.SetRowHeights(doc, table, rows, mode, height, fitPage, target), CellToolTimeoutMs * 4), _jsonOpts);
        }
        /// <summary>
        /// 표의 열 너비를 지정한 너비로 맞춘다(set_column_widths).
        /// </summary>
        /// <param name="doc">대상 문서</param>
        /// <param name="arguments">tableIndex·cols·mode·widthMm.</param>
        private string ExecSetColumnWidths(HwpDocumentInfo doc, JsonNode arguments)
        {
            if (_hwpService is not HwpComService native) throw new NotSupportedException("열 너비 맞추기를 지원하지 않는 COM 서비스입니다.");
            int table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("'tableIndex' argument is required");
            // cols is only read as an array; any other form becomes null.
            List<int> cols = (arguments?["cols"] as JsonArray)?.Select(n => (int)n).ToList();
            // The mode defaults the same way as for rows, keyed on widthMm.
            string mode = (string)arguments?["mode"] ?? ((double?)arguments?["widthMm"] != null ? "fixed" : "equal");
            double? width = (double?)arguments?["widthMm"];
            return JsonSerializer.Serialize(RunOnSta(() => native.SetColumnWidths(table, mode, cols, width, doc), CellToolTimeoutMs * 4), _jsonOpts);
        }
        /// <summary>
        /// 비동기 작업 번호(operationId)로 보관된 작업 상태를 읽는다.
        /// </summary>
        private string ReadSectionOperation(JsonNode args)
        {
            // The id is normalized to the "N" format (32 hex digits, no hyphens), so any GUID
            // format the caller sends matches the stored key.
            if (!Guid.TryParse((string)args?["operationId"] ?? throw new ArgumentException("operationId required"), out var id)) throw new ArgumentException("operationId must be a GUID");
            return !_sectionOperations.TryGetValue(id.ToString("N"), out var task) ? throw new ArgumentException("Unknown operationId") : JsonSerializer.Serialize(task, _jsonOpts);
        }
        /// <summary>
        /// 구역을 앞 구역에 합친다(merge_section). 기본은 dryRun.
        /// </summary>
        /// <param name="doc">대상 문서.</param>
        /// <param name="args">sectionIndex·expectedText·dryRun.</param>
        private string ExecMergeSection(HwpDocumentInfo doc, JsonNode args)
        {
            if (_hwpService is not HwpComService native) throw new NotSupportedException("merge_section은 한컴한글 COM 서비스에서만 됩니다.");
            int index = (int?)args?["sectionIndex"] ?? throw new ArgumentException("sectionIndex(앞 구역에 합칠 구역, 1부터)를 주세요.");
            // The merge is a dry run unless dryRun is given as false.
            bool dryRun = (bool?)args?["dryRun"] ?? true;
            // expectedText is passed through unchecked to MergeSection.
            var r = RunOnSta(() => native.MergeSection(doc, index, (string)args?["expectedText"], dryRun), FindReplaceTimeoutMs);
            // target is the preceding section, into which this one is merged; changedNote indexes
            // r.Before by SectionIndex.
            return JsonSerializer.Serialize(new {
                dryRun,
                applied = r.Applied,
                sectionIndex = r.SectionIndex,
                target = r.SectionIndex - 1,
                seams = r.Before,
                after = r.After,
                keeps = r.Keeps,
                drops = r.Drops,
                mergedPartNow = r.MergedPartNow,
                pages = new { before = r.PagesBefore, after = r.PagesAfter },
                paragraphs = new { before = r.ParagraphsBefore, after = r.ParagraphsAfter },
                note = r.Note,
                changedNote = dryRun ? $"구역 {r.SectionIndex}(문단 0:{r.Before[r.SectionIndex].FirstParagraph}~)이 구역 {r.SectionIndex - 1}의 쪽 설정(keeps)을 따르게 됩니다. 합치려면 dryRun:false." : "합친 뒤 표·쪽 배치는 get_page_layout·check_report_layout으로 확인하세요. 되돌리려면 한글에서 Ctrl+Z.",
            }, _jsonOptsNoNulls);
        }
    }
}
