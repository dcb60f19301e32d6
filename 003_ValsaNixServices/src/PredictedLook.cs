/*
 * Holds seven string values in an immutable record compared by value equality.
 */
using ValsaNix.Models;

namespace ValsaNix.Services
{
    public sealed record PredictedLook(string Size, string Color, string Italic, string Bold, string Align, string Indent, string Left);
}
