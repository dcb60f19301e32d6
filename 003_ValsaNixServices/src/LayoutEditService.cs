/*
 * Immutable records carry layout edit results: a copied range's old and new bounds with before and
 * after counts, layout rule warnings, and located text matches with a digest.
 */
namespace ValsaNix.Services;

using System.Collections.Generic;

public sealed record CopyRangeResult(
    int From, int To, int NewFrom, int NewTo,
    int ParagraphsBefore, int ParagraphsAfter,
    int PagesBefore, int PagesAfter,
    string? FirstText, string? LastText)
{
    /// <summary>
    /// Init-only, so it is set in an object initializer after the positional arguments; it stays
    /// null when omitted, as PicturesRemoved stays zero.
    /// </summary>
    public string? Note { get; init; }

    public int PicturesRemoved { get; init; }
}

public sealed record EditLayoutWarning(string Rule, int Paragraph, int Page, string Message, string Fix);

public sealed record HwpTextMatch(string Where, int Section, int? Paragraph,
    int? Table, int? Cell, int? Row, int? Col, string Context);

public sealed record HwpTextMatches(int Count, IReadOnlyList<HwpTextMatch> Matches, string TextDigest);
