using System.Text;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Services;

/// <summary>
/// The text rules HwpComService applies to what the word processor hands back before an edit:
/// the expectedText checks, paragraph heads kept by set_paragraph_text, special spaces in
/// find_replace, the CP949 repair of paragraph text, and the cell addresses of a cell block.
/// </summary>
public sealed class HwpComTextRulesTests
{
    [Fact]
    public void Expected_text_is_compared_without_spacing_and_for_rows_without_cell_separators()
    {
        // set_paragraph_text, delete_paragraph, set_cell_text and memos compare with OriginalFormJob.Normalize.
        Assert.Equal(OriginalFormJob.Normalize("가나다"), OriginalFormJob.Normalize(" 가 \t나\r\n다\0"));
        Assert.NotEqual(OriginalFormJob.Normalize("가나다"), OriginalFormJob.Normalize("가나라"));

        // delete_table_row compares the row as read ("a | b") with the caller's text, separators optional.
        Assert.Equal(HwpComService.NormalizeCellText("성명 | 홍길동"), HwpComService.NormalizeCellText("성명홍길동"));
        Assert.NotEqual(HwpComService.NormalizeCellText("성명 | 홍길동"), HwpComService.NormalizeCellText("성명 | 홍길순"));
    }

    [Fact]
    public void Bullet_and_number_heads_count_only_with_text_after_them()
    {
        Assert.Equal(3, HwpComService.BulletPrefixLength("1. 서론"));
        Assert.Equal(1, HwpComService.BulletPrefixLength("①항목"));
        Assert.Equal(2, HwpComService.BulletPrefixLength("- 항목"));

        // A bare head, a dash glued to the word or a year is not a head.
        Assert.Null(HwpComService.BulletPrefixLength("1. "));
        Assert.Null(HwpComService.BulletPrefixLength("-항목"));
        Assert.Null(HwpComService.BulletPrefixLength("2024.1.1 회의"));
    }

    [Fact]
    public void Special_spaces_are_split_out_with_their_item_names()
    {
        var (plain, overrides) = HwpComService.SplitSpecialSpaces("제\u00A01\u2007항 끝");

        Assert.Equal("제 1 항 끝", plain);
        Assert.Equal(new[] { (1, "NBSPACE"), (3, "FWSPACE") }, overrides);
        Assert.True(HwpComService.HasSpecialSpaces("a\u2007b"));
        Assert.False(HwpComService.HasSpecialSpaces("a b"));
        Assert.False(HwpComService.HasSpecialSpaces(null!));
    }

    [Fact]
    public void Cp949Fix_rereads_latin1_mojibake_and_leaves_other_text_as_it_is()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string mojibake = Encoding.Latin1.GetString(Encoding.GetEncoding(949).GetBytes("한글 문서"));

        Assert.Equal("한글 문서", HwpComService.Cp949Fix(mojibake));
        Assert.Equal("plain ASCII", HwpComService.Cp949Fix("plain ASCII"));
        // Text already holding Hangul is real text, even beside Latin-1 signs.
        Assert.Equal("섭씨 25°C", HwpComService.Cp949Fix("섭씨 25°C"));
        // Bytes that are not CP949 cannot be mojibake: "변환에 실패하면 그대로 돌려준다".
        Assert.Equal("café", HwpComService.Cp949Fix("café"));
    }

    [Fact]
    public void Cell_block_addresses_are_read_from_a_formula_command()
    {
        // Ranges are spread, lower case is read, a cell named twice appears once, columns go past Z.
        Assert.Equal(new[] { (0, 1), (0, 2), (1, 1), (1, 2), (0, 0), (2, 27) },
            HwpComService.ParseCellAddresses("=sum(C2:B1, A1, B1, AB3)"));
        Assert.Null(HwpComService.ParseCellAddresses("=합계()"));
    }
}
