/*
 * Checks HwpComService's static rules that run without the word processor: colour parsing,
 * choosing and checking a save format, HWP unit conversion and row heights, printed page numbers,
 * outline numbering, and paragraph style lookup. Each test calls the helpers directly on values it
 * builds. Only the save-format test touches disk, writing small files to a temp folder that its
 * finally block deletes. Bad arguments are expected as ArgumentException, saved bytes of the wrong
 * kind as InvalidDataException, and an empty style list as InvalidOperationException.
 */
using ValsaNix.Models;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Services;

/// <summary>
/// HwpComService's rules for tool arguments and results that need no word processor: colours,
/// save formats, HWP units, printed page numbers, outline numbering and paragraph styles.
/// </summary>
public sealed class HwpComFormatRulesTests
{
    [Fact]
    public void Colours_are_read_as_hancom_bgr_values()
    {
        // The blue byte ends up highest: #112233 gives 0x332211, and pure red #ff0000 gives
        // 0x0000FF. Hex letters may be lower case.
        Assert.Equal(0x332211, HwpComService.ParseColor("#112233"));
        Assert.Equal(0x0000FF, HwpComService.ParseColor("#ff0000"));
        // Each of these is refused: a missing '#', five digits, a non-hex digit, and a colour
        // name.
        foreach (var bad in new[] { "112233", "#12345", "#GG0000", "red" })
            Assert.Throws<ArgumentException>(() => HwpComService.ParseColor(bad));
    }

    [Fact]
    public void The_save_format_follows_the_extension_and_the_saved_bytes_are_checked()
    {
        // The extension is matched regardless of case, and .docx is not a save format.
        Assert.Equal("HWPX", HwpComService.SaveFormat(@"C:\docs\보고서.HWPX"));
        Assert.Equal("HWP", HwpComService.SaveFormat("a.hwp"));
        Assert.Equal("PDF", HwpComService.SaveFormat("a.pdf"));
        Assert.Throws<ArgumentException>(() => HwpComService.SaveFormat("a.docx"));

        var dir = Directory.CreateTempSubdirectory("save-format-");
        try
        {
            string zip = Path.Combine(dir.FullName, "a.hwpx"), pdf = Path.Combine(dir.FullName, "a.pdf"), cut = Path.Combine(dir.FullName, "b.hwp");
            // A zip local-file header (an HWPX is a zip package), a PDF signature, and a file
            // holding only two bytes.
            File.WriteAllBytes(zip, [0x50, 0x4B, 0x03, 0x04, 0x14, 0x00]);
            File.WriteAllBytes(pdf, "%PDF-1.7\n"u8.ToArray());
            File.WriteAllBytes(cut, [0xD0, 0xCF]);

            HwpComService.VerifySavedFormat(zip, "HWPX");
            HwpComService.VerifySavedFormat(pdf, "PDF");
            // A zip saved where HWP was asked, or a file cut short, is refused with the bytes found.
            Assert.Contains("504B0304", Assert.Throws<InvalidDataException>(() => HwpComService.VerifySavedFormat(zip, "HWP")).Message);
            Assert.Contains("D0CF", Assert.Throws<InvalidDataException>(() => HwpComService.VerifySavedFormat(cut, "HWP")).Message);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Hwp_units_convert_to_millimetres_and_rows_take_their_own_cells_height()
    {
        // 7200 units are one inch (25.4 mm). 1000 units are 3.5278 mm, and the exact match with
        // 3.5 shows the result is rounded to one decimal.
        Assert.Equal(25.4, HwpComService.HwpunitToMm(7200));
        Assert.Equal(3.5, HwpComService.HwpunitToMm(1000));
        // 10 mm is 2834.6 units, rounded to 2835. Converting 2835 gives 10.0 mm and then 2835
        // again.
        Assert.Equal(2835, HwpComService.MmToHwpunit(10));
        Assert.Equal(2835, HwpComService.MmToHwpunit(HwpComService.HwpunitToMm(2835)));

        // A cell spanning rows does not set the height of the row it starts in.
        HwpxCell C(int row, int rowSpan, int height) => new(0, row, 0, rowSpan, 1, 10000, height, 0, 0, 0, 0);
        // Row 0 starts two one-row cells (1000 and 1500), row 1 starts only a cell spanning two
        // rows, and row 2 starts one cell of 800. Row 1 therefore has no height of its own and
        // gives 0.
        var table = new HwpxTable(0, 0, 0, null, null, 20000, 6000, false, 0, 0, 3, 2,
            [C(0, 1, 1000), C(0, 1, 1500), C(1, 2, 5000), C(2, 1, 800)]);
        Assert.Equal(1500, HwpComService.RowHeight(table, 0));
        Assert.Equal(0, HwpComService.RowHeight(table, 1));
        Assert.Equal(800, HwpComService.RowHeight(table, 2));
    }

    [Fact]
    public void Printed_page_numbers_are_written_in_their_format_and_found_again()
    {
        // With format 1, 3 is circled but 21 is plain digits. With format 2, 1994 is MCMXCIV but
        // 4000 falls back to digits. With format 4, 28 is BB, the second letter doubled after the
        // first 26.
        Assert.Equal("③", HwpComService.FormatNumber(3, 1));
        Assert.Equal("21", HwpComService.FormatNumber(21, 1));
        Assert.Equal("MCMXCIV", HwpComService.FormatNumber(1994, 2));
        Assert.Equal("4000", HwpComService.FormatNumber(4000, 2));
        Assert.Equal("BB", HwpComService.FormatNumber(28, 4));

        // Front matter i, ii; body 1, 2; a second section restarts at 1; page 6 prints nothing.
        PrintedPageNumber Page(int sheet, string? shown, int section) =>
            new(sheet, 1, shown, "", shown!, section, shown is null ? "no number" : null!);
        // Sheet 6 has no shown text and gives "no number" as its reason.
        var map = new[] { Page(1, "i", 0), Page(2, "ii", 0), Page(3, "1", 1), Page(4, "2", 1), Page(5, "1", 2), Page(6, null, 2) };

        // Dashes and the 쪽 suffix are ignored, and roman numerals match in either case: "- II -"
        // finds sheet 2's "ii".
        Assert.Equal(2, HwpComService.SheetForPrintedPage(map, "- II -"));
        Assert.Equal(4, HwpComService.SheetForPrintedPage(map, " 2쪽"));
        // "1" is printed on sheets 3 and 5 in different sections, so the lookup refuses and lists
        // both. A number printed nowhere, or text holding no number, is refused as well.
        Assert.Contains("3번째(구역 1)·5번째(구역 2)", Assert.Throws<ArgumentException>(() => HwpComService.SheetForPrintedPage(map, "1")).Message);
        Assert.Throws<ArgumentException>(() => HwpComService.SheetForPrintedPage(map, "7"));
        Assert.Throws<ArgumentException>(() => HwpComService.SheetForPrintedPage(map, "( )"));
        // A label whose number was seen on the page wins over one only worked out.
        var guessed = map.Append(new PrintedPageNumber(7, 2, "2", "", null!, 2, null!)).ToArray();
        Assert.Equal(4, HwpComService.SheetForPrintedPage(guessed, "2"));
    }

    [Fact]
    public void Outline_numbering_changes_are_checked_and_previewed()
    {
        // Builds a change from the given level, format, type and start, and expects validation to
        // throw.
        void Refused(int level, string? format = null, string? type = null, int? start = null) =>
            Assert.Throws<ArgumentException>(() => HwpComService.ValidateOutlineNumberingChange(new(level, format!, type!, start)));
        // Levels 0 and 11 are refused even with a usable format, and a format naming a deeper
        // level than the one changed is refused (^3 at level 2, ^10 at level 9). Level 10 may use
        // ^10.
        Refused(0, "^1.");
        Refused(11, "^1.");
        Refused(2);
        Refused(2, new string('x', 41));
        Refused(2, "^1.^3");
        Refused(9, "^10)");
        Refused(2, type: "digits");
        Refused(2, start: -1);
        Refused(2, start: 10001);
        HwpComService.ValidateOutlineNumberingChange(new(10, "^1.^10)", "hangulJamo", 0));

        // A start of 0 is shown as 1; the hangul series restart after 14; an unknown level stays.
        var levels = new List<OutlineNumberingLevel>
        {
            new(1, "^1.", "romanCapital", 4), new(2, "^2.", "hangulSyllable", 0), new(3, "^3)", "hangulJamo", 15),
        };
        // Level 1 starts at 4 in romanCapital and gives IV. Level 2 starts at 0 but counts as 1,
        // giving 가. Level 3 starts at 15 and, with 14 jamo, wraps round to ㄱ. No level 4 is given,
        // so ^4 stays as written.
        Assert.Equal("IV.가.ㄱ) ^4", HwpComService.OutlineNumberSample("^1.^2.^3) ^4", levels));
        // circledDigit draws 20 as ⑳ but writes 21 as plain digits, and latinSmall writes 26 as z.
        Assert.Equal("21", HwpComService.FormatOutlineNumber(21, "circledDigit"));
        Assert.Equal("⑳", HwpComService.FormatOutlineNumber(20, "circledDigit"));
        Assert.Equal("z", HwpComService.FormatOutlineNumber(26, "latinSmall"));
    }

    [Fact]
    public void A_paragraph_style_is_found_by_id_or_by_a_loosely_written_name()
    {
        // S makes a 문단 (paragraph) style unless a type is given, so id 5 is the only 글자
        // (character) style.
        HwpStyleInfo S(int id, string name, string type = "문단") => new(id, name, type, null, null, 0, 0);
        var styles = new[] { S(0, "바탕글"), S(1, "개요 1"), S(2, "개요 2"), S(3, "본문"), S(4, "본문"), S(5, "강조", "글자") };
        string Refusal(string? name, int? id = null) =>
            Assert.Throws<ArgumentException>(() => HwpComService.ResolveParagraphStyle(styles, name, id)).Message;

        // A style is found by id, or by a name that ignores spaces: "개요1" finds "개요 1".
        Assert.Equal(1, HwpComService.ResolveParagraphStyle(styles, null, 1).Id);
        Assert.Equal(1, HwpComService.ResolveParagraphStyle(styles, "개요1", null).Id);

        // Id 9 is outside the list and the message gives the range 0~5. "본문" is held by ids 3 and
        // 4 and is refused, and a character style is refused by name or by id. "개요" is refused
        // with both outline styles listed, and a blank name is refused.
        Assert.Contains("0~5", Refusal(null, 9));
        Assert.Contains("id 3", Refusal("본문"));
        Assert.Contains("글자 스타일", Refusal("강조"));
        Assert.Contains("글자 스타일", Refusal(null, 5));
        Assert.Contains("1 「개요 1」, 2 「개요 2」", Refusal("개요"));
        Refusal(" ");
        // With no styles at all the error is InvalidOperationException, not an argument error.
        Assert.Throws<InvalidOperationException>(() => HwpComService.ResolveParagraphStyle([], "바탕글", null));
    }
}
