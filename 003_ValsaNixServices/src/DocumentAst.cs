/*
 * An in-memory document tree: paragraph nodes keep raw text, styled inline spans and a list level,
 * and table nodes keep header rows apart from body rows. DocumentAst holds the nodes in reading
 * order and computes its counts and heading outline from them on every access.
 */
namespace ValsaNix.Services;

public readonly record struct InlineSpan(string Text, InlineType Type);

public sealed class ParagraphNode : IDocumentNode
{
    public ParagraphType Type { get; init; }
    public string RawText { get; init; } = "";
    public List<InlineSpan> Spans { get; init; } = [];
    public int ListLevel { get; init; }
    /// <summary>
    /// Text longer than 40 characters is cut to its first 40 plus an ellipsis, so a 50-character
    /// paragraph previews as 41 characters.
    /// </summary>
    public string Preview => RawText.Length > 40 ? RawText[..40] + "…" : RawText;
}

public sealed class TableRow
{
    public List<string> Cells { get; init; } = [];
    public bool IsHeader { get; init; }
}

public sealed class TableNode : IDocumentNode
{
    public List<TableRow> HeaderRows { get; init; } = [];
    public List<TableRow> BodyRows { get; init; } = [];
    public int Rows => HeaderRows.Count + BodyRows.Count;
    /// <summary>
    /// The column count comes only from the first header row, or from the first body row when there
    /// are no headers, so ragged rows do not change it.
    /// </summary>
    public int Cols => HeaderRows.Count > 0 ? HeaderRows[0].Cells.Count :
        BodyRows.Count > 0 ? BodyRows[0].Cells.Count : 0;
}

public sealed class DocumentAst
{
    public List<IDocumentNode> Nodes { get; init; } = [];
    public int ParagraphCount => Nodes.Count(n => n is ParagraphNode);
    public int TableCount => Nodes.Count(n => n is TableNode);
    /// <summary>
    /// Each heading is indented by one space fewer than its ParagraphType numeric value, and only
    /// types between Heading1 and Heading9 are included.
    /// </summary>
    public List<string> OutlinePreview => Nodes
        .OfType<ParagraphNode>()
        .Where(p => p.Type >= ParagraphType.Heading1 && p.Type <= ParagraphType.Heading9)
        .Select(p => new string(' ', (int)p.Type - 1) + p.RawText)
        .ToList();
}
