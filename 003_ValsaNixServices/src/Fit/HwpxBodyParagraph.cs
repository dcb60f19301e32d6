/*
 * Holds one body paragraph's position, its text and its table and picture counts.
 */
namespace ValsaNix.Services.Fit;
public sealed record HwpxBodyParagraph(int BodyIndex, int Section, int Index, string Text, int Tables, int Pictures);
