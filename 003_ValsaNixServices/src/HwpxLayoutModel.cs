/*
 * Builds a layout model from an HWPX zip package or any other parts source. It reads print method
 * and zoom from settings.xml, metafile picture ids from the package manifest and a subList count
 * from the master pages, then requires header.xml. Section parts are processed in numeric order,
 * and each adds a page record, body paragraphs, body pictures and one table record per hp:tbl with
 * its cells and cell paragraphs. Body paragraph and table indexes run on across sections, and
 * tables use these indexes to point at anchors, parent cells and caption hosts. Heading numbering
 * is applied once, after the last section.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// Parses an HWPX package: per-paragraph geometry, font reference and
/// character size, page boxes/header/footer, CellSpan, cell Size and
/// CellMargin, table Pos/OutMargin, and paragraph indent/spacing plus
/// numbering anchors resolved from header.xml.
/// </summary>
public sealed partial class HwpxLayoutModel
{
    private const double SuperscriptScale = 0.76;

    /// <summary>
    /// Taken from the settings ConfigItem named PrintMethod, or 0 when that part, item or integer
    /// is missing.
    /// </summary>
    public int PrintMethod { get; private set; }
    /// <summary>
    /// Total of hp:subList descendants over every part whose name starts with Contents/masterpage;
    /// 0 when there are none.
    /// </summary>
    public int MasterPageLists { get; private set; }

    /// <summary>
    /// Moves a page number to the next one when the paragraph's last pageNumCtrl asks for an ODD or
    /// EVEN start and the parity disagrees. For example, 4 with ODD gives 5, and 3 with ODD stays
    /// 3. Any other value, or PageNumCtrlParity off, returns the number unchanged. A negative odd
    /// number has remainder -1, so it counts as even.
    /// </summary>
    private static int StartsOn(XElement p, int number)
    {
        var ctrl = p.Elements(Hp + "run").Elements(Hp + "ctrl")
            .Elements(Hp + "pageNumCtrl").LastOrDefault();
        if (PageNumCtrlParity && ctrl?.Attribute("pageStartsOn") is { } so
            && (so.Value == "ODD" || so.Value == "EVEN")
            && (number % 2 == 1) != (so.Value == "ODD"))
            return number + 1;
        return number;
    }

    /// <summary>Number of hp:tbl elements in the document.</summary>
    public int TableCount => Tables.Count;

    /// <summary>
    /// 1u &lt;&lt; 30 is 1,073,741,824.
    /// </summary>
    public const long LargeXmlCharacters = 1u << 30;

    /// <summary>
    /// The archive is disposed when this method returns, so every part must be read inside the
    /// inner Read call.
    /// </summary>
    public static HwpxLayoutModel Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return Read(new HwpxParts.Zip(zip));
    }

    public static HwpxLayoutModel Read(HwpxParts parts)
    {
        var model = new HwpxLayoutModel();

        // 인쇄 설정 (우측 대칭 페이지 미리보기 / 맞쪽 인쇄).
        if (parts.Open("settings.xml") is { } settings)
        {
            // Matches ConfigItem by local name only, so the settings namespace does not matter.
            var items = Load(settings).Descendants()
                .Where(e => e.Name.LocalName == "ConfigItem").ToList();
            // Reads the text of the first ConfigItem whose name attribute equals n, returning d
            // when there is no such item or the text is not an integer.
            int Int(string n, int d)
            {
                var s = items.FirstOrDefault(e => (string?)e.Attribute("name") == n)?.Value;
                return int.TryParse(s, out var v) ? v : d;
            }
            model.PrintMethod = Int("PrintMethod", 0);
            // For example, ZoomX 150 gives 1.5, and a missing item gives 1.0.
            model.PrintZoom = Int("ZoomX", 100) / 100.0;
        }

        // 그리기 개체의 미디어 원본이 WMF/EMF 것인 그림을 찾는다.
        if (parts.Open("Contents/content.hpf") is { } content)
            foreach (var item in Load(content).Descendants()
                 .Where(e => e.Name.LocalName == "item"))
            {
                // Ids of manifest items with either spelling of the WMF or EMF media type go into
                // Metafiles; such items with no id are skipped.
                var mt = (string?)item.Attribute("media-type");
                if (mt is "image/wmf" or "image/x-wmf" or "image/emf" or "image/x-emf"
                    && (string?)item.Attribute("id") is { } id)
                    model.Metafiles.Add(id);
            }

        // Each listed name is opened with the null-forgiving operator, so Open must return a part
        // for every name in Names.
        foreach (var n in parts.Names.Where(n => n.StartsWith("Contents/masterpage")))
            model.MasterPageLists += Load(parts.Open(n)!).Descendants(Hp + "subList").Count();

        // Header is the only required part; without it the read stops with InvalidDataException.
        var header = Load(parts.Open("Contents/header.xml") ?? throw new InvalidDataException("Missing HWPX header"));
        model.ReadHeader(header);

        // Keyed by the section's position in the sorted list, not by the number in its file name.
        var sectionOutlines = new Dictionary<int, int>();
        // Keeps only Contents/sectionN.xml and sorts by N as an integer, so section10 comes after
        // section2, not before it as a string sort would put it.
        var sections = parts.Names
            .Select(n => (Name: n, Match: Regex.Match(n, @"(\d+)\.xml$")))
            .Where(x => Regex.IsMatch(x.Name, @"^Contents/section\d+\.xml$"))
            .OrderBy(x => int.Parse(x.Match.Groups[1].Value)).ToList();
        // section is the zero-based position, so files section0 and section2 become sections 0 and
        // 1.
        for (int section = 0; section < sections.Count; section++)
        {
            var p = Load(parts.Open(sections[section].Name)!).Root!;
            // Runs before the order map is built, so any change it makes to the tree is reflected
            // in that map.
            if (HiddenTrackChanges) model.HideTrackChanges(p);
            // Maps every hp:p in this section, nested ones included, to its document-order
            // position; it is replaced for each section.
            model._docOrder = p.Descendants(Hp + "p").Select((e, i) => (e, i))
                .ToDictionary(x => x.e, x => x.i);
            // A page record is added only for sections with a pagePr, so Pages can be shorter than
            // the section list. NoteSpacing is (aboveLine + belowLine, betweenNotes), or (0, 0)
            // when noteSpacing is absent.
            if (p.Descendants(Hp + "pagePr").FirstOrDefault() is { } pageSize)
                model.Pages.Add(Page(section, pageSize) with
                {
                    HasFooter = p.Descendants(Hp + "footer").Any(),
                    NoteSpacing = p.Descendants(Hp + "footNotePr").Elements(Hp + "noteSpacing")
                        .FirstOrDefault() is { } ns
                        ? (Attr(ns, "aboveLine") + Attr(ns, "belowLine"), Attr(ns, "betweenNotes"))
                        : (0, 0),
                    StartPageNumber = Attr(p.Descendants(Hp + "startNum").FirstOrDefault(), "page"),
                    ColumnSpacing = Attr(p.Descendants(Hp + "secPr").FirstOrDefault(), "spaceColumns"),
                    LineGrid = Attr(p.Descendants(Hp + "grid").FirstOrDefault(), "lineGrid"),
                });
            // An outline id is recorded only when outlineShapeIDRef parses as an integer.
            if (p.Descendants(Hp + "secPr").FirstOrDefault() is { } secPr
                && int.TryParse((string?)secPr.Attribute("outlineShapeIDRef"), out var s))
                sectionOutlines[section] = s;

            // paragraphOffset counts body paragraphs from earlier sections; cell paragraphs carry
            // no BodyIndex, so they are excluded. cellParagraphIndex here counts this section's
            // top-level paragraphs.
            int paragraphOffset = model.Paragraphs.Count(pp => pp.BodyIndex != null), cellParagraphIndex = 0;
            var docParagraphIndex = new Dictionary<XElement, int>();
            foreach (var paragraph in p.Elements(Hp + "p"))
            {
                // With 12 body paragraphs before this section, its third paragraph gets 12 + 2 =
                // 14, both here and as BodyIndex, because the post-increment is undone by the - 1.
                docParagraphIndex[paragraph] = paragraphOffset + cellParagraphIndex;
                model.Paragraphs.Add(model.Paragraph(section, null, null, null, null, cellParagraphIndex++, paragraph) with
                {
                    BodyIndex = paragraphOffset + cellParagraphIndex - 1,
                });
            }
            // Picture groups are keyed by section-local paragraph number and stored under the
            // global body index by adding the offset.
            foreach (var g in model.Pictures(p, section).GroupBy(p => p.Paragraph))
                model.BodyPictures[paragraphOffset + g.Key] = g.ToList();
            // Maps each kept cell element to its table index (Above) and cell index (Below), so
            // nested tables can name their parent table and cell.
            var tableParagraphs = new Dictionary<XElement, (int Above, int Below)>();
            // Descendants yields a host table before anything inside its caption, so the host's
            // index is already here when a caption table looks it up.
            var tableIndexes = new Dictionary<XElement, int>();
            // Nested tables are visited too, in document order, each taking the next global index
            // from Tables.Count.
            foreach (var table in p.Descendants(Hp + "tbl"))
            {
                int tableIndex = model.Tables.Count;
                tableIndexes[table] = tableIndex;
                // table-level 기본 안쪽 여백; 셀마다 hasMargin="1" 이면 셀 자체 값
                var defaultMargin = table.Element(Hp + "inMargin");
                var cellElements = new List<HwpxCell>();
                int cellIndex = 0;
                var covered = CoveredCells(table);
                foreach (var cell in table.Elements(Hp + "tr").Elements(Hp + "tc"))
                {
                    // Covered cells get no HwpxCell and no paragraphs, and they do not advance
                    // cellIndex, so cell indexes count kept cells only.
                    if (covered.Contains(cell)) continue;
                    tableParagraphs[cell] = (tableIndex, cellIndex);
                    var address = cell.Element(Hp + "cellAddr");
                    var span = cell.Element(Hp + "cellSpan");
                    var size = cell.Element(Hp + "cellSz");
                    // A cell's own cellMargin applies only when hasMargin is "1"; otherwise the
                    // table inMargin is used, with 510 and 141 passed as fallbacks.
                    var margin = (string?)cell.Attribute("hasMargin") == "1"
                        ? cell.Element(Hp + "cellMargin") : defaultMargin;
                    int row = Attr(address, "rowAddr"), column = Attr(address, "colAddr");
                    cellElements.Add(new HwpxCell(cellIndex,
                        row, column,
                        Attr(span, "rowSpan", 1), Attr(span, "colSpan", 1),
                        Attr(size, "width"), Attr(size, "height"),
                        Attr(margin, "left", 510), Attr(margin, "right", 510),
                        Attr(margin, "top", 141), Attr(margin, "bottom", 141))
                    {
                        // 셀 세로 정렬: TOP / CENTER / BOTTOM
                        VertAlign = (string?)cell.Element(Hp + "subList")?.Attribute("vertAlign") ?? "TOP",
                        // 셀 글자 방향: HORIZONTAL(기본) / VERTICAL*(세로 쓰기)
                        TextDirection = (string?)cell.Element(Hp + "subList")?.Attribute("textDirection") ?? "HORIZONTAL",
                        LineWrap = (string?)cell.Element(Hp + "subList")?.Attribute("lineWrap") ?? "BREAK",
                        BorderFill = Attr(cell, "borderFillIDRef"),
                        Header = (string?)cell.Attribute("header") == "1",
                        ObjectBottom = ObjectBottom(cell.Element(Hp + "subList"), true, false),
                        ObjectAbove = ObjectAbove(cell.Element(Hp + "subList")),
                        ObjectRise = CellRiseTakesRoom ? ObjectRise(cell.Element(Hp + "subList"), Attr(size, "width")) : 0,
                        Pictures = model.Pictures(cell.Element(Hp + "subList"), section),
                    });
                    // Cell paragraphs are numbered from 0 within each cell and carry table, cell,
                    // row and column instead of a BodyIndex.
                    int paragraphInCell = 0;
                    foreach (var paragraph in cell.Element(Hp + "subList")?.Elements(Hp + "p") ?? [])
                        model.Paragraphs.Add(model.Paragraph(section, tableIndex, cellIndex, row, column, paragraphInCell++, paragraph));
                    cellIndex++;
                }
                // For a nested table the nearest paragraph lies inside the parent cell and is not
                // in docParagraphIndex, so the anchor paragraph index becomes null.
                var above = table.Ancestors(Hp + "p").FirstOrDefault();
                // Nearest enclosing cell reached before any drawText; it is null for body-level
                // tables, which then have no parent table or cell.
                var topLevel = table.Ancestors().TakeWhile(e => e.Name != Hp + "drawText").FirstOrDefault(e => e.Name == Hp + "tc");
                var position = table.Element(Hp + "pos");
                var tableSize = table.Element(Hp + "sz");
                var tableLayout = new HwpxTable(tableIndex, section,
                    above is not null && docParagraphIndex.TryGetValue(above, out var anchorParagraph) ? anchorParagraph : (int?)null,
                    topLevel is not null && tableParagraphs.TryGetValue(topLevel, out var anchorParent) ? anchorParent.Above : (int?)null,
                    topLevel is not null && tableParagraphs.TryGetValue(topLevel, out var anchorParent2) ? anchorParent2.Below : (int?)null,
                    Attr(tableSize, "width"), Attr(tableSize, "height"),
                    (string?)position?.Attribute("treatAsChar") == "1",
                    Attr(position, "horzOffset"), Attr(position, "vertOffset"),
                    Attr(table, "rowCnt"), Attr(table, "colCnt"), cellElements)
                {   // 여러쪽에 걸치는 표 첫머리 줄 반복 / 쪽 나눔
                    RepeatHeader = (string?)table.Attribute("repeatHeader") == "1",
                };
                tableLayout.SizeProtected = (string?)tableSize?.Attribute("protect") == "1";
                // Missing attributes fall back to CELL, PARA, TOP, COLUMN, LEFT and
                // TOP_AND_BOTTOM, and flowWithText counts as on unless it is exactly "0".
                tableLayout.PageBreak = (string?)table.Attribute("pageBreak") ?? "CELL";
                tableLayout.CellSpacing = Attr(table, "cellSpacing");
                tableLayout.NoAdjust = (string?)table.Attribute("noAdjust") == "1";
                tableLayout.VertRelTo = (string?)position?.Attribute("vertRelTo") ?? "PARA";
                tableLayout.VertAlign = (string?)position?.Attribute("vertAlign") ?? "TOP";
                tableLayout.HorzRelTo = (string?)position?.Attribute("horzRelTo") ?? "COLUMN";
                tableLayout.HorzAlign = (string?)position?.Attribute("horzAlign") ?? "LEFT";
                tableLayout.FlowWithText = (string?)position?.Attribute("flowWithText") != "0";
                tableLayout.AllowOverlap = (string?)position?.Attribute("allowOverlap") == "1";
                tableLayout.Wrap = (string?)table.Attribute("textWrap") ?? "TOP_AND_BOTTOM";
                var drawTextAnchor = DrawTextAnchorHostParagraph ? DrawTextHostParagraph(table) : null;
                // Counts the preceding sibling paragraphs of the draw-text host paragraph when one
                // is found, else of the enclosing paragraph, else 0.
                tableLayout.AnchorParagraph = drawTextAnchor is not null
                    ? drawTextAnchor.ElementsBeforeSelf(Hp + "p").Count()
                    : above is not null ? above.ElementsBeforeSelf(Hp + "p").Count() : 0;
                tableLayout.OutMarginTop = Attr(table.Element(Hp + "outMargin"), "top");
                tableLayout.OutMarginLeft = Attr(table.Element(Hp + "outMargin"), "left");
                tableLayout.OutMarginRight = Attr(table.Element(Hp + "outMargin"), "right");
                tableLayout.OutMarginBottom = Attr(table.Element(Hp + "outMargin"), "bottom");
                // Nearest drawText before any cell; its parent is the object that carries the text
                // box.
                var window = table.Ancestors().TakeWhile(e => e.Name != Hp + "tc").FirstOrDefault(e => e.Name == Hp + "drawText");
                if (window?.Parent is { } host && host.Ancestors(Hp + "p").FirstOrDefault() is { } hostParagraph)
                {
                    int pos = ControlPositionOf(hostParagraph, host);   // 문단 안 인라인 개체
                    // Uses the host's control position in its paragraph; when that is negative and
                    // group lookup is enabled, uses the position of the group around the host;
                    // otherwise -1.
                    tableLayout.DrawTextHost = pos >= 0 ? pos
                        : DrawTextInGroup && GroupOf(host) is { } ghost
                          ? ControlPositionOf(hostParagraph, ghost) : -1;
                }
                else tableLayout.DrawTextHost = -1;
                // Set only when the host is not a direct control but sits in a group.
                // BoxDrawnInGroup's X is preferred, rounded. Otherwise the offset x values are
                // summed for each element up to the paragraph whose parent is an hp:container. For
                // example, 1000 inside a container placed at 500 gives 1500, plus a scale shift
                // when GroupDepthScaled holds.
                tableLayout.DrawTextGroupX = DrawTextInGroup && window?.Parent is { } groupHost
                    && groupHost.Ancestors(Hp + "p").FirstOrDefault() is { } groupParagraph
                    && ControlPositionOf(groupParagraph, groupHost) < 0 && GroupOf(groupHost) is not null
                    ? BoxDrawnInGroup(groupHost) is { } boxX
                        ? (int)Math.Round(boxX.Item1)
                        : groupHost.AncestorsAndSelf().TakeWhile(e => e.Name != Hp + "p")
                            .Where(e => e.Parent?.Name == Hp + "container")
                            .Sum(e => Attr(e.Element(Hp + "offset"), "x"))
                          + (GroupDepthScaled(groupHost) ? ScaleShift(groupHost, "e3") : 0)
                    : 0;
                // Same as the X case, using the box's Y, offset y and the "e6" scale shift.
                tableLayout.DrawTextGroupY = DrawTextInGroup && window?.Parent is { } groupHostY
                    && groupHostY.Ancestors(Hp + "p").FirstOrDefault() is { } groupParagraphY
                    && ControlPositionOf(groupParagraphY, groupHostY) < 0 && GroupOf(groupHostY) is not null
                    ? BoxDrawnInGroup(groupHostY) is { } boxY
                        ? (int)Math.Round(boxY.Item2)
                        : groupHostY.AncestorsAndSelf().TakeWhile(e => e.Name != Hp + "p")
                            .Where(e => e.Parent?.Name == Hp + "container")
                            .Sum(e => Attr(e.Element(Hp + "offset"), "y"))
                          + (GroupDepthScaled(groupHostY) ? ScaleShift(groupHostY, "e6") : 0)
                    : 0;
                // True under exactly the conditions that let the two group offsets above take
                // their non-zero branch.
                tableLayout.DrawTextInGroupBox = DrawTextInGroup && window?.Parent is { } boxHost
                    && boxHost.Ancestors(Hp + "p").FirstOrDefault() is { } boxParagraph
                    && ControlPositionOf(boxParagraph, boxHost) < 0 && GroupOf(boxHost) is not null;
                tableLayout.BoxInGroupBox = BoxInGroupBoxOf(table);
                tableLayout.DrawTextMarginTop = Attr(table.Ancestors().TakeWhile(e => e.Name != Hp + "tc").FirstOrDefault(e => e.Name == Hp + "drawText")?.Element(Hp + "textMargin"), "top");
                tableLayout.DrawTextLineDown = DrawTextLineAndAlign ? DrawTextLineDownOf(table, false) : 0;
                tableLayout.DrawTextFloatDown = DrawTextLineAndAlign ? DrawTextLineDownOf(table, true) : 0;
                tableLayout.DrawTextAlignX = DrawTextParagraphAlign ? DrawTextAlignOf(model, table) : 0;
                // True when the drawText's parent object has treatAsChar set to "1".
                tableLayout.DrawTextBoxInline = (string?)table.Ancestors().TakeWhile(e => e.Name != Hp + "tc").FirstOrDefault(e => e.Name == Hp + "drawText")?.Parent?.Element(Hp + "pos")?.Attribute("treatAsChar") == "1";
                tableLayout.DrawTextMarginLeft = Attr(table.Ancestors().TakeWhile(e => e.Name != Hp + "tc").FirstOrDefault(e => e.Name == Hp + "drawText")?.Element(Hp + "textMargin"), "left");
                tableLayout.Caption = model.Caption(table.Element(Hp + "caption"), section);
                // -1 when the table has no enclosing paragraph.
                tableLayout.ControlPosition = above is not null ? ControlPositionOf(above, table) : -1;
                // When the nearest caption above the table, before any cell, belongs to another
                // table, this holds that table's index; otherwise null.
                tableLayout.CaptionHost = table.Ancestors().TakeWhile(e => e.Name != Hp + "tc").FirstOrDefault(e => e.Name == Hp + "caption")?.Parent is { } captionTable && tableIndexes.TryGetValue(captionTable, out int hostTable) ? hostTable : (int?)null;
                // For a paragraph directly in a caption list, the number of paragraphs before it;
                // otherwise 0.
                tableLayout.CaptionLine = above is not null && above.Parent?.Parent?.Name == Hp + "caption"
                    ? above.ElementsBeforeSelf(Hp + "p").Count() : 0;
                // Added last, so Tables.Count at the next iteration is the next table's index.
                model.Tables.Add(tableLayout);
            }
        }

        // Runs once, after every section, with numbering and bullet definitions from the header
        // and the per-section outline ids gathered above.
        HwpxHeadings.Apply(model, model._headings, HwpxHeadings.Numberings(header), HwpxHeadings.Bullets(header), sectionOutlines);

        return model;
    }
}
