using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Layout;

/// <summary>
/// The engines that hold the page outline against a printed PDF: precise placement (get_page_layout's
/// precise read), the outline grader, and the PDF text index; the PDF is written here with PDFsharp.
/// </summary>
[Collection(LayoutCase.Name)]
public sealed class PdfLayoutTests(LayoutCase doc)
{
    private static IEnumerable<OutlineLine> Lines(IEnumerable<PageOutline> pages) =>
        pages.SelectMany(p => p.Blocks.SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes))))
            .Where(l => l.Text.Trim().Length > 0);

    /// <summary>
    /// The outline's lines printed where the outline puts them, but "Left" 5 mm to the right, "Right"
    /// 6 mm and "Ab" 20 mm lower, and "More on two" on page 3; with <paramref name="blankTail"/> an
    /// empty last sheet follows, as some printers add.
    /// </summary>
    private string Printed(string name, bool blankTail = false)
    {
        var pages = doc.Outline.Select(p => (p.Width, p.Height, Texts: new List<(double, double, string)>())).ToList();
        foreach (var page in doc.Outline)
            foreach (var line in Lines([page]))
            {
                var (on, dx, dy) = line.Text switch
                {
                    "Left" => (page.Page, 5, 0), "Right" => (page.Page, 0, 6), "Ab" => (page.Page, 0, 20),
                    "More on two" => (3, 0, 0), _ => (page.Page, 0, 0),
                };
                pages[on - 1].Texts.Add((line.Left + dx, line.Baseline + dy, line.Text));
            }
        if (blankTail) pages.Add((210, 297, []));
        return LayoutFiles.WritePdf(doc.PathOf(name), pages.Select(p => (p.Width, p.Height, p.Texts.ToArray())).ToArray());
    }

    [Fact]
    public void Precise_placement_moves_the_lines_to_their_printed_letters()
    {
        var report = new LayoutAuditReport("case", [], 1, 0, 0, 0, 0, 0, 0, 0, []) { Outline = doc.Outline, Timings = "read" };

        var precise = DocumentLayoutAudit.WithPdf(report, Printed("precise.pdf"));

        // Of 12 lines, "More on two" is not on its page and the short "Ab" is too far from its baseline.
        Assert.Null(precise.PdfError);
        Assert.Equal(10, precise.PreciseLines);
        Assert.EndsWith("PDF 줄 10/12", precise.Timings);
        var before = Lines(doc.Outline).ToDictionary(l => l.Text);
        var after = Lines(precise.Outline).ToDictionary(l => l.Text);
        Assert.True(after["Left"].Exact);
        Assert.Equal(before["Left"].Left + 5, after["Left"].Left, 0.05);
        Assert.Equal(before["Right"].Top + 6, after["Right"].Top, 0.05);
        Assert.Equal((false, before["Ab"].Top), (after["Ab"].Exact, after["Ab"].Top));
        Assert.False(after["More on two"].Exact);

        // A PDF that cannot be read leaves the outline as it was and says why.
        var unread = DocumentLayoutAudit.WithPdf(report, doc.PathOf("missing.pdf"));
        Assert.NotNull(unread.PdfError);
        Assert.Same(report.Outline, unread.Outline);
    }

    [Fact]
    public void The_grader_passes_printed_lines_and_fails_moved_ones()
    {
        var grade = OutlineGrader.Grade(doc.Outline, Printed("graded.pdf"), false, false);

        var byText = grade.Verdicts.Where(v => v.Text.Length > 0).GroupBy(v => v.Text).ToDictionary(g => g.Key, g => g.First());
        Assert.All(new[] { "Title line", "Wide head", "Picture anchor", "Second page text", "Columns", "Right column" },
            t => Assert.Equal("ok", byText[t].Verdict));
        // Outline − PDF in mm: the printed "Left" stands 5 mm right, "Right" and "Ab" lower.
        Assert.Equal(("x", -5.0), (byText["Left"].Verdict, Math.Round(byText["Left"].Dx, 1)));
        Assert.Equal(("y", -6.0), (byText["Right"].Verdict, Math.Round(byText["Right"].Dy, 1)));
        Assert.Equal(("y", -20.0), (byText["Ab"].Verdict, Math.Round(byText["Ab"].Dy, 1)));
        Assert.Equal("page", byText["More on two"].Verdict);
        Assert.Contains("pdf page 3", byText["More on two"].Other);
        Assert.Equal("pic-none", byText["그림"].Verdict); // no image printed; not a failure
        Assert.False(grade.Passed);
        Assert.Equal(["Left", "Right", "More on two", "Ab"], grade.Failures.Select(v => v.Text));
    }

    [Fact]
    public void An_empty_sheet_after_the_last_page_is_not_a_page_of_the_document()
    {
        var pdf = Printed("tail.pdf", blankTail: true);

        var precise = DocumentLayoutAudit.WithPdf(new LayoutAuditReport("case", [], 1, 0, 0, 0, 0, 0, 0, 0, []) { Outline = doc.Outline }, pdf);
        Assert.Null(precise.PdfError);
        Assert.Equal(10, precise.PreciseLines);

        var grade = OutlineGrader.Grade(doc.Outline, pdf, false, false);
        Assert.False(grade.PagesDiffer);
        Assert.Contains(grade.Verdicts, v => v.Verdict == "ok-blank-tail" && v.Page == 4);
    }

    [Fact]
    public void The_text_index_finds_the_pages_holding_a_text()
    {
        var pdf = Printed("index.pdf");
        var (lines, _) = PdfPrecisePlacement.ReadLetterLines(pdf, doc.Outline.Select(p => (p.Width, p.Height)).ToList(), doc.Outline.Count);

        var index = new PdfTextIndex(lines);

        // The PDF's lines hold no spaces; a text of three letters or more is narrowed by its trigrams.
        Assert.Equal([3], index.Find("Rightcolumn"));
        Assert.Equal([3], index.Find("Moreontwo"));
        Assert.Empty(index.Find("Titleline2"));
        Assert.Equal([1, 3], index.Find("Ri"));
    }
}
