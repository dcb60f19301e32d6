using System.IO.Compression;
using System.Security;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>Builds small HWPX packages in the hp/hh namespaces the readers expect.</summary>
internal static class HwpxFile
{
    private const string Ns = "xmlns:hp=\"http://www.hancom.co.kr/hwpml/2011/paragraph\" xmlns:hh=\"http://www.hancom.co.kr/hwpml/2011/head\" xmlns:hc=\"http://www.hancom.co.kr/hwpml/2011/core\"";

    // charPr 0: 함초롬바탕 10pt black; charPr 1: 맑은 고딕 16pt bold. paraPr 0: justify, left margin 1500, 160%; paraPr 1: centre.
    private const string Header =
        "<hh:head " + Ns + " version=\"1.4\"><hh:refList>" +
        "<hh:fontfaces><hh:fontface lang=\"HANGUL\"><hh:font id=\"0\" face=\"함초롬바탕\"/><hh:font id=\"1\" face=\"맑은 고딕\"/></hh:fontface></hh:fontfaces>" +
        "<hh:charProperties><hh:charPr id=\"0\" height=\"1000\" textColor=\"#000000\"><hh:fontRef hangul=\"0\"/></hh:charPr>" +
        "<hh:charPr id=\"1\" height=\"1600\"><hh:fontRef hangul=\"1\"/><hh:bold/></hh:charPr></hh:charProperties>" +
        "<hh:paraProperties><hh:paraPr id=\"0\"><hh:align horizontal=\"JUSTIFY\"/><hh:margin><hc:intent value=\"0\"/><hc:left value=\"1500\"/><hc:right value=\"0\"/></hh:margin><hh:lineSpacing type=\"PERCENT\" value=\"160\"/></hh:paraPr>" +
        "<hh:paraPr id=\"1\"><hh:align horizontal=\"CENTER\"/></hh:paraPr></hh:paraProperties>" +
        "<hh:styles><hh:style id=\"0\" name=\"바탕글\" paraPrIDRef=\"0\" charPrIDRef=\"0\"/><hh:style id=\"1\" name=\"개요 1\" paraPrIDRef=\"1\" charPrIDRef=\"1\"/></hh:styles>" +
        "</hh:refList></hh:head>";

    /// <summary>Writes mimetype, content.hpf (manifest + spine in order), header.xml and one sectionN.xml per body.</summary>
    public static string Write(string path, params string[] sections) => Package(path, Header, null, sections);

    /// <summary>The same with its own header; <paramref name="description"/> goes to the package's description meta.</summary>
    public static string Package(string path, string header, string? description, params string[] sections)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Entry(zip, "mimetype", "application/hwp+zip", CompressionLevel.NoCompression);
        var items = string.Concat(sections.Select((_, i) => $"<opf:item id=\"section{i}\" href=\"Contents/section{i}.xml\" media-type=\"application/xml\"/>"));
        var refs = string.Concat(sections.Select((_, i) => $"<opf:itemref idref=\"section{i}\" linear=\"yes\"/>"));
        Entry(zip, "Contents/content.hpf",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><opf:package xmlns:opf=\"http://www.idpf.org/2007/opf/\">" +
            (description is null ? "" : $"<opf:metadata><opf:meta name=\"description\">{SecurityElement.Escape(description)}</opf:meta></opf:metadata>") +
            "<opf:manifest><opf:item id=\"header\" href=\"Contents/header.xml\" media-type=\"application/xml\"/>" + items +
            "</opf:manifest><opf:spine><opf:itemref idref=\"header\" linear=\"no\"/>" + refs + "</opf:spine></opf:package>");
        Entry(zip, "Contents/header.xml", header);
        for (var i = 0; i < sections.Length; i++)
            Entry(zip, $"Contents/section{i}.xml",
                "<hs:sec xmlns:hs=\"http://www.hancom.co.kr/hwpml/2011/section\" " + Ns + ">" + sections[i] + "</hs:sec>");
        return path;
    }

    private static void Entry(ZipArchive zip, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name, level).Open());
        writer.Write(text);
    }

    /// <summary>A paragraph of one run; <paramref name="inner"/> is raw run content placed after the text.</summary>
    public static string P(string text, int style = 0, int charPr = 0, int paraPr = 0, string inner = "") =>
        $"<hp:p paraPrIDRef=\"{paraPr}\" styleIDRef=\"{style}\"><hp:run charPrIDRef=\"{charPr}\">" +
        (text.Length > 0 ? $"<hp:t>{SecurityElement.Escape(text)}</hp:t>" : "") + inner + "</hp:run></hp:p>";

    /// <summary>The first paragraph of a section: page 60000 wide with 7500 side margins, and its text.</summary>
    public static string First(string text, int columns = 1) =>
        P(text, inner: "<hp:secPr><hp:pagePr width=\"60000\" height=\"84000\"><hp:margin left=\"7500\" right=\"7500\" gutter=\"0\" top=\"5000\" bottom=\"5000\"/></hp:pagePr>" +
            (columns > 1 ? $"<hp:colPr colCount=\"{columns}\"/>" : "") + "</hp:secPr>");

    /// <summary>A paragraph holding one table; each cell is 20000 wide and the table's inner margins are 500.</summary>
    public static string Table(params string[][] rows) =>
        P("", inner: $"<hp:tbl rowCnt=\"{rows.Length}\" colCnt=\"{rows[0].Length}\"><hp:inMargin left=\"500\" right=\"500\" top=\"0\" bottom=\"0\"/>" +
            string.Concat(rows.Select((row, r) => "<hp:tr>" + string.Concat(row.Select((cell, c) =>
                $"<hp:tc hasMargin=\"0\"><hp:subList textDirection=\"HORIZONTAL\">" +
                string.Concat(cell.Split('\n').Select(line => P(line))) +
                $"</hp:subList><hp:cellAddr colAddr=\"{c}\" rowAddr=\"{r}\"/><hp:cellSpan colSpan=\"1\" rowSpan=\"1\"/><hp:cellSz width=\"20000\" height=\"1000\"/></hp:tc>")) + "</hp:tr>")) +
            "</hp:tbl>");
}

/// <summary>A temp folder for one test class, deleted afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("hwpx-test-").FullName;

    protected string PathOf(string name) => Path.Combine(Dir, name);

    public void Dispose() => Directory.Delete(Dir, true);
}
