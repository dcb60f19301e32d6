/*
 * Reads state from an open Hangul document over COM and exports its pages as PDF, PNG or SVG
 * files. IsModified and ReadParagraphTexts run their reads through OnDocumentKeepingCaret.
 * RenderPage checks its arguments and resolves the target page from a paragraph or a table and
 * cell. For a PDF it prints a saved HWPX copy through HiddenPdfConversion and checks the paper
 * size; for PNG or SVG it draws from the AuditLayout outline. PrintSheetImage first confirms,
 * under an input lock, that a caret position still falls on the requested page, then asks
 * RenderPage for a PDF and rasterizes it with Docnet and the WPF PNG encoder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        /// <summary>문서(또는 대표 창)의 저장 필요 여부. 모르면 null.</summary>
        public bool? IsModified(HwpDocumentInfo doc)
        {
            try
            {
                // Modified is cast to int, so any nonzero value counts as modified, not just 1.
                return OnDocumentKeepingCaret(doc, h => (int)((dynamic)h).XHwpDocuments.Active_XHwpDocument.Modified != 0);
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidOperationException)
            {
                // A COM failure, a member the dynamic binder cannot resolve, or an invalid
                // operation all become null, meaning the state is unknown.
                return null;
            }
        }
        /// <summary>
        /// Returns text keyed by paragraph index within one list. A bad index maps to null instead
        /// of failing the whole batch.
        /// </summary>
        public Dictionary<int, string?> ReadParagraphTexts(
            HwpDocumentInfo doc, int list, IEnumerable<int> paragraphs)
        {
            return OnDocumentKeepingCaret(doc, h =>
            {
                var result = new Dictionary<int, string?>();
                // Distinct reads each index once. The dictionary would hold only one entry per key
                // anyway.
                foreach (var paragraph in paragraphs.Distinct())
                {
                    // Negative indexes never reach ParagraphText and come back as null.
                    if (paragraph < 0)
                    {
                        result[paragraph] = null;
                        continue;
                    }
                    try
                    {
                        result[paragraph] = ParagraphText(
                            h, list, paragraph, out _, out _);
                    }
                    catch (ArgumentException)
                    {
                        result[paragraph] = null;
                    }
                }
                return result;
            });
        }

        /// <summary>위치(<paramref name="at"/>)가 지금도 그 쪽에 있는지 확인한 뒤 그 쪽을 PDF로 인쇄해
        /// PNG로 만든다. 만든 PNG의 경로를 돌려준다.</summary>
        public string PrintSheetImage(HwpDocumentInfo doc, int sheet, (int table, int cell, int text) at, int dpi = 300)
        {
            // Any mismatch here throws before rendering starts, so no image is made for a position
            // that has moved to another page.
            TraceCom($"CheckSheetImage(doc={doc.DocumentId}, p{sheet})", () =>
            {
                var hancom = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                // The input lock is held only while the position check runs and is released when
                // the lambda returns.
                using var hold = HancomInputLock.Hold(AppProcessId(hancom), "page-image-position");
                return OnActiveDocument(hancom, doc.DocumentId, () =>
                {
                    dynamic hwp = hancom.hwp.hwp;
                    // The caret is saved so the finally block can restore it, whether SetPos
                    // fails, the page differs, or the check passes.
                    hwp.GetPos(out int savedList, out int savedParagraph, out int savedChar);
                    try
                    {
                        if (!(bool)hwp.SetPos(at.table, at.cell, at.text))
                            throw new InvalidOperationException("쪽의 줄로 이동하지 못했습니다. 다시 읽어 주세요.");
                        // CurrentPage is treated as zero-based and compared with the one-based
                        // sheet; for example, CurrentPage 2 gives landed 3.
                        int landed = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
                        if (landed != sheet)
                            throw new InvalidOperationException($"그 줄이 지금은 {landed}쪽에 있습니다. 다시 읽어 주세요.");
                        return true;
                    }
                    finally { hwp.SetPos(savedList, savedParagraph, savedChar); }
                });
            });

            // Passing the sheet with no table or list sends RenderPage down its PDF path, so
            // result.Path names a PDF file.
            var result = RenderPage(doc, "pdf", sheet, null, null, null, null);
            var png = Path.ChangeExtension(result.Path, ".png");
            // PDF units are points at 72 per inch, so the scale is dpi/72. At 300 dpi the factor
            // is about 4.17, and a 595-point-wide page becomes about 2480 pixels wide.
            using var inputReader = DocLib.Instance.GetDocReader(result.Path, new PageDimensions(dpi / 72.0));
            // The exported PDF holds the single rendered page, so index 0 is read.
            using var page = inputReader.GetPageReader(0);
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            // Transparent pixels are flattened onto white, so the PNG has no see-through
            // background.
            var bgra = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
            // The stride is width * 4 because Bgra32 uses four bytes per pixel.
            var image = System.Windows.Media.Imaging.BitmapSource.Create(
                width, height, dpi, dpi, System.Windows.Media.PixelFormats.Bgra32, null, bgra, width * 4);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (var stream = File.Create(png))
                encoder.Save(stream);

            return png;

        }

        /// <summary>쪽, 또는 표·셀이 있는 그 쪽을 PDF·PNG·SVG로 내보낸다.</summary>
        public PageRenderResult RenderPage(
            HwpDocumentInfo doc, string format, int? page, int? table, int? cell,
            int? list, int? paragraph,
            string crop = "page", int dpi = 96,
            bool precise = false, Func<string, bool>? blackText = null)
        {
            if (!PageRender.Formats.Contains(format))
                throw new ArgumentException("format은 " + string.Join("·", PageRender.Formats) + " 중 하나입니다.");
            if (!PageRender.Crops.Contains(crop))
                throw new ArgumentException("crop은 " + string.Join("·", PageRender.Crops) + " 중 하나입니다.");
            // A PDF is always a whole printed page; crop areas exist only in the drawn formats.
            if (format == "pdf" && crop != "page")
                throw new ArgumentException("pdf는 한글이 쪽 전체를 인쇄합니다. crop은 png·svg에서만 됩니다.");
            if (crop != "page" && table == null)
                throw new ArgumentException("crop table·cell에는 tableIndex(와 cellIndex)를 주세요.");
            if (cell != null && table == null)
                throw new ArgumentException("cellIndex는 tableIndex와 함께 주세요.");
            // list and paragraph must be given together or not at all.
            if ((list == null) != (paragraph == null))
                throw new ArgumentException("list와 paragraph는 함께 주세요.");

            // The range is 48 to 200, so 300 becomes 200 and 20 becomes 48. This dpi is separate
            // from the dpi PrintSheetImage uses for its PNG.
            dpi = Math.Clamp(dpi, 48, 200);
            var dir = PageRender.OutputDirectory();

            // A paragraph sets the page only when no page was given; an explicit page always wins.
            if (page == null && list != null)
            {
                int l = list.Value;
                if (paragraph != null)
                {
                    var fit = MeasureParagraph(doc, l, paragraph.Value);
                    if (fit.Lines.Count < 1)
                        throw new ArgumentException($"문단 {l}:{paragraph}의 쪽을 찾지 못했습니다.");
                    // The page of the paragraph's first measured line is used, so a paragraph
                    // running over pages 3 and 4 maps to page 3.
                    page = fit.Lines[0].Page;
                }
            }

            if (format == "pdf")
            {
                // A table with no page skips this branch. That page is found from the layout
                // below, and the call then re-enters here with it.
                if (page != null || table == null)
                {
                    int target = page ?? 1;
                    // 열린 문서를 그대로 인쇄하지 않고, 복사해 그 복사본으로 인쇄한다.
                    return TraceCom($"RenderPagePdf(doc={doc.DocumentId}, p{target})", () =>
                    {
                        var hancom = FindHwpForDocument(doc.Key)
                            ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                        // Each call gets its own scratch folder, which the finally block deletes.
                        var scratch = Path.Combine(Path.GetTempPath(), "JalveRa", "render", Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(scratch);
                        try
                        {
                            var copy = Path.Combine(scratch, "source.hwpx");
                            var staged = Path.Combine(scratch, "document.pdf");
                            var pdf = Path.Combine(dir, PageRender.FileName(doc.FileName, target, crop, "pdf"));

                            var (pageTotal, claimed) = OnActiveDocument(hancom, doc.DocumentId, () =>
                            {
                                dynamic h = hancom.hwp.hwp;
                                int total = (int)h.PageCount;
                                if (target < 1 || target > total)
                                    throw new ArgumentException($"{target}쪽이 없습니다. 문서는 {total}쪽입니다.");
                                // Paper sizes in the HWPX snapshot are divided by 7200 per inch
                                // and multiplied by 25.4, so 59528 becomes about 210.0 mm.
                                // Distinct collapses sections that share a size.
                                var papers = ReadHwpxSnapshotFile(
                                    hancom, doc.DocumentId, "jalvera_page_pdf",
                                    saved =>
                                    {
                                        File.Copy(saved, copy);
                                        return HwpxLayoutModel.Read(saved).Pages
                                            .Select(p => (
                                                w: p.PaperWidth * 25.4 / 7200.0,
                                                h: p.PaperHeight * 25.4 / 7200.0))
                                            .Distinct()
                                            .ToList();
                                    },
                                    format: "HWPX",
                                    arguments: "lock:false");
                                return (total, papers);
                            });

                            // Only the copy is edited; the open document keeps its print setup and
                            // colors.
                            DocumentLayoutAudit.ResetPrintSetup(copy);
                            // The count of recolored items is reported back as BlackenedShapes.
                            int recolored = blackText == null ? 0 : PageImageTools.TextToBlack(copy, blackText);
                            if (DocumentLayoutAudit.DropMissingDocumentLink)
                                DocumentLayoutAudit.DropDocumentLink(copy);
                            // A null paper result throws rather than letting the export go ahead
                            // with an unknown paper size.
                            var paper = HiddenPdfConversion.Run(
                                copy, "HWPX", staged, "ms-print",
                                150, target, pageTotal)
                                ?? throw new InvalidOperationException("한컴에서 용지 크기를 받지 못했습니다.");
                            // Takes page 1 of the staged PDF into the output file and returns that
                            // page's size in millimetres.
                            var size = PdfPageExport.Extract(staged, 1, pdf, 1, paper);

                            // The printed size must match one document paper size within 0.2 mm on
                            // both sides. For example, 209.9 × 297.0 matches 210.0 × 297.0.
                            bool printIsPaper = claimed.Any(
                                p => Math.Abs(p.w - size.WidthMm) < 0.2 && Math.Abs(p.h - size.HeightMm) < 0.2);
                            if (!printIsPaper)
                            {
                                throw new InvalidOperationException(
                                    $"문서와 PDF 용지 크기가 다릅니다(PDF {size.WidthMm:0.##}×{size.HeightMm:0.##}mm). "
                                    + "프린터 기본 용지로 대체된 결과를 사용하지 않습니다.");
                            }
                            // A PDF covers the whole sheet, so its area runs from 0,0 to the paper
                            // width and height.
                            return new PageRenderResult(target, pageTotal, "pdf", pdf, 0, 0, size.WidthMm, size.HeightMm)
                            {
                                PaperWidthMm = size.WidthMm,
                                PaperHeightMm = size.HeightMm,
                                BlackenedShapes = recolored
                            };
                        }
                        finally
                        {
                            // A failed folder delete is ignored so it cannot hide the result or
                            // the original error.
                            try { Directory.Delete(scratch, recursive: true); }
                            catch (IOException) { }
                        }
                    });
                }
            }

            // The layout outline drives both the table page lookup and the PNG and SVG drawing.
            var outline = AuditLayout(doc, verify: false, precise: precise).Outline;
            if (outline.Count == 0) throw new InvalidOperationException("쪽 레이아웃을 읽지 못했습니다.");

            if (page == null && table != null)
            {
                int t = table.Value;
                // PageOf returns null when the table, or the cell within it, is not in the
                // outline.
                int? containing = PageRender.PageOf(outline, t, cell);
                if (containing == null)
                    throw new ArgumentException(
                        cell != null ? $"표 {t} 칸 {cell.Value}을(를) 쪽 레이아웃에서 찾지 못했습니다."
                                     : $"표 {t}을(를) 쪽 레이아웃에서 찾지 못했습니다.");
                page = containing.Value;
            }

            int number = page ?? 1;
            // The error reports the outline count as the document's page total.
            var item = outline.FirstOrDefault(x => x.Page == number)
                ?? throw new ArgumentException($"{number}쪽이 없습니다. 문서는 {outline.Count}쪽입니다.");

            // Reached only for a PDF request that named a table without a page. The call repeats
            // with the resolved page, crop "page" and default dpi.
            if (format == "pdf")
                return RenderPage(doc, "pdf", number, null, null, null, null, blackText: blackText);

            // Area gives the crop rectangle for the whole page, the table, or the cell.
            var (x0, y0, x1, y1) = PageRender.Area(item, crop, table, cell);
            var file = Path.Combine(dir, PageRender.FileName(doc.FileName, number, crop, format));

            if (format == "svg")
            {
                var svg = PageRender.Svg(item, (x0, y0, x1, y1));
                File.WriteAllText(file, svg);
                return new PageRenderResult(number, outline.Count, "svg", file, x0, y0, x1, y1)
                {
                    Svg = svg,
                    PaperWidthMm = item.Width,
                    PaperHeightMm = item.Height
                };
            }

            // The PNG is drawn from the outline at the clamped dpi, not printed by Hangul.
            PageRender.Png(item, (x0, y0, x1, y1), dpi, file);
            return new PageRenderResult(number, outline.Count, "png", file, x0, y0, x1, y1)
            {
                PaperWidthMm = item.Width,
                PaperHeightMm = item.Height
            };
        }
    }
}
