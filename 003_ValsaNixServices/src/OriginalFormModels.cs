/*
 * Records passed between import and apply: one requested cell edit, the outcome of applying a job,
 * and a page-count comparison with warnings.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// Paragraph, Offset, SelectionLength and Spans default to zero or null when a change omits them.
/// </summary>
public sealed record OriginalFormChange(
    string Id, int TableIndex, int CellIndex, int Row, int Col, string Mode,
    string ExpectedText, string Text, string SelectedChoice,
    int Paragraph = 0, int Offset = 0, int SelectionLength = 0,
    List<OriginalFormSpan>? Spans = null);

public sealed record OriginalFormResult(
    bool Ok, string OutputPath, int AppliedChanges, string SourceBoxId,
    int SourceRevision, string OriginalSha256,
    OriginalFormLayoutReport? Layout = null);

public sealed record OriginalFormLayoutReport(
    int? OriginalPages, int? SavedPages, string[] Warnings);
