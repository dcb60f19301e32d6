using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Services;

/// <summary>
/// The edits CopyParagraphRange (copy_range) makes on the HWPML2X block it takes from the word
/// processor, in the order it makes them, and the cell-size check that lets fit_table_columns
/// reuse its last copy.
/// </summary>
public sealed class HwpmlBlockTests
{
    private const string Head = "<?xml version=\"1.0\" encoding=\"UTF-16\"?><HWPML Version=\"2.91\"><HEAD/><BODY><SECTION Id=\"0\">";
    private const string Tail = "</SECTION></BODY><TAIL/></HWPML>";

    private static string P(string inner, string attrs = " ParaShape=\"0\" Style=\"0\"") => $"<P{attrs}>{inner}</P>";
    private static string T(string text) => $"<TEXT CharShape=\"3\"><CHAR>{text}</CHAR></TEXT>";
    private static string Cell(string text) => $"<TABLE><CELL><PARALIST>{P(T(text))}</PARALIST></CELL></TABLE>";

    [Fact]
    public void The_lead_of_the_previous_paragraph_is_cut_and_pictures_are_stripped()
    {
        string body = P(T("본문") + "<PICTURE Id=\"1\"><SHAPEOBJECT/></PICTURE>") + P(T("끝") + "<PICTURE Id=\"2\"/>");

        // The empty tail of paragraph from-1, selected to take a floating object along, goes.
        string? cut = HwpComService.WithoutFirstParagraph(Head + P("<TEXT CharShape=\"0\"/>") + body + Tail);
        Assert.Equal(Head + body + Tail, cut);
        // Never when that paragraph holds text, or when nothing would be left.
        Assert.Null(HwpComService.WithoutFirstParagraph(Head + P(T("앞 글")) + body + Tail));
        Assert.Null(HwpComService.WithoutFirstParagraph(Head + P("<TEXT CharShape=\"0\"/>") + Tail));

        var (stripped, removed) = HwpComService.WithoutPictures(cut!);
        Assert.Equal(2, removed);
        Assert.Equal(Head + P(T("본문")) + P(T("끝")) + Tail, stripped);
    }

    [Fact]
    public void A_one_paragraph_copy_gets_the_page_break_and_a_trailing_empty_paragraph()
    {
        string one = Head + P(T("제목") + Cell("칸")) + Tail;
        Assert.Equal(1, HwpComService.TopParagraphCount(one));

        var (broken, ok) = HwpComService.WithFirstPageBreak(one);
        Assert.True(ok);
        Assert.StartsWith(Head + "<P PageBreak=\"true\" ParaShape=\"0\" Style=\"0\">", broken);
        // An existing PageBreak is turned on, not repeated; without a section nothing changes.
        var (again, _) = HwpComService.WithFirstPageBreak(Head + P(T("제목"), " PageBreak=\"false\" Style=\"0\"") + Tail);
        Assert.Equal(Head + P(T("제목"), " PageBreak=\"true\" Style=\"0\"") + Tail, again);
        Assert.Equal(("<P/>", false), HwpComService.WithFirstPageBreak("<P/>"));

        // The added paragraph keeps the character shape and never breaks the page.
        string? headed = HwpComService.WithTrailingEmptyParagraph(broken);
        Assert.Equal(broken.Replace(Tail, "") + "<P PageBreak=\"false\" ParaShape=\"0\" Style=\"0\"><TEXT CharShape=\"3\"/></P>" + Tail, headed);
        Assert.Equal(2, HwpComService.TopParagraphCount(headed!));
        Assert.Null(HwpComService.WithTrailingEmptyParagraph(headed!));
    }

    [Fact]
    public void The_fit_copy_is_reused_only_when_every_cell_has_its_size()
    {
        static HwpxCell C(int row, int col, int width, int height) => new(row * 2 + col, row, col, 1, 1, width, height, 0, 0, 0, 0);
        var table = new HwpxTable(0, 0, 0, null, null, 40000, 2000, false, 0, 0, 1, 2, [C(0, 0, 20000, 1000), C(0, 1, 20000, 1000)]);
        static string Block(params string[] cells) => "<TABLE RowCount=\"1\">" + string.Concat(cells) + "</TABLE>";
        const string A = "<CELL ColAddr=\"0\" RowAddr=\"0\" Width=\"20000\" Height=\"1000\" BorderFill=\"3\">";
        const string B = "<CELL ColAddr=\"1\" RowAddr=\"0\" Width=\"20000\" Height=\"1000\">";

        Assert.True(HwpComService.SameCellSizes(Block(A, B), table));
        Assert.False(HwpComService.SameCellSizes(Block(A, B.Replace("1000", "1200")), table));
        // Two equal cells need two block cells.
        Assert.False(HwpComService.SameCellSizes(Block(A), table with { Cells = [C(0, 0, 20000, 1000), C(0, 0, 20000, 1000)] }));
        Assert.False(HwpComService.SameCellSizes(A + B, table));
        // A block that has grown a cell since the copy was made.
        Assert.False(HwpComService.SameCellSizes(Block(A, B, B.Replace("ColAddr=\"1\" RowAddr=\"0\"", "ColAddr=\"1\" RowAddr=\"1\"")), table));
    }
}
