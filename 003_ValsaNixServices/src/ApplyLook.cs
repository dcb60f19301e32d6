using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>A run at a site: char range + look.</summary>
public sealed record RunLook(int Start, int End, string Color, bool Italic, bool Bold,
                             double SizePt, string Font);

/// <summary>A paragraph's alignment + layout dim.</summary>
public sealed record ParaLook(string Align, double LeftMm, double IndentMm,
                              double BeforeMm, double AfterMm, string Spacing);

/// <summary>A paragraph: alignment + its runs.</summary>
public sealed record ParagraphLook(string Hash, int Length, string Role, string Marker,
                                   ParaLook Para, IReadOnlyList<RunLook> Runs);

/// <summary>Where a tag was found: kind (cell/body) + table/cell/row/col/paragraph.</summary>
public sealed record LookSite(string Kind, int? Table, int? Cell, int? Row, int? Col, int Paragraph)
{
    /// <summary>Same cell as o?</summary>
    public bool SameCell(LookSite o)
        => Kind == o.Kind && Table == o.Table && Cell == o.Cell
           && (Kind == "cell" || Paragraph == o.Paragraph);
}

/// <summary>One look changed: field + before/after.</summary>
public sealed record LookChange(string Field, string From, string To);
