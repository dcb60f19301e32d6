/*
 * Immutable record holding one caption's kind, index, text, numbering, title and side.
 */
namespace ValsaNix.Services;

public sealed record CaptionInfo(string Kind, int Index, string Text, string Label,
    bool AutoNumber, string Number, string Title, string Side);
