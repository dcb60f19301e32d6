/*
 * Holds one positioned line: a box given by Left, Top, Width, Height and Fill, plus optional
 * paragraph, heading, spacing and style values set through init. With System.Text.Json, members
 * marked JsonIgnore are neither written nor read, so after a round trip Text is null and the
 * members derived from it give empty results. BoxLeft, LeadingSpaces and SpaceRuns are computed on
 * each read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

public sealed record OutlineLine(double Left, double Top, double Width,
    double Height, double Fill)
{
    public string? ParagraphKey { get; init; }
    public string? EmptyKind { get; init; }
    public double? BoldFraction { get; init; }
    public int? SourceLine { get; init; }
    public bool? StartsParagraph { get; init; }
    public bool? EndsParagraph { get; init; }
    public int? ComStart { get; init; }
    public int? ComEnd { get; init; }
    public double ParagraphBefore { get; init; }
    public double HeadWidth { get; init; }
    public string? HeadingText { get; init; }

    [JsonIgnore] public int? OutlineLevel { get; init; }
    [JsonIgnore] public bool CollapsedGap { get; init; }
    [JsonIgnore] public bool HangingHead { get; init; }
    [JsonIgnore] public bool UnprintedField { get; init; }
    [JsonIgnore] public bool CellClipped { get; init; }
    public string? NavigationText { get; init; }

    public double InlineAdvance { get; init; }
    public double LeadingObjectWidth { get; init; }
    public double ParagraphAfter { get; init; }
    public double TrailingSpacing { get; init; }
    public double Baseline { get; init; }
    [JsonIgnore] public string? Text { get; init; }
    public double InkOffset { get; init; }
    public (double Dx, double Dy)? Shadow { get; init; }
    public bool Hollow { get; init; }

    /// <summary>
    /// Moves Left back by InkOffset; for example, Left 100 and InkOffset 2 give 98.
    /// </summary>
    [JsonIgnore]
    public double BoxLeft => Left - InkOffset;

    /// <summary>
    /// Counts the plain, no-break and ideographic spaces at the start of Text, and gives 0 when
    /// Text is null.
    /// </summary>
    [JsonIgnore]
    public int LeadingSpaces =>
        Text?.TakeWhile(c => c is ' ' or '\u00A0' or '\u3000').Count() ?? 0;

    [JsonIgnore]
    public IReadOnlyList<(int Index, int Length)> SpaceRuns
    {
        // Scans Text for runs of the same three space characters and keeps only runs of three or
        // more, as (start index, length); for "a    b  c" it returns just (1, 4).
        get
        {
            var runs = new List<(int, int)>();
            if (Text == null) return runs;
            int j = 0;
            while (j < Text.Length)
            {
                if (Text[j] is not (' ' or '\u00A0' or '\u3000')) { j++; continue; }
                int start = j;
                while (j < Text.Length && Text[j] is ' ' or '\u00A0' or '\u3000') j++;
                if (j - start >= 3) runs.Add((start, j - start));
            }
            return runs;
        }
    }

    public bool Exact { get; init; }
    public int? List { get; init; }
    public int? Paragraph { get; init; }
    public string? Align { get; init; }
    public bool Vertical { get; init; }
    [JsonIgnore] public string? Nested { get; init; }

    /// <summary>
    /// Unlike the other nullable members, this one is left out of the JSON output when it has no
    /// value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RepeatedFrom { get; init; }
}
