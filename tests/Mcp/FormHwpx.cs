/*
 * Builds a small HWPX package for tests. Each body line becomes a black paragraph. After them
 * comes one paragraph holding a table whose cells are filled row by row from the cells array.
 * HwpxFile.Package writes the header with the two character shapes together with the section.
 */
using System.Security;
using System.Text;
using MelnotorHWP.Tests.Hwpx;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>
/// Writes a small HWPX (header with two character shapes: 0 black, 1 red, one section) holding
/// body paragraphs and one table. A cell is a list of paragraphs, each a list of runs
/// (text, charPr id).
/// </summary>
internal static class FormHwpx
{
    /// <summary>
    /// These ids match the charPr ids declared in the header that Write passes on.
    /// </summary>
    public const string Black = "0", Red = "1";

    /// <summary>
    /// Builds a one-run paragraph, the shape that a cell's paragraph list expects.
    /// </summary>
    public static (string Text, string CharPr)[] Run(string text, string charPr = Black) => [(text, charPr)];

    public static void Write(string path, string[] body, int cols, params (string Text, string CharPr)[][][] cells)
    {
        var section = new StringBuilder();
        foreach (var line in body) section.Append(Paragraph([(line, Black)]));
        // The row count is rounded up: 5 cells in 2 columns give (5+1)/2 = 3 rows.
        int rows = (cells.Length + cols - 1) / cols;
        section.Append($"<hp:p><hp:run charPrIDRef=\"0\"><hp:tbl rowCnt=\"{rows}\" colCnt=\"{cols}\">");
        for (int r = 0; r < rows; r++)
        {
            section.Append("<hp:tr>");
            // The last row stops at cells.Length, so with 5 cells and 2 columns the third row
            // holds one cell.
            for (int c = 0; c < cols && r * cols + c < cells.Length; c++)
            {
                section.Append("<hp:tc><hp:subList>");
                foreach (var paragraph in cells[r * cols + c]) section.Append(Paragraph(paragraph));
                section.Append($"</hp:subList><hp:cellAddr colAddr=\"{c}\" rowAddr=\"{r}\"/><hp:cellSpan colSpan=\"1\" rowSpan=\"1\"/><hp:cellSz width=\"8000\" height=\"1000\"/></hp:tc>");
            }
            section.Append("</hp:tr>");
        }
        section.Append("</hp:tbl></hp:run></hp:p>");

        HwpxFile.Package(path,
            "<hh:head xmlns:hh=\"http://www.hancom.co.kr/hwpml/2011/head\"><hh:refList><hh:charProperties>" +
            "<hh:charPr id=\"0\" height=\"1000\" textColor=\"#000000\"/><hh:charPr id=\"1\" height=\"1000\" textColor=\"#FF0000\"/>" +
            "</hh:charProperties></hh:refList></hh:head>", null, section.ToString());
    }

    /// <summary>
    /// SecurityElement.Escape turns &amp;, &lt;, &gt;, quotes and apostrophes into entities, so run
    /// text cannot break the XML.
    /// </summary>
    private static string Paragraph((string Text, string CharPr)[] runs) =>
        "<hp:p>" + string.Concat(runs.Select(r => $"<hp:run charPrIDRef=\"{r.CharPr}\"><hp:t>{SecurityElement.Escape(r.Text)}</hp:t></hp:run>")) + "</hp:p>";
}
