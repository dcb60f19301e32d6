/*
 * Feeds Markdown text to MarkdownParser.Parse and single lines to InlineParser.Parse, then
 * compares the result with the expected nodes and spans. The first test covers headings, lists,
 * quotes, a blank line, a table and styled spans. The second covers input that should stay plain
 * text: markers with no space after them, headings deeper than the parser takes, tables without a
 * separator row, and unpaired or empty emphasis markers.
 */
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Hwpx;

/// <summary>write_markdown / insert_markdown parse with MarkdownParser (blocks) and InlineParser (spans) before anything is written.</summary>
public sealed class MarkdownParserTests
{
    /// <summary>
    /// Reduces each paragraph node to its type, raw text and list level, skipping table nodes.
    /// </summary>
    private static (ParagraphType, string, int)[] Paragraphs(DocumentAst ast) =>
        ast.Nodes.OfType<ParagraphNode>().Select(p => (p.Type, p.RawText, p.ListLevel)).ToArray();

    [Fact]
    public void Markdown_becomes_outline_levels_lists_quotes_tables_and_styled_spans()
    {
        // Mixes "\r\n" with "\n" endings; the two empty lines after the quote give one BlankLine,
        // and "3." is read as a circled-number list item.
        var ast = MarkdownParser.Parse(
            "# 제목\r\n## 둘\n##### 다섯\n본문 **굵게** 와 *기울임* `코드`\n- 가\n  - 나\n3. 셋\n> 인용\n\n\n| 이름 | 값 |\n|---|:-:|\n| a | 1 |\n마지막");

        Assert.Equal(new[]
        {
            (ParagraphType.Outline1, "제목", 0), (ParagraphType.Outline2, "둘", 0), (ParagraphType.Outline5, "다섯", 0),
            (ParagraphType.Body, "본문 **굵게** 와 *기울임* `코드`", 0),
            (ParagraphType.ListSquare, "가", 0), (ParagraphType.ListCircle, "나", 1), (ParagraphType.ListCircledNum, "셋", 0),
            (ParagraphType.Quote, "인용", 0), (ParagraphType.BlankLine, "", 0), (ParagraphType.Body, "마지막", 0),
        }, Paragraphs(ast));
        // Each outline level past 1 adds one leading space: level 2 gets one, level 5 gets four.
        Assert.Equal(new[] { "제목", " 둘", "    다섯" }, ast.OutlinePreview);

        var body = ast.Nodes.OfType<ParagraphNode>().ElementAt(3);
        Assert.Equal(new[]
        {
            new InlineSpan("본문 ", InlineType.Normal), new InlineSpan("굵게", InlineType.Bold), new InlineSpan(" 와 ", InlineType.Normal),
            new InlineSpan("기울임", InlineType.Italic), new InlineSpan(" ", InlineType.Normal), new InlineSpan("코드", InlineType.Code),
        }, body.Spans);

        // Index 9 puts the table after the nine paragraphs up to the BlankLine and before "마지막".
        var table = Assert.IsType<TableNode>(ast.Nodes[9]);
        Assert.Equal(new[] { "이름", "값" }, Assert.Single(table.HeaderRows).Cells);
        Assert.Equal(new[] { "a", "1" }, Assert.Single(table.BodyRows).Cells);
        Assert.Equal((2, 2), (table.Rows, table.Cols));
    }

    [Fact]
    public void Edge_lines_and_markers_fall_back_to_plain_text()
    {
        var ast = MarkdownParser.Parse("\n\n#붙음\n########## 열\n\n>붙음\n| a |\n| b |\n| c |\n\n\n");
        // No BlankLine is expected here: the leading and trailing empty lines and the single empty
        // line before ">붙음" yield no paragraph.
        Assert.Equal(new[] { ParagraphType.Body, ParagraphType.Body, ParagraphType.Body }, ast.Nodes.OfType<ParagraphNode>().Select(p => p.Type));
        // With no "|---|" row, the first row is taken as the header and the rest as body rows.
        var table = Assert.IsType<TableNode>(ast.Nodes[^1]);
        Assert.Equal(1, table.HeaderRows.Count);
        Assert.Equal(new[] { "b", "c" }, table.BodyRows.Select(r => r.Cells[0]));

        Assert.Equal(new[] { new InlineSpan("둘 다", InlineType.BoldItalic) }, InlineParser.Parse("***둘 다***"));
        // An underscore inside a word stays text; only the "_기울임_" pair becomes italic.
        Assert.Equal(new[] { new InlineSpan("snake_case ", InlineType.Normal), new InlineSpan("기울임", InlineType.Italic) }, InlineParser.Parse("snake_case _기울임_"));
        // A backtick without its pair stays as text (in two Normal spans, which write as one run of text).
        var lone = InlineParser.Parse("a`b");
        Assert.Equal(("a`b", true), (string.Concat(lone.Select(s => s.Text)), lone.All(s => s.Type == InlineType.Normal)));
        // Markers with nothing between them stay as literal text.
        Assert.Equal(new[] { new InlineSpan("**", InlineType.Normal) }, InlineParser.Parse("**"));
    }
}
