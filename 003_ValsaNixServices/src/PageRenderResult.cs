/*
 * Immutable record describing one rendered page: its number and count, format, output path and a
 * rectangle, plus optional init-only extras.
 */
namespace ValsaNix.Services
{
    public sealed record PageRenderResult(
        int Page,
        int PageCount,
        string Format,
        string Path,
        double Left,
        double Top,
        double Width,
        double Height)
    {
        public double PaperWidthMm { get; init; }

        public double PaperHeightMm { get; init; }

        public int BlackenedShapes { get; init; }

        /// <summary>
        /// Stays null unless set in an initializer.
        /// </summary>
        public string? Svg { get; init; }
    }
}
