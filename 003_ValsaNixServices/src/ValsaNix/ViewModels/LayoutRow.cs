/*
 * Wraps one layout-audit paragraph as display strings for a table row, turning nullable
 * measurements into blanks or symbols and collecting warnings, and defines two records that carry
 * geometry and brushes for drawing outline shapes and edges.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaNix.ViewModels;

public sealed record LayoutRow(ValsaNix.Services.LayoutAuditParagraph Paragraph)
{
    public string Location => Paragraph.Location;

    public int Lines => Paragraph.LineCount;

    /// <summary>
    /// Percent with no decimals, so 0.375 shows about "38%"; null shows blank.
    /// </summary>
    public string Fill => Paragraph.LastLineFill is { } fill ? $"{fill:P0}" : "";

    public string Estimated => Paragraph.EstimatedLines is { } estimated ? $"{estimated:0.00}" : "";

    public string Match => Paragraph.MatchesSaved switch
    {
        true => "✓",
        false => "✗",
        null => "–",
    };

    /// <summary>
    /// Null entries are filtered out, so only the flags that apply are joined with spaces.
    /// </summary>
    public string Flags => string.Join(" ", new string?[]
    {
        Paragraph.ShortLastLine ? "짧은 끝줄" : null,
        Paragraph.TailOnNextPage ? "끝줄 다음 쪽" : null,
        Paragraph.MatchesSaved == false ? "저장본과 다름" : null,
        Paragraph.Note,
    }.Where(f => f != null));

    /// <summary>
    /// A 100-character text becomes its first 80 characters plus an ellipsis.
    /// </summary>
    public string Preview => Paragraph.Text.Length <= 80 ? Paragraph.Text : Paragraph.Text.Substring(0, 80) + "…";

    /// <summary>
    /// Same conditions that add entries to Flags.
    /// </summary>
    public bool IsProblem =>
        Paragraph.ShortLastLine
        || Paragraph.TailOnNextPage
        || Paragraph.MatchesSaved == false
        || Paragraph.Note != null;

    /// <summary>
    /// Numbers are 1-based and right-aligned to two characters.
    /// </summary>
    public IEnumerable<string> LineTexts =>
        Paragraph.Lines.Select((l, i) => $"{i + 1,2}  {l.Page}쪽  {l.Text}");
}

public sealed record OutlineShape(double X, double Y, double W, double H, Brush Fill, Brush Stroke, string Tip);

public sealed record OutlineEdge(double X, double Y, double DX, double DY, Brush Stroke, double Thickness, DoubleCollection Dash);
