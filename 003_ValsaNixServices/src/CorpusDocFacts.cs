/*
 * Holds per-document counts of tables, cells, answer cells, paragraphs and characters, plus
 * labels.
 */
namespace ValsaNix.Services;


public sealed record CorpusDocFacts(string Kind, string? Fill, int Tables, int Cells, int EmptyCells, int AnswerCells, int EmptyAnswerCells, int BodyParagraphs, int BodyChars, int CellChars, string? Family, IReadOnlyList<string> Labels);
