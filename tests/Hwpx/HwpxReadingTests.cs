using System.IO.Compression;
using System.Security.Cryptography;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Hwpx.HwpxFile;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>Reading a saved HWPX without the word processor: get_text with path, get_styles' style sheet, get_layout_context, the pause diff and the dates rule.</summary>
public sealed class HwpxReadingTests : TempFolder
{
    [Fact]
    public void Get_text_with_path_reads_paragraphs_styles_and_tables_of_every_section()
    {
        // McpPipeServer.ExecGetTextFromFile: Detect, then HwpComService.ReadHwpxFile on the HWPX itself.
        var path = Write(PathOf("글.hwpx"),
            First("첫 문단") + P("개요", style: 1, charPr: 1, paraPr: 1) + P("줄", inner: "<hp:lineBreak/><hp:t>다음</hp:t>") + Table(["가", "나\n다"]),
            P("끝"));
        Assert.Equal("HWPX", HancomFiles.Detect(path).Format);

        var (sections, tables) = HwpComService.ReadHwpxFile(path, "글.hwpx");

        Assert.Equal(new[] { "섹션", "섹션 2" }, sections.Select(s => s.Style));
        var body = sections.SelectMany(s => s.Children).Where(p => p.Body).ToList();
        Assert.Equal(new[] { "첫 문단", "개요", "줄\n다음", "[표 0]", "끝" }, body.Select(p => p.TextWithObjects));
        var heading = body[1];
        Assert.Equal(("개요 1", "맑은 고딕", 16.0, "가운데"), (heading.Style, heading.Font, heading.Pt, heading.Align));
        Assert.Equal(("바탕글", "함초롬바탕", 10.0, "양쪽"), (body[0].Style, body[0].Font, body[0].Pt, body[0].Align));
        var table = Assert.Single(tables);
        Assert.Equal((0, 1, 2), (table.Index, table.Rows, table.Cols));
        Assert.Equal(new[] { (0, 0, "가"), (0, 1, "나\n다") }, table.Cells.Select(c => (c.Row, c.Col, c.Text)));
    }

    [Fact]
    public void Get_styles_reads_margins_line_spacing_and_colour_as_the_header_holds_them()
    {
        // HwpComService.ParseStyleSheet on the HWPX snapshot get_styles saves: hc:left 1500 is 5.29 mm.
        using var zip = ZipFile.OpenRead(Write(PathOf("s.hwpx"), First("첫")));
        var body = HwpComService.ParseStyleSheet(zip)[0];
        Assert.Equal((5.29, "비율", 160.0, "#000000"), (body.ParaShape!.MarginLeft, body.ParaShape.LineSpacingType, body.ParaShape.LineSpacingValue, body.CharShape!.TextColor));
    }

    [Fact]
    public void Layout_context_gives_the_text_width_font_and_line_spacing_of_a_paragraph()
    {
        var path = Write(PathOf("a.hwpx"), First("첫") + P("본문 글", charPr: 1) + Table(["가", "나"]) + P("", charPr: 1, inner: "<hp:t>본문<hp:lineBreak/>글<hp:tab/>끝</hp:t>"));

        var body = HwpxLayoutContextReader.Read(path, 0, 1);

        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), body.Sha256);
        Assert.Equal("본문 글", body.Text);
        // (60000 page - 2 × 7500 margins - 1500 paragraph left margin) / 75 HWPUNIT per pixel.
        Assert.Equal(580, body.Style.WidthPx, 3);
        Assert.Equal(("맑은 고딕", 16.0, true, 1.6), (body.Style.FontFamily, body.Style.FontSizePt, body.Style.Bold, body.Style.LineHeightMultiplier));
        Assert.Single(body.Warnings);

        var cell = HwpxLayoutContextReader.Read(path, 0, 0, tableIndex: 0, cellIndex: 1);
        Assert.Equal("나", cell.Text);
        // (20000 cell - 2 × 500 table inner margins - 1500 paragraph margin) / 75.
        Assert.Equal(17500 / 75.0, cell.Style.WidthPx, 3);
        // A line break and a tab inside the text element stand where they are in it.
        Assert.Equal("본문\n글\t끝", HwpxLayoutContextReader.Read(path, 0, 3).Text);
    }

    [Fact]
    public void Layout_context_refuses_what_its_preview_cannot_measure()
    {
        var path = Write(PathOf("a.hwpx"), First("첫") + Table(["가"]) + P("가운데", paraPr: 1));
        var columns = Write(PathOf("b.hwpx"), First("첫", columns: 2));

        Assert.Throws<ArgumentException>(() => HwpxLayoutContextReader.Read(path, 0, 0, tableIndex: 0));
        Assert.Throws<InvalidDataException>(() => HwpxLayoutContextReader.Read(path, 0, 1));
        Assert.Throws<ArgumentException>(() => HwpxLayoutContextReader.Read(path, 0, 5));
        Assert.Throws<InvalidDataException>(() => HwpxLayoutContextReader.Read(columns, 0, 0));
        // A paragraph shape without margins is read, with a warning that the width is the page's.
        var centred = HwpxLayoutContextReader.Read(path, 0, 2);
        Assert.Equal(600, centred.Style.WidthPx, 3);
        Assert.Contains(centred.Warnings, w => w.StartsWith("Paragraph margins unavailable"));
    }

    [Fact]
    public void Text_units_diff_reports_what_changed_while_paused()
    {
        // McpPipeServer pause: TextUnits.Read of the snapshot before and after, then Diff.
        var before = Units(Write(PathOf("before.hwpx"), P("A") + P("B") + P("C") + Table(["x", "y"])));
        var after = Units(Write(PathOf("after.hwpx"), P("A") + P("B2") + P("C") + P("D") + Table(["x", "z"])));

        var (changes, total) = TextUnits.Diff(before, after);

        Assert.Equal(3, total);
        Assert.Equal(
            new (string, int?, int?, string?, string?)[] { ("changed", 1, null, "B", "B2"), ("inserted", 3, null, null, "D"), ("changed", null, 1, "y", "z") },
            changes.Select(c => (c.Kind, c.Paragraph, c.CellIndex, c.Before, c.After)));

        // When a table is removed the cell numbers shift: one summary line instead of cell-by-cell lines.
        var twoTables = Units(Write(PathOf("two.hwpx"), P("A") + Table(["1"]) + Table(["2"])));
        var oneTable = Units(Write(PathOf("one.hwpx"), P("A") + Table(["2"])));
        var shifted = Assert.Single(TextUnits.Diff(twoTables, oneTable).Item1.Where(c => c.Paragraph is null));
        Assert.Null(shifted.TableIndex);
        Assert.Contains("표 칸 1개", shifted.After);
    }

    [Fact]
    public void Review_items_flag_dates_whose_weekday_is_wrong()
    {
        // get_review_items: ReviewItems.Read over the snapshot; the dates rule is DateWeekdays.
        var path = Write(PathOf("a.hwpx"),
            P("회의는 2026. 6. 12(수)에 합니다") + P("2026. 6. 12(금) 맞음") + P("2023. 2. 29(수) 없는 날") + Table(["2025. 3. 3(火)"]));
        using (var zip = ZipFile.OpenRead(path))
        {
            var dates = ReviewItems.Read(zip, ReviewOptions.Default).Where(i => i.Kind == "dateWeekday").ToList();
            Assert.Equal(2, dates.Count);
            Assert.Equal(((int?)0, "2026. 6. 12(수)"), (dates[0].Paragraph, dates[0].Match));
            Assert.Contains("금요일", dates[0].Note);
            Assert.Equal(((int?)0, (int?)0), (dates[1].TableIndex, dates[1].CellIndex));
            Assert.Contains("월요일", dates[1].Note);
        }

        // Without a year the nearest year to today that has the day is assumed, and said so.
        var assumed = Assert.Single(DateWeekdays.Find("12월 30일(수요일)", new DateTime(2026, 1, 5)));
        Assert.Equal((new DateTime(2025, 12, 30), "화", true), (assumed.Date, assumed.Actual, assumed.YearAssumed));
        Assert.Empty(DateWeekdays.Find("12. 30(화)", new DateTime(2026, 1, 5)));
    }

    private static TextUnits Units(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return TextUnits.Read(zip);
    }
}
