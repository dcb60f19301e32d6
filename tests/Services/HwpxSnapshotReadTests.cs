/*
 * Builds HWPX snapshots in memory and checks what HwpComService reads from them: match counts with
 * their places and context, body paragraph offsets, memos with the text they mark, and captions.
 * Each test builds section XML from the small hp: builders below and packs it with Snapshot as
 * Contents/section{i}.xml entries. It then passes the readable archive to CountMatches,
 * BodyParagraphOffsets, ReadMemos or ReadCaptions.
 */
using System.IO.Compression;
using System.Text;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Services;

/// <summary>
/// What HwpComService reads from the HWPX snapshot it saves of the open document: the matches
/// find_replace counts (with the body offsets of memo mode), the memos of get_memos and the
/// captions of get_captions. The snapshot is built in memory.
/// </summary>
public sealed class HwpxSnapshotReadTests
{
    private const string Ns = "xmlns:hs=\"http://www.hancom.co.kr/hwpml/2011/section\" xmlns:hp=\"http://www.hancom.co.kr/hwpml/2011/paragraph\"";

    private static string P(string runs) => $"<hp:p><hp:run>{runs}</hp:run></hp:p>";
    private static string T(string text) => $"<hp:t>{text}</hp:t>";

    /// <summary>
    /// Each cell argument becomes a one-paragraph cell whose colAddr is its position and whose
    /// rowAddr is 0, so all cells share one row.
    /// </summary>
    private static string Table(string caption, params string[] cellRuns) =>
        $"<hp:tbl>{caption}<hp:tr>" + string.Concat(cellRuns.Select((c, i) =>
            $"<hp:tc><hp:subList>{P(c)}</hp:subList><hp:cellAddr colAddr=\"{i}\" rowAddr=\"0\"/></hp:tc>")) + "</hp:tr></hp:tbl>";

    private static string Caption(string side, string runs) => $"<hp:caption side=\"{side}\"><hp:subList>{P(runs)}</hp:subList></hp:caption>";

    /// <summary>
    /// The memo's own text sits in the fieldBegin subList, while the text it marks follows the ctrl
    /// up to the fieldEnd whose beginIDRef matches the id.
    /// </summary>
    private static string Memo(string id, string text) =>
        $"<hp:ctrl><hp:fieldBegin type=\"MEMO\" id=\"{id}\" Author=\"김\" CreateDateTime=\"2024-05-01\"><hp:subList>{P(T(text))}</hp:subList></hp:fieldBegin></hp:ctrl>";

    private static string End(string id) => $"<hp:ctrl><hp:fieldEnd beginIDRef=\"{id}\"/></hp:ctrl>";

    private static ZipArchive Snapshot(params string[] sections)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writing archive is disposed, which finishes
        // the zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            for (var i = 0; i < sections.Length; i++)
                using (var writer = new StreamWriter(zip.CreateEntry($"Contents/section{i}.xml").Open(), new UTF8Encoding(false)))
                    writer.Write($"<hs:sec {Ns}>{sections[i]}</hs:sec>");
        // Without this reset, the reading archive would start at the end of the stream.
        stream.Position = 0;
        return new ZipArchive(stream, ZipArchiveMode.Read);
    }

    /// <summary>
    /// Section 0 has four top-level paragraphs and section 1 has two, so the body offsets come out
    /// as 0 and 4.
    /// </summary>
    private static readonly string[] Document =
    [
        P(T("사과와 배, 사과")) +
        P(Table("", T("배"), T("사과 칸"))) +
        P(T("앞 ") + Memo("m1", "사과 메모") + T("단 글") + End("m1") + T(" 뒤")) +
        P(T(new string('가', 20) + "사과" + new string('나', 20))),
        P(Table("", T("aaaa"))) + P(T("AAAA")),
    ];

    [Fact]
    public void Matches_are_counted_where_they_stand_and_sections_give_the_body_offsets()
    {
        using var zip = Snapshot(Document);
        var found = HwpComService.CountMatches(zip, "사과");

        // The matches are two in paragraph 0, one in the table's second cell, one inside the memo
        // text and one in paragraph 3.
        Assert.Equal(5, found.Count);
        Assert.Equal(new[] { "body 0", "body 0", "cell t0 c1 (0,1)", "memo", "body 3" }, found.Matches.Select(m =>
            m.Where switch { "cell" => $"cell t{m.Table} c{m.Cell} ({m.Row},{m.Col})", "body" => $"body {m.Paragraph}", var w => w }));
        Assert.Equal("사과와 배, 사과", found.Matches[0].Context);
        // The context keeps 12 characters on each side and marks the cut with an ellipsis, so the
        // 20 characters on each side become 12.
        Assert.Equal("…" + new string('가', 12) + "사과" + new string('나', 12) + "…", found.Matches[4].Context);

        // Case is ignored, matches do not overlap, table numbers run on across sections.
        var twice = HwpComService.CountMatches(zip, "aa");
        // "aaaa" gives two matches and "AAAA" two more, and Paragraph counts within its section.
        Assert.Equal(4, twice.Count);
        Assert.Equal(1, twice.Matches[0].Table);
        Assert.Equal((1, 1), (twice.Matches[3].Section, twice.Matches[3].Paragraph));
        // The digest is of the text, whatever is searched; an empty search finds nothing.
        Assert.Equal(found.TextDigest, twice.TextDigest);
        Assert.Equal(0, HwpComService.CountMatches(zip, "").Count);

        Assert.Equal(new[] { 0, 4 }, HwpComService.BodyParagraphOffsets(zip));
    }

    [Fact]
    public void Memos_carry_their_text_the_text_they_mark_and_their_place()
    {
        // The added paragraph moves the memo to paragraph 3, and the m3 memo's field end lies in
        // the following paragraph.
        using var zip = Snapshot(P(T("첫 문단")) + Document[0],
            P(Table("", T("칸 ") + Memo("m2", "칸 메모") + T("글"))) + P(T("가") + Memo("m3", "둘째") + T("나")) + P(T("다") + End("m3")));

        var memos = HwpComService.ReadMemos(zip);

        Assert.Equal(3, memos.Count);
        var first = memos[0];
        Assert.Equal((1, "김", "2024-05-01", "사과 메모", "단 글"), (first.Number, first.Author, first.CreatedAt, first.Text, first.AnchorText));
        Assert.Equal(("body", 0, 3), (first.Where, first.Section, first.Paragraph));
        Assert.Equal(("cell", 1, 0, 0), (memos[1].Where, memos[1].Table, memos[1].Cell, memos[1].Col));
        // The marked text runs over paragraphs up to its own field end.
        Assert.Equal(("나\n다", 1, 1), (memos[2].AnchorText, memos[2].Section, memos[2].Paragraph));
    }

    [Fact]
    public void Captions_part_the_number_from_the_title_and_keep_their_object_index()
    {
        const string AutoNum = "<hp:ctrl><hp:autoNum num=\"1\" numType=\"TABLE\"/></hp:ctrl>";
        // The table without a caption still takes index 0, so the captioned table is table 1.
        using var zip = Snapshot(
            P(Table("", T("no caption"))) + P(Table(Caption("TOP", T("표 ") + AutoNum + T(". 예산 내역")), T("a"))),
            P($"<hp:pic>{Caption("BOTTOM", T("그림 3) 구조도"))}</hp:pic>") + P($"<hp:pic>{Caption("BOTTOM", T("사진 설명"))}</hp:pic>"));

        var captions = HwpComService.ReadCaptions(zip);

        // The autoNum control reads as "#". A typed "그림 3)" is not marked auto, and a caption
        // without a number has an empty prefix.
        Assert.Equal(new[]
            {
                new CaptionInfo("table", 1, "표 #. 예산 내역", "표 ", true, "#", "예산 내역", "TOP"),
                new CaptionInfo("picture", 0, "그림 3) 구조도", "그림 3)", false, "그림 3) ", "구조도", "BOTTOM"),
                new CaptionInfo("picture", 1, "사진 설명", "", false, "", "사진 설명", "BOTTOM"),
            },
            captions);
    }
}
