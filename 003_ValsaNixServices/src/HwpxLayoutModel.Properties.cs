/*
 * Holds the layout state of an HWPX document: page and paragraph lists, tables, pictures, and
 * lookup tables keyed by integer ids for character shapes, paragraph properties and border fills.
 * Alongside that state are many static switches and a few static helpers that read attributes from
 * the hp and hh XML namespaces, falling back to defaults when an element or value is missing or
 * does not parse. The switches are static with public setters, so every instance in the process
 * sees the same values. The helpers keep no state. The text-box helper combines line-segment
 * positions with margins and alignment to find where the text starts, and the matrix helper maps a
 * point through six matrix entries.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>Page metrics and paragraph geometry of an HWPX file, read from its XML.</summary>
public sealed partial class HwpxLayoutModel
{
    /// <summary>
    /// Each collection is created once and exposed get-only, so callers can change its contents but
    /// cannot replace the collection itself.
    /// </summary>
    public List<HwpxPage> Pages { get; } = new();

    /// <summary>The print zoom of the document.</summary>
    public double PrintZoom { get; private set; } = 1;

    /// <summary>The body pictures, by paragraph.</summary>
    public Dictionary<int, IReadOnlyList<HwpxPicture>> BodyPictures { get; } = new();

    /// <summary>Every paragraph of the body, in document order.</summary>
    public List<HwpxLayoutParagraph> Paragraphs { get; } = new();

    /// <summary>The character shapes (<c>charPr</c>, <c>header.xml</c>), by character shape id.</summary>
    public Dictionary<int, HwpxCharShape> CharShapes { get; } = new();

    /// <summary>The paragraph indents, by paragraph property id.</summary>
    public Dictionary<int, int> Indents { get; } = new();

    /// <summary>The left/right paragraph margins, by paragraph property id.</summary>
    public Dictionary<int, (int Left, int Right)> ParagraphMargins { get; } = new();

    /// <summary>The space before a paragraph, by paragraph property id.</summary>
    public Dictionary<int, int> SpaceBefore { get; } = new();

    /// <summary>The space after a paragraph, by paragraph property id.</summary>
    public Dictionary<int, int> SpaceAfter { get; } = new();

    /// <summary>The paragraph properties which snap to the line grid.</summary>
    public HashSet<int> SnapToGrid { get; } = new();

    /// <summary>The paragraph condense percentages.</summary>
    public Dictionary<int, int> Condense { get; } = new();

    /// <summary>The paragraph text alignments.</summary>
    public Dictionary<int, string> Aligns { get; } = new();

    /// <summary>The paragraph line spacings: the spacing type and value.</summary>
    public Dictionary<int, (string Type, int Value)> LineSpacings { get; } = new();

    /// <summary>The vertical alignments of the lines.</summary>
    public Dictionary<int, string> VerticalAligns { get; } = new();

    /// <summary>The paragraph properties whose Hangul breaks between characters.</summary>
    public HashSet<int> HangulByCharacter { get; } = new();

    /// <summary>The header border fills (<c>hh:borderFills</c>), by id.</summary>
    public Dictionary<int, HwpxBorder> Borders { get; } = new();

    /// <summary>The body tables.</summary>
    public List<HwpxTable> Tables { get; } = new();

    /// <summary>The <c>Contents/</c> part names the model read.</summary>
    public HashSet<string> Metafiles { get; } = new();

    private readonly HashSet<int> _hiddenDeletes = new();

    /// <summary>
    /// Like every public static switch here, this value is shared by all instances and can be set
    /// by any caller. Changing it between layouts affects every later layout in the process.
    /// </summary>
    public static bool HiddenTrackJoins { get; set; } = true;

    /// <summary>
    /// These names carry no namespace, so they are distinct from any hp- or hh-qualified element or
    /// attribute name.
    /// </summary>
    private static readonly XName HiddenMark = "melnotorHidden";
    private static readonly XName MergedEnd = "melnotorMergedEnd";
    public static bool HiddenTrackChanges { get; set; } = true;

    public static bool TrackMarksZero { get; set; } = true;

    /// <summary>The heading paragraphs: id → (type, level, numbering id).</summary>
    private readonly Dictionary<int, (string Type, int Level, int NumberingId)> _headings = new();

    /// <summary>The paragraphs of every object of the body.</summary>
    internal List<List<HwpxLayoutParagraph>> EmbeddedParagraphs { get; } = new();

    public static bool NoteHeightStacked { get; set; } = true;
    /// <summary>
    /// XElement does not override equality, so keys compare by reference: two elements with
    /// identical content are separate entries.
    /// </summary>
    private Dictionary<XElement, int> _docOrder = new();

    public static bool StackAcrossParaLeft { get; set; } = true;

    public static bool CellStartBelowFloating { get; set; } = true;

    /// <summary>
    /// This switch and EmptyPictureIgnored are the only boolean switches that default to false. All
    /// the others start as true.
    /// </summary>
    public static bool InlineSquareNoSideMargin { get; set; } = false;

    public static bool PicturesParseLazily { get; set; } = true;

    public static bool EmptyPictureIgnored { get; set; } = false;

    public static bool CellObjectsStayInCell { get; set; } = true;

    public static bool CellObjectsStackAcross { get; set; } = true;

    public static bool CellDiagonals { get; set; } = true;
    public static bool CellRiseTakesRoom { get; set; } = true;

    public static bool NewPageNumberInTable { get; set; } = true;
    public static bool PageNumCtrlParity { get; set; } = true;

    public static bool ObjectHeightWithCaption { get; set; } = true;

    /// <summary>The tab positions.</summary>
    public static int TabPositions { get; set; } = 8;

    public static bool AutoNumberWidth { get; set; } = true;

    public static bool RelativeSizeAbs { get; set; } = true;

    public static bool DrawTextInGroup { get; set; } = true;

    /// <summary>The local names of the body objects.</summary>
    private static readonly HashSet<string> Objects =
        new() { "pic", "rect", "ellipse", "arc", "polygon", "curve", "line", "connectLine", "container", "tbl", "equation", "textart", "ole" };
    public static bool RunMarkpenZero { get; set; } = true;

    public static bool DrawTextLineAndAlign { get; set; } = true;

    public static bool DrawTextParagraphAlign { get; set; } = true;

    public static bool DrawTextFirstIndent { get; set; } = true;

    public static bool DrawTextFloatExtent { get; set; } = true;

    public static bool DrawTextBoxMatrix { get; set; } = true;

    /// <summary>
    /// Element lookups in the helpers below are qualified with these namespaces, while attributes
    /// are read by their bare names.
    /// </summary>
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    public static bool PictureLineWidthSwap { get; set; } = true;

    public static bool EmptyComposeRoom { get; set; } = true;

    public static bool FormControlsAsObjects { get; set; } = true;

    public static bool ShapeGroupsApart { get; set; } = true;

    /// <summary>The font slots of a character shape, by language.</summary>
    public static readonly string[] LangSlots =
        { "hangul", "latin", "hanja", "japanese", "other", "symbol", "user" };

    public static bool ScriptCharsSmaller { get; set; } = true;

    public static bool ShadowRoom { get; set; } = true;

    public static bool ShadowScaleRoom { get; set; } = true;

    public static bool OutlineTextShadow { get; set; } = true;

    public static bool GlowRoom { get; set; } = true;

    public static bool GroupOleImages { get; set; } = true;

    public static bool GroupNestedInCell { get; set; } = true;

    public static bool GroupFloatingInCell { get; set; } = true;

    public static bool GroupFloatingFromBox { get; set; } = true;

    public static bool BrokenCropNotDrawn { get; set; } = true;

    public static bool CentredTextBaseline { get; set; } = true;

    public static bool FontSpace { get; set; } = true;

    public static bool PictureInnerMargin { get; set; } = true;

    public static bool RelativeParaWidth { get; set; } = true;

    public static bool RelativeSizeCurrent { get; set; } = true;

    public static bool RelativeSizeTurned { get; set; } = true;

    public static bool StaleLineHeight { get; set; } = true;

    public static bool NotesCountedOnce { get; set; } = true;

    public static bool GroupCellOrigin { get; set; } = true;

    public static bool BoxInGroupBox { get; set; } = true;

    public static bool RisenObjectNotPushing { get; set; } = true;

    public static bool RisenAsPlaced { get; set; } = true;

    public static bool SectionTopRiseHeld { get; set; } = true;

    public static bool SectionTopPaperPush { get; set; } = true;

    public static bool ObjectBottomHeldLine { get; set; } = true;

    public static bool GrownShapeCurrent { get; set; } = true;

    public static bool DrawTextAnchorHostParagraph { get; set; } = true;

    public static bool NbSpaceAsSpace { get; set; } = true;

    public static bool NbSpaceKept { get; set; } = true;

    public static bool NoteUserCharRepeats { get; set; } = true;

    public static bool BomAsSpace { get; set; } = true;

    public static bool TextBaselineFloor { get; set; } = true;

    public static bool ObjectHeightRelative { get; set; } = true;

    public static bool ObjectHeightGrown { get; set; } = true;

    /// <summary>
    /// Returns the value of the first item whose name attribute equals the given name. For example,
    /// with items named "a" holding "12" and then "a" holding "x", asking for "a" gives 12. If no
    /// item matches, the value is absent, or it is not an integer, the fallback is returned.
    /// </summary>
    private static int ItemValue(string name, int fallback, IEnumerable<XElement> items)
    {
        var v = items.FirstOrDefault(e => (string?)e.Attribute("name") == name)?.Value;
        return int.TryParse(v, out var d) ? d : fallback;
    }

    /// <summary>
    /// Reads the hh child element named by the given side. If that element is missing, the line is
    /// type NONE, width 0.12 and colour #000000.
    /// </summary>
    private static HwpxBorderLine BorderLine(string side, XElement fill)
    {
        var e = fill.Element(Hh + side);
        // Width text such as "0.4 mm" loses its unit and is trimmed to "0.4", which then parses
        // with the invariant culture. Any text that still fails to parse becomes 0.12.
        var wRaw = ((string?)e?.Attribute("width") ?? "0.12 mm").Replace("mm", "").Trim();
        return new HwpxBorderLine((string?)e?.Attribute("type") ?? "NONE",
            double.TryParse(wRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 0.12,
            (string?)e?.Attribute("color") ?? "#000000");
    }

    /// <summary>
    /// Yields a type only when the line is drawn, the element exists, and its type attribute is
    /// present and not "NONE". Every other case gives null.
    /// </summary>
    private static string? DrawnLineType(XElement? e, bool drawn) =>
        drawn && e is { } d && (string?)d.Attribute("type") is { } t && t != "NONE" ? t : null;

    /// <summary>
    /// A missing element, a missing attribute and an empty value all collapse to the empty string.
    /// </summary>
    private static string FormatAttribute(string name, XElement? format) =>
        (string?)format?.Attribute(name) is { Length: > 0 } v ? v : "";

    /// <summary>The top of a text box's text: its top margin plus the share of the free height its
    /// vertical alignment gives.</summary>
    internal static int DrawTextTop(XElement text, double height)
    {
        var margin = text.Element(Hp + "textMargin");
        var subList = text.Element(Hp + "subList");
        // Sets how much of the free height goes above the text: none for top or unknown alignment,
        // half for CENTER, and all of it for BOTTOM.
        double share = (string?)subList?.Attribute("vertAlign") switch
        {
            "CENTER" => 0.5,
            "BOTTOM" => 1,
            _ => 0,
        };
        // Finds the lowest text bottom (vertpos plus vertsize) over every line segment of the
        // direct subList paragraphs. With no subList or no segments, the value is 0.
        int textBottom = subList != null
            ? subList.Elements(Hp + "p")
                .SelectMany(p => p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg") ?? Array.Empty<XElement>())
                .Select(l => Attr(l, "vertpos", 0) + Attr(l, "vertsize", 0))
                .DefaultIfEmpty(0)
                .Max()
            : 0;
        // Free height is what the box height leaves after the top and bottom margins and the text
        // itself are taken out.
        double free = height - Attr(margin, "top", 0) - Attr(margin, "bottom", 0) - textBottom;
        // Example: height 1000, margins 100 and 100, text bottom 400 and CENTER give a free height
        // of 400, so the result is 100 + 200 = 300. When free is zero or negative, the text starts
        // at the top margin whatever the alignment. Math.Round rounds halves to even, so a share
        // of 0.5 becomes 0.
        return Attr(margin, "top", 0) + (free > 0 ? (int)Math.Round(free * share) : 0);
    }

    /// <summary>Applies the matrix <paramref name="m"/> (<c>e1</c>…<c>e6</c>) to a point.</summary>
    internal static (double X, double Y) Transform(XElement m, (double X, double Y) p)
    {
        // Affine map: x' = e1·x + e2·y + e3 and y' = e4·x + e5·y + e6. For example, e1 = 1, e5 =
        // 1, e3 = 10 and e6 = 5 (others 0) take (2, 3) to (12, 8).
        return (Entry("e1") * p.X + Entry("e2") * p.Y + Entry("e3"),
            Entry("e4") * p.X + Entry("e5") * p.Y + Entry("e6"));

        // A missing or unparseable entry reads as 0, so a matrix with no attributes sends every
        // point to (0, 0).
        double Entry(string n) =>
            double.TryParse((string?)m.Attribute(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Passes the shape to DrawnBox and returns its result unchanged, including null.
    /// </summary>
    internal static (double, double, double, double)? ShapeBox(XElement shape) => DrawnBox(shape);

    public static bool NoteObjectFoot { get; set; } = true;
    public static bool NoteObjectNoRise { get; set; } = true;

    public static bool OverlapAllowedNotStarting { get; set; } = true;

    public static bool OverlapAllowedNotPushing { get; set; } = true;

    public static bool CellRiseInside { get; set; } = true;

    public static bool CellRiseBeside { get; set; } = true;

    public static bool CellObjectFootNoRise { get; set; } = true;

    public static bool CellObjectFootHeldNoRise { get; set; } = true;

    public static bool CellObjectFootNoRiseMargin { get; set; } = true;

    public static bool CaptionObjectFoot { get; set; } = true;
}
