using PagedLine = (ValsaNix.Services.HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int));

namespace ValsaNix.Services;

// Fields and small lambdas of the scopes that place a table split across pages.
public static partial class PageOutlineBuilder
{
    /// <summary>One table laid out over its pages: its cells' paged lines, the page each row
    /// starts on, the rows already placed per page and where the piece may end.</summary>
    private sealed partial class TableSplitScope
    {
        internal HwpxLayoutModel model = null!;
        internal IReadOnlyList<LayoutAuditParagraph> audit = null!;
        internal HwpxTable table = null!;
        /// <summary>Cell index → its lines with their pages.</summary>
        internal Dictionary<int, List<CellLine>> lines = new();
        /// <summary>Row → first page the row is on.</summary>
        internal int[] first = [];
        internal int rows;
        internal int startPage;
        /// <summary>The page where the table moves to the next column; -1 for none.</summary>
        internal int columnSplitPage = -1;
        internal double left;
        internal double columnLeft;
        internal double? nextColumnLeft;
        /// <summary>(row, page) → (top, height) of the part of the row placed on that page.</summary>
        internal Dictionary<(int, int), (int, int)> rowTop = new();
        /// <summary>Lowest position (HWPUNIT from the piece top) a piece may reach.</summary>
        internal int splitBottom = int.MaxValue;
    }

    /// <summary>One cell of a split table.</summary>
    private sealed class CellSplitScope
    {
        internal TableSplitScope outer = null!;
        internal HwpxCell cell = null!;
        internal int row;
        internal List<CellLine> cellLines = new();
        internal Func<HwpxTable, bool>? floating;
    }

    /// <summary>One cell of a split table on one page.</summary>
    private sealed partial class CellPieceScope
    {
        internal int page;
        internal CellSplitScope cellScope = null!;
        internal Func<int, bool>? isThisPage;
        internal Func<PagedLine, bool>? isLineOnPage;
        internal Func<int, bool>? isOtherPage;
        internal Func<PagedLine, bool>? isOnPage;
        internal Func<int, bool>? isLaterPage;
        internal Func<int, bool>? isLaterLinePage;
        internal Func<int, bool>? isLaterPageNumber;
    }

    /// <summary>A nested table's cells as paged lines from the row's first page.</summary>
    private sealed class NestedTableLines
    {
        internal CellPieceScope piece = null!;
        internal HwpxTable t = null!;

        internal IEnumerable<PagedLine> PagedLinesOf(HwpxCell c) =>
            PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]);
    }

    /// <summary>A nested table's pages: its cells' paged lines and the tables nested deeper.</summary>
    private sealed class NestedTablePages
    {
        internal CellPieceScope piece = null!;
        internal HwpxTable t = null!;

        internal IEnumerable<PagedLine> PagedLinesOf(HwpxCell c) =>
            PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]);

        internal IEnumerable<int> NestedPagesOf(HwpxCell c) => NestedPages(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c);
    }

    /// <summary>Any table's cells as paged lines from the row's first page.</summary>
    private sealed class AnyTableLines
    {
        internal CellPieceScope piece = null!;
        internal HwpxTable t = null!;

        internal IEnumerable<PagedLine> PagedLinesOf(HwpxCell c) =>
            PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]);
    }

    /// <summary>Cached page selectors of paged lines.</summary>
    private sealed class PageSelectors
    {
        internal static readonly PageSelectors Instance = new();
        internal static Func<PagedLine, int>? pageOfNestedLine;
        internal static Func<PagedLine, int>? pageOfLine;

        internal int PageOfNestedLine(PagedLine l) => l.Item2;
        internal int PageOfLine(PagedLine l) => l.Item2;
    }

    /// <summary>One cell on one page while its pushed pictures are measured.</summary>
    private sealed class CellPageScope
    {
        internal int page;
        internal bool squareOnly;
        internal List<CellLine> here = new();
        /// <summary>Top of the piece shown on this page, from the cell top.</summary>
        internal int origin;

        internal bool OnPage(CellLine l) => l.Page == page;

        /// <summary>A floating picture that flows with its paragraph (square ones only when
        /// <see cref="squareOnly"/>).</summary>
        internal bool IsFlowPicture(HwpxPicture q) =>
            !q.Inline && q.VertRelTo == "PARA" && q.FlowWithText && (!squareOnly || q.Wrap == "SQUARE");

        /// <summary>The band (top, bottom, width) a fixed picture takes in this piece, from its
        /// top; none when it lies wholly above the piece.</summary>
        internal IEnumerable<(int, int, int)> OccupiedBands(HwpxPicture q)
        {
            int top = q.VertOffset - origin;
            int bottom = top + q.MarginTop + q.Height + q.MarginBottom;
            if (bottom > 0) yield return (Math.Max(0, top), bottom, q.Width + q.MarginLeft + q.MarginRight);
        }
    }

    /// <summary>One picture and the lines of its paragraph.</summary>
    private sealed class PictureScope
    {
        internal HwpxPicture q = null!;

        internal bool AnchorsLine(CellLine l) => l.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false;
    }

    /// <summary>One row of a split table.</summary>
    private sealed class RowScope
    {
        internal TableSplitScope outer = null!;
        internal int r;

        /// <summary>A single-row cell of the row whose lines run over more than one page.</summary>
        internal bool IsSplitCell(HwpxCell c) =>
            c.Row == r && c.RowSpan == 1 && outer.LinesOf(c).Select(l => l.Page).Distinct().Count() > 1;

        /// <summary>The height the cell's lines take summed over its pages, with its margins.</summary>
        internal int SavedCellHeight(HwpxCell c) =>
            outer.LinesOf(c).GroupBy(l => l.Page)
                .Sum(g => g.Max(l => l.Seg.VertPos + l.Seg.VertSize) - g.Min(l => l.Seg.VertPos))
            + c.MarginTop + c.MarginBottom;
    }

    /// <summary>Selectors and tests that use nothing of the scope around them.</summary>
    private sealed class Lambdas
    {
        internal static readonly Lambdas Instance = new();

        internal bool IsNonSquarePicture(HwpxPicture q) => !q.Inline && q.Wrap != "SQUARE";
        /// <summary>A line that starts at its measure's start, so no square picture pushes it.</summary>
        internal bool IsNonSquareLine(CellLine l) => l.Seg.HorzPos == 0;
        internal int LineTop(CellLine l) => l.Seg.VertPos;
        internal bool IsFixedPicture(HwpxPicture q) => !q.Inline && !(q.VertRelTo == "PARA" && q.FlowWithText);
        internal int BandTop((int, int, int) b) => b.Item1;
        internal int PictureOrder(HwpxPicture q) => q.Paragraph;
        internal int PictureTieOrder(HwpxPicture q) => q.ControlPosition;
        internal int AnchorLineTop(CellLine l) => l.Seg.VertPos;
        internal int BandOrder((int, int, int) b) => b.Item1;
    }
}
