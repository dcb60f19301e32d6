using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Layout;

/// <summary>
/// get_page_layout's engines on a document the test writes: the HWPX layout model
/// (<see cref="HwpxLayoutModel.Read(string)"/>) and the page outline built from its stored lines.
/// </summary>
[Collection(LayoutCase.Name)]
public sealed class PageLayoutTests(LayoutCase doc)
{
    [Fact]
    public void The_model_reads_pages_lines_tables_pictures_and_columns()
    {
        var model = doc.Model;

        var portrait = model.Pages[0];
        Assert.Equal((59528, 8504, 42520, false), (portrait.PaperWidth, portrait.Left, portrait.TextWidth, portrait.Landscape));
        Assert.Equal((84186, 67178), (model.Pages[1].PaperWidth, model.Pages[1].TextWidth)); // NARROWLY turns the paper

        // Body paragraphs are numbered across sections; cell paragraphs follow their section's body.
        var body = model.Paragraphs.Where(p => p.BodyIndex is not null).ToList();
        Assert.Equal(["Title line", "First body paragraph that runs over two lines", "", "Picture anchor",
            "Second page text", "More on two", "Ab", "Columns", "Right column"], body.Select(p => p.Text));
        Assert.Equal(8, body[^1].BodyIndex);
        Assert.Equal([(0, 2560), (25, 4160)], body[1].Lines.Select(l => (l.TextPos, l.VertPos)));
        Assert.True(body[4].PageBreakBefore);
        Assert.Equal((2, 1134), (body[7].Columns!.Count, body[7].Columns!.SameGap));

        // The cell under the head cell's column span is not read; cells without their own margin take the table's.
        var table = Assert.Single(model.Tables);
        Assert.Equal((2, 2, 2), (table.AnchorBody, table.Rows, table.Cols));
        Assert.Equal([(0, 0, 2, 42520), (1, 0, 1, 21260), (1, 1, 1, 21260)], table.Cells.Select(c => (c.Row, c.Col, c.ColSpan, c.Width)));
        Assert.All(table.Cells, c => Assert.Equal(300, c.MarginLeft));
        Assert.Equal(["Wide head", "Left", "Right"], model.Paragraphs.Where(p => p.TableIndex == 0).Select(p => p.Text));
        Assert.Equal(2, model.Paragraphs.Single(p => p.Text == "Right").CellIndex);

        var picture = Assert.Single(model.BodyPictures[3]);
        Assert.Equal((14173, 7087, false, 2000, 1000), (picture.Width, picture.Height, picture.Inline, picture.HorzOffset, picture.VertOffset));
    }

    [Fact]
    public void A_package_without_its_header_is_refused()
    {
        var path = LayoutFiles.WriteHwpx(doc.PathOf("headless.hwpx"), null, LayoutFiles.P("x", ""));
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
            zip.GetEntry("Contents/header.xml")!.Delete();

        Assert.Throws<InvalidDataException>(() => HwpxLayoutModel.Read(path));
    }

    [Fact]
    public void The_outline_puts_blocks_on_pages_columns_and_cells_in_millimetres()
    {
        var pages = doc.Outline;

        // A page break and a new section each start a page; the landscape section's page is turned.
        Assert.Equal([(1, 210.0, 1), (2, 210.0, 1), (3, 297.0, 2)], pages.Select(p => (p.Page, Math.Round(p.Width), p.Columns)));
        Assert.Equal((30, 35, 150), (pages[0].BodyLeft, pages[0].BodyTop, pages[0].BodyWidth));
        Assert.Equal(["본문 0", "본문 1", "본문 2", "표 0", "본문 3"], pages[0].Blocks.Select(b => b.Location));
        Assert.Equal(["본문 4", "본문 5", "본문 6"], pages[1].Blocks.Select(b => b.Location));
        Assert.True(pages[0].Remaining < pages[1].Remaining);

        // Lines keep their stored top (1600 HWPUNIT apart = 5.64 mm) below the body top.
        var twoLines = pages[0].Blocks[1].LineBoxes;
        Assert.Equal([35 + 2560 * 25.4 / 7200, 35 + 4160 * 25.4 / 7200], twoLines.Select(l => l.Top), new Tolerance(0.01));

        var table = pages[0].Blocks.Single(b => b.Kind == "표");
        Assert.Equal([("A1", 30, 150), ("A2", 30, 75), ("B2", 105, 75)], table.Cells.Select(c => (c.Address, Math.Round(c.Left), Math.Round(c.Width))));
        Assert.Equal((1, 1), (table.TablePlacement!.FirstPage, table.TablePlacement.LastPage));

        // The picture stands at its offsets from the anchor paragraph's column and line.
        var anchor = pages[0].Blocks.Single(b => b.Location == "본문 3");
        var picture = Assert.Single(anchor.Pictures);
        Assert.Equal([30 + 2000 * 25.4 / 7200, anchor.Top + 1000 * 25.4 / 7200, 14173 * 25.4 / 7200],
            new[] { picture.Left, picture.Top, picture.Width }, new Tolerance(0.01));

        var (left, right) = (pages[2].Blocks[0], pages[2].Blocks[1]);
        Assert.Equal(left.Top, right.Top);
        Assert.True(right.Left > left.Left + left.Width);
    }

    [Fact]
    public void A_page_anchored_picture_stays_on_the_page_of_the_line_holding_it()
    {
        // The picture's control opens the paragraph, on its first line; the second line starts page 2.
        var picture = LayoutFiles.Picture(14173, 7087, 2000, 1000).Replace("vertRelTo=\"PARA\"", "vertRelTo=\"PAGE\"");
        var model = HwpxLayoutModel.Read(LayoutFiles.WriteHwpx(doc.PathOf("page-anchored.hwpx"), null,
            LayoutFiles.P("Title line", LayoutFiles.Line(0, 0), objects: LayoutFiles.Section()) +
            LayoutFiles.P("Anchor paragraph that runs over two pages", LayoutFiles.Line(0, 60000) + LayoutFiles.Line(30, 0), objects: picture)));
        PageOutlineBuilder.FloatingPageFromHoldingLine = true;
        try
        {
            var pages = PageOutlineBuilder.Build(model, DocumentLayoutAudit.Estimate(model, null, null));
            Assert.Equal([1, 0], pages.Take(2).Select(p => p.Blocks.Sum(b => b.Pictures.Count)));
        }
        finally { PageOutlineBuilder.FloatingPageFromHoldingLine = false; }
    }

    private sealed class Tolerance(double within) : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) <= within;
        public int GetHashCode(double value) => 0;
    }
}
