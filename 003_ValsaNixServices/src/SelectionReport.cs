/*
 * Describes a selection in one document: id, kind and caret are required, and optional range,
 * text, table, picture and object details stay null unless set. Init-only properties mean it is
 * filled once through an object initializer.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed class SelectionReport
{
    public required int DocumentId { get; init; }
    public string? FileName { get; init; }
    public required string Kind { get; init; }
    public required SelectionPoint Caret { get; init; }
    public int? Page { get; init; }
    public int? DisplayPage { get; init; }
    public string? Container { get; init; }
    public SelectionCell? CaretCell { get; init; }
    public SelectionPoint? Start { get; init; }
    public SelectionPoint? End { get; init; }
    public string? Text { get; init; }
    public int? TextLength { get; init; }
    public bool? TextClipped { get; init; }
    public int? TableIndex { get; init; }
    public List<SelectionCell>? Cells { get; init; }
    public SelectionPicture? Picture { get; init; }
    public string? ObjectId { get; init; }
    public string? ObjectDescription { get; init; }
    public int? SelectionMode { get; init; }
    public bool? SelectionRestored { get; init; }
    /// <summary>
    /// Defaults to an empty list so notes can be added without a null check.
    /// </summary>
    public List<string> Notes { get; init; } = [];
}
