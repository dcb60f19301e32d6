namespace ValsaNix.Services;

/// <summary>A record of one mutating tool call this journal knows how to undo.</summary>
/// <param name="EditId">An id the undo tool hands back to name this edit.</param>
/// <param name="Tool">The tool that produced it.</param>
/// <param name="Kind">What undo has to do about it: "delete" for the tools whose every effect is a contiguous run of characters ending somewhere, "char_shape" for a run of characters whose shape is restored rather than deleted.</param>
/// <param name="List">The list the edit landed on; the <c>list</c> value a caller passes back to the undo tool.</param>
/// <param name="First">The first position taken by what was inserted or set.</param>
/// <param name="Last">The last position taken by what was inserted or set; undo deletes up to here.</param>
/// <param name="Fingerprint">The document's fingerprint after the edit, before undo: what the document is checked for before being changed.</param>
/// <param name="At">When the edit was made.</param>
internal sealed record EditJournalEntry(
    string EditId,
    string Tool,
    string Kind,
    int List,
    int First,
    int Last,
    string Fingerprint,
    DateTime At)
{
    public int Picture { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public double AfterWidth { get; init; }
    public double AfterHeight { get; init; }
    public int From { get; init; }
    public int To { get; init; }
    /// <summary>
    /// Nullable: stays null on entries whose Kind is not "char_shape" unless set.
    /// </summary>
    public CharShapeRequest? Previous { get; init; }
    public CharShapeRequest? Applied { get; init; }
    public bool NewParagraph { get; init; }
    public string Path { get; init; }
    /// <summary>
    /// Defaults to -1 rather than 0, so an entry that never sets it is not mistaken for the first
    /// position.
    /// </summary>
    public int Pos { get; init; } = -1;
    public int? Align { get; init; }
    /// <summary>
    /// Null until an init sets it, so a null value marks an entry with no recorded undo.
    /// </summary>
    public string UndoneBy { get; init; }
    public string Xml { get; init; }
    /// <summary>
    /// Also defaults to -1, since 0 would read as a real last position.
    /// </summary>
    public int BeforeLast { get; init; } = -1;
    public string Text { get; init; }
    public DeletedSpan? Span { get; init; }
    public bool Objects { get; init; }
    public string UndoesTool { get; init; }
}
