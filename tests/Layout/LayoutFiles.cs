using System.Runtime.CompilerServices;
using System.Security;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ValsaNix.Services;
using Xunit;
using static MelnotorHWP.Tests.Layout.LayoutFiles;

namespace MelnotorHWP.Tests.Layout;

/// <summary>Small HWPX packages with stored line segments, and PDFs with text at given places, for the layout tests.</summary>
internal static class LayoutFiles
{
    private const string Ns = "xmlns:hp=\"http://www.hancom.co.kr/hwpml/2011/paragraph\" xmlns:hh=\"http://www.hancom.co.kr/hwpml/2011/head\" xmlns:hc=\"http://www.hancom.co.kr/hwpml/2011/core\"";

    // One TTF face for every language slot; charPr 0: 10 pt, charPr 1: 16 pt bold. paraPr 1 is an outline heading of level 1.
    private static readonly string Header =
        "<hh:head " + Ns + " version=\"1.4\"><hh:refList><hh:fontfaces>" +
        string.Concat(new[] { "HANGUL", "LATIN", "HANJA", "JAPANESE", "OTHER", "SYMBOL", "USER" }.Select(l =>
            $"<hh:fontface lang=\"{l}\"><hh:font id=\"0\" face=\"Test Sans\" type=\"TTF\"/></hh:fontface>")) +
        "</hh:fontfaces><hh:charProperties>" +
        "<hh:charPr id=\"0\" height=\"1000\"><hh:fontRef hangul=\"0\" latin=\"0\"/></hh:charPr>" +
        "<hh:charPr id=\"1\" height=\"1600\"><hh:fontRef hangul=\"0\" latin=\"0\"/><hh:bold/></hh:charPr>" +
        "</hh:charProperties><hh:paraProperties>" +
        "<hh:paraPr id=\"0\"><hh:align horizontal=\"JUSTIFY\"/><hh:lineSpacing type=\"PERCENT\" value=\"160\"/></hh:paraPr>" +
        "<hh:paraPr id=\"1\"><hh:align horizontal=\"LEFT\"/><hh:heading type=\"OUTLINE\" idRef=\"0\" level=\"0\"/><hh:lineSpacing type=\"PERCENT\" value=\"160\"/></hh:paraPr>" +
        "</hh:paraProperties><hh:styles><hh:style id=\"0\" name=\"바탕글\" paraPrIDRef=\"0\" charPrIDRef=\"0\"/>" +
        "<hh:style id=\"1\" name=\"개요 1\" paraPrIDRef=\"1\" charPrIDRef=\"1\"/></hh:styles></hh:refList></hh:head>";

    /// <summary>Writes an HWPX with one section per body; <paramref name="description"/> goes to the package's description meta.</summary>
    public static string WriteHwpx(string path, string? description, params string[] sections) =>
        MelnotorHWP.Tests.Hwpx.HwpxFile.Package(path, Header, description, sections);

    /// <summary>A stored line: (start in the text, top, height, width) in HWPUNIT; the baseline is 85 % down.</summary>
    public static string Line(int textPos, int top, int height = 1000, int width = 42520, int left = 0) =>
        $"<hp:lineseg textpos=\"{textPos}\" vertpos=\"{top}\" vertsize=\"{height}\" textheight=\"{height}\" baseline=\"{height * 85 / 100}\" spacing=\"600\" horzpos=\"{left}\" horzsize=\"{width}\" flags=\"393216\"/>";

    /// <summary>A paragraph of one run; <paramref name="objects"/> is raw run content after the text.</summary>
    public static string P(string text, string lines, int charPr = 0, int paraPr = 0, int style = 0, string objects = "", string attributes = "") =>
        $"<hp:p paraPrIDRef=\"{paraPr}\" styleIDRef=\"{style}\"{attributes}><hp:run charPrIDRef=\"{charPr}\">" + objects +
        (text.Length > 0 ? $"<hp:t>{SecurityElement.Escape(text)}</hp:t>" : "") + "</hp:run>" +
        (lines.Length > 0 ? $"<hp:linesegarray>{lines}</hp:linesegarray>" : "") + "</hp:p>";

    /// <summary>Section properties: an A4 page (59528 × 84186) with 8504 side and 5668/4252 top/bottom margins, and its column count.</summary>
    public static string Section(int columns = 1, bool landscape = false) =>
        $"<hp:secPr spaceColumns=\"1134\"><hp:pagePr landscape=\"{(landscape ? "NARROWLY" : "WIDELY")}\" width=\"59528\" height=\"84186\" gutterType=\"LEFT_ONLY\">" +
        "<hp:margin header=\"4252\" footer=\"4252\" gutter=\"0\" left=\"8504\" right=\"8504\" top=\"5668\" bottom=\"4252\"/></hp:pagePr></hp:secPr>" +
        $"<hp:ctrl><hp:colPr id=\"\" type=\"NEWSPAPER\" layout=\"LEFT\" colCount=\"{columns}\" sameSz=\"1\" sameGap=\"1134\"/></hp:ctrl>";

    /// <summary>A table of cells (row, column, row span, column span, text), each cell 21260 × 2000, with one stored line per cell paragraph.</summary>
    public static string Table(int rows, int cols, params (int Row, int Col, int RowSpan, int ColSpan, string Text)[] cells) =>
        $"<hp:tbl id=\"1\" textWrap=\"TOP_AND_BOTTOM\" pageBreak=\"CELL\" repeatHeader=\"1\" rowCnt=\"{rows}\" colCnt=\"{cols}\" cellSpacing=\"0\" borderFillIDRef=\"1\" noAdjust=\"0\">" +
        $"<hp:sz width=\"{21260 * cols}\" widthRelTo=\"ABSOLUTE\" height=\"{2000 * rows}\" heightRelTo=\"ABSOLUTE\" protect=\"0\"/>" +
        "<hp:pos treatAsChar=\"0\" affectLSpacing=\"0\" flowWithText=\"1\" allowOverlap=\"0\" vertRelTo=\"PARA\" horzRelTo=\"COLUMN\" vertAlign=\"TOP\" horzAlign=\"LEFT\" vertOffset=\"0\" horzOffset=\"0\"/>" +
        "<hp:outMargin left=\"0\" right=\"0\" top=\"0\" bottom=\"0\"/><hp:inMargin left=\"300\" right=\"300\" top=\"141\" bottom=\"141\"/>" +
        string.Concat(Enumerable.Range(0, rows).Select(r => "<hp:tr>" + string.Concat(cells.Where(c => c.Row == r).Select(c =>
            "<hp:tc header=\"0\" hasMargin=\"0\" borderFillIDRef=\"1\"><hp:subList textDirection=\"HORIZONTAL\" lineWrap=\"BREAK\" vertAlign=\"TOP\">" +
            P(c.Text, Line(0, 0, 1000, 21260 * c.ColSpan - 1020)) +
            $"</hp:subList><hp:cellAddr colAddr=\"{c.Col}\" rowAddr=\"{c.Row}\"/><hp:cellSpan colSpan=\"{c.ColSpan}\" rowSpan=\"{c.RowSpan}\"/>" +
            $"<hp:cellSz width=\"{21260 * c.ColSpan}\" height=\"{2000 * c.RowSpan}\"/></hp:tc>")) + "</hp:tr>")) +
        "</hp:tbl>";

    /// <summary>A floating picture of the given size, placed at (x, y) from the paragraph's column.</summary>
    public static string Picture(int width, int height, int x, int y) =>
        "<hp:pic id=\"2\" zOrder=\"1\" textWrap=\"SQUARE\" textFlow=\"BOTH_SIDES\"><hp:offset x=\"0\" y=\"0\"/>" +
        $"<hp:orgSz width=\"{width}\" height=\"{height}\"/><hp:curSz width=\"0\" height=\"0\"/>" +
        $"<hp:sz width=\"{width}\" widthRelTo=\"ABSOLUTE\" height=\"{height}\" heightRelTo=\"ABSOLUTE\" protect=\"0\"/>" +
        $"<hp:pos treatAsChar=\"0\" affectLSpacing=\"0\" flowWithText=\"1\" allowOverlap=\"0\" vertRelTo=\"PARA\" horzRelTo=\"COLUMN\" vertAlign=\"TOP\" horzAlign=\"LEFT\" vertOffset=\"{y}\" horzOffset=\"{x}\"/>" +
        "<hp:outMargin left=\"0\" right=\"0\" top=\"0\" bottom=\"0\"/><hc:img binaryItemIDRef=\"image1\" bright=\"0\" contrast=\"0\" effect=\"REAL_PIC\" alpha=\"0\"/></hp:pic>";

    /// <summary>Writes a PDF with one page of (width, height) mm per entry, each text drawn with its baseline at (x, y) mm from the top left.</summary>
    public static string WritePdf(string path, params (double Width, double Height, (double X, double Y, string Text)[] Texts)[] pages)
    {
        GlobalFontSettings.FontResolver ??= new WpFonts();
        using var document = new PdfDocument();
        var font = new XFont("Segoe WP", 10);
        foreach (var (width, height, texts) in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(width);
            page.Height = XUnit.FromMillimeter(height);
            using var graphics = XGraphics.FromPdfPage(page);
            foreach (var (x, y, text) in texts)
                graphics.DrawString(text, font, XBrushes.Black, XUnit.FromMillimeter(x).Point, XUnit.FromMillimeter(y).Point);
        }
        document.Save(path);
        return path;
    }

    /// <summary>PDFsharp's own Segoe WP face, so the PDF needs no font of this machine.</summary>
    private sealed class WpFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new("SegoeWP");
        public byte[] GetFont(string faceName) => PdfSharp.WPFonts.FontDataHelper.SegoeWP;
    }
}

/// <summary>
/// One document laid out from its stored lines, as the page-layout read does without the caret
/// (<see cref="DocumentLayoutAudit.Estimate"/> then <see cref="PageOutlineBuilder.Build"/>): a title, a two-line
/// paragraph, a table whose head cell spans two columns, a floating picture, a page break, and a
/// landscape section of two columns. The folder is deleted afterwards.
/// </summary>
[CollectionDefinition(Name)]
public sealed class LayoutCase : IDisposable, ICollectionFixture<LayoutCase>
{
    /// <summary>The tests that build outlines share this case and run one at a time: PageOutlineBuilder keeps a pass's state in statics.</summary>
    public const string Name = "layout";

    public readonly string Dir = Directory.CreateTempSubdirectory("layout-").FullName;
    public readonly HwpxLayoutModel Model;
    public readonly List<PageOutline> Outline;

    public LayoutCase()
    {
        Model = HwpxLayoutModel.Read(WriteHwpx(PathOf("case.hwpx"), null,
            P("Title line", Line(0, 0, 1600), charPr: 1, objects: Section()) +
            P("First body paragraph that runs over two lines", Line(0, 2560) + Line(25, 4160)) +
            P("", Line(0, 5760, 4000), objects: Table(2, 2,
                (0, 0, 1, 2, "Wide head"), (0, 1, 1, 1, "covered"), (1, 0, 1, 1, "Left"), (1, 1, 1, 1, "Right"))) +
            P("Picture anchor", Line(0, 10360), objects: Picture(14173, 7087, 2000, 1000)) +
            P("Second page text", Line(0, 0), attributes: " pageBreak=\"1\"") +
            P("More on two", Line(0, 1600)) +
            P("Ab", Line(0, 3200)),
            P("Columns", Line(0, 0, 1000, 33022), objects: Section(2, landscape: true)) +
            P("Right column", Line(0, 0, 1000, 33022, 34156))));
        Outline = PageOutlineBuilder.Build(Model, DocumentLayoutAudit.Estimate(Model, null, null));
    }

    public string PathOf(string name) => Path.Combine(Dir, name);

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>
/// HancomTextWidth measures installed fonts through WPF, which does not run here; the program's own
/// switch JALVERA_FONT_TABLE=1 makes it use its built-in width tables only. It is read once, when that
/// class first loads, so it is set as this assembly loads, before any test runs.
/// </summary>
internal static class FontTable
{
    [ModuleInitializer]
    internal static void TablesOnly() => Environment.SetEnvironmentVariable("JALVERA_FONT_TABLE", "1");
}
